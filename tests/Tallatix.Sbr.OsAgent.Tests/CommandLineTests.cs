/*
 * Runs the agent's command line and checks exit codes, stdout and stderr. It covers help, version,
 * GUID, argument errors, how the parser fills optional values, the start-up migration of old file
 * names and port, and file logging. Most tests call TestEnvironment.RunAsync on a fresh data
 * folder from NewDataPath. The logging test instead starts the built agent as separate processes
 * through StartAgent: first to register against a local server, then twice as the running service.
 * Afterwards it reads the log folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using Tallatix.Sbr.OsAgent.Infrastructure.Helpers.CLI;
using Tallatix.Sbr.OsAgent.Infrastructure.Utils.CLIParser;
using Tallatix.Sbr.OsAgent.Providers.Configuration;

namespace Tallatix.Sbr.OsAgent.Tests;

/// <summary>
/// The command line as Program runs it: help, version, GUID, start-up migration and logging.
/// </summary>
public class CommandLineTests
{
    [Fact]
    public async Task Help_PrintsEveryOptionAndCommand()
    {
        TestEnvironment.NewDataPath();
        var (exitCode, output, _) = await TestEnvironment.RunAsync("--help");

        Assert.Equal(0, exitCode);
        // The help text must carry each option with its value placeholders exactly as written
        // here.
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
        // The version line starts with "osac" followed by three dot-separated numbers.
        Assert.Matches(@"^osac \d+\.\d+\.\d+", output);
    }

    [Fact]
    public async Task Guid_OnFreshDataFolder_SaysNotSetOnStderr_AndWithConfiguration_PrintsIt()
    {
        TestEnvironment.NewDataPath();
        var fresh = await TestEnvironment.RunAsync("--guid");
        // When unregistered, stdout stays empty and the message goes to stderr, yet the exit code
        // is still 0.
        Assert.Equal((0, "", "GUID is not set yet"), (fresh.ExitCode, fresh.Out, fresh.Error.Trim()));

        // Writes a configuration with a GUID into the current data folder, so the next run has a
        // GUID to print.
        ConfigurationProvider.Load().SetAgentCredentials("https://127.0.0.1:15900", "agent-guid", "secret", "box");
        var registered = await TestEnvironment.RunAsync("--guid");
        Assert.Equal("agent-guid", registered.Out.Trim());
    }

    [Fact]
    public async Task NoArgument_OnUnregisteredAgent_PrintsNotRegisteredAndUsage()
    {
        TestEnvironment.NewDataPath();
        // Runs with no arguments at all.
        var (exitCode, output, _) = await TestEnvironment.RunAsync();

        Assert.Equal(0, exitCode);
        Assert.StartsWith("The agent is not registered to any server", output);
        Assert.Contains("--register", output);
    }

    /// <summary>
    /// Each case gives the expected stderr line, then the arguments. -r with only a login lacks the
    /// node address it requires, and -m is given three values.
    /// </summary>
    [Theory]
    [InlineData("Unknown parameter '--bogus'", "--bogus")]
    [InlineData("Missing values for parameter '--register'", "-r", "admin")]
    [InlineData("Too many values for parameter '--rename'", "-m", "admin", "secret", "extra")]
    public async Task WrongArguments_PrintMessageOnStderrAndUsage_ExitOne(string message, params string[] args)
    {
        TestEnvironment.NewDataPath();
        var (exitCode, output, error) = await TestEnvironment.RunAsync(args);

        // Wrong arguments exit with 1, print the message on stderr and print the usage on stdout.
        Assert.Equal(1, exitCode);
        Assert.Equal(message, error.Trim());
        Assert.Contains("--register", output);
    }

    [Fact]
    public void Parser_FillsOptionalPasswordOnlyFromValuesBeyondTheRequiredOnes()
    {
        // -r takes a login, an optional password and a node address. With two values the password
        // stays null: "admin" becomes the login and the URL the node address, while -n supplies
        // the name.
        var withoutPassword = CliParser<CliCommands>.ParseArguments(["-r", "admin", "https://node:15900", "-n", "box"]);
        // -e with four values fills every slot: GUID, login, password and node address.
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
        // Writes a configuration on port 8585, then moves it to the undotted file name beside an
        // empty undotted database file.
        ConfigurationProvider.Load().SetAgentCredentials("https://127.0.0.1:8585", "agent-guid", "secret", "box");
        File.Move(ConfigurationProvider.GetFilename(), Path.Combine(dataPath, "sbr-osagent.cfg"));
        File.WriteAllText(Path.Combine(dataPath, "sbr-osagent.db"), "");

        // Any run, even --version, performs the migration at start-up.
        await TestEnvironment.RunAsync("--version");

        // Only the two dotted files remain, so the old files were renamed rather than copied.
        Assert.Equal([".sbr-osagent.cfg", ".sbr-osagent.db"], Directory.GetFiles(dataPath).Select(Path.GetFileName).Order());
        // The port moves from 8585 to 15900, and the rest of the address is kept.
        Assert.Equal("https://127.0.0.1:15900", ConfigurationProvider.Load().ServerAddress);
    }

    /// <summary>
    /// Starts the built agent as a process of its own on the given folders, with its stdout read
    /// into output.
    /// </summary>
    private static Process StartAgent(string dataPath, string logPath, StringBuilder output, params string[] args)
    {
        // The agent runs from its own build output (bin/<configuration>/<framework>): the copy beside
        // the tests lacks the packages that the tests take from ASP.NET Core instead.
        var bin = Path.GetRelativePath(Path.Combine(AppContext.BaseDirectory, "../../.."), AppContext.BaseDirectory);
        // Redirects both streams: stdout goes into output, while stderr is read and dropped so the
        // child never stalls on a full pipe.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // Five levels up from the test binaries lies the folder holding 001_TallatixSbrOsAgent.
        // bin then selects the same configuration and framework folder inside that project.
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "../../../../../001_TallatixSbrOsAgent", bin, "sbr-osagent.dll"));
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        // The data and log folders reach the agent through these environment variables.
        start.Environment["OS_AGENT_DATA_PATH"] = dataPath;
        start.Environment["OS_AGENT_LOG_PATH"] = logPath;
        // A killed process can't remove its diagnostic pipes from the temp directory, so it makes none.
        start.Environment["DOTNET_EnableDiagnostics"] = "0";
        var process = Process.Start(start)!;
        // Lines arrive on another thread, so appends lock output, and every reader locks it too.
        process.OutputDataReceived += (_, line) => { lock (output) output.AppendLine(line.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    [Fact]
    public async Task Logging_ServiceReadsProperties_LogsToConsole_RollsTodaysFullLogAndZipsIt()
    {
        await using var server = await StandIn.StartAsync();
        var dataPath = Directory.CreateDirectory(Path.Combine(TestEnvironment.RunPath, "logging", "data")).FullName;
        var logPath = Directory.CreateDirectory(Path.Combine(TestEnvironment.RunPath, "logging", "logs")).FullName;
        // Sets a 1 MB file size limit and up to five files. Console logging is turned on so the
        // test can see when the service has started.
        File.WriteAllLines(Path.Combine(dataPath, "osagent.properties"),
            ["osagent.logs.console=true", "osagent.logs.filesizelimitmb=1", "osagent.logs.filecount=5"]);
        // Registers first with login, password and the server's URL, waiting at most 60 seconds.
        using (var register = StartAgent(dataPath, logPath, new StringBuilder(), "-r", "admin", "secret", server.Url))
        {
            await register.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
            Assert.Equal(0, register.ExitCode);
        }
        // Builds today's log name from the local date, as osagentYYYYMMDD.log.
        var today = Path.Combine(logPath, $"osagent{DateTime.Now:yyyyMMdd}.log");
        // 1,100,000 bytes puts today's log past the 1 MB limit before the service starts.
        File.AppendAllText(today, new string('x', 1_100_000) + Environment.NewLine);

        // Runs the service until its start line is on the console, then a few seconds more so that
        // the hook's background zip can finish.
        async Task RunServiceAsync()
        {
            var console = new StringBuilder();
            using var service = StartAgent(dataPath, logPath, console);
            try
            {
                await ServiceFixture.Eventually(() =>
                {
                    // The line containing [INF] [APP] osac marks the start. The lock matches the
                    // one in StartAgent's handler.
                    lock (console) return Task.FromResult(console.ToString().Contains("[INF] [APP] osac") ? "started" : null);
                });
                await Task.Delay(TimeSpan.FromSeconds(3));
            }
            finally
            {
                // Kills the service with any child processes and waits for it to exit, so the
                // second run starts only after the first has ended.
                service.Kill(entireProcessTree: true);
                await service.WaitForExitAsync();
            }
        }

        // A start with today's log past the limit opens two files at once (today's, then _001), and
        // the hook skips a zip while another of its runs goes on: the full log may be zipped only when
        // the next start opens _001.
        await RunServiceAsync();
        await RunServiceAsync();

        // The second start's lines go to _001, the file opened once today's log was full.
        Assert.Contains("[INF] [APP] osac", File.ReadAllText(Path.ChangeExtension(today, null) + "_001.log"));
        using var archive = ZipFile.OpenRead(Path.ChangeExtension(today, "zip"));
        // The zip holds one entry, today's log, and a length over 1,100,000 shows the full file
        // was archived.
        Assert.Equal((Path.GetFileName(today), true), (archive.Entries.Single().Name, archive.Entries.Single().Length > 1_100_000));
    }
}
