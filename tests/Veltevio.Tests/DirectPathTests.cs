using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Veltevio.Core.Protocol;
using Veltevio.Core.Security;
using Veltevio.Core.Transport;
using Veltevio.Host.Platform;

namespace Veltevio.Tests;

/// <summary>
/// The direct UDP path of a session: two agents and the relay on loopback, and the transport's
/// own rules (sealed datagrams, an unreachable peer).
/// </summary>
public class DirectPathTests
{
    private readonly record struct Frame(bool Direct, long Sequence);

    private static JsonElement Session(JsonElement state) => state.GetProperty("activeSessions")[0];

    private static bool HasMode(JsonElement state, string mode) =>
        state.GetProperty("activeSessions").GetArrayLength() == 1 && Session(state).GetProperty("transportMode").GetString() == mode;

    private static async Task<string> StartDirectSessionAsync(RelayHarness relay, AgentHarness viewer, AgentHarness host)
    {
        var sessionId = await AgentHarness.OpenSessionAsync(relay, viewer, host, new { });
        await host.WaitForStateAsync(s => HasMode(s, "P2P UDP") && Session(s).GetProperty("latencyMs").GetInt32() > 0);
        await viewer.WaitForStateAsync(s => HasMode(s, "P2P UDP"));
        return sessionId;
    }

    /// <summary>
    /// Opens a viewer page socket (the agent replays its last keyframe and asks the host for a new
    /// one) and reads it in the background: each UIF frame packet gives its direct flag and TDF2
    /// sequence.
    /// </summary>
    private static async Task<(ClientWebSocket Socket, ChannelReader<Frame> Frames)> OpenPageAsync(AgentHarness viewer)
    {
        var socket = await viewer.ConnectUiSocketAsync();
        var frames = Channel.CreateUnbounded<Frame>();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var m = await AgentHarness.ReceiveUntilAsync(socket, (type, m) => type == WebSocketMessageType.Binary && m is [(byte)'U', (byte)'I', (byte)'F', ..]);
                if (TileDeltaFrameCodec.TryUnpackTdf2(m[(10 + m[4])..], out var frame))
                {
                    frames.Writer.TryWrite(new Frame(m[5] == 1, frame.Sequence));
                }
            }
        });
        return (socket, frames.Reader);
    }

    /// <summary>The next frame that matches, or null when none comes within the time limit.</summary>
    private static async Task<Frame?> NextFrameAsync(ChannelReader<Frame> frames, Func<Frame, bool> match, double seconds = 15)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        try
        {
            await foreach (var frame in frames.ReadAllAsync(cts.Token))
            {
                if (match(frame)) return frame;
            }
        }
        catch (OperationCanceledException)
        {
        }

        return null;
    }

    /// <summary>Opens one more viewer page and waits for the first frame newer than the keyframe it replays.</summary>
    private static async Task<(ClientWebSocket, ChannelReader<Frame>, Frame)> OpenPageWithFreshFrameAsync(AgentHarness viewer)
    {
        var (socket, frames) = await OpenPageAsync(viewer);
        var replayed = (await NextFrameAsync(frames, _ => true))!.Value;
        return (socket, frames, (await NextFrameAsync(frames, f => f.Sequence > replayed.Sequence))!.Value);
    }

    /// <summary>The page's binary mouse move (UIM) to the middle of monitor 0.</summary>
    private static byte[] PageMouseMove(string sessionId) =>
        [.. "UIM"u8, 1, (byte)sessionId.Length, 0, .. PeerDirectUdpTransport.PackMouseMove(0, 0.5, 0.5)[1..], .. Encoding.ASCII.GetBytes(sessionId)];

    private static Task WaitForMouseMoveAsync(AgentHarness host) =>
        host.WaitForStateAsync(_ => ((LoggingInputBackend)host.Agent.InputInjector.Backend).Events.Any(e => e.Kind == "mousemove"));

    [Fact]
    public async Task SessionGoesDirectAndKeepsStreamingOverUdpWhenTheRelayDrops()
    {
        await using var relay = await RelayHarness.StartAsync();
        await using var viewer = await AgentHarness.StartAsync("viewer");
        await using var host = await AgentHarness.StartAsync("host");
        var sessionId = await StartDirectSessionAsync(relay, viewer, host);
        var (page, frames) = await OpenPageAsync(viewer);
        using var _ = page;
        Assert.NotNull(await NextFrameAsync(frames, f => f.Direct));

        await relay.DisposeAsync();
        await viewer.WaitForStateAsync(s => !s.GetProperty("relay").GetProperty("connected").GetBoolean());
        await page.SendAsync(PageMouseMove(sessionId), WebSocketMessageType.Binary, true, CancellationToken.None);
        await WaitForMouseMoveAsync(host);

        // Two more pages ask for keyframes: request, frame and ack can only travel as datagrams now.
        // The screen is still, so the host goes quiet; with two frames unacked it would keep
        // resending keyframes after its stall limit.
        var (second, _, fresh) = await OpenPageWithFreshFrameAsync(viewer);
        var (third, thirdFrames, _) = await OpenPageWithFreshFrameAsync(viewer);
        using var __ = second;
        using var ___ = third;
        Assert.True(fresh.Direct);
        for (var extra = 0; await NextFrameAsync(thirdFrames, _ => true, 2) is not null; extra++)
        {
            Assert.True(extra < 4, "Il host continua a inviare keyframe: gli ack non arrivano.");
        }

        Assert.True(HasMode(await host.GetStateAsync(), "P2P UDP"));
    }

    [Fact]
    public async Task LostDirectPathFallsBackToTheRelay()
    {
        await using var relay = await RelayHarness.StartAsync();
        await using var viewer = await AgentHarness.StartAsync("viewer");
        await using var host = await AgentHarness.StartAsync("host");
        var sessionId = await StartDirectSessionAsync(relay, viewer, host);
        var (page, frames) = await OpenPageAsync(viewer);
        using var _ = page;
        Assert.NotNull(await NextFrameAsync(frames, f => f.Direct));

        // UDP dies on the host: its socket closes, the peers stop hearing each other.
        var sessions = (System.Collections.IDictionary)typeof(Veltevio.Host.Agent.VeltevioAgentRuntime)
            .GetField("_sessions", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(host.Agent)!;
        var live = sessions.Values.Cast<object>().Single();
        var transport = (PeerDirectUdpTransport)live.GetType().GetProperty("P2pTransport")!.GetValue(live)!;
        ((Socket)typeof(PeerDirectUdpTransport).GetField("_socket", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(transport)!).Dispose();

        await host.WaitForStateAsync(s => HasMode(s, "Cloud Relay"));
        await viewer.WaitForStateAsync(s => HasMode(s, "Cloud Relay"));
        var (second, _, fresh) = await OpenPageWithFreshFrameAsync(viewer);
        using var __ = second;
        Assert.False(fresh.Direct);
        await second.SendAsync(PageMouseMove(sessionId), WebSocketMessageType.Binary, true, CancellationToken.None);
        await WaitForMouseMoveAsync(host);
    }

    [Fact]
    public async Task ForgedTamperedAndReplayedDatagramsAreDropped()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        using var receiverCipher = new SessionCipher(key);
        using var senderCipher = new SessionCipher(key);
        using var strangerCipher = new SessionCipher(RandomNumberGenerator.GetBytes(32));
        using var receiver = new PeerDirectUdpTransport(receiverCipher, null, true);
        var received = new ConcurrentQueue<byte>();
        receiver.DatagramReceived += (channel, payload) => received.Enqueue(payload[0]);
        var port = (await receiver.GatherCandidatesAsync(null, null, "s", "t", CancellationToken.None)).Single(c => c.Address == "127.0.0.1").Port;

        using var wire = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var genuine = senderCipher.EncryptP2pPacket([P2pDatagramChannels.MouseMove, 1]);
        var tampered = genuine.ToArray();
        tampered[^1] ^= 1;
        foreach (var packet in new[] { tampered, strangerCipher.EncryptP2pPacket([P2pDatagramChannels.MouseMove, 2]), genuine, genuine, senderCipher.EncryptP2pPacket([P2pDatagramChannels.MouseMove, 3]) })
        {
            await wire.SendAsync(packet, new IPEndPoint(IPAddress.Loopback, port));
        }

        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (received.Count < 2 && DateTime.UtcNow < deadline) await Task.Delay(20);
        Assert.Equal([1, 3], received.ToArray());
    }

    [Fact]
    public async Task UnreachablePeerLeavesTheSessionOnTheRelay()
    {
        using var cipher = new SessionCipher(RandomNumberGenerator.GetBytes(32));
        using var transport = new PeerDirectUdpTransport(cipher, null, true);
        using var silentPeer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        transport.AddRemoteCandidates(new P2pCandidateOfferMessage("peer", [new P2pEndpointCandidate("127.0.0.1", ((IPEndPoint)silentPeer.Client.LocalEndPoint!).Port, "host", 120)], 0));
        using var probeTime = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        await transport.StartAsync(probeTime.Token);

        // The candidate got probes but never answered: no direct path, so the callers use the relay.
        Assert.True(silentPeer.Available > 0);
        Assert.False(transport.IsDirectActive);
        Assert.False(transport.TrySendDatagram(P2pDatagramChannels.MouseMove, [0, 0, 0, 0, 0]));
        Assert.False(await transport.TrySendFramePacedAsync(new byte[5000], CancellationToken.None));

        // With the relay elsewhere, loopback is neither offered nor accepted.
        using var remoteRelay = new PeerDirectUdpTransport(cipher, null, false);
        Assert.DoesNotContain(await remoteRelay.GatherCandidatesAsync(null, null, "s", "t", CancellationToken.None), c => IPAddress.IsLoopback(IPAddress.Parse(c.Address)));
    }
}
