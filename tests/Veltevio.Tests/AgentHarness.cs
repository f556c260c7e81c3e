using System.Net.Http.Json;
using System.Net.WebSockets;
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

    public string ProfileDirectory { get; }
    public VeltevioAgentRuntime Agent { get; }
    public LocalUiServer Ui { get; }
    public HttpClient Http { get; }

    private AgentHarness(string profileName, int[] discoveryPorts, string? updateManifestUrl, string? profileDirectory)
    {
        ProfileDirectory = profileDirectory ?? Path.Combine(Path.GetTempPath(), "veltevio-tests", Guid.NewGuid().ToString("N"));
        Agent = new VeltevioAgentRuntime(ProfileDirectory, profileName, customDiscoveryPorts: discoveryPorts, customUpdateManifestUrl: updateManifestUrl);
        Ui = new LocalUiServer(Agent);
        Http = new HttpClient();
    }

    /// <summary>
    /// beforeStart runs once the local interface answers and before the agent starts (relay,
    /// LAN beacons). profileDirectory, when given, is a folder the test has already filled.
    /// </summary>
    public static async Task<AgentHarness> StartAsync(string profileName = "default", int[]? discoveryPorts = null, string? updateManifestUrl = null, Func<AgentHarness, Task>? beforeStart = null, string? profileDirectory = null)
    {
        var harness = new AgentHarness(profileName, discoveryPorts ?? [Interlocked.Increment(ref _nextDiscoveryPort)], updateManifestUrl, profileDirectory);
        await harness.Ui.StartAsync();
        harness.Http.BaseAddress = new Uri($"http://127.0.0.1:{harness.Ui.Port}/");
        harness.Http.DefaultRequestHeaders.Add("X-Veltevio-Token", harness.Ui.AuthToken);
        if (beforeStart is not null)
        {
            await beforeStart(harness);
        }

        harness.Agent.Start();
        return harness;
    }

    public string Id => Agent.Identity.Id;

    public async Task<JsonElement> GetStateAsync() => await Http.GetFromJsonAsync<JsonElement>("api/state");

    /// <summary>
    /// Polls the state until the condition holds (15 s at most) and returns that state.
    /// </summary>
    public async Task<JsonElement> WaitForStateAsync(Func<JsonElement, bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (true)
        {
            var state = await GetStateAsync();
            if (condition(state))
            {
                return state;
            }

            Assert.True(DateTime.UtcNow < deadline, "Stato atteso non raggiunto: " + state);
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Points the agent at the relay through the settings route and waits until it is registered.
    /// </summary>
    public async Task ConnectToRelayAsync(RelayHarness relay)
    {
        await PostAsync("api/settings", new { relayUrl = relay.WsUrl });
        await WaitForStateAsync(s => s.GetProperty("relay").GetProperty("connected").GetBoolean());
    }

    public async Task<JsonElement> PostAsync(string path, object body)
    {
        using var response = await Http.PostAsJsonAsync(path, body);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Both agents on the relay. "connected" shows once the socket opens, before the relay has
    /// taken the registration, so the first waits until it sees the second online as a favorite:
    /// its own registration went before that lookup.
    /// </summary>
    public static async Task ConnectPairAsync(RelayHarness relay, AgentHarness first, AgentHarness second)
    {
        await first.ConnectToRelayAsync(relay);
        await second.ConnectToRelayAsync(relay);
        await first.PostAsync("api/favorites/toggle", new { id = second.Id });
        await first.WaitForStateAsync(s => s.GetProperty("remoteOnlineMap").TryGetProperty(second.Id, out var online) && online.GetBoolean());
    }

    /// <summary>
    /// Both agents on the relay; the viewer asks for a desktop session, the host approves it with
    /// these permissions. Returns the session id once both sides have it.
    /// </summary>
    public static async Task<string> OpenSessionAsync(RelayHarness relay, AgentHarness viewer, AgentHarness host, object permissions, string mode = "desktop")
    {
        await ConnectPairAsync(relay, viewer, host);
        await viewer.PostAsync("api/sessions/connect", new { target = host.Id, mode });
        var request = (await host.WaitForStateAsync(s => s.GetProperty("incomingRequests").GetArrayLength() == 1)).GetProperty("incomingRequests")[0];
        await host.PostAsync("api/incoming/respond", new { requestId = request.GetProperty("requestId").GetString(), approve = true, permissions });
        await host.WaitForStateAsync(s => s.GetProperty("activeSessions").GetArrayLength() == 1);
        return (await viewer.WaitForStateAsync(s => s.GetProperty("activeSessions").GetArrayLength() == 1))
            .GetProperty("activeSessions")[0].GetProperty("sessionId").GetString()!;
    }

    /// <summary>
    /// The page's socket: /ui-ws with the token in the query, as the page opens it.
    /// </summary>
    public async Task<ClientWebSocket> ConnectUiSocketAsync()
    {
        var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{Ui.Port}/ui-ws?token={Ui.AuthToken}"), CancellationToken.None);
        return socket;
    }

    /// <summary>
    /// Reads whole messages from the page's socket until one satisfies the condition (15 s at
    /// most) and returns it.
    /// </summary>
    public static async Task<byte[]> ReceiveUntilAsync(ClientWebSocket socket, Func<WebSocketMessageType, byte[], bool> condition)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        var buffer = new byte[1 << 16];
        while (true)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, timeout.Token);
                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);
            if (condition(result.MessageType, message.ToArray()))
            {
                return message.ToArray();
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await Ui.DisposeAsync();
        await Agent.DisposeAsync();
        try { Directory.Delete(ProfileDirectory, true); } catch { }
    }
}

/// <summary>
/// The relay stand-in, in this process, on a free loopback port.
/// </summary>
public sealed class RelayHarness : IAsyncDisposable
{
    private readonly Microsoft.AspNetCore.Builder.WebApplication _app;

    private RelayHarness(Microsoft.AspNetCore.Builder.WebApplication app, string baseUrl)
    {
        _app = app;
        BaseUrl = baseUrl;
    }

    public string BaseUrl { get; }
    public string WsUrl => BaseUrl.Replace("http://", "ws://") + "/ws";

    public static async Task<RelayHarness> StartAsync(params string[] args)
    {
        var app = Veltevio.Relay.Program.Create(["--urls", "http://127.0.0.1:0", .. args]);
        await app.StartAsync();
        return new RelayHarness(app, app.Urls.First().TrimEnd('/'));
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
