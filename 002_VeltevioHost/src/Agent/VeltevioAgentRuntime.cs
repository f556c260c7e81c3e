/*
 * Runs the host agent for one profile: it builds the services it owns from the profile directory,
 * keeps a relay WebSocket connection alive, and reports state to the UI through events and an
 * anonymous snapshot object. Start launches three background loops that share one cancellation
 * source. The connection loop connects, registers with a signed payload, asks for peer presence
 * and reads whole messages until the socket ends, then retries after 1.5 seconds. The presence
 * loop re-sends the lookup every 4 seconds while connected. An unexpected relay drop clears
 * pending requests and any session not carried by a direct P2P transport, and file-transfer
 * progress notifications are throttled with a trailing timer.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using Veltevio.Core.Discovery;
using Veltevio.Core.Files;
using Veltevio.Core.Network;
using Veltevio.Core.Protocol;
using Veltevio.Core.Security;
using Veltevio.Core.Storage;
using Veltevio.Core.Tunnel;
using Veltevio.Host.Native;
using Veltevio.Host.Service;
using Veltevio.Host.Update;
using Veltevio.Host.Vpn;

namespace Veltevio.Host.Agent;

public sealed partial class VeltevioAgentRuntime : IAsyncDisposable
{
    /// <summary>
    /// Upper bound per relay message: 16 * 1024 * 1024 = 16,777,216 bytes. A larger message is read
    /// and thrown away. Past four times this size (67,108,864 bytes) the receive loop closes the
    /// socket with MessageTooBig.
    /// </summary>
    public const int MaxRelayMessageBytes = 16 * 1024 * 1024;

    public string ProfileName { get; }
    public string ProfileDirectory { get; }
    public DeviceIdentity Identity { get; }
    public WorkspaceStore Workspace { get; }
    public UnattendedAuthManager UnattendedAuth { get; }
    public SavedCredentialsStore SavedCredentials { get; }
    public AppUpdateService Updater { get; }
    public LanDiscoveryService LanDiscovery { get; }
    public FileTransferService FileTransfers { get; }
    public TcpTunnelService TcpTunnels { get; }
    public ScreenCaptureService ScreenCapture { get; }
    public NativeInputInjector InputInjector { get; }
    public HostOverlayHost OverlayHost { get; }
    public WasapiLoopbackAudioSource AudioLoopback { get; }
    public IndustrialVpnService VpnService { get; }
    public VeltevioVirtualNicService VirtualNic { get; }

    /// <summary>
    /// Shown until the connection loop first runs. After that it is set to the ready text on
    /// connect and the reconnecting text on a drop.
    /// </summary>
    public string RelayStatusMessage { get; private set; } = "Connessione alla rete Veltevio...";
    public bool IsRelayConnected { get; private set; }

    public event Action? StateChanged;
    public event Action? ConsoleRestoreRequested;
    /// <summary>
    /// Asked only by OnOverlayOpenConsoleRequested. A null callback counts as no connected UI
    /// clients.
    /// </summary>
    public Func<bool>? HasConnectedUiClients { get; set; }
    public event Action<ViewerFrameEvent>? ViewerFrameReceived;
    public event Action<byte[]>? ViewerBinaryFrameReceived;
    public event Action<byte[]>? ViewerBinaryCursorReceived;
    public event Action<ViewerAudioEvent>? ViewerAudioReceived;
    public event Action<string, string>? NotificationRaised;

    // Strumenti di sincronizzazione e stato del modulo Host
    private readonly SemaphoreSlim _wsSendLock = new SemaphoreSlim(1, 1);
    private readonly SemaphoreSlim _vaultSyncLock = new SemaphoreSlim(1, 1);
    private readonly HttpClient _vaultHttp = new () { Timeout = TimeSpan.FromSeconds(25) };
    private ClientWebSocket? _relaySocket;
    /// <summary>
    /// Incoming, outgoing and live-session maps are keyed by id with OrdinalIgnoreCase, so ids that
    /// differ only in case share one entry. HandleRelayUnexpectedDisconnect clears or closes
    /// entries in all three.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingIncomingInternal> _incoming = new (StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, PendingOutgoingInternal> _outgoing = new (StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, LiveSessionInternal> _sessions = new (StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Put into the snapshot as remoteOnlineMap as is, not copied.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _peerOnlineMap = new (StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, TaskCompletionSource<FileChannelMessage>> _remoteFileWaiters = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> _remoteIcmpWaiters = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-key key agreement plus queued chat messages. On a relay drop each entry is removed and
    /// its Ecdh disposed.
    /// </summary>
    private readonly ConcurrentDictionary<string, (EphemeralKeyAgreement Ecdh, List<ChatWireMessage> MessageQueue)> _hostPendingEcdh = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Plain List guarded by locking on the list itself. BuildFullStateSnapshot copies it under
    /// that lock.
    /// </summary>
    private readonly List<SessionInvitePayload> _invitations = new();
    /// <summary>
    /// Non-null means the loops are running. Start returns early while it is set, and
    /// PauseForServiceHandoffAsync sets it back to null.
    /// </summary>
    private CancellationTokenSource? _runtimeCts;
    private Task? _connectionLoopTask;
    private Task? _presenceLoopTask;
    private Task? _teamVaultLoopTask;
    /// <summary>
    /// Stopwatch timestamp of the last transfer notification. It is read and written through
    /// Interlocked because progress events and the timer callback may run on different threads.
    /// </summary>
    private long _lastTransferNotifyTicks;
    /// <summary>
    /// Flag set to 0 or 1 with Interlocked. A value of 1 means a trailing notification is already
    /// armed on _transferTrailingTimer.
    /// </summary>
    private int _transferTrailingScheduled;
    private readonly Timer _transferTrailingTimer;
    private int _disposed;

    public VeltevioAgentRuntime(
        string profileDirectory,
        string profileName = "default",
        IInputBackend? customInputBackend = null,
        int[]? customDiscoveryPorts = null,
        string? customUpdateManifestUrl = null,
        bool? enableAutoUpdateChecks = null)
    {
        ProfileName = profileName;
        ProfileDirectory = profileDirectory;
        // Created before any store is built, so each of them can read and write inside it. The
        // call does nothing if the directory already exists.
        Directory.CreateDirectory(profileDirectory);

        Identity = DeviceIdentity.LoadOrCreate(profileDirectory, profileName);
        Workspace = new WorkspaceStore(profileDirectory);
        UnattendedAuth = new UnattendedAuthManager(profileDirectory);
        SavedCredentials = new SavedCredentialsStore(profileDirectory, Identity);
        // An explicit enableAutoUpdateChecks wins. Otherwise auto checks are on only when no
        // custom discovery ports were passed.
        Updater = new AppUpdateService(customUpdateManifestUrl, enableAutoChecks: enableAutoUpdateChecks ?? customDiscoveryPorts is null);
        LanDiscovery = new LanDiscoveryService(Identity, customDiscoveryPorts);
        FileTransfers = new FileTransferService();
        TcpTunnels = new TcpTunnelService();
        ScreenCapture = new ScreenCaptureService();
        InputInjector = new NativeInputInjector(customInputBackend);
        OverlayHost = new HostOverlayHost();
        AudioLoopback = new WasapiLoopbackAudioSource();
        VpnService = new IndustrialVpnService(profileDirectory);
        VirtualNic = new VeltevioVirtualNicService();
        // Created disarmed (due time Infinite). OnFileTransferProgressChanged arms it for one
        // shot. When it fires it clears the scheduled flag, records the time and notifies.
        _transferTrailingTimer = new Timer(_ =>
        {
            Interlocked.Exchange(ref _transferTrailingScheduled, 0);
            Interlocked.Exchange(ref _lastTransferNotifyTicks, Stopwatch.GetTimestamp());
            NotifyStateChanged();
        }, null, Timeout.Infinite, Timeout.Infinite);

        // Iscrizioni eventi pubblici
        Updater.StatusChanged += NotifyStateChanged;
        AudioLoopback.EncodedPacketReady += OnHostAudioPacketReady;
        OverlayHost.PrivacyEmergencyExitTriggered += OnLocalPrivacyEmergencyExit;
        OverlayHost.OpenConsoleRequested += OnOverlayOpenConsoleRequested;
        OverlayHost.DisconnectAllHostedSessionsRequested += OnOverlayDisconnectAllRequested;
        // Copies each active peer's MAC and IP into the workspace before notifying, so the next
        // snapshot already holds the new hardware info.
        LanDiscovery.PeersUpdated += () =>
        {
            foreach (var peer in LanDiscovery.GetActivePeers())
                Workspace.UpdatePeerHardwareInfo(peer.Id, peer.MacAddress, peer.IpAddress);
            NotifyStateChanged();
        };
        FileTransfers.TransferProgressChanged += OnFileTransferProgressChanged;
    }

    private void OnFileTransferProgressChanged(FileTransferProgress transfer)
    {
        // Only "completed" and "failed" skip throttling. Every other status goes through the rate
        // limit below.
        var terminal = transfer.Status is "completed" or "failed";
        if (terminal)
        {
            // Emissione immediata con reset della finestra di throttling
            Interlocked.Exchange(ref _transferTrailingScheduled, 0);
            // Disarms any pending trailing timer so no extra notification fires after the terminal
            // one. Exceptions, for example from a disposed timer, are ignored.
            try { _transferTrailingTimer.Change(Timeout.Infinite, Timeout.Infinite); } catch { }
            Interlocked.Exchange(ref _lastTransferNotifyTicks, Stopwatch.GetTimestamp());
            NotifyStateChanged();
            return;
        }

        var now = Stopwatch.GetTimestamp();
        var last = Interlocked.Read(ref _lastTransferNotifyTicks);
        var elapsedTicks = now - last;

        // Past the minimum interval the event notifies at once and restarts the window. Otherwise
        // at most one trailing timer is armed per window.
        if (elapsedTicks >= TransferNotifyMinIntervalTicks)
        {
            Interlocked.Exchange(ref _lastTransferNotifyTicks, now);
            NotifyStateChanged();
        }
        else if (Interlocked.CompareExchange(ref _transferTrailingScheduled, 1, 0) == 0)
        {
            // Trailing edge: garantisce la visualizzazione dell'ultimo byte parziale durante stalli brevi
            var ms = (int)Math.Clamp((TransferNotifyMinIntervalTicks - elapsedTicks) * 1000.0 / Stopwatch.Frequency, 20, 125);
            // Only the caller whose CompareExchange moved the flag from 0 to 1 gets here. The
            // delay is the rest of the interval in milliseconds, clamped to 20..125. For example,
            // 5 ms remaining waits 20 ms, 60 ms waits 60 ms, and 300 ms waits 125 ms.
            try { _transferTrailingTimer.Change(ms, Timeout.Infinite); } catch { }
        }
    }

    /// <summary>
    /// Exceptions thrown by subscribers are swallowed, so the caller never sees them.
    /// </summary>
    public void RequestConsoleRestore()
    {
        try
        {
            ConsoleRestoreRequested?.Invoke();
        }
        catch
        {
        }
    }

    private void OnOverlayOpenConsoleRequested()
    {
        var hadClients = false;
        try
        {
            // If the callback or a subscriber throws, hadClients keeps its value: false if the
            // callback itself threw, or its result if only a subscriber threw.
            hadClients = HasConnectedUiClients?.Invoke() ?? false;
            ConsoleRestoreRequested?.Invoke();
        }
        catch
        {
        }

        // The interactive UI is relaunched only for a service worker process with no connected UI
        // clients. It runs on the thread pool so the overlay event returns at once, and relaunch
        // errors are swallowed.
        if (!hadClients && ServiceInstallationManager.IsCurrentProcessServiceWorker)
        {
            _ = Task.Run(() =>
            {
                try
                {
                    VeltevioWindowsService.RelaunchInteractiveDesktopUi();
                }
                catch
                {
                }
            });
        }
    }

    private void OnOverlayDisconnectAllRequested()
    {
        // Fire-and-forget. The returned task is not awaited, so failures here do not reach the
        // overlay.
        _ = DisconnectAllHostedSessionsAsync("Sessione interrotta dall'operatore locale.");
    }

    public async Task DisconnectAllHostedSessionsAsync(string reason = "Sessione interrotta dall'operatore locale.")
    {
        // Copies the host-role ids into an array first, so the loop does not enumerate _sessions
        // while sessions are being closed.
        var hostedSessionIds = _sessions.Values
            .Where(s => s.View.Role == "host")
            .Select(s => s.View.SessionId)
            .ToArray();

        foreach (var sid in hostedSessionIds)
        {
            try
            {
                await CloseSessionAsync(sid, reason);
            }
            catch
            {
                // If the graceful close throws, the session is torn down locally instead, so it
                // does not stay in _sessions.
                CleanupSessionLocal(sid, reason);
            }
        }

        // Run once after every close, so the banner shows whatever host sessions remain.
        UpdateHostedSessionsOverlayBanner();
    }

    private void UpdateHostedSessionsOverlayBanner()
    {
        // Lists only host-role sessions, oldest first by StartedAtUtc.
        var banners = _sessions.Values
            .Where(s => s.View.Role == "host")
            .OrderBy(s => s.View.StartedAtUtc)
            .Select(s => new HostedSessionBannerItem(
                s.View.SessionId,
                s.View.PeerDisplayName,
                s.View.PeerFormattedId,
                s.View.WasUnattended))
            .ToArray();
        OverlayHost.UpdateHostedSessionsBanner(banners);
    }


    public void Start()
    {
        // Calling Start again while running does nothing.
        if (_runtimeCts is not null)
        {
            return;
        }

        _runtimeCts = new CancellationTokenSource();
        // Sets LanDiscovery's relay port from the saved settings before discovery starts.
        UpdateDiscoveryRelayPort();
        LanDiscovery.Start();
        Updater.StartBackgroundChecks();
        // The loop tasks are stored. Only _connectionLoopTask is awaited, in
        // PauseForServiceHandoffAsync.
        _connectionLoopTask = MaintainRelayConnectionLoopAsync(_runtimeCts.Token);
        _presenceLoopTask = PresencePollingLoopAsync(_runtimeCts.Token);
        _teamVaultLoopTask = TeamVaultPollingLoopAsync(_runtimeCts.Token);
    }

    public async Task PauseForServiceHandoffAsync()
    {
        if (_runtimeCts is not null)
        {
            // Cancelling first stops the loops from reconnecting before the socket is closed
            // below.
            await _runtimeCts.CancelAsync();
        }

        try
        {
            await LanDiscovery.DisposeAsync();
        }
        catch
        {
        }

        var socket = _relaySocket;
        if (socket is not null)
        {
            try
            {
                if (socket.State == WebSocketState.Open)
                {
                    // Closing an open socket makes the pending receive end, so the connection loop
                    // can finish. Close errors are ignored.
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "ServiceHandoff", CancellationToken.None);
                }
            }
            catch
            {
            }
        }

        if (_connectionLoopTask is not null)
        {
            try
            {
                // Waiting for the loop ensures it has stopped using _relaySocket before the token
                // source is disposed.
                await _connectionLoopTask;
            }
            catch
            {
            }
        }

        // Leaving _runtimeCts null is the condition Start checks before launching loops again.
        _runtimeCts?.Dispose();
        _runtimeCts = null;
        IsRelayConnected = false;
        RelayStatusMessage = "Passaggio al Servizio Windows...";
    }

    private void UpdateDiscoveryRelayPort()
    {
        var settings = Workspace.GetSnapshot().Settings;
        // The port is applied only when the URL parses as absolute and Uri.Port is positive. A URL
        // ending in :7000 sets 7000. An unparsable URL leaves the previous port in place.
        if (Uri.TryCreate(settings.RelayUrl, UriKind.Absolute, out var relayUri) && relayUri.Port > 0)
        {
            LanDiscovery.RelayPort = relayUri.Port;
        }
    }

    public object BuildFullStateSnapshot()
    {
        var w = Workspace.GetSnapshot();
        var peers = LanDiscovery.GetActivePeers();
        List<SessionInvitePayload> activeInvitations;
        // Copied under the same lock used for _invitations, so the snapshot never enumerates a
        // list being changed.
        lock (_invitations) activeInvitations = _invitations.ToList();

        return new
        {
            profileName = ProfileName,
            identity = new
            {
                id = Identity.Id,
                formattedId = Identity.FormattedId,
                alias = Identity.Alias,
                displayName = Identity.DisplayName,
                fingerprint = Identity.Fingerprint,
                os = RuntimeInformation.OSDescription
            },
            relay = new
            {
                connected = IsRelayConnected,
                statusMessage = RelayStatusMessage,
                url = w.Settings.RelayUrl
            },
            unattended = new
            {
                enabled = UnattendedAuth.IsEnabled,
                permissions = UnattendedAuth.Permissions
            },
            savedTargetIds = SavedCredentials.GetSavedTargetIds(),
            update = Updater.GetSnapshot(),
            service = ServiceInstallationManager.GetStatus(),
            vpn = VpnService.GetCachedStatus(),
            virtualNic = VirtualNic.GetStatus(),
            discoveredDevices = peers,
            remoteOnlineMap = _peerOnlineMap,
            favorites = w.Favorites,
            recentSessions = w.RecentSessions,
            contacts = w.Contacts,
            folders = w.Folders,
            tunnelPresets = w.TunnelPresets,
            auditEntries = w.AuditEntries,
            teamVault = w.TeamVault,
            settings = w.Settings,
            incomingRequests = _incoming.Values.OrderByDescending(i => i.View.ReceivedAtUtc).Select(i => i.View).ToArray(),
            pendingOutgoing = _outgoing.Values.OrderByDescending(o => o.View.StartedAtUtc).Select(o => o.View).ToArray(),
            activeSessions = _sessions.Values.OrderBy(s => s.View.StartedAtUtc).Select(s => s.View).ToArray(),
            transfers = FileTransfers.GetTransfers(),
            listeners = TcpTunnels.GetListeners(),
            invitations = activeInvitations,
            recordings = SessionRecorder.ListRecordings(Workspace.RecordingsDirectory),
            monitors = ScreenCapture.GetMonitors()
        };
    }

    /// <summary>
    /// Saves the trimmed URL and updates the discovery port. Closing the socket then ends the
    /// receive loop, and the connection loop reads the new URL on its next attempt, after the 1.5 s
    /// delay and the drop cleanup.
    /// </summary>
    public async Task ReconnectRelayAsync(string newRelayUrl)
    {
        var snapshot = Workspace.GetSnapshot();
        var updated = snapshot.Settings with
        {
            RelayUrl = newRelayUrl.Trim(),
        };
        Workspace.UpdateSettings(updated);
        UpdateDiscoveryRelayPort();

        var socket = _relaySocket;
        if (socket is not null && socket.State == WebSocketState.Open)
        {
            try
            {
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Relay URL changed", CancellationToken.None);
            }
            catch
            {
            }
        }
    }

    private async Task MaintainRelayConnectionLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // The URL is re-read from settings on every attempt, which is how ReconnectRelayAsync
            // takes effect.
            var relayUrl = Workspace.GetSnapshot().Settings.RelayUrl;
            using var ws = new ClientWebSocket();
            // Each attempt gets a fresh socket, published so the send, reconnect and handoff paths
            // act on the current one.
            _relaySocket = ws;
            var wasConnected = false;

            try
            {
                // An invalid URL makes new Uri throw. The generic catch absorbs it and the loop
                // retries after the delay.
                await ws.ConnectAsync(new Uri(relayUrl), ct);
                wasConnected = true;
                IsRelayConnected = true;
                RelayStatusMessage = "Rete Veltevio pronta";
                NotifyStateChanged();

                // Order matters: register, then request presence, then block reading until the
                // socket closes or fails.
                await RegisterSelfOnRelayAsync(ct);
                await RefreshPresenceNowAsync(ct);
                
                await ReceiveRelayLoopAsync(ws, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Leaves the loop only when the runtime token itself was cancelled. Any other
                // failure falls through to the reconnect path.
                break;
            }
            catch
            {
            }

            if (!ct.IsCancellationRequested)
            {
                // Runs after every failed or ended attempt, including a connect that never
                // succeeded. wasConnected tells the handler whether a notification is owed.
                HandleRelayUnexpectedDisconnect(wasConnected);
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(1.5), ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    private void HandleRelayUnexpectedDisconnect(bool wasConnected)
    {
        // changed starts true if a connection existed, so the UI hears about the drop even when
        // nothing was pending.
        var changed = IsRelayConnected || wasConnected;
        IsRelayConnected = false;
        RelayStatusMessage = "Riconnessione alla rete Veltevio...";

        // 1. Svuota le richieste in entrata in sospeso (pendenti e non ancora consentite/rifiutate)
        foreach (var kvp in _incoming.ToArray())
        {
            if (_incoming.TryRemove(kvp.Key, out _))
                changed = true;
        }

        // 2. Svuota i tentativi ECDH host in sospeso
        foreach (var kvp in _hostPendingEcdh.ToArray())
        {
            if (_hostPendingEcdh.TryRemove(kvp.Key, out var val))
            {
                val.Ecdh.Dispose();
                changed = true;
            }
        }

        // 3. Chiudi le richieste in uscita in attesa di consenso
        foreach (var kvp in _outgoing.ToArray())
        {
            // Only requests still awaiting consent are marked rejected and have their Ecdh
            // disposed. Other outgoing entries are left unchanged.
            if (kvp.Value.View.Status == "awaiting_consent")
            {
                kvp.Value.View.Status = "rejected";
                kvp.Value.View.RejectReason = "Connessione al server Relay interrotta.";
                kvp.Value.Ecdh.Dispose();
                changed = true;
            }
        }

        // 4. Chiudi le sessioni attive che non siano sostenute da un trasporto P2P UDP diretto e attivo
        foreach (var kvp in _sessions.ToArray())
        {
            var session = kvp.Value;
            // Sessions with an active direct UDP P2P transport survive a relay drop. A null
            // transport counts as not active and the session is cleaned up.
            if (session.P2pTransport?.IsDirectActive != true)
            {
                CleanupSessionLocal(kvp.Key, "Connessione al server Relay interrotta.");
                changed = true;
            }
        }

        if (changed)
        {
            NotifyStateChanged();
        }
    }

    private async Task RegisterSelfOnRelayAsync(CancellationToken ct)
    {
        // The signed string joins "register", the id, the alias and this millisecond timestamp
        // with '|'. The same timestamp travels in the payload next to the signature.
        var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var payloadString = $"register|{Identity.Id}|{Identity.Alias}|{ts}";
        var signature = Identity.SignPayload(payloadString);

        var reg = new RegisterHostPayload(
            Identity.Id,
            Identity.Alias,
            Identity.DisplayName,
            RuntimeInformation.OSDescription,
            Identity.PublicKeySpkiBase64,
            ts,
            signature
        );

        await SendRelayEnvelopeAsync(RelayEnvelope.Create("register_host", reg), ct);
    }

    private async Task PresencePollingLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (IsRelayConnected)
                {
                    await RefreshPresenceNowAsync(ct);
                }
            }
            catch
            {
            }

            try
            {
                // Fixed 4-second cadence. Lookup errors are swallowed, so only cancellation ends
                // the loop.
                await Task.Delay(TimeSpan.FromSeconds(4), ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Richiede immediatamente al relay lo stato di presenza (online/offline) di tutti i contatti
    /// noti, invece di attendere il prossimo ciclo schedulato da 4 secondi.
    /// </summary>
    public async Task RefreshPresenceNowAsync(CancellationToken ct = default)
    {
        // Does nothing while disconnected, so callers need not check the connection first.
        if (!IsRelayConnected)
        {
            return;
        }

        var state = Workspace.GetSnapshot();
        // The set merges favorites, recent sessions, contacts and LAN peers, dropping ids that
        // repeat in any case.
        var idsToLookup = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var id in state.Favorites) idsToLookup.Add(id);
        foreach (var r in state.RecentSessions) idsToLookup.Add(r.Id);
        foreach (var c in state.Contacts) idsToLookup.Add(c.Id);
        foreach (var p in LanDiscovery.GetActivePeers()) idsToLookup.Add(p.Id);

        // No lookup is sent when there is nothing to ask about.
        if (idsToLookup.Count == 0)
        {
            return;
        }

        var lookupReq = RelayEnvelope.Create("lookup_peers", new LookupPeersPayload(idsToLookup.ToArray()));
        await SendRelayEnvelopeAsync(lookupReq, ct);
    }

    private async Task ReceiveRelayLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        // Each message arrives in chunks of up to 64 KB, gathered into one MemoryStream reused
        // across messages.
        var buffer = new byte[64 * 1024];
        var ms = new MemoryStream();
        
        try
        {
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                // Resets the stream for the next message.
                ms.SetLength(0);
                var oversized = false;
                long totalMessageBytes = 0;
                WebSocketReceiveResult chunk;
                do
                {
                    chunk = await ws.ReceiveAsync(buffer, ct);
                    if (chunk.MessageType == WebSocketMessageType.Close)
                    {
                        return;
                    }

                    totalMessageBytes += chunk.Count;
                    // Once the running total passes the limit, bytes already gathered are dropped
                    // and later chunks are not stored. For example, 16,777,217 bytes marks the
                    // message oversized, and 67,108,865 bytes closes the socket.
                    if (totalMessageBytes > MaxRelayMessageBytes)
                    {
                        oversized = true;
                        ms.SetLength(0);
                        if (totalMessageBytes > MaxRelayMessageBytes * 4L)
                        {
                            try
                            {
                                await ws.CloseAsync(WebSocketCloseStatus.MessageTooBig, "Message exceeds 16 MB limit", CancellationToken.None);
                                return;
                            }
                            catch
                            {
                                return;
                            }
                        }
                        // In a do-while, continue jumps to the EndOfMessage check, so the rest of
                        // the oversized message is still drained.
                        continue;
                    }

                    if (!oversized && chunk.Count > 0)
                    {
                        ms.Write(buffer, 0, chunk.Count);
                    }
                }
                while (!chunk.EndOfMessage);

                if (oversized)
                {
                    // The discarded message is skipped and the next one is read normally.
                    continue;
                }

                try
                {
                    if (chunk.MessageType == WebSocketMessageType.Binary)
                    {
                        // GetBuffer exposes the stream's internal array without copying. This
                        // works because the handler is awaited before the stream is reset for the
                        // next message.
                        await HandleBinaryRelayMessageAsync(ms.GetBuffer().AsMemory(0, (int)ms.Length), ct);
                    }
                    else if (chunk.MessageType == WebSocketMessageType.Text)
                    {
                        var jsonText = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
                        // Text frames are parsed as a RelayEnvelope. A null result is ignored.
                        var env = VeltevioJson.Deserialize<RelayEnvelope>(jsonText);
                        if (env is not null)
                        {
                            await OnIncomingMessageAsync(env, ct);
                        }
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Cancellation still propagates and ends the loop. Any other failure while
                    // handling one message is swallowed, so the connection stays up.
                    throw;
                }
                catch
                {
                }
            }
        }
        finally
        {
            // Disposed in finally, so it is released on close, cancellation or error.
            ms.Dispose();
        }
    }
}
