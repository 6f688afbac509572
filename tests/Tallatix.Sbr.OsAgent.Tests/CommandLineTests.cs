using System.IO.Compression;
using System.Text;
using Serilog.Events;
using Tallatix.Sbr.OsAgent.Infrastructure.Helpers.CLI;
using Tallatix.Sbr.OsAgent.Infrastructure.Utils.CLIParser;
using Tallatix.Sbr.OsAgent.Providers.Configuration;
using Tallatix.Sbr.OsAgent.Providers.Logger;

namespace Tallatix.Sbr.OsAgent.Tests;

/// <summary>
/// The command line as Program runs it: help, version, GUID, start-up migration and logging.
/// </summary>
public class CommandLineTests
{
    [Theory]
    [InlineData("--help")]
    [InlineData("-h")]
    public async Task Help_PrintsEveryOptionAndCommand(string argument)
    {
        TestEnvironment.NewDataPath();
        var (exitCode, output, _) = await TestEnvironment.RunAsync(argument);

        Assert.Equal(0, exitCode);
        foreach (var name in new[] { "--help", "--version", "--register <admin_login> [admin_password] <node_address:port>",
                     "--re-register <agent_guid>", "--rename", "--name <value>", "--guid" })
            Assert.Contains(name, output);
    }

    [Fact]
    public async Task Version_PrintsProductAndVersion()
    {
        TestEnvironment.NewDataPath();
        var (exitCode, output, _) = await TestEnvironment.RunAsync("--version");

        Assert.Equal(0, exitCode);
        Assert.Matches(@"^osac \d+\.\d+\.\d+", output);
    }

    [Fact]
    public async Task Guid_OnFreshDataFolder_SaysNotSetOnStderr_AndWithConfiguration_PrintsIt()
    {
        TestEnvironment.NewDataPath();
        var fresh = await TestEnvironment.RunAsync("--guid");
        Assert.Equal((0, "", "GUID is not set yet"), (fresh.ExitCode, fresh.Out, fresh.Error.Trim()));

        ConfigurationProvider.Load().SetAgentCredentials("https://127.0.0.1:15900", "agent-guid", "secret", "box");
        var registered = await TestEnvironment.RunAsync("--guid");
        Assert.Equal("agent-guid", registered.Out.Trim());
    }

    [Fact]
    public async Task NoArgument_OnUnregisteredAgent_PrintsNotRegisteredAndUsage()
    {
        TestEnvironment.NewDataPath();
        var (exitCode, output, _) = await TestEnvironment.RunAsync();

        Assert.Equal(0, exitCode);
        Assert.StartsWith("The agent is not registered to any server", output);
        Assert.Contains("--register", output);
    }

    [Theory]
    [InlineData("Unknown parameter '--bogus'", "--bogus")]
    [InlineData("Missing values for parameter '--register'", "-r")]
    [InlineData("Missing values for parameter '--register'", "-r", "admin")]
    [InlineData("Too many values for parameter '--rename'", "-m", "admin", "secret", "extra")]
    public async Task WrongArguments_PrintMessageOnStderrAndUsage_ExitOne(string message, params string[] args)
    {
        TestEnvironment.NewDataPath();
        var (exitCode, output, error) = await TestEnvironment.RunAsync(args);

        Assert.Equal(1, exitCode);
        Assert.Equal(message, error.Trim());
        Assert.Contains("--register", output);
    }

    [Fact]
    public void Parser_FillsOptionalPasswordOnlyFromValuesBeyondTheRequiredOnes()
    {
        var withoutPassword = CliParser<CliCommands>.ParseArguments(["-r", "admin", "https://node:15900", "-n", "box"]);
        var withPassword = CliParser<CliCommands>.ParseArguments(["-e", "guid", "admin", "secret", "https://node:15900"]);

        Assert.Null(withoutPassword.Error);
        Assert.Equal(("admin", null, "https://node:15900", "box"),
            (withoutPassword.Value.Register.AdminLogin, withoutPassword.Value.Register.AdminPassword,
                withoutPassword.Value.Register.NodeAddress, withoutPassword.Value.Name));
        Assert.Equal(("guid", "admin", "secret", "https://node:15900"),
            (withPassword.Value.ReRegister.Guid, withPassword.Value.ReRegister.AdminLogin,
                withPassword.Value.ReRegister.AdminPassword, withPassword.Value.ReRegister.NodeAddress));
    }

    [Fact]
    public async Task StartUpMigration_RenamesUndottedFilesAndMoves8585To15900()
    {
        var dataPath = TestEnvironment.NewDataPath();
        ConfigurationProvider.Load().SetAgentCredentials("https://127.0.0.1:8585", "agent-guid", "secret", "box");
        File.Move(ConfigurationProvider.GetFilename(), Path.Combine(dataPath, "sbr-osagent.cfg"));
        File.WriteAllText(Path.Combine(dataPath, "sbr-osagent.db"), "");

        await TestEnvironment.RunAsync("--version");

        Assert.Equal([".sbr-osagent.cfg", ".sbr-osagent.db"], Directory.GetFiles(dataPath).Select(Path.GetFileName).Order());
        Assert.Equal("https://127.0.0.1:15900", ConfigurationProvider.Load().ServerAddress);
    }

    [Fact]
    public async Task Logging_WritesLogFile_ReadsProperties_AndZipsRolledLog()
    {
        var dataPath = TestEnvironment.NewDataPath();
        await TestEnvironment.RunAsync("--version");
        Assert.NotEmpty(Directory.GetFiles(TestEnvironment.LogPath, "osagent*.log"));

        File.WriteAllLines(Path.Combine(dataPath, "osagent.properties"),
            ["osagent.logs.level=debug", "osagent.logs.filesizelimitmb=2", "osagent.logs.filecount=3", "osagent.logs.console=true"]);
        var log = PropertiesProvider.Log;
        Assert.Equal((LogEventLevel.Debug, 2L * 1024 * 1024, 3, true, TestEnvironment.LogPath),
            (log.SerilogLevel, log.FileSizeLimit, log.FileCount, log.Console, log.Path));

        var logs = Directory.CreateDirectory(Path.Combine(dataPath, "logs")).FullName;
        File.WriteAllText(Path.Combine(logs, "osagent_001.log"), "rolled");
        using (new EarlyCompressHook(logs, 3).OnFileOpened(Path.Combine(logs, "osagent_002.log"), new MemoryStream(), Encoding.UTF8))
        {
        }
        var zip = Path.Combine(logs, "osagent_001.zip");
        for (var i = 0; i < 50 && (!File.Exists(zip) || File.Exists(Path.Combine(logs, "osagent_001.log"))); i++)
            await Task.Delay(100);
        using var archive = ZipFile.OpenRead(zip);
        Assert.Equal("osagent_001.log", archive.Entries.Single().Name);
    }
}
