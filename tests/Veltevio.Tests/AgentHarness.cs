using System.Net.Http.Json;
using System.Text.Json;
using Veltevio.Host.Agent;
using Veltevio.Host.Bridge;

namespace Veltevio.Tests;

/// <summary>
/// One agent as the program starts it: a profile in a temp folder, the local interface on a free
/// loopback port, then Start. Discovery ports are per agent, so parallel tests do not meet.
/// </summary>
public sealed class AgentHarness : IAsyncDisposable
{
    private static int _nextDiscoveryPort = 47000 + Environment.ProcessId % 500 * 20;

    public string ProfileDirectory { get; } = Path.Combine(Path.GetTempPath(), "veltevio-tests", Guid.NewGuid().ToString("N"));
    public VeltevioAgentRuntime Agent { get; }
    public LocalUiServer Ui { get; }
    public HttpClient Http { get; }

    private AgentHarness(string profileName, int[] discoveryPorts)
    {
        Agent = new VeltevioAgentRuntime(ProfileDirectory, profileName, customDiscoveryPorts: discoveryPorts);
        Ui = new LocalUiServer(Agent);
        Http = new HttpClient();
    }

    public static async Task<AgentHarness> StartAsync(string profileName = "default", int[]? discoveryPorts = null)
    {
        var harness = new AgentHarness(profileName, discoveryPorts ?? [Interlocked.Increment(ref _nextDiscoveryPort)]);
        await harness.Ui.StartAsync();
        harness.Http.BaseAddress = new Uri($"http://127.0.0.1:{harness.Ui.Port}/");
        harness.Http.DefaultRequestHeaders.Add("X-Veltevio-Token", harness.Ui.AuthToken);
        harness.Agent.Start();
        return harness;
    }

    public async Task<JsonElement> GetStateAsync() => await Http.GetFromJsonAsync<JsonElement>("api/state");

    public async Task<JsonElement> PostAsync(string path, object body)
    {
        using var response = await Http.PostAsJsonAsync(path, body);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await Ui.DisposeAsync();
        await Agent.DisposeAsync();
        try { Directory.Delete(ProfileDirectory, true); } catch { }
    }
}
