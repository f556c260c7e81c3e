// Stand-in for the Veltevio relay server: routes the agents' text envelopes and binary "TRB"
// packets by device id. Everything sent is computed from what the agents sent; session payloads
// stay encrypted end to end and are forwarded unchanged.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Veltevio.Core.Protocol;
using Veltevio.Core.Security;
using Veltevio.Core.Transport;

namespace Veltevio.Relay;

public sealed class RelayHub
{
    private const int MaxMessageBytes = 16 * 1024 * 1024;

    private readonly object _gate = new();
    private readonly Dictionary<string, RelayPeer> _online = new();
    private readonly Dictionary<string, PendingRequest> _pending = new();
    private readonly Dictionary<string, RelaySession> _sessions = new();
    private readonly ILogger<RelayHub> _log;
    private long _registrations;

    public RelayHub(ILogger<RelayHub> log) => _log = log;

    private sealed class Connection(WebSocket socket)
    {
        public WebSocket Socket { get; } = socket;
        public SemaphoreSlim SendLock { get; } = new(1, 1);
        public RelayPeer? Peer { get; set; }
    }

    private sealed record RelayPeer(RegisterHostPayload Info, Connection Connection, long Order);
    private sealed record PendingRequest(string ViewerId, string HostId, SessionRequestPayload Request);
    private sealed record RelaySession(string ViewerId, string HostId, string Token);
    private sealed record Notice(string To, string Type, object Payload);

    /// <summary>
    /// Reads one agent's socket until it closes: messages up to 16 MiB are reassembled and handled
    /// in order, larger ones are drained and dropped; on exit the device's requests and sessions
    /// are ended towards the other parties.
    /// </summary>
    public async Task RunConnectionAsync(WebSocket socket, CancellationToken ct)
    {
        var conn = new Connection(socket);
        var buffer = new byte[64 * 1024];
        var message = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                message.SetLength(0);
                long total = 0;
                WebSocketReceiveResult chunk;
                do
                {
                    chunk = await socket.ReceiveAsync(buffer, ct);
                    if (chunk.MessageType == WebSocketMessageType.Close)
                    {
                        await SendLockedAsync(conn, c => c.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None));
                        return;
                    }

                    total += chunk.Count;
                    if (total <= MaxMessageBytes)
                    {
                        message.Write(buffer, 0, chunk.Count);
                    }
                }
                while (!chunk.EndOfMessage);

                if (total > MaxMessageBytes)
                {
                    continue;
                }

                var data = message.GetBuffer().AsMemory(0, (int)message.Length);
                try
                {
                    if (chunk.MessageType == WebSocketMessageType.Binary)
                    {
                        await HandleBinaryAsync(conn, data);
                    }
                    else
                    {
                        await HandleTextAsync(conn, data);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _log.LogDebug("Messaggio non valido ignorato: {Error}", ex.Message);
                }
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
        }
        finally
        {
            await DisconnectAsync(conn);
        }
    }

    private async Task HandleTextAsync(Connection conn, ReadOnlyMemory<byte> raw)
    {
        var env = JsonSerializer.Deserialize<RelayEnvelope>(raw.Span, VeltevioJson.Options);
        if (env is null)
        {
            return;
        }

        if (env.Type == "register_host")
        {
            await RegisterAsync(conn, env.ReadData<RegisterHostPayload>());
            return;
        }

        // Unregistered (or refused) connections are ignored without replies, so an agent whose
        // registration failed gets one relay_error toast, not one per presence poll.
        if (conn.Peer is not { } me)
        {
            return;
        }

        var myId = me.Info.Id;
        switch (env.Type)
        {
            case "lookup_peers":
                await LookupPeersAsync(conn, env.ReadData<LookupPeersPayload>());
                break;
            case "session_request":
                await SessionRequestAsync(me, env.ReadData<SessionRequestPayload>());
                break;
            case "session_decision":
                await SessionDecisionAsync(me, env.ReadData<SessionDecisionPayload>());
                break;
            case "session_cancel":
                await SessionCancelAsync(myId, env.ReadData<SessionCancelPayload>());
                break;
            case "pre_session_chat":
                await SendRawAsync(PendingOtherParty(env.ReadData<PreSessionChatPayload>()?.RequestId, myId), raw, WebSocketMessageType.Text);
                break;
            case "session_payload":
                {
                    var payload = env.ReadData<SessionEncryptedPayload>();
                    await SendRawAsync(OtherParty(payload?.SessionId, myId, payload?.SessionToken ?? string.Empty), raw, WebSocketMessageType.Text);
                }
                break;
            case "permissions_update":
                await SendRawAsync(OtherParty(env.ReadData<PermissionsUpdatePayload>()?.SessionId, myId, null, hostOnly: true), raw, WebSocketMessageType.Text);
                break;
            case "session_close":
                await SendRawAsync(OtherParty(env.ReadData<SessionClosePayload>()?.SessionId, myId, null, remove: true), raw, WebSocketMessageType.Text);
                break;
            case "session_invite":
                {
                    var invite = env.ReadData<SessionInvitePayload>();
                    if (invite is null)
                    {
                        break;
                    }

                    string? to;
                    lock (_gate)
                    {
                        to = Resolve(invite.Target)?.Info.Id;
                    }

                    if (to is null || to == myId)
                    {
                        await SendAsync(myId, "relay_error", new RelayErrorPayload("target_offline",
                            $"Invito non recapitato: {invite.Target} non è online sulla rete Veltevio."));
                        break;
                    }

                    await SendAsync(to, "session_invite", invite with
                    {
                        SenderId = myId,
                        SenderAlias = me.Info.Alias,
                        SenderDisplayName = me.Info.DisplayName
                    });
                }
                break;
            case "wol_dispatch":
                {
                    var wol = env.ReadData<WakeOnLanDispatchPayload>();
                    if (wol is null)
                    {
                        break;
                    }

                    List<string> others;
                    lock (_gate)
                    {
                        others = _online.Keys.Where(id => id != myId).ToList();
                    }

                    var execute = Encoding.UTF8.GetBytes(VeltevioJson.Serialize(new RelayEnvelope { Type = "wol_execute", Data = env.Data }));
                    foreach (var id in others)
                    {
                        await SendRawAsync(id, execute, WebSocketMessageType.Text);
                    }

                    await SendAsync(myId, "wol_ack", new WakeOnLanAckPayload(wol.MacAddress, others.Count, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
                }
                break;
        }
    }

    private async Task RegisterAsync(Connection conn, RegisterHostPayload? reg)
    {
        var valid = reg is not null
            && !string.IsNullOrEmpty(reg.PublicKeySpki)
            && SafeComputeId(reg.PublicKeySpki) == reg.Id
            && DeviceIdentity.VerifyPayload(reg.PublicKeySpki, $"register|{reg.Id}|{reg.Alias}|{reg.TimestampUnixMs}", reg.Signature ?? string.Empty);
        if (!valid)
        {
            _log.LogWarning("Registrazione rifiutata per l'ID {Id}", reg?.Id);
            await SendToConnectionAsync(conn, "relay_error", new RelayErrorPayload("register_invalid",
                "Registrazione rifiutata dal relay: ID o firma del dispositivo non validi."));
            return;
        }

        RelayPeer? replaced;
        List<Notice> notices = new();
        int onlineCount;
        lock (_gate)
        {
            // A device that reconnects replaces its older (possibly half-open) socket; the agent
            // has already dropped its pending requests and relayed sessions, so the other parties
            // are told as on a disconnect.
            replaced = _online.GetValueOrDefault(reg!.Id);
            if (replaced is not null && replaced.Connection != conn)
            {
                notices = DropDeviceLocked(reg.Id);
            }

            var peer = new RelayPeer(reg, conn, ++_registrations);
            _online[reg.Id] = peer;
            conn.Peer = peer;
            onlineCount = _online.Count;
        }

        if (replaced is not null && replaced.Connection != conn)
        {
            replaced.Connection.Socket.Abort();
        }

        _log.LogInformation("Registrato {Id} ({Alias}), online: {Count}", reg.Id, reg.Alias, onlineCount);
        await SendNoticesAsync(notices);
        await SendToConnectionAsync(conn, "registered", new RegisteredAckPayload(reg.Id, DeviceIdentity.FormatId(reg.Id), reg.Alias, onlineCount));
    }

    private async Task LookupPeersAsync(Connection conn, LookupPeersPayload? lookup)
    {
        if (lookup?.Targets is null)
        {
            return;
        }

        var items = new List<PeerPresenceItem>();
        lock (_gate)
        {
            foreach (var query in lookup.Targets.Where(t => t is not null))
            {
                var peer = Resolve(query);
                var normalized = DeviceIdentity.NormalizeTarget(query);
                items.Add(peer is null
                    ? new PeerPresenceItem(query, IsDeviceId(normalized) ? normalized : string.Empty, string.Empty, string.Empty, string.Empty, false)
                    : new PeerPresenceItem(query, peer.Info.Id, peer.Info.Alias ?? string.Empty, peer.Info.DisplayName ?? string.Empty, peer.Info.OsDescription ?? string.Empty, true));
            }
        }

        await SendToConnectionAsync(conn, "peer_presence", new PeerPresenceResponsePayload(items.ToArray()));
    }

    private async Task SessionRequestAsync(RelayPeer me, SessionRequestPayload? req)
    {
        if (req is null || string.IsNullOrWhiteSpace(req.RequestId))
        {
            return;
        }

        var myId = me.Info.Id;
        var signed = req.ViewerId == myId
            && req.ViewerPublicKeySpki == me.Info.PublicKeySpki
            && DeviceIdentity.VerifyPayload(me.Info.PublicKeySpki,
                $"request|{req.RequestId}|{req.Target}|{req.ViewerId}|{req.ViewerEcdhSpki}|{req.TimestampUnixMs}", req.Signature ?? string.Empty);
        if (!signed)
        {
            await SendAsync(myId, "session_rejected", new SessionRejectedPayload(req.RequestId, "Richiesta non valida: firma del richiedente non verificata dal relay."));
            return;
        }

        RelayPeer? host;
        lock (_gate)
        {
            host = Resolve(req.Target);
            if (host is not null && host.Info.Id != myId)
            {
                _pending[req.RequestId] = new PendingRequest(myId, host.Info.Id, req);
            }
        }

        if (host is null || host.Info.Id == myId)
        {
            await SendAsync(myId, "session_rejected", new SessionRejectedPayload(req.RequestId, "Dispositivo non raggiungibile"));
            return;
        }

        _log.LogInformation("Richiesta {RequestId}: {Viewer} -> {Host}", req.RequestId, myId, host.Info.Id);
        await SendAsync(host.Info.Id, "session_incoming", new SessionIncomingPayload(
            req.RequestId,
            myId,
            DeviceIdentity.FormatId(myId),
            req.ViewerAlias ?? me.Info.Alias,
            req.ViewerDisplayName ?? me.Info.DisplayName,
            DeviceIdentity.ComputeFingerprintFromSpki(me.Info.PublicKeySpki),
            me.Info.PublicKeySpki,
            req.ViewerEcdhSpki,
            req.RequestedMode,
            req.UnattendedPassword,
            req.TimestampUnixMs));
    }

    private async Task SessionDecisionAsync(RelayPeer me, SessionDecisionPayload? decision)
    {
        if (decision is null)
        {
            return;
        }

        var myId = me.Info.Id;
        var signed = decision.HostId == myId && DeviceIdentity.VerifyPayload(me.Info.PublicKeySpki,
            $"decision|{decision.RequestId}|{decision.Approved}|{decision.HostId}|{decision.HostEcdhSpki ?? ""}|{decision.TimestampUnixMs}",
            decision.Signature ?? string.Empty);
        PendingRequest? pending;
        RelayPeer? viewer = null;
        string? sessionId = null, token = null;
        lock (_gate)
        {
            if (!_pending.TryGetValue(decision.RequestId ?? string.Empty, out pending) || pending.HostId != myId || !signed)
            {
                pending = null;
            }
            else
            {
                _pending.Remove(decision.RequestId!);
                viewer = _online.GetValueOrDefault(pending.ViewerId);
                if (decision.Approved && viewer is not null)
                {
                    sessionId = "ses_" + RandomNumberGenerator.GetHexString(32, lowercase: true);
                    token = RandomNumberGenerator.GetHexString(64, lowercase: true);
                    _sessions[sessionId] = new RelaySession(pending.ViewerId, myId, token);
                }
            }
        }

        if (pending is null)
        {
            if (!signed)
            {
                await SendAsync(myId, "relay_error", new RelayErrorPayload("decision_invalid", "Decisione non accettata dal relay: firma non valida."));
            }

            return;
        }

        if (viewer is null)
        {
            return;
        }

        if (sessionId is null || token is null)
        {
            await SendAsync(pending.ViewerId, "session_rejected", new SessionRejectedPayload(pending.Request.RequestId, decision.RejectReason ?? "Richiesta rifiutata"));
            return;
        }

        var req = pending.Request;
        var permissions = decision.Permissions ?? new SessionPermissions();
        var monitors = decision.Monitors ?? Array.Empty<MonitorDescriptor>();
        _log.LogInformation("Sessione {SessionId} stabilita: {Viewer} -> {Host}", sessionId, pending.ViewerId, myId);

        // The host first, so its session exists before the viewer's first session_payload.
        await SendAsync(myId, "session_established", new SessionEstablishedPayload(
            sessionId, req.RequestId, token, "host",
            pending.ViewerId, DeviceIdentity.FormatId(pending.ViewerId),
            req.ViewerAlias ?? viewer.Info.Alias,
            req.ViewerDisplayName ?? viewer.Info.DisplayName,
            DeviceIdentity.ComputeFingerprintFromSpki(viewer.Info.PublicKeySpki),
            viewer.Info.PublicKeySpki,
            req.ViewerEcdhSpki!,
            req.RequestedMode, permissions, monitors, decision.WasUnattended,
            viewer.Info.OsDescription));
        await SendAsync(pending.ViewerId, "session_established", new SessionEstablishedPayload(
            sessionId, req.RequestId, token, "viewer",
            myId, DeviceIdentity.FormatId(myId),
            decision.HostAlias ?? me.Info.Alias,
            decision.HostDisplayName ?? me.Info.DisplayName,
            DeviceIdentity.ComputeFingerprintFromSpki(me.Info.PublicKeySpki),
            me.Info.PublicKeySpki,
            decision.HostEcdhSpki!,
            req.RequestedMode, permissions, monitors, decision.WasUnattended,
            me.Info.OsDescription));
    }

    private async Task SessionCancelAsync(string myId, SessionCancelPayload? cancel)
    {
        PendingRequest? pending = null;
        lock (_gate)
        {
            if (cancel is not null && _pending.TryGetValue(cancel.RequestId ?? string.Empty, out var p) && (p.ViewerId == myId || p.HostId == myId))
            {
                _pending.Remove(cancel.RequestId!);
                pending = p;
            }
        }

        if (pending is null)
        {
            return;
        }

        // Towards the host a cancel; towards the viewer the "request is over" notice it handles.
        if (pending.ViewerId == myId)
        {
            await SendAsync(pending.HostId, "session_cancel", new SessionCancelPayload(pending.Request.RequestId, cancel!.Reason));
        }
        else
        {
            await SendAsync(pending.ViewerId, "session_rejected", new SessionRejectedPayload(pending.Request.RequestId, cancel!.Reason ?? "Richiesta annullata"));
        }
    }

    private async Task HandleBinaryAsync(Connection conn, ReadOnlyMemory<byte> packet)
    {
        if (conn.Peer is { } me)
        {
            await SendRawAsync(BinaryTarget(packet.Span, me.Info.Id), packet, WebSocketMessageType.Binary);
        }
    }

    private string? BinaryTarget(ReadOnlySpan<byte> packet, string myId)
    {
        if (!TileDeltaFrameCodec.TryUnpackBinaryRelayHeader(packet, out _, out var sessionId, out var token, out _))
        {
            return null;
        }

        return OtherParty(sessionId, myId, Encoding.ASCII.GetString(token));
    }

    /// <summary>
    /// The other party of a live session when the sender is one of its parties (the host only, with
    /// hostOnly) and the token, if given, matches; otherwise null and the message is dropped. With
    /// remove the session is deleted.
    /// </summary>
    private string? OtherParty(string? sessionId, string myId, string? token, bool hostOnly = false, bool remove = false)
    {
        lock (_gate)
        {
            if (sessionId is null || !_sessions.TryGetValue(sessionId, out var s) || (token is not null && token != s.Token)
                || (s.HostId != myId && (hostOnly || s.ViewerId != myId)))
            {
                return null;
            }

            if (remove)
            {
                _sessions.Remove(sessionId);
                _log.LogInformation("Sessione {SessionId} chiusa da {Id}", sessionId, myId);
            }

            return s.HostId == myId ? s.ViewerId : s.HostId;
        }
    }

    /// <summary>
    /// The other party of a pending request when the sender is its viewer or host.
    /// </summary>
    private string? PendingOtherParty(string? requestId, string myId)
    {
        lock (_gate)
        {
            if (requestId is null || !_pending.TryGetValue(requestId, out var p))
            {
                return null;
            }

            return p.ViewerId == myId ? p.HostId : p.HostId == myId ? p.ViewerId : null;
        }
    }

    private async Task DisconnectAsync(Connection conn)
    {
        List<Notice> notices = new();
        lock (_gate)
        {
            if (conn.Peer is { } peer && _online.TryGetValue(peer.Info.Id, out var current) && current.Connection == conn)
            {
                _online.Remove(peer.Info.Id);
                notices = DropDeviceLocked(peer.Info.Id);
                _log.LogInformation("Disconnesso {Id}, online: {Count}", peer.Info.Id, _online.Count);
            }
        }

        await SendNoticesAsync(notices);
    }

    /// <summary>
    /// Removes the device's pending requests and live sessions and returns what the other parties
    /// must be told. Caller holds _gate.
    /// </summary>
    private List<Notice> DropDeviceLocked(string id)
    {
        var notices = new List<Notice>();
        foreach (var (requestId, p) in _pending.Where(kv => kv.Value.ViewerId == id || kv.Value.HostId == id).ToList())
        {
            _pending.Remove(requestId);
            notices.Add(p.ViewerId == id
                ? new Notice(p.HostId, "session_cancel", new SessionCancelPayload(requestId, "Il richiedente si è disconnesso dalla rete Veltevio."))
                : new Notice(p.ViewerId, "session_rejected", new SessionRejectedPayload(requestId, "Dispositivo non raggiungibile")));
        }

        foreach (var (sessionId, s) in _sessions.Where(kv => kv.Value.ViewerId == id || kv.Value.HostId == id).ToList())
        {
            _sessions.Remove(sessionId);
            notices.Add(new Notice(s.ViewerId == id ? s.HostId : s.ViewerId, "session_close", new SessionClosePayload(sessionId, "Peer disconnesso")));
        }

        return notices;
    }

    /// <summary>
    /// Finds an online device by 9-digit id, else by alias (exact, case-insensitive, also in its
    /// NormalizeAlias form); among equal aliases the latest registration wins. Caller holds _gate.
    /// </summary>
    private RelayPeer? Resolve(string? target)
    {
        var normalized = DeviceIdentity.NormalizeTarget(target ?? string.Empty);
        if (normalized.Length == 0)
        {
            return null;
        }

        if (IsDeviceId(normalized))
        {
            return _online.GetValueOrDefault(normalized);
        }

        var alias = DeviceIdentity.NormalizeAlias(normalized);
        return _online.Values
            .Where(p => string.Equals(p.Info.Alias, normalized, StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.Info.Alias, alias, StringComparison.OrdinalIgnoreCase))
            .MaxBy(p => p.Order);
    }

    private static bool IsDeviceId(string value) => value.Length == 9 && value.All(char.IsAsciiDigit);

    private static string? SafeComputeId(string spki)
    {
        try
        {
            return DeviceIdentity.ComputeIdFromSpki(spki);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private async Task SendNoticesAsync(List<Notice> notices)
    {
        foreach (var notice in notices)
        {
            await SendAsync(notice.To, notice.Type, notice.Payload);
        }
    }

    private Task SendAsync(string deviceId, string type, object payload) =>
        SendRawAsync(deviceId, Encoding.UTF8.GetBytes(VeltevioJson.Serialize(RelayEnvelope.Create(type, payload))), WebSocketMessageType.Text);

    private Task SendToConnectionAsync(Connection conn, string type, object payload)
    {
        ReadOnlyMemory<byte> bytes = Encoding.UTF8.GetBytes(VeltevioJson.Serialize(RelayEnvelope.Create(type, payload)));
        return SendLockedAsync(conn, c => c.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None).AsTask());
    }

    private Task SendRawAsync(string? deviceId, ReadOnlyMemory<byte> data, WebSocketMessageType type)
    {
        Connection? conn;
        lock (_gate)
        {
            conn = deviceId is null ? null : _online.GetValueOrDefault(deviceId)?.Connection;
        }

        return conn is null
            ? Task.CompletedTask
            : SendLockedAsync(conn, c => c.Socket.SendAsync(data, type, true, CancellationToken.None).AsTask());
    }

    /// <summary>
    /// One send at a time per socket (WebSocket allows no concurrent sends); a failed send is
    /// dropped, and the receive loop of that socket then ends and cleans up.
    /// </summary>
    private static async Task SendLockedAsync(Connection conn, Func<Connection, Task> send)
    {
        await conn.SendLock.WaitAsync();
        try
        {
            if (conn.Socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                await send(conn);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or OperationCanceledException)
        {
        }
        finally
        {
            conn.SendLock.Release();
        }
    }
}
