using System.Drawing;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Veltevio.Core.Transport;

namespace Veltevio.Tests;

/// <summary>Relay and two agents under the X display: the host's screen on the viewer's page.</summary>
public class RemoteViewTests
{
    /// <summary>
    /// Every FillSquare call goes through this X11 library, so these tests need a reachable X
    /// display on the machine that runs them.
    /// </summary>
    private const string LibX11 = "libX11.so.6";

    /// <summary>
    /// Each test opens exactly one session, so the first active session is the one under test.
    /// </summary>
    private static JsonElement Session(JsonElement state) => state.GetProperty("activeSessions")[0];

    /// <summary>
    /// The caller owns all three harnesses and disposes each one. The session opens without audio.
    /// </summary>
    private static async Task<(RelayHarness, AgentHarness Viewer, AgentHarness Host, string SessionId)> StartAsync()
    {
        var relay = await RelayHarness.StartAsync();
        var viewer = await AgentHarness.StartAsync("viewer");
        var host = await AgentHarness.StartAsync("host");
        return (relay, viewer, host, await AgentHarness.OpenSessionAsync(relay, viewer, host, new { allowAudio = false }));
    }

    /// <summary>The TDF2 frame of the next UIF packet of this session that matches.</summary>
    private static async Task<UnpackedTdf2Frame> NextFrameAsync(ClientWebSocket page, string sessionId, Func<UnpackedTdf2Frame, bool> match)
    {
        // A UIF packet is laid out as "UIF" in bytes 0-2, the session id's length in byte 4, and
        // the id from byte 10. The TDF2 frame follows the id, so a 36-character id puts the frame
        // at byte 46.
        UnpackedTdf2Frame frame = default;
        // Packets of other sessions, and packets that don't unpack, are skipped until one matches.
        await AgentHarness.ReceiveUntilAsync(page, (type, data) =>
            type == WebSocketMessageType.Binary && Encoding.ASCII.GetString(data, 0, 3) == "UIF"
            && Encoding.ASCII.GetString(data, 10, data[4]) == sessionId
            && TileDeltaFrameCodec.TryUnpackTdf2(data.AsSpan(10 + data[4]), out frame) && match(frame));
        return frame;
    }

    /// <summary>
    /// The stream is not disposed here, because the bitmap reads from it for as long as the bitmap
    /// lives.
    /// </summary>
    private static Bitmap Decode(byte[] jpeg) => new(new MemoryStream(jpeg));

    [Fact]
    public async Task HostScreenReachesTheViewerPageAsAckedKeyframeThenDeltasOfChangedTiles()
    {
        var (relay, viewer, host, sessionId) = await StartAsync();
        await using var _ = relay;
        await using var __ = viewer;
        await using var ___ = host;
        using var page = await viewer.ConnectUiSocketAsync();

        // A keyframe holds a single tile that spans the whole screen.
        var frame = await NextFrameAsync(page, sessionId, f => f.IsKeyframe);
        var monitor = (await host.GetStateAsync()).GetProperty("monitors")[0];
        using (var image = Decode(Assert.Single(frame.Tiles).JpegBytes))
        {
            Assert.Equal((frame.FullWidth, frame.FullHeight), (image.Width, image.Height));
            // Only the height is compared with the host's reported monitor.
            Assert.Equal(monitor.GetProperty("height").GetInt32(), image.Height);
        }
        // A positive latency on the host and a JPEG thumbnail on the viewer are the other visible
        // effects of the first frames.
        await host.WaitForStateAsync(s => Session(s).GetProperty("latencyMs").GetInt32() > 0);
        await viewer.WaitForStateAsync(s => s.GetProperty("recentSessions")[0].TryGetProperty("thumbnailDataUrl", out var t) && t.GetString()!.StartsWith("data:image/jpeg"));

        // A keyframe already asked for may carry a change; each try draws a square in the next
        // 64-pixel tile of the row at y 128 until a delta comes.
        var color = Color.FromArgb(0x80 | Environment.TickCount & 0x7F, 0x40, 0xC0);
        // The & binds tighter than the |, so red falls in 0x80..0xFF and varies with the tick
        // count. A tick count of 1000 gives 104 | 0x80 = 232, so the colour rarely matches what an
        // earlier run left on screen.
        int drawn = 0;
        do
        {
            // Tries 0 to 4 draw at x 12, 76, 140, 204 and 268, with y running from 140 to 180.
            // Each 40-pixel square therefore stays inside one 64-pixel tile of the row at y 128.
            FillSquare(drawn++ * 64 + 12, 140, color);
            frame = await NextFrameAsync(page, sessionId, _ => true);
        }
        while (frame.IsKeyframe && drawn < 5);

        Assert.False(frame.IsKeyframe);
        Assert.NotEmpty(frame.Tiles);
        foreach (var tile in frame.Tiles)
        {
            // A delta may only carry tiles that were painted: row 128, 64-aligned, and left of the
            // last square drawn.
            Assert.True(tile is { Y: 128, Width: 64, Height: 64 } && tile.X % 64 == 0 && tile.X < drawn * 64, $"{tile}");
            using var image = Decode(tile.JpegBytes);
            // Within the tile the square covers 12..52 on both axes, so (32, 32) lies inside it.
            var pixel = image.GetPixel(32, 32);
            // The summed channel gap allows up to 40 for JPEG loss.
            Assert.InRange(Math.Abs(pixel.R - color.R) + Math.Abs(pixel.G - color.G) + Math.Abs(pixel.B - color.B), 0, 40);
        }
    }

    [Fact]
    public async Task QualityModeAndMonitorChosenOnTheViewerApplyOnTheHost()
    {
        var (relay, viewer, host, sessionId) = await StartAsync();
        await using var _ = relay;
        await using var __ = viewer;
        await using var ___ = host;
        using var page = await viewer.ConnectUiSocketAsync();

        await viewer.PostAsync("api/sessions/quality", new { sessionId, qualityProfile = "fast" });
        await host.WaitForStateAsync(s => Session(s).GetProperty("qualityProfile").GetString() == "fast");
        // A change of quality profile must be delivered as a keyframe.
        Assert.True((await NextFrameAsync(page, sessionId, f => f.QualityProfile == "fast")).IsKeyframe);

        await viewer.PostAsync("api/sessions/mode", new { sessionId, mode = "files" });
        await host.WaitForStateAsync(s => Session(s).GetProperty("mode").GetString() == "files");

        // Choosing a monitor brings the desktop back, from a fresh keyframe.
        await viewer.PostAsync("api/sessions/monitor", new { sessionId, monitorIndex = 0 });
        await host.WaitForStateAsync(s => Session(s).GetProperty("mode").GetString() == "desktop");
        Assert.Equal(0, (await NextFrameAsync(page, sessionId, f => f.IsKeyframe)).MonitorIndex);
    }

    [Fact]
    public async Task RecordingToggledOnAndOffIsListedReadableAndDeletable()
    {
        var (relay, viewer, host, sessionId) = await StartAsync();
        await using var _ = relay;
        await using var __ = viewer;
        await using var ___ = host;
        // A square drawn before the recording that nothing changes later: every recorded frame
        // must still show it.
        var unchanged = Color.FromArgb(0x30, 0x80 | Environment.TickCount & 0x7F, 0x50);
        // The page is closed before recording starts, so recording does not depend on an open
        // viewer page.
        using (var page = await viewer.ConnectUiSocketAsync())
        {
            await NextFrameAsync(page, sessionId, f => f.IsKeyframe);
            // The square covers 652..692 by 460..500. Waiting for a tile that contains it means
            // the square is on screen before recording begins.
            FillSquare(652, 460, unchanged);
            await NextFrameAsync(page, sessionId, f => f.Tiles.Any(t => t.X <= 652 && t.X + t.Width >= 692 && t.Y <= 460 && t.Y + t.Height >= 500));
        }

        // Only the viewer can start a recording; the host's request is refused.
        Assert.False((await host.PostAsync("api/sessions/record", new { sessionId })).GetProperty("ok").GetBoolean());

        // The same route toggles recording: this first call starts it, and the call further down
        // stops it.
        var recordingId = (await viewer.PostAsync("api/sessions/record", new { sessionId })).GetProperty("recordingId").GetString();
        Assert.NotNull(recordingId);
        int FrameCount(JsonElement state) => state.GetProperty("recordings").EnumerateArray()
            .Where(r => r.GetProperty("recordingId").GetString() == recordingId).Select(r => r.GetProperty("frameCount").GetInt32()).FirstOrDefault();
        // The first recorded frame is the keyframe; the deltas are counted from here on.
        await viewer.WaitForStateAsync(s => FrameCount(s) > 0);

        // After the keyframe, a change elsewhere on the screen is recorded as a delta frame.
        var color = Color.FromArgb(0x80 | Environment.TickCount & 0x7F, 0xC0, 0x40);
        var recorded = FrameCount(await viewer.GetStateAsync());
        // The loop allows up to 50 tries 200 ms apart, about 10 seconds. The squares cycle over
        // the first five tiles of the row at y 300, away from the unchanged square.
        for (int drawn = 0; FrameCount(await viewer.GetStateAsync()) == recorded; drawn++)
        {
            Assert.True(drawn < 50, "Nessun frame delta registrato.");
            FillSquare(drawn % 5 * 64 + 12, 300, color);
            await Task.Delay(200);
        }

        var stopped = await viewer.PostAsync("api/sessions/record", new { sessionId });
        Assert.False(Session(stopped.GetProperty("state")).GetProperty("isRecording").GetBoolean());

        var recording = await viewer.Http.GetFromJsonAsync<JsonElement>($"api/recordings/{recordingId}");
        Assert.Equal(host.Id, recording.GetProperty("header").GetProperty("peerId").GetString());
        Assert.True(recording.GetProperty("frames").GetArrayLength() > 1);
        foreach (var frame in recording.GetProperty("frames").EnumerateArray())
        {
            using var image = Decode(Convert.FromBase64String(frame.GetProperty("jpegBase64").GetString()!));
            Assert.Equal(frame.GetProperty("width").GetInt32(), image.Width);
            // (672, 480) is the centre of the square drawn at 652, 460. Every frame, delta or not,
            // must decode to a full image that still shows that square.
            var pixel = image.GetPixel(672, 480);
            Assert.InRange(Math.Abs(pixel.R - unchanged.R) + Math.Abs(pixel.G - unchanged.G) + Math.Abs(pixel.B - unchanged.B), 0, 40);
        }

        var deleted = await viewer.PostAsync("api/recordings/delete", new { recordingId });
        Assert.True(deleted.GetProperty("deleted").GetBoolean());
        // Zero recordings remain because this agent was fresh and made only this one recording.
        Assert.Equal(0, deleted.GetProperty("state").GetProperty("recordings").GetArrayLength());
    }

    /// <summary>Draws a 40-pixel square straight onto the root window of the host's display.</summary>
    private static void FillSquare(int x, int y, Color color)
    {
        // A null name makes Xlib use the DISPLAY environment variable.
        var display = XOpenDisplay(IntPtr.Zero);
        Assert.NotEqual(IntPtr.Zero, display);
        var gc = XDefaultGC(display, 0);
        // The low 24 bits are passed as 0xRRGGBB, which gives the intended colour on a 24-bit
        // TrueColor visual.
        XSetForeground(display, gc, (nuint)(color.ToArgb() & 0xFFFFFF));
        XFillRectangle(display, XDefaultRootWindow(display), gc, x, y, 40, 40);
        // Closing the display flushes the queued fill, so no separate flush is needed.
        XCloseDisplay(display);
    }

    [DllImport(LibX11)] private static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport(LibX11)] private static extern IntPtr XDefaultRootWindow(IntPtr display);
    [DllImport(LibX11)] private static extern IntPtr XDefaultGC(IntPtr display, int screen);
    [DllImport(LibX11)] private static extern int XSetForeground(IntPtr display, IntPtr gc, nuint pixel);
    [DllImport(LibX11)] private static extern int XFillRectangle(IntPtr display, IntPtr drawable, IntPtr gc, int x, int y, uint w, uint h);
    [DllImport(LibX11)] private static extern int XCloseDisplay(IntPtr display);
}
