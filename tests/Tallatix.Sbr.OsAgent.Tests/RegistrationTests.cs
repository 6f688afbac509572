/*
 * Runs Program.Main with the registration options against a StandIn server. xUnit starts that
 * server before each test and disposes it after. Each test first points the agent at a new empty
 * data folder, so configurations never carry over between tests. Exit codes and console text come
 * from TestEnvironment.RunAsync. The stored state is read back through ConfigurationProvider.Load
 * and the server's /stub/agents listing.
 */
using Tallatix.Sbr.OsAgent.Providers.Configuration;

namespace Tallatix.Sbr.OsAgent.Tests;

/// <summary>
/// Register, re-register and rename through the command line against the stand-in server.
/// </summary>
public class RegistrationTests : IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync, which runs before each test, so it is null only during construction.
    /// </summary>
    private StandIn _server = null!;

    public async Task InitializeAsync() => _server = await StandIn.StartAsync();

    public async Task DisposeAsync() => await _server.DisposeAsync();

    [Fact]
    public async Task Register_StoresIdentityAndPinnedCertificate_AndServerListsAgent()
    {
        var dataPath = TestEnvironment.NewDataPath();

        var (exitCode, output, _) = await TestEnvironment.RunAsync("-r", "admin", "secret", _server.Url, "-n", "box1");

        Assert.Equal((0, "The agent is successfully registered on the server"), (exitCode, output.Trim()));
        var configuration = ConfigurationProvider.Load();
        // Single also asserts that this fresh server lists exactly one agent.
        var agent = (await _server.GetAsync("/stub/agents")).AsArray().Single()!;
        Assert.Equal(((string?)agent["guid"], "box1", _server.Url), (configuration.AgentGuid, (string?)agent["name"], configuration.ServerAddress));
        Assert.True(configuration.IsRegistered && configuration.IsServerCertificateSet);
        // The name must not appear as plain text in the stored configuration file.
        Assert.DoesNotContain("box1", File.ReadAllText(Path.Combine(dataPath, ".sbr-osagent.cfg")));
        // The --guid option must print the same GUID that the configuration holds.
        Assert.Equal(configuration.AgentGuid, (await TestEnvironment.RunAsync("--guid")).Out.Trim());
    }

    /// <summary>
    /// A process whose name holds an X, such as a virtual framebuffer, is no display server.
    /// </summary>
    [Fact]
    public async Task Register_WhileAProcessNamedWithAnXRuns_ReportsServer()
    {
        TestEnvironment.NewDataPath();
        var program = Path.Combine(TestEnvironment.RunPath, "Xvfb");
        // The sleep binary is copied under that name so that a process called Xvfb runs for 60
        // seconds during registration.
        File.Copy("/bin/sleep", program, overwrite: true);
        using var process = System.Diagnostics.Process.Start(program, "60");
        try
        {
            await TestEnvironment.RunAsync("-r", "admin", "secret", _server.Url, "-n", "box1");
        }
        finally
        {
            // Killed in finally, so the process does not outlive the test even when registration
            // throws.
            process.Kill();
        }

        Assert.Equal("Server", (string?)(await _server.GetAsync("/stub/agents"))[0]!["osVariant"]);
    }

    [Fact]
    public async Task Register_WithWrongPassword_ExitsFour_AndLeavesNoConfiguration_AndBadAddressExitsFive()
    {
        var dataPath = TestEnvironment.NewDataPath();

        // Registration is tried once with a wrong password and once with an address that is not a
        // URL.
        var (exitCode, _, error) = await TestEnvironment.RunAsync("-r", "admin", "wrong", _server.Url);
        var badAddress = await TestEnvironment.RunAsync("-r", "admin", "x", "notaurl");

        Assert.Equal((4, "Incorrect credentials"), (exitCode, error.Trim()));
        Assert.Equal(5, badAddress.ExitCode);
        // After both failed runs, the data folder holds no files at all.
        Assert.Empty(Directory.GetFiles(dataPath));
    }

    [Fact]
    public async Task ReRegister_KeepsGuid_StoresNewSecret_AndRenameChangesName()
    {
        TestEnvironment.NewDataPath();
        await TestEnvironment.RunAsync("-r", "admin", "secret", _server.Url, "-n", "box1");
        var registered = ConfigurationProvider.Load();

        // The -e option re-registers under the GUID just stored; -m then renames the agent with
        // the admin credentials.
        var reRegister = await TestEnvironment.RunAsync("-e", registered.AgentGuid, "admin", "secret", _server.Url);
        var rename = await TestEnvironment.RunAsync("-m", "admin", "secret", "-n", "box2");

        Assert.Contains("re-registered", reRegister.Out);
        Assert.Contains("renamed", rename.Out);
        var now = ConfigurationProvider.Load();
        Assert.Equal(registered.AgentGuid, now.AgentGuid);
        // Re-registration keeps the GUID but must store a different secret.
        Assert.NotEqual(registered.AgentSecret, now.AgentSecret);
        Assert.Equal(("box2", "box2"), (now.Name, (string?)(await _server.GetAsync("/stub/agents"))[0]!["name"]));
    }

    [Fact]
    public async Task Rename_NeedsRegistrationAndName()
    {
        TestEnvironment.NewDataPath();
        var unregistered = await TestEnvironment.RunAsync("-m", "admin", "secret", "-n", "box2");
        // Credentials are written straight into the configuration, so the second run sees a
        // registered agent and fails only on the missing name.
        ConfigurationProvider.Load().SetAgentCredentials(_server.Url, "guid", "secret", "box1");
        var withoutName = await TestEnvironment.RunAsync("-m", "admin", "secret");

        Assert.Equal((1, "Command is available only on registered agent"), (unregistered.ExitCode, unregistered.Error.Trim()));
        Assert.Equal((1, "Missing values for parameter '--name'"), (withoutName.ExitCode, withoutName.Error.Trim()));
    }
}
