using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using Tallatix.Sbr.Stubs.OsServer;

// The agent reads its folders from environment variables and writes to the console, both
// process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tallatix.Sbr.OsAgent.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// This run's folder in the temp directory: every folder a test makes goes below it, and it is
    /// removed when the run ends. The test platform gives that removal only a moment, so tests
    /// remove their large files themselves.
    /// </summary>
    public static readonly string RunPath = Path.Combine(Path.GetTempPath(), "sbr-osagent-tests-" + Guid.NewGuid().ToString("N"));

    public static readonly string LogPath = Path.Combine(RunPath, "logs");

    /// <summary>
    /// The logger is built once per process, so its folder is set before any test runs.
    /// </summary>
    [ModuleInitializer]
    internal static void SetLogPath()
    {
        Environment.SetEnvironmentVariable("OS_AGENT_LOG_PATH", LogPath);
        NewDataPath();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(RunPath, recursive: true);
    }

    /// <summary>
    /// Points the agent at a new, empty data folder and returns it.
    /// </summary>
    public static string NewDataPath()
    {
        var path = Path.Combine(RunPath, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        Environment.SetEnvironmentVariable("OS_AGENT_DATA_PATH", path);
        return path;
    }

    /// <summary>
    /// Runs the program as the command line does and returns its exit code, stdout and stderr.
    /// </summary>
    public static async Task<(int ExitCode, string Out, string Error)> RunAsync(params string[] args)
    {
        var (oldOut, oldError) = (Console.Out, Console.Error);
        using var output = new StringWriter();
        using var error = new StringWriter();
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            var exitCode = await Program.Main(args);
            return (exitCode, output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldError);
        }
    }
}

/// <summary>
/// The stand-in backup server on a free loopback port, with admin/secret as the admin credentials.
/// </summary>
public sealed class StandIn : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly string _dataPath;

    public string Url { get; }
    public HttpClient Http { get; }

    private StandIn(WebApplication app, string url, string dataPath)
    {
        _app = app;
        _dataPath = dataPath;
        Url = url;
        Http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true })
            { BaseAddress = new Uri(url) };
    }

    public static async Task<StandIn> StartAsync()
    {
        var dataPath = Path.Combine(TestEnvironment.RunPath, "server-" + Guid.NewGuid().ToString("N"));
        var app = OsServerApp.Build(["--urls", "https://127.0.0.1:0", "--AdminLogin", "admin", "--AdminPassword", "secret",
            "--DataPath", dataPath, "--Logging:LogLevel:Default", "Warning"]);
        await app.StartAsync();
        return new StandIn(app, app.Urls.First(), dataPath);
    }

    public async Task<System.Text.Json.Nodes.JsonNode> GetAsync(string path) =>
        System.Text.Json.Nodes.JsonNode.Parse(await Http.GetStringAsync(path))!;

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await _app.StopAsync();
        await _app.DisposeAsync();
        Directory.Delete(_dataPath, recursive: true);
    }
}
