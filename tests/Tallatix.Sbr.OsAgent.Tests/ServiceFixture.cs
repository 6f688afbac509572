using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting;
using Tallatix.Sbr.OsAgent.Providers.Configuration;

namespace Tallatix.Sbr.OsAgent.Tests;

/// <summary>
/// The stand-in server, an agent registered with it on a data folder of its own, and the agent's
/// service (the host that Program builds) running against it.
/// </summary>
public sealed class ServiceFixture : IAsyncLifetime
{
    public StandIn Server { get; private set; } = null!;
    public IHost Host { get; private set; } = null!;
    public string DataPath { get; private set; } = null!;
    public string AgentGuid => ConfigurationProvider.Load().AgentGuid;

    public async Task InitializeAsync()
    {
        Server = await StandIn.StartAsync();
        DataPath = TestEnvironment.NewDataPath();
        var (exitCode, _, error) = await TestEnvironment.RunAsync("-r", "admin", "secret", Server.Url, "-n", "box1");
        Assert.True(exitCode == 0, error);
        Host = Program.CreateHost([]);
        await Host.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await Host.StopAsync();
        Host.Dispose();
        await Server.DisposeAsync();
    }

    /// <summary>
    /// Queues a task (NextTaskResponse JSON) for the agent and returns its GUID.
    /// </summary>
    public async Task<string> QueueAsync(string task)
    {
        var response = await Server.Http.PostAsync($"/stub/agents/{AgentGuid}/tasks", new StringContent(task, System.Text.Encoding.UTF8, "application/json"));
        return (string)JsonNode.Parse(await response.Content.ReadAsStringAsync())!["guid"]!;
    }

    /// <summary>
    /// Waits for the task's first reported state and returns what the stand-in recorded of it.
    /// </summary>
    public async Task<JsonNode> WaitForStateAsync(string taskGuid)
    {
        return await Eventually(async () =>
        {
            var task = await Server.GetAsync($"/stub/tasks/{taskGuid}");
            return task["states"]!.AsArray().Count > 0 ? task : null;
        });
    }

    public static async Task<T> Eventually<T>(Func<Task<T?>> probe, int seconds = 60) where T : class
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < deadline; await Task.Delay(200))
        {
            if (await probe() is { } result)
                return result;
        }
        throw new TimeoutException("The expected state was not reached");
    }
}
