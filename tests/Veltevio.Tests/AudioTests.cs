using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Text.Json;

namespace Veltevio.Tests;

/// <summary>Relay and two agents: the host's sound (the stand-in's tone) on the viewer's page.</summary>
public class AudioTests
{
    private static JsonElement Session(JsonElement state) => state.GetProperty("activeSessions")[0];

    private static bool IsAudio(WebSocketMessageType type, byte[] data, out byte[] packet)
    {
        packet = [];
        var message = type == WebSocketMessageType.Text ? JsonDocument.Parse(data).RootElement : default;
        if (message.ValueKind != JsonValueKind.Object || message.GetProperty("type").GetString() != "audio") return false;
        packet = message.GetProperty("data").GetProperty("packetBase64").GetBytesFromBase64();
        return true;
    }

    /// <summary>
    /// Returns after 1.5 s without audio (the tone sends every 20 ms), the read still waiting for
    /// the next message; fails when that does not happen within 15 s.
    /// </summary>
    private static async Task<Task> WaitForSilenceAsync(ClientWebSocket page)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (true)
        {
            var next = AgentHarness.ReceiveUntilAsync(page, (type, data) => IsAudio(type, data, out _));
            if (await Task.WhenAny(next, Task.Delay(1500)) != next) return next;
            await next;
            Assert.True(DateTime.UtcNow < deadline, "L'audio non si è fermato.");
        }
    }

    [Fact]
    public async Task ViewerPageHearsTheHostToneWhileAudioIsOnAndAllowed()
    {
        await using var relay = await RelayHarness.StartAsync();
        await using var viewer = await AgentHarness.StartAsync("viewer");
        await using var host = await AgentHarness.StartAsync("host");
        var sessionId = await AgentHarness.OpenSessionAsync(relay, viewer, host, new { });
        using var page = await viewer.ConnectUiSocketAsync();
        byte[] packet = [];
        await AgentHarness.ReceiveUntilAsync(page, (type, data) => IsAudio(type, data, out packet));

        // Read as the page does: [seq:8 BE][sampleRate:4 BE][channels:2 BE][bits:2 BE][16-bit LE
        // interleaved samples]. The stand-in's tone: 48 kHz stereo, a 440 Hz sine of amplitude
        // 8000, which obeys s[n+1] + s[n-1] = 2cos(w)s[n].
        Assert.Equal((48000, 2, 16), (BinaryPrimitives.ReadInt32BigEndian(packet.AsSpan(8)),
            BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(12)), BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(14))));
        Assert.Equal(0, (packet.Length - 16) % 4);
        var left = Enumerable.Range(0, (packet.Length - 16) / 4).Select(i => BinaryPrimitives.ReadInt16LittleEndian(packet.AsSpan(16 + i * 4))).ToArray();
        Assert.InRange(left.Max(s => Math.Abs((int)s)), 7900, 8000);
        var twoCos = 2 * Math.Cos(2 * Math.PI * 440 / 48000);
        Assert.All(Enumerable.Range(1, left.Length - 2), n => Assert.InRange(left[n + 1] + left[n - 1] - twoCos * left[n], -3, 3));

        await viewer.PostAsync("api/sessions/audio", new { sessionId, enabled = false });
        await host.WaitForStateAsync(s => !Session(s).GetProperty("audioEnabled").GetBoolean());
        var resumed = await WaitForSilenceAsync(page);
        await viewer.PostAsync("api/sessions/audio", new { sessionId, enabled = true });
        await resumed;

        // Revoked on the host while the viewer keeps audio on: only the host can silence the page.
        await host.PostAsync("api/sessions/permissions", new { sessionId, permissions = new { allowAudio = false } });
        await viewer.WaitForStateAsync(s => !Session(s).GetProperty("permissions").GetProperty("allowAudio").GetBoolean());
        await WaitForSilenceAsync(page);
    }
}
