using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Veltevio.Host.Platform;

namespace Veltevio.Tests;

/// <summary>
/// Remote control between two agents over the relay: the viewer's page speaks through /ui-ws and
/// the session routes, the host injects through its logging input backend and its overlay.
/// </summary>
public class RemoteControlTests
{
    private static JsonElement Session(JsonElement state) => state.GetProperty("activeSessions")[0];

    private static async Task<(RelayHarness Relay, AgentHarness Viewer, AgentHarness Host, string SessionId)> StartSessionAsync()
    {
        var relay = await RelayHarness.StartAsync();
        var viewer = await AgentHarness.StartAsync("viewer");
        var host = await AgentHarness.StartAsync("host");
        return (relay, viewer, host, await AgentHarness.OpenSessionAsync(relay, viewer, host, new { }));
    }

    private static async Task<ClientWebSocket> OpenPageSocketAsync(AgentHarness agent)
    {
        var ws = new ClientWebSocket();
        // The page socket authenticates with the UI token in the query string.
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{agent.Ui.Port}/ui-ws?token={agent.Ui.AuthToken}"), CancellationToken.None);
        return ws;
    }

    private static Task SendJsonAsync(ClientWebSocket ws, object message) =>
        ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>The page's binary mouse move: "UIM", 1, id length, monitor 0, x, y (u16 BE), session id.</summary>
    private static Task SendMouseMoveAsync(ClientWebSocket ws, string sessionId, double x, double y)
    {
        // Layout is a 10-byte header, then the id. packet[5], the monitor, stays 0.
        var packet = new byte[10 + sessionId.Length];
        "UIM\u0001"u8.CopyTo(packet);
        packet[4] = (byte)sessionId.Length;
        // The position is scaled to 0-65535 and rounded: 0.75 gives 49151, and 0.5 gives 32768
        // because 32767.5 rounds to even.
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(6), (ushort)Math.Round(x * 65535));
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(8), (ushort)Math.Round(y * 65535));
        // ASCII is one byte per character, so the id fits the length in packet[4] only when it is
        // all ASCII.
        Encoding.ASCII.GetBytes(sessionId, packet.AsSpan(10));
        return ws.SendAsync(packet, WebSocketMessageType.Binary, true, CancellationToken.None);
    }

    private static object Input(string sessionId, object input) => new { type = "input", data = new { sessionId, input } };

    private static InjectedInputEvent[] Injected(AgentHarness host) => ((LoggingInputBackend)host.Agent.InputInjector.Backend).Events;

    /// <summary>Reads the page socket until a toast with this title arrives and returns its message.</summary>
    private static async Task<string> ReadToastAsync(ClientWebSocket ws, string title)
    {
        // On timeout the receive throws OperationCanceledException, which fails the test.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        // Text messages are assembled in this 1 MiB buffer.
        var buffer = new byte[1 << 20];
        while (true)
        {
            var length = 0;
            WebSocketReceiveResult result;
            do
            {
                result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer, length, buffer.Length - length), timeout.Token);
                // Binary frames (the picture) are skipped chunk by chunk.
                length = result.MessageType == WebSocketMessageType.Text ? length + result.Count : 0;
            } while (!result.EndOfMessage);

            // A binary message gives a default element whose kind is Undefined, so the check below
            // skips it.
            var message = result.MessageType == WebSocketMessageType.Text ? JsonDocument.Parse(buffer.AsMemory(0, length)).RootElement : default;
            if (message.ValueKind == JsonValueKind.Object && message.GetProperty("type").GetString() == "toast"
                && message.GetProperty("data").GetProperty("title").GetString() == title)
            {
                return message.GetProperty("data").GetProperty("message").GetString()!;
            }
        }
    }

    [Fact]
    public async Task PageInputLandsAtHostPixelsUntilHostRevokesInputAndHeldInputIsReleased()
    {
        var (relay, viewer, host, sessionId) = await StartSessionAsync();
        await using var _ = relay;
        await using var __ = viewer;
        await using var ___ = host;
        // Monitor 0's geometry turns normalized positions into the pixels the host should inject.
        var monitor = host.Agent.ScreenCapture.GetMonitors(false).Single(m => m.Index == 0);
        using var ws = await OpenPageSocketAsync(viewer);

        // The binary move's 16-bit position still lands on the exact pixel (0.75 of the width).
        await SendMouseMoveAsync(ws, sessionId, 0.75, 0.5);
        await SendJsonAsync(ws, Input(sessionId, new { kind = "mousedown", normX = 0.25, normY = 0.25, monitorIndex = 0, button = 2 }));
        await SendJsonAsync(ws, Input(sessionId, new { kind = "keydown", virtualKey = 0x41, keyCode = "KeyA" }));
        // All three inputs must be injected before their positions are checked.
        await host.WaitForStateAsync(_ => Injected(host).Any(e => e.Kind == "keydown") && Injected(host).Any(e => e is { Kind: "mousedown", Button: 2 })
            && Injected(host).Any(e => e.Kind == "mousemove" && e.Y == monitor.Y + monitor.Height / 2));
        var events = Injected(host);
        // Integer arithmetic: a monitor at X 0, 1920 wide, expects X 1440.
        Assert.Equal(monitor.X + monitor.Width * 3 / 4, events.First(e => e.Kind == "mousemove" && e.Y == monitor.Y + monitor.Height / 2).X);
        Assert.Contains(events, e => e is { Kind: "mousedown", Button: 2 } && e.X == monitor.X + monitor.Width / 4 && e.Y == monitor.Y + monitor.Height / 4);
        Assert.Contains(events, e => e is { Kind: "keydown", VirtualKey: 0x41 });

        await host.PostAsync("api/sessions/permissions", new { sessionId, permissions = new { allowInput = false } });
        // The held key and button were released before the permission request answered, so no wait
        // is needed.
        events = Injected(host);
        Assert.Contains(events, e => e is { Kind: "keyup", VirtualKey: 0x41 });
        Assert.Contains(events, e => e is { Kind: "mouseup", Button: 2 });
        await viewer.WaitForStateAsync(s => !Session(s).GetProperty("permissions").GetProperty("allowInput").GetBoolean());

        // The page loop relays in order; once the socket is closed the key below is on the relay,
        // and the chat sent after it reaches the host after it.
        await SendJsonAsync(ws, Input(sessionId, new { kind = "keydown", virtualKey = 0x42 }));
        // Closing and draining to the Close frame means the keydown above has left the page loop.
        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        try { while ((await ws.ReceiveAsync(new byte[65536], CancellationToken.None)).MessageType != WebSocketMessageType.Close) { } } catch (WebSocketException) { }
        // Any further injection after this count would be the refused key.
        var count = Injected(host).Length;
        await viewer.PostAsync("api/sessions/chat", new { targetId = sessionId, text = "dopo" });
        await host.WaitForStateAsync(s => Session(s).GetProperty("chatMessages").GetArrayLength() == 1);
        Assert.Equal(count, Injected(host).Length);
    }

    [Fact]
    public async Task PrivacyShieldFollowsViewerAndDropsWhenHostRevokesIt()
    {
        var (relay, viewer, host, sessionId) = await StartSessionAsync();
        await using var _ = relay;
        await using var __ = viewer;
        await using var ___ = host;

        await viewer.PostAsync("api/sessions/privacy", new { sessionId, enabled = true });
        await viewer.WaitForStateAsync(s => Session(s).GetProperty("privacyShieldActive").GetBoolean());
        Assert.True(Session(await host.GetStateAsync()).GetProperty("privacyShieldActive").GetBoolean());
        Assert.True(host.Agent.OverlayHost.IsPrivacyActive);

        await viewer.PostAsync("api/sessions/privacy", new { sessionId, enabled = false });
        await viewer.WaitForStateAsync(s => !Session(s).GetProperty("privacyShieldActive").GetBoolean());
        Assert.False(host.Agent.OverlayHost.IsPrivacyActive);

        await viewer.PostAsync("api/sessions/privacy", new { sessionId, enabled = true });
        await viewer.WaitForStateAsync(s => Session(s).GetProperty("privacyShieldActive").GetBoolean());
        using var ws = await OpenPageSocketAsync(viewer);
        await host.PostAsync("api/sessions/permissions", new { sessionId, permissions = new { allowPrivacyScreen = false } });
        // The host drops the shield as soon as the revocation is answered.
        Assert.False(host.Agent.OverlayHost.IsPrivacyActive);
        await viewer.WaitForStateAsync(s => !Session(s).GetProperty("privacyShieldActive").GetBoolean());
        await viewer.PostAsync("api/sessions/privacy", new { sessionId, enabled = true });
        // A new request is refused with a toast, and the shield stays off on both sides.
        Assert.Contains("non consentito", await ReadToastAsync(ws, "Schermo privacy"));
        Assert.False(host.Agent.OverlayHost.IsPrivacyActive);
        Assert.False(Session(await viewer.GetStateAsync()).GetProperty("privacyShieldActive").GetBoolean());
    }

    /// <summary>Off Windows the host's overlay shows each annotation as an "[overlay]" line on the console.</summary>
    [Fact]
    public async Task AnnotationIsRefusedOnceTheHostRevokesIt()
    {
        // Console output is process-wide; the finally restores it even when the test fails.
        var console = Console.Out;
        var log = new StringWriter();
        var writer = TextWriter.Synchronized(log);
        Console.SetOut(writer);
        // The synchronized writer locks itself, so reading under that lock sees whole lines.
        string Log() { lock (writer) return log.ToString(); }
        try
        {
            var (relay, viewer, host, sessionId) = await StartSessionAsync();
            await using var _ = relay;
            await using var __ = viewer;
            await using var ___ = host;
            var stroke = new { sessionId, annotation = new { action = "stroke", points = new[] { new { x = 0.1, y = 0.1 }, new { x = 0.2, y = 0.2 } } } };
            // Counts the overlay's lines for drawn annotations.
            int Drawn() => Log().Split('\n').Count(l => l.StartsWith("[overlay] annotazione sul monitor"));

            await viewer.PostAsync("api/sessions/annotation", stroke);
            await host.WaitForStateAsync(_ => Drawn() == 1);
            await host.PostAsync("api/sessions/permissions", new { sessionId, permissions = new { allowAnnotations = false } });
            // Revoking clears the annotations already drawn, with no wait needed.
            Assert.Contains("[overlay] annotazioni cancellate", Log());
            await viewer.WaitForStateAsync(s => !Session(s).GetProperty("permissions").GetProperty("allowAnnotations").GetBoolean());

            // The chat that follows on the same relay link is handled after the stroke.
            await viewer.PostAsync("api/sessions/annotation", stroke);
            await viewer.PostAsync("api/sessions/chat", new { targetId = sessionId, text = "dopo" });
            await host.WaitForStateAsync(s => Session(s).GetProperty("chatMessages").GetArrayLength() == 1);
            // The second stroke, handled before the chat, was not drawn.
            Assert.Equal(1, Drawn());
        }
        finally
        {
            Console.SetOut(console);
        }
    }

    [Fact]
    public async Task SasAnswerReachesViewerAndIsRefusedWithoutInput()
    {
        var (relay, viewer, host, sessionId) = await StartSessionAsync();
        await using var _ = relay;
        await using var __ = viewer;
        await using var ___ = host;
        using var ws = await OpenPageSocketAsync(viewer);

        await viewer.PostAsync("api/sessions/sas", new { sessionId });
        // The host's answer mentions VeltevioService.
        Assert.Contains("VeltevioService", await ReadToastAsync(ws, "Ctrl+Alt+Canc"));

        await host.PostAsync("api/sessions/permissions", new { sessionId, permissions = new { allowInput = false } });
        await viewer.PostAsync("api/sessions/sas", new { sessionId });
        // Without input permission the same request is refused.
        Assert.Contains("non è consentito", await ReadToastAsync(ws, "Ctrl+Alt+Canc"));
    }
}
