/*
 * Hosts a loopback-only HTTP and WebSocket server for the browser UI and forwards the agent
 * runtime's events to connected UI clients. The constructor fixes the auth token and subscribes to
 * the agent. StartAsync builds the request pipeline in this order: static files, then a gate that
 * checks Origin and token on /api/ paths and /ui-ws, then the endpoints. After the server starts,
 * the actually bound port is read back and passed to the agent's tunnels, so Port and LaunchUrl
 * are only meaningful once StartAsync has completed.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Veltevio.Host.Agent;
using Veltevio.Host.Service;

namespace Veltevio.Host.Bridge;

/// <summary>
/// Server HTTP/WebSocket locale su 127.0.0.1 per comunicare con la SPA.
/// </summary>
public sealed partial class LocalUiServer : IAsyncDisposable {
  public const int MaxUiWsMessageBytes = 16 * 1024 * 1024;
  private readonly VeltevioAgentRuntime _agent;
  /// <summary>
  /// Its emptiness is what HasConnectedUiClients reports to the agent.
  /// </summary>
  private readonly ConcurrentDictionary<string, UiClient> _uiClients = new();
  private WebApplication? _app;

  public string AuthToken { get; }
  public int Port { get; private set; }
  /// <summary>
  /// Port stays 0 until StartAsync reads the bound address. The gate accepts the query-string token
  /// when no X-Veltevio-Token header is sent.
  /// </summary>
  public string LaunchUrl => $"http://127.0.0.1:{Port}/?token={AuthToken}";

  public event System.Action<ServiceBridgeState>? SwitchedToServiceBridge;

  public LocalUiServer(VeltevioAgentRuntime agent, string? explicitToken = null) {
    _agent = agent;
    // 24 random bytes become 48 lowercase hex characters; a non-blank explicit token is used
    // instead, trimmed.
    AuthToken = string.IsNullOrWhiteSpace(explicitToken)
      ? Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant()
      : explicitToken.Trim();

    _agent.StateChanged += BroadcastStateSnapshot;
    _agent.ConsoleRestoreRequested += BroadcastRestoreWindow;
    // The lambda is evaluated on every call, so the agent sees the current client set rather than
    // a snapshot taken at construction.
    _agent.HasConnectedUiClients = () => !_uiClients.IsEmpty;
    _agent.ViewerBinaryFrameReceived += BroadcastBinaryPacket;
    _agent.ViewerBinaryCursorReceived += BroadcastBinaryPacket;
    _agent.ViewerAudioReceived += BroadcastViewerAudio;
    _agent.NotificationRaised += BroadcastToast;
  }

  public static bool IsAllowedOrigin(string? originHeader) {
    // A missing or blank Origin passes.
    if (string.IsNullOrWhiteSpace(originHeader)) return true;
    if (!Uri.TryCreate(originHeader.Trim(), UriKind.Absolute, out var uri)) return false;
    
    if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
        !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return false;
        
    return uri.IsLoopback;
  }

  public async Task StartAsync(int requestedPort = 0, CancellationToken ct = default) {
    var builder = WebApplication.CreateSlimBuilder();
    builder.Logging.ClearProviders();

    builder.Services.Configure<Microsoft.AspNetCore.Http.Features.FormOptions>(opts => {
      opts.MultipartBodyLengthLimit = 4L * 1024 * 1024 * 1024; // 4 GB
      opts.MemoryBufferThreshold = 64 * 1024; // 64 KB memory buffer, rest on disk
    });

    builder.WebHost.ConfigureKestrel(opts => {
      // This is 16 MiB above the 4 GiB multipart limit, so Kestrel lets through a full-size
      // multipart body plus its framing.
      opts.Limits.MaxRequestBodySize = 4L * 1024 * 1024 * 1024 + 16 * 1024 * 1024;
      // With the default port 0, the OS picks a free port, which is read back after start.
      opts.Listen(IPAddress.Loopback, requestedPort);
    });

    var app = builder.Build();
    app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(15) });

    var wwwRoot = ResolveWwwRoot();
    // The on-disk folder is used only if it has index.html; otherwise the embedded assets are
    // served.
    if (!string.IsNullOrEmpty(wwwRoot) && File.Exists(Path.Combine(wwwRoot, "index.html"))) {
      var provider = new PhysicalFileProvider(wwwRoot);
      app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = provider });
      app.UseStaticFiles(new StaticFileOptions { FileProvider = provider });
    } else {
      UseEmbeddedWwwRoot(app);
    }

    // Static-file middleware is registered earlier, so UI assets are served without a token. Only
    // /api/ and /ui-ws reach these checks.
    app.Use(async (ctx, next) => {
      var path = ctx.Request.Path.Value ?? string.Empty;
      if (path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase) ||
          path.Equals("/ui-ws", StringComparison.OrdinalIgnoreCase)) {
        
        var origin = ctx.Request.Headers.Origin.FirstOrDefault();
        if (!IsAllowedOrigin(origin)) {
          ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
          await ctx.Response.WriteAsJsonAsync(new { ok = false, message = "Origin non autorizzata." });
          return;
        }

        var headerToken = ctx.Request.Headers["X-Veltevio-Token"].FirstOrDefault();
        var queryToken = ctx.Request.Query["token"].FirstOrDefault();
        // The header wins when both are present; with neither, an empty string is validated.
        var providedToken = headerToken ?? queryToken ?? string.Empty;
        
        if (!IsValidToken(providedToken)) {
          ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
          await ctx.Response.WriteAsJsonAsync(new { message = "Token UI locale mancante o non valido." });
          return;
        }
      }
      await next();
    });

    MapEndpoints(app);

    await app.StartAsync(ct);
    // _app is assigned only after a successful start, so a failed start leaves it null.
    _app = app;

    var addresses = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>();
    var boundAddress = addresses?.Addresses.FirstOrDefault();
    if (boundAddress is not null && Uri.TryCreate(boundAddress, UriKind.Absolute, out var uri)) {
      Port = uri.Port;
      // The agent's tunnels receive this port, presumably so they can exclude the UI server's own
      // port as a local target.
      _agent.TcpTunnels.BlockedLocalTargetPort = Port;
    }
  }
}
