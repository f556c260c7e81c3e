/*
 * Pushes agent events to connected operator-UI WebSocket clients and serves the UI's static assets
 * from resources embedded in the assembly. Each broadcast method builds one message and starts a
 * send to every client without awaiting it. Each client's SendLock lets only one write run on its
 * socket at a time. The static-file middleware answers GET and HEAD for known embedded paths and
 * hands everything else to later handlers. DisposeAsync unhooks the agent handlers before stopping
 * and disposing the web application.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Veltevio.Core.Protocol;
using Veltevio.Core.Security;
using Veltevio.Host.Agent;

namespace Veltevio.Host.Bridge;

/// <summary>
/// Serves the operator UI (static files + WebSocket).
/// </summary>
public sealed partial class LocalUiServer : IAsyncDisposable
{
    /// <summary>
    /// Success replies carry a freshly built full state snapshot, serialized with the shared
    /// Veltevio JSON options.
    /// </summary>
    private IResult OkState() => TypedResults.Json(new { ok = true, state = _agent.BuildFullStateSnapshot() }, VeltevioJson.Options);
    private static IResult BadReq(string message) => TypedResults.BadRequest(new { ok = false, error = message });

    /// <summary>
    /// Any failure while reading or parsing the body is swallowed and yields default, which is null
    /// for reference types. Callers therefore see malformed JSON the same way as a missing body.
    /// </summary>
    private static async Task<T?> ReadJsonAsync<T>(HttpContext ctx)
    {
        try
        {
            using var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8);
            return VeltevioJson.Deserialize<T>(await reader.ReadToEndAsync());
        }
        catch
        {
            return default;
        }
    }

    private void BroadcastRestoreWindow()
    {
        if (_uiClients.IsEmpty)
            return;

        var message = new { type = "restore_window" };
        foreach (var client in _uiClients.Values)
        {
            _ = SendToClientAsync(client, message);
        }
    }

    /// <summary>
    /// The snapshot is built once per broadcast, but SendToClientAsync serializes it again for each
    /// client.
    /// </summary>
    private void BroadcastStateSnapshot()
    {
        if (_uiClients.IsEmpty)
            return;

        var message = new
        {
            type = "state",
            data = _agent.BuildFullStateSnapshot()
        };

        foreach (var client in _uiClients.Values)
        {
            _ = SendToClientAsync(client, message);
        }
    }

    /// <summary>
    /// The same byte array goes to every client, so it must not be changed while sends are pending.
    /// </summary>
    private void BroadcastBinaryPacket(byte[] packet)
    {
        if (_uiClients.IsEmpty)
            return;
        foreach (var client in _uiClients.Values)
            _ = SendBinaryToClientAsync(client, packet);
    }

    private void BroadcastViewerAudio(ViewerAudioEvent audio)
    {
        if (_uiClients.IsEmpty)
            return;
        var message = new { type = "audio", data = audio };
        foreach (var client in _uiClients.Values)
            _ = SendToClientAsync(client, message);
    }

    private sealed record UiSessionInputPacket(string SessionId, RemoteInputMessage Input);

    private void BroadcastToast(string title, string message)
    {
        if (_uiClients.IsEmpty)
            return;

        var payload = new { type = "toast", data = new { title, message, t = DateTimeOffset.UtcNow } };
        foreach (var client in _uiClients.Values)
        {
            _ = SendToClientAsync(client, payload);
        }
    }

    /// <summary>
    /// Sends are started by broadcasts and never awaited, so any exception is absorbed here rather
    /// than surfacing as an unobserved task fault.
    /// </summary>
    private static async Task SendBinaryToClientAsync(UiClient client, byte[] packet)
    {
        if (client.Socket.State != WebSocketState.Open)
            return;
        try
        {
            await client.SendLock.WaitAsync();
            try
            {
                // The socket is checked again after the lock is taken because it may have closed
                // while this send waited behind another.
                if (client.Socket.State == WebSocketState.Open)
                    await client.Socket.SendAsync(packet, WebSocketMessageType.Binary, true, CancellationToken.None);
            }
            finally
            {
                client.SendLock.Release();
            }
        }
        catch
        {
            // Ignore send failures to stale UI clients.
        }
    }

    private static async Task SendToClientAsync<T>(UiClient client, T message)
    {
        if (client.Socket.State != WebSocketState.Open)
            return;

        // Serialization and encoding happen before the lock is taken, so a slow socket only blocks
        // the send itself.
        var payload = VeltevioJson.Serialize(message);
        var buffer = Encoding.UTF8.GetBytes(payload);

        try
        {
            await client.SendLock.WaitAsync();
            try
            {
                if (client.Socket.State == WebSocketState.Open)
                {
                    await client.Socket.SendAsync(buffer, WebSocketMessageType.Text, endOfMessage: true, CancellationToken.None);
                }
            }
            finally
            {
                client.SendLock.Release();
            }
        }
        catch
        {
            // Ignore send failures to stale UI clients.
        }
    }

    /// <summary>
    /// The length check comes first; FixedTimeEquals then compares the ASCII bytes in time that
    /// doesn't depend on where the first mismatching byte is.
    /// </summary>
    private bool IsValidToken(string? candidate)
    {
        if (string.IsNullOrEmpty(candidate) || candidate.Length != AuthToken.Length)
            return false;
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(AuthToken),
            Encoding.ASCII.GetBytes(candidate));
    }

    /// <summary>
    /// The resource table is built once at startup, and each request then costs a single dictionary
    /// lookup.
    /// </summary>
    private static void UseEmbeddedWwwRoot(WebApplication app)
    {
        var asm = typeof(LocalUiServer).Assembly;
        var resourceLookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var resourceName in asm.GetManifestResourceNames())
        {
            var normalized = resourceName.Replace('\\', '/').TrimStart('/');
            if (!normalized.StartsWith("wwwroot/", StringComparison.OrdinalIgnoreCase))
                continue;
            // Backslashes become slashes and the prefix is stripped. For example,
            // "\wwwroot\css\site.css" becomes "wwwroot/css/site.css" and is then stored as
            // "/css/site.css". The lookup ignores case, so a request for "/CSS/Site.css" also
            // matches.
            var relative = "/" + normalized["wwwroot/".Length..].TrimStart('/');
            resourceLookup[relative] = resourceName;
        }

        var contentTypes = new Microsoft.AspNetCore.StaticFiles.FileExtensionContentTypeProvider();

        app.Use(async (ctx, next) =>
        {
            // Only GET and HEAD are served here; other methods go on to the API endpoints.
            if (!HttpMethods.IsGet(ctx.Request.Method) && !HttpMethods.IsHead(ctx.Request.Method))
            {
                await next();
                return;
            }

            var path = ctx.Request.Path.Value ?? "/";
            // API routes and the UI WebSocket path are never answered from embedded files, even if
            // a resource with a matching name exists.
            if (path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase)
                || path.Equals("/ui-ws", StringComparison.OrdinalIgnoreCase))
            {
                await next();
                return;
            }

            // A root request maps to "/index.html". Unknown paths fall through to later middleware
            // instead of receiving a 404 here.
            var relativePath = string.IsNullOrEmpty(path) || path == "/" ? "/index.html" : path;
            if (!resourceLookup.TryGetValue(relativePath, out var resourceName))
            {
                await next();
                return;
            }

            await using var stream = asm.GetManifestResourceStream(resourceName);
            if (stream is null)
            {
                await next();
                return;
            }

            if (!contentTypes.TryGetContentType(relativePath, out var contentType))
                contentType = "application/octet-stream";

            ctx.Response.ContentType = contentType;
            // The length is set from the resource stream, so a HEAD response reports the size
            // while skipping the body copy below.
            ctx.Response.ContentLength = stream.Length;
            if (HttpMethods.IsGet(ctx.Request.Method))
                await stream.CopyToAsync(ctx.Response.Body, ctx.RequestAborted);
        });
    }

    /// <summary>
    /// Two folders are tried in turn. The first is three levels above the base directory, and it is
    /// used only if both the project file and index.html are present there. The second is a wwwroot
    /// folder beside the binaries. If neither has index.html, an empty string is returned.
    /// </summary>
    private static string ResolveWwwRoot()
    {
        var repoRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", ".."));
        var candidate = Path.Combine(repoRoot, "wwwroot");
        if (File.Exists(Path.Combine(repoRoot, "Veltevio.Host.csproj"))
            && File.Exists(Path.Combine(candidate, "index.html")))
            return candidate;

        var beside = Path.Combine(AppContext.BaseDirectory, "wwwroot");
        if (File.Exists(Path.Combine(beside, "index.html")))
            return beside;

        return string.Empty;
    }

    public async ValueTask DisposeAsync()
    {
        // The same method group is detached from both the frame event and the cursor event,
        // matching how both deliver binary packets.
        _agent.StateChanged -= BroadcastStateSnapshot;
        _agent.ConsoleRestoreRequested -= BroadcastRestoreWindow;
        _agent.ViewerBinaryFrameReceived -= BroadcastBinaryPacket;
        _agent.ViewerBinaryCursorReceived -= BroadcastBinaryPacket;
        _agent.ViewerAudioReceived -= BroadcastViewerAudio;
        _agent.NotificationRaised -= BroadcastToast;
        // _app is set to null after disposal, so a second DisposeAsync call only repeats the event
        // unhooking.
        if (_app is not null)
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
            _app = null;
        }
    }

    private sealed class UiClient
    {
        public required string Id { get; init; }
        public required WebSocket Socket { get; init; }
        /// <summary>
        /// A count of 1 makes the semaphore a per-socket async mutex, because a WebSocket cannot
        /// run two sends at once.
        /// </summary>
        public SemaphoreSlim SendLock { get; } = new(1, 1);
    }

    private sealed record UpdateSettingsDto(
        string? RelayUrl,
        string? DefaultQuality,
        string? RosterViewMode,
        SessionPermissions? DefaultInteractivePermissions,
        string? UiLanguage = null);
    private sealed record UpdateIdentityDto(string? Alias, string? DisplayName);
    private sealed record UpdateUnattendedDto(bool Enabled, string Password, SessionPermissions Permissions);
    /// <summary>
    /// Fields left out of the JSON take the defaults listed here, so remembering the password and
    /// skipping the saved password are both off unless the request sets them.
    /// </summary>
    private sealed record ConnectSessionDto(
        string Target,
        string Mode,
        string? UnattendedPassword,
        bool RememberPassword = false,
        bool SkipSavedPassword = false,
        string? ReplaceRequestId = null);
}
