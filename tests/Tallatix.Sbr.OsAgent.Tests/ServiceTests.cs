/*
 * Tests the running service through the shared ServiceFixture, whose server, agent and host all
 * the tests in this class share. Heartbeats are counted through the server's /stub/agents listing,
 * and task states are read through WaitForStateAsync. Tests that change shared state undo it in
 * finally blocks, so that later tests still see the fixture's agent and default toggles.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting;
using Tallatix.Sbr.OsAgent.Infrastructure.Helpers;

namespace Tallatix.Sbr.OsAgent.Tests;

/// <summary>
/// The service as the host joins App, HeartBeatService and TaskExecutor, against the stand-in.
/// </summary>
public class ServiceTests(ServiceFixture service) : IClassFixture<ServiceFixture>
{
    /// <summary>
    /// The heartbeat count of the first agent listed, which is the fixture's only agent.
    /// </summary>
    private async Task<int> HeartbeatsAsync() => (int)(await service.Server.GetAsync("/stub/agents"))[0]!["heartbeats"]!;

    [Fact]
    public async Task Start_SendsHeartbeat_AndStopSendsTheLastOne()
    {
        // The wait for a first heartbeat from the fixture's host makes the baseline count
        // reliable.
        await ServiceFixture.Eventually(async () => await HeartbeatsAsync() > 0 ? "sent" : null);
        var before = await HeartbeatsAsync();

        // A second host built from the same data folder, so its heartbeats count for the same
        // agent.
        using var host = Program.CreateHost([]);
        await host.StartAsync();
        await ServiceFixture.Eventually(async () => await HeartbeatsAsync() > before ? "sent" : null);
        await host.StopAsync();

        // At least two more heartbeats are expected: the one waited for after start, and the last
        // one sent when the host stops.
        Assert.True(await HeartbeatsAsync() >= before + 2);
    }

    [Fact]
    public async Task TaskListedRunningButNeverTaken_GetsTaskFailed_WithTheStoredDatabaseTimestamp()
    {
        // The toggle is turned off in finally, because the server is shared with the other tests.
        await service.Server.Http.PutAsync("/stub/feature-toggles/BackupTimestamp?enabled=true", null);
        var states = new List<JsonNode>();
        try
        {
            // The two GUIDs are new and never queued, so the agent sees them listed as running but
            // never took them.
            foreach (var ghost in new[] { Guid.NewGuid().ToString(), Guid.NewGuid().ToString() })
            {
                await service.Server.Http.PostAsync($"/stub/agents/{service.AgentGuid}/running-tasks/{ghost}", null);
                states.Add((await service.WaitForStateAsync(ghost))["states"]![0]!);
            }
        }
        finally
        {
            await service.Server.Http.PutAsync("/stub/feature-toggles/BackupTimestamp?enabled=false", null);
        }

        Assert.All(states, state => Assert.Equal("TaskFailed", (string?)state["type"]));
        Assert.NotNull(states[0]["agentDbTimestamp"]);
        // Both failures carry the same database timestamp.
        Assert.Equal((long)states[0]["agentDbTimestamp"]!, (long)states[1]["agentDbTimestamp"]!);
    }

    [Fact]
    public async Task QueuedTasks_AreTakenAndRun_EndingWithTheirFinalState()
    {
        var restore = await service.QueueAsync("""{"type":"Restore","rootGuid":"nothing","taskOptions":{"restoreMode":"Skip","restorePath":"/tmp"}}""");
        // A Backup task with no options must fail with error code 1, while the Restore of an
        // unknown root still reports Running first.
        var failing = await service.QueueAsync("""{"type":"Backup"}""");

        var restored = await service.WaitForStateAsync(restore);
        var failed = await service.WaitForStateAsync(failing);

        Assert.Equal("Running", (string?)restored["states"]![0]!["type"]);
        Assert.Equal("TaskFailed", (string?)failed["states"]![0]!["type"]);
        Assert.Equal(1, (int)failed["states"]![0]!["errorCodes"]![0]!["code"]!);
    }

    [Fact]
    public async Task SecondStart_WhileServiceRuns_ExitsTwo()
    {
        using var running = new AppSingleInstanceHelper();
        // A new helper in the test process reports false while the fixture's service runs, yet
        // Main must still refuse to start with exit code 2.
        Assert.False(running.IsRunning());

        // A broken guard would run the service until stopped, so the wait is bounded.
        var (exitCode, _, error) = await TestEnvironment.RunAsync().WaitAsync(TimeSpan.FromSeconds(60));

        Assert.Equal((2, "Service 'sbr-osagent' is already running"), (exitCode, error.Trim()));
    }

    [Fact]
    public async Task AgentUnknownToServer_StopsTheService()
    {
        // A separate server, so deleting its agent leaves the fixture's agent in place.
        await using var server = await StandIn.StartAsync();
        TestEnvironment.NewDataPath();
        try
        {
            // Registering here also sets this agent's configuration in the new data folder pointed
            // to just before.
            await TestEnvironment.RunAsync("-r", "admin", "secret", server.Url);
            using var host = Program.CreateHost([]);
            await host.StartAsync();
            var stopped = new TaskCompletionSource();
            // The task completes when the host starts stopping, which is the outcome the test
            // waits for.
            host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.Register(() => stopped.TrySetResult());

            // Deleted once the service holds its token, so that /tasks/next, not the login, refuses it.
            var agent = await ServiceFixture.Eventually(async () =>
                (await server.GetAsync("/stub/agents"))[0] is { } a && (int)a["heartbeats"]! > 0 ? (string?)a["guid"] : null);
            await server.Http.DeleteAsync($"/stub/agents/{agent}");

            // If the host has not started stopping within 30 seconds, WaitAsync throws and the
            // test fails.
            await stopped.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }
        finally
        {
            // The data path is pointed back at the fixture's folder, so later tests use the
            // fixture's agent again.
            Environment.SetEnvironmentVariable("OS_AGENT_DATA_PATH", service.DataPath);
        }
    }
}
