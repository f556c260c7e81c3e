using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using Veltevio.Core.Files;
using Veltevio.Core.Protocol;
using Veltevio.Core.Security;
using Veltevio.Core.Storage;
using Veltevio.Core.Transport;
using Veltevio.Core.Tunnel;
using Veltevio.Core.Vpn;
using Veltevio.Host.Native;

namespace Veltevio.Host.Agent;

public sealed partial class VeltevioAgentRuntime : IAsyncDisposable
{
    /// <summary>
    /// Transfer progress reaches the interface at most every 125 ms; the trailing timer delivers
    /// the last update of a burst.
    /// </summary>
    private static readonly long TransferNotifyMinIntervalTicks = Stopwatch.Frequency / 8;
    private static readonly TimeSpan TeamVaultPollInterval = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Set to 1 while a background Team Vault sync is queued, and 0 otherwise.
    /// </summary>
    private int _teamVaultSyncQueued;

    /// <summary>
    /// When set, the direct UDP probe of a new session gets a longer window before it gives up.
    /// </summary>
    public bool ConnectivityModeImmediateP2p { get; set; }

    private sealed class PendingIncomingInternal
    {
        public required SessionIncomingPayload Wire { get; init; }
        public required IncomingRequestViewModel View { get; init; }
    }

    private sealed class PendingOutgoingInternal
    {
        public required EphemeralKeyAgreement Ecdh { get; init; }
        public string? CandidatePassword { get; init; }
        public bool RememberPassword { get; init; }
        public bool UsedSavedPassword { get; init; }
        public required PendingOutgoingViewModel View { get; init; }
    }

    /// <summary>
    /// Everything one live session owns. The counters are fields because the streaming loop
    /// updates them with Interlocked.
    /// </summary>
    private sealed class LiveSessionInternal
    {
        public required ActiveSessionViewModel View { get; init; }
        public required string SessionToken { get; init; }
        public required SessionCipher Cipher { get; init; }
        public required CancellationTokenSource SessionCts { get; init; }
        public PeerDirectUdpTransport? P2pTransport { get; set; }
        public SessionDeltaCaptureState DeltaCapture { get; } = new();
        /// <summary>
        /// Starts unsignaled and holds at most one permit. A Release beyond that throws
        /// SemaphoreFullException.
        /// </summary>
        public SemaphoreSlim AckSignal { get; } = new(0, 1);
        /// <summary>
        /// Starts with two permits and can never hold more than two.
        /// </summary>
        public SemaphoreSlim FrameInFlightGate { get; } = new(2, 2);
        public bool PeerSupportsTdf2Binary { get; set; }
        public long LastKeyframeReqStopwatchTicks;
        public long LastAckedFrameSeq;
        public long LastSentFrameSeq;
        public long LastFrameSentStopwatchTicks;
        public long SentFrames;
        public int ReceivedFramesInWindow { get; set; }
        public DateTimeOffset FpsWindowStartUtc { get; set; } = DateTimeOffset.UtcNow;
        public long LastAppliedViewerSeq { get; set; }
        public byte[]? LastUiBinaryKeyframePacket { get; set; }
        public DateTimeOffset LastThumbnailSavedUtc { get; set; }
        public DateTimeOffset LastSentFrameUtc { get; set; }
        public SessionRecorder? Recorder { get; set; }
        public ViewerRecordingCompositor? RecordingCompositor { get; set; }
        public string? LastPushedClipboardSignature { get; set; }
    }

    /// <summary>
    /// Carries the virtual adapter's ping and TCP traffic over this session's channels.
    /// </summary>
    private sealed class SessionVirtualPlcRemoteBackend(VeltevioAgentRuntime runtime, LiveSessionInternal session) : IVirtualPlcRemoteBackend
    {
        /// <summary>
        /// The host pings for the viewer: a ping_req goes over "vnet" and its ping_res completes
        /// the waiter; no answer within 3 s counts as unreachable.
        /// </summary>
        public async Task<bool> PingRemoteHostAsync(string targetIp, CancellationToken ct)
        {
            var messageId = Guid.NewGuid().ToString("N");
            // Continuations run asynchronously so that TrySetResult on the receive loop does not
            // run this caller's continuation inline on that loop.
            var waiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            runtime._remoteIcmpWaiters[messageId] = waiter;
            try
            {
                await runtime.SendEncryptedChannelAsync(session, "vnet", new VnetChannelMessage(VnetChannelMessageTypeNames.PingRequest, messageId, targetIp), ct);
                // WaitAsync throws TimeoutException after 3 s, which is reported as unreachable.
                // Cancellation through ct is not caught and reaches the caller.
                return await waiter.Task.WaitAsync(TimeSpan.FromSeconds(3), ct);
            }
            catch (TimeoutException)
            {
                return false;
            }
            finally
            {
                // The waiter is removed whatever the outcome. A ping_res that comes after the
                // timeout then finds no waiter and is dropped.
                runtime._remoteIcmpWaiters.TryRemove(messageId, out _);
            }
        }

        /// <summary>
        /// A null pipe means the remote host refused, which is raised as IOException.
        /// </summary>
        public async Task<IVirtualTunnelPipe> ConnectRemoteTcpAsync(string targetIp, int targetPort, Func<byte[], Task> onRemoteDataAsync, Action onRemoteClosed, CancellationToken ct) =>
            await runtime.TcpTunnels.OpenVirtualViewerPipeAsync(session.View.SessionId, targetIp, targetPort,
                m => runtime.SendEncryptedChannelAsync(session, "tunnel", m, session.SessionCts.Token), onRemoteDataAsync, onRemoteClosed, ct)
            ?? throw new IOException($"Connessione a {targetIp}:{targetPort} rifiutata dall'host remoto.");
    }

    private void NotifyStateChanged()
    {
        try
        {
            // Exceptions from subscribers are swallowed so a failing handler cannot break the
            // session path that raised the event.
            StateChanged?.Invoke();
        }
        catch
        {
        }
    }

    private async Task SendRelayEnvelopeAsync(RelayEnvelope envelope, CancellationToken ct = default)
    {
        var bytes = Encoding.UTF8.GetBytes(VeltevioJson.Serialize(envelope));
        await SendRelayFrameAsync(bytes, WebSocketMessageType.Text, ct);
    }

    /// <summary>
    /// One socket write at a time: ClientWebSocket allows a single outstanding send.
    /// </summary>
    private async Task SendRelayFrameAsync(byte[] bytes, WebSocketMessageType type, CancellationToken ct)
    {
        // The field is read once so the state check and the send use the same socket even if
        // _relaySocket is replaced meanwhile.
        var socket = _relaySocket;
        if (socket is null || socket.State != WebSocketState.Open)
        {
            throw new InvalidOperationException("Non connesso alla rete Veltevio.");
        }

        // The state is checked before the lock. A socket that closes while waiting here makes
        // SendAsync throw instead.
        await _wsSendLock.WaitAsync(ct);
        try
        {
            await socket.SendAsync(bytes, type, true, ct);
        }
        finally
        {
            _wsSendLock.Release();
        }
    }

    /// <summary>
    /// Seals one channel message with the session cipher; the associated data
    /// "{sessionId}:{channel}" binds it to its session and channel.
    /// </summary>
    private async Task SendEncryptedChannelAsync<T>(LiveSessionInternal session, string channel, T payload, CancellationToken ct = default)
    {
        var plain = Encoding.UTF8.GetBytes(VeltevioJson.Serialize(payload));
        // The associated data must match byte for byte on the receiving side. For example, session
        // "abc" on channel "chat" seals with "abc:chat", and OpenChannel rebuilds the same string
        // from the payload's channel.
        var sealedBase64 = session.Cipher.EncryptToBase64(plain, $"{session.View.SessionId}:{channel}");
        await SendRelayEnvelopeAsync(RelayEnvelope.Create("session_payload",
            new SessionEncryptedPayload(session.View.SessionId, session.SessionToken, channel, sealedBase64)), ct);
    }

    private async Task SendBinaryRelayChannelAsync(LiveSessionInternal session, byte channel, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        var sessionId = session.View.SessionId;
        // The associated data uses the channel's name, not its byte, so it must agree with what
        // the receiver derives through the same mapping.
        var sealedBytes = session.Cipher.Encrypt(payload.Span, $"{sessionId}:{BinaryRelayChannels.ToChannelName(channel)}");
        var packet = TileDeltaFrameCodec.PackBinaryRelayPacket(channel, sessionId, session.SessionToken, sealedBytes);
        await SendRelayFrameAsync(packet, WebSocketMessageType.Binary, ct);
    }

    private T? OpenChannel<T>(LiveSessionInternal session, SessionEncryptedPayload payload)
    {
        var plain = session.Cipher.DecryptFromBase64(payload.EncryptedBase64, $"{session.View.SessionId}:{payload.Channel}");
        return VeltevioJson.Deserialize<T>(Encoding.UTF8.GetString(plain));
    }

    /// <summary>
    /// Receives one sealed session_payload and dispatches it by channel. Payloads of unknown
    /// sessions, with a wrong token or that fail to decrypt are dropped.
    /// </summary>
    private async Task OnEncryptedSessionPayloadAsync(SessionEncryptedPayload payload)
    {
        // A missing session or a token that differs even in case drops the payload before any
        // decryption.
        if (!_sessions.TryGetValue(payload.SessionId, out var session)
            || !string.Equals(payload.SessionToken, session.SessionToken, StringComparison.Ordinal))
        {
            return;
        }

        try
        {
            // Cases guarded by role make a message meant for the other role match nothing, so it
            // is neither decrypted nor acted on.
            var isHost = session.View.Role == "host";
            switch (payload.Channel)
            {
                case "control":
                    var control = OpenChannel<SessionControlMessage>(session, payload);
                    if (control is not null)
                    {
                        await OnSessionControlAsync(session, control);
                    }
                    break;
                case "chat":
                    var chat = OpenChannel<ChatWireMessage>(session, payload);
                    // The message is decrypted first. When chat is not allowed it is dropped
                    // without a notice.
                    if (chat is not null && session.View.Permissions.AllowChat)
                    {
                        session.View.ChatMessages.Add(chat);
                        NotificationRaised?.Invoke($"Messaggio da {chat.SenderName}", chat.Text);
                        NotifyStateChanged();
                    }
                    break;
                case "frame" when !isHost:
                    var frame = OpenChannel<EncryptedFrameHeader>(session, payload);
                    if (frame is not null)
                    {
                        ProcessIncomingViewerFrame(session, frame.MonitorIndex, frame.Width, frame.Height, null, frame.JpegBase64);
                        // The ack echoes the frame's sequence and capture time and adds the
                        // viewer's receive time.
                        await SendEncryptedChannelAsync(session, "frame_ack", new FrameAckMessage(frame.Sequence, frame.CapturedAtUnixMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), session.SessionCts.Token);
                    }
                    break;
                case "frame_ack" when isHost:
                    var ack = OpenChannel<FrameAckMessage>(session, payload);
                    if (ack is not null)
                    {
                        RegisterHostFrameAck(session, ack.Sequence, ack.CapturedAtUnixMs, fromP2p: false);
                    }
                    break;
                case "input" when isHost:
                    var input = OpenChannel<RemoteInputMessage>(session, payload);
                    if (input is not null && session.View.Permissions.AllowInput)
                    {
                        InputInjector.ApplyInput(true, true, ScreenCapture.GetMonitors(false), input);
                    }
                    break;
                case "annotation" when isHost:
                    var annotation = OpenChannel<AnnotationChannelMessage>(session, payload);
                    if (annotation is not null && session.View.Permissions.AllowAnnotations)
                    {
                        OverlayHost.ApplyAnnotation(annotation, ScreenCapture.GetMonitors(false));
                    }
                    break;
                case "audio" when !isHost:
                    var audio = OpenChannel<AudioChannelMessage>(session, payload);
                    if (audio is not null && session.View.AudioEnabled)
                    {
                        ViewerAudioReceived?.Invoke(new ViewerAudioEvent(session.View.SessionId, audio.PacketBase64));
                    }
                    break;
                case "clipboard":
                    var clip = OpenChannel<ClipboardSyncMessage>(session, payload);
                    if (clip is not null && session.View.Permissions.AllowClipboard)
                    {
                        var applied = await ClipboardService.SetAsync(clip);
                        // The signature is taken from what was actually applied, not from the
                        // message as received.
                        session.LastPushedClipboardSignature = ClipboardService.ComputeSignature(applied);
                    }
                    break;
                case "file":
                    var file = OpenChannel<FileChannelMessage>(session, payload);
                    if (file is not null)
                    {
                        await OnFileChannelMessageAsync(session, file);
                    }
                    break;
                case "tunnel":
                    var tunnel = OpenChannel<TunnelChannelMessage>(session, payload);
                    if (tunnel is not null)
                    {
                        // An "open" connects to the target, which may take seconds: it runs off
                        // the receive loop, while data keeps its order on the loop.
                        var handling = TcpTunnels.HandleIncomingTunnelMessageAsync(session.View.SessionId, isHost, session.View.Permissions.AllowTcpTunnel, tunnel,
                            m => SendEncryptedChannelAsync(session, "tunnel", m, session.SessionCts.Token));
                        // Only "open" is left unawaited. Any exception it throws is not caught by
                        // the handler below, while every other op is awaited in arrival order.
                        if (tunnel.Op != "open")
                        {
                            await handling;
                        }
                    }
                    break;
                case "vnet":
                    var vnet = OpenChannel<VnetChannelMessage>(session, payload);
                    if (vnet?.Type == VnetChannelMessageTypeNames.SubnetsAnnounce && !isHost)
                    {
                        session.View.RemoteDetectedSubnets = vnet.Subnets ?? [];
                        NotifyStateChanged();
                    }
                    else if (vnet?.Type == VnetChannelMessageTypeNames.PingRequest && isHost)
                    {
                        // The ping can take up to 2 s, so it is not awaited on the receive loop.
                        _ = AnswerVnetPingAsync(session, vnet);
                    }
                    else if (vnet?.Type == VnetChannelMessageTypeNames.PingResponse && vnet.MessageId is not null
                        && _remoteIcmpWaiters.TryRemove(vnet.MessageId, out var icmpWaiter))
                    {
                        icmpWaiter.TrySetResult(vnet.Success);
                    }
                    break;
                case "p2p":
                    var offer = OpenChannel<P2pCandidateOfferMessage>(session, payload);
                    if (offer is not null)
                    {
                        session.P2pTransport?.AddRemoteCandidates(offer);
                    }
                    break;
            }
        }
        catch (Exception)
        {
            // A payload that does not decrypt or parse is dropped; the session goes on.
        }
    }

    /// <summary>
    /// Pings the address the viewer's virtual adapter asked for, while the session allows tunnels.
    /// </summary>
    private async Task AnswerVnetPingAsync(LiveSessionInternal session, VnetChannelMessage request)
    {
        var success = false;
        var roundTripMs = 0;
        // A refused or unparsable target still gets a ping_res with Success false and RoundTripMs
        // 0. The viewer's waiter then completes instead of waiting out its 3 s.
        if (session.View.Permissions.AllowTcpTunnel && System.Net.IPAddress.TryParse(request.Payload, out var target))
        {
            try
            {
                using var ping = new System.Net.NetworkInformation.Ping();
                // The 2000 ms ping timeout stays under the 3 s the viewer waits for the ping_res.
                var reply = await ping.SendPingAsync(target, 2000);
                success = reply.Status == System.Net.NetworkInformation.IPStatus.Success;
                roundTripMs = (int)reply.RoundtripTime;
            }
            catch
            {
            }
        }

        await SendEncryptedChannelAsync(session, "vnet", new VnetChannelMessage(VnetChannelMessageTypeNames.PingResponse, request.MessageId,
            request.Payload, Success: success, RoundTripMs: roundTripMs), session.SessionCts.Token);
    }

    /// <summary>
    /// The "file" channel: the host answers list_req and mkdir_req (list_res, mkdir_res) and serves
    /// download_req; transfer messages of either direction go to the receiving half.
    /// </summary>
    private async Task OnFileChannelMessageAsync(LiveSessionInternal session, FileChannelMessage msg)
    {
        var allowed = session.View.Permissions.AllowFileTransfer;
        Func<FileChannelMessage, Task> reply = m => SendEncryptedChannelAsync(session, "file", m, session.SessionCts.Token);
        switch (msg.Op)
        {
            // This guarded case must stay above the specific request cases. It answers any request
            // when this side is not the host or file transfer is off, and renames the op for the
            // reply, e.g. "list_req" becomes "list_res". The RequestId and TransferId are echoed
            // so the asker's waiter completes.
            case "list_req" or "mkdir_req" or "download_req" when session.View.Role != "host" || !allowed:
                await reply(new FileChannelMessage(msg.Op.Replace("_req", "_res"), msg.RequestId, TransferId: msg.TransferId, Success: false, Error: "Il trasferimento file è disabilitato su questo host."));
                break;
            case "list_req":
                try
                {
                    var listing = FileTransferService.ListDirectory(msg.CurrentPath);
                    await reply(new FileChannelMessage("list_res", msg.RequestId, Entries: listing.Entries, CurrentPath: listing.CurrentPath, ParentPath: listing.ParentPath));
                }
                catch (Exception ex)
                {
                    await reply(new FileChannelMessage("list_res", msg.RequestId, Success: false, Error: ex.Message));
                }
                break;
            case "mkdir_req":
                try
                {
                    // A null path is passed as an empty string.
                    var created = FileTransferService.CreateDirectory(msg.CurrentPath ?? string.Empty, msg.ParentPath ?? string.Empty);
                    await reply(new FileChannelMessage("mkdir_res", msg.RequestId, CurrentPath: created));
                }
                catch (Exception ex)
                {
                    await reply(new FileChannelMessage("mkdir_res", msg.RequestId, Success: false, Error: ex.Message));
                }
                break;
            case "download_req":
                // A download is served in the background so the receive loop is not held. The
                // transfer id falls back to the request id.
                _ = ServeFileDownloadAsync(session, msg, msg.TransferId ?? msg.RequestId);
                break;
            // A response completes the waiter registered under its RequestId. A response without a
            // waiter is dropped.
            case "list_res" or "mkdir_res" or "download_res":
                if (_remoteFileWaiters.TryRemove(msg.RequestId, out var waiter))
                {
                    waiter.TrySetResult(msg);
                }
                break;
            // Transfer status bypasses the permission check in the default case, so a host with
            // transfers off still processes status messages.
            case "transfer_status":
                await FileTransfers.HandleIncomingAsync(session.View.SessionId, msg, reply);
                break;
            default:
                // Only a host without file transfer permission rejects an incoming transfer
                // message. A viewer always passes them on.
                if (session.View.Role == "host" && !allowed)
                {
                    await reply(new FileChannelMessage("transfer_status", msg.RequestId, TransferId: msg.TransferId, Success: false, Error: "Il trasferimento file è disabilitato su questo host."));
                    break;
                }

                await FileTransfers.HandleIncomingAsync(session.View.SessionId, msg, reply);
                break;
        }
    }

    /// <summary>
    /// Control actions: the host applies the viewer's choices to the hosted session; the viewer
    /// takes the host's privacy state.
    /// </summary>
    private async Task OnSessionControlAsync(LiveSessionInternal session, SessionControlMessage control)
    {
        // A viewer acts only on sas_result and privacy_state. Every other action is ignored.
        if (session.View.Role == "viewer")
        {
            if (control.Action == "sas_result")
            {
                // On sas_result, QualityProfile carries the failure detail text.
                NotificationRaised?.Invoke("Ctrl+Alt+Canc", control.Enabled == true ? "Ctrl+Alt+Canc inviato al PC remoto." : control.QualityProfile ?? "Invio Ctrl+Alt+Canc non riuscito.");
            }
            else if (control.Action == "privacy_state")
            {
                session.View.PrivacyShieldActive = control.Enabled == true;
                if (!string.IsNullOrWhiteSpace(control.QualityProfile))
                {
                    NotificationRaised?.Invoke("Schermo privacy", control.QualityProfile);
                }

                NotifyStateChanged();
            }

            return;
        }

        switch (control.Action)
        {
            case "viewer_caps":
                // Binary frames are enabled only for the exact profile string "tdf2_bin_v1". Any
                // other value turns them off.
                session.PeerSupportsTdf2Binary = control.QualityProfile == "tdf2_bin_v1";
                break;
            // Has no work of its own. It only reaches the keyframe request after the switch.
            case "request_keyframe":
                break;
            case "select_monitor" when control.MonitorIndex is int monitor:
                session.View.SelectedMonitor = monitor;
                session.View.Mode = "desktop";
                break;
            case "set_quality" when !string.IsNullOrWhiteSpace(control.QualityProfile):
                session.View.QualityProfile = control.QualityProfile;
                session.P2pTransport?.UpdateQualityProfile(control.QualityProfile);
                break;
            // The mode name travels in the QualityProfile field.
            case "set_mode" when !string.IsNullOrWhiteSpace(control.QualityProfile):
                session.View.Mode = control.QualityProfile;
                break;
            case "set_audio_enabled":
                session.View.AudioEnabled = control.Enabled == true;
                UpdateHostAudioCaptureState();
                break;
            case "set_privacy":
                await ApplyPrivacyRequestAsync(session, control.Enabled == true);
                NotifyStateChanged();
                return;
            case "send_sas":
                var (ok, detail) = session.View.Permissions.AllowInput ? NativeSasSender.TrySendSas() : (false, "Il controllo remoto non è consentito in questa sessione.");
                await SendEncryptedChannelAsync(session, "control", new SessionControlMessage("sas_result", QualityProfile: detail, Enabled: ok));
                return;
            default:
                return;
        }

        // Only cases that break out of the switch reach this point. They force a keyframe and
        // release the ack signal. Cases that return, and select_monitor without an index, skip it.
        session.DeltaCapture.RequestKeyframe();
        ReleaseAckSignal(session);
        NotifyStateChanged();
    }

    /// <summary>
    /// Tells the peer through the relay, then tears the session down here.
    /// </summary>
    public async Task CloseSessionAsync(string sessionId, string? reason)
    {
        if (!_sessions.ContainsKey(sessionId))
        {
            return;
        }

        try
        {
            await SendRelayEnvelopeAsync(RelayEnvelope.Create("session_close",
                new SessionClosePayload(sessionId, string.IsNullOrWhiteSpace(reason) ? "Sessione chiusa." : reason)));
        }
        finally
        {
            // Local cleanup runs even when the close notice cannot be sent, for example when the
            // relay is down. The send's exception still reaches the caller afterwards.
            CleanupSessionLocal(sessionId, reason);
        }
    }

    /// <summary>
    /// Stops everything the session owns and records it in the audit log and, for a viewer, its
    /// duration in the recent sessions.
    /// </summary>
    private void CleanupSessionLocal(string sessionId, string? reason)
    {
        // TryRemove makes cleanup run at most once per session. A second or concurrent call
        // returns here.
        if (!_sessions.TryRemove(sessionId, out var session))
        {
            return;
        }

        var view = session.View;
        // The session token is cancelled first so sends that use it stop before transports and the
        // cipher are released.
        try { session.SessionCts.Cancel(); } catch { }
        TcpTunnels.StopAllForSession(sessionId);
        FileTransfers.AbortTransfersForSession(sessionId);
        // Only a virtual adapter bound to this session is deactivated, and this is not awaited.
        if (VirtualNic.GetStatus().BoundSessionId == sessionId)
        {
            _ = VirtualNic.DeactivateAsync();
        }

        try { session.P2pTransport?.Dispose(); } catch { }
        session.Recorder?.Dispose();
        session.RecordingCompositor?.Dispose();

        if (view.Role == "host")
        {
            InputInjector.ReleaseAllPressedInputs();
            // The session is already removed from _sessions, so this checks only the other hosted
            // sessions. The shield is lifted only when none of them still holds it.
            if (view.PrivacyShieldActive && !_sessions.Values.Any(s => s.View.Role == "host" && s.View.PrivacyShieldActive))
            {
                OverlayHost.SetPrivacyShield(false, localHardwareInputLocked: false);
            }

            UpdateHostedSessionsOverlayBanner();
            UpdateHostAudioCaptureState();
        }

        var endedAt = DateTimeOffset.UtcNow;
        try
        {
            Workspace.RecordAuditEntry(view.StartedAtUtc, endedAt, view.Role == "viewer" ? "outgoing" : "incoming",
                view.PeerId, view.PeerAlias, view.PeerDisplayName, Identity.DisplayName, Identity.Id, view.WasUnattended);
            if (view.Role == "viewer")
            {
                // The duration is rounded to whole seconds and is at least 1. For example, 0.4 s
                // records 1 and 90.6 s records 91.
                Workspace.RecordRecentSession(view.PeerId, view.PeerAlias, view.PeerDisplayName,
                    Math.Max(1, (int)Math.Round((endedAt - view.StartedAtUtc).TotalSeconds)), null);
            }
        }
        catch
        {
        }

        if (!string.IsNullOrWhiteSpace(reason))
        {
            NotificationRaised?.Invoke("Sessione terminata", reason);
        }

        // The cipher is disposed last, after everything that may still send on the session has
        // been stopped.
        session.Cipher.Dispose();
        NotifyStateChanged();
    }

    public async Task SendInvitationAsync(string target, string message, string mode)
    {
        var normalized = DeviceIdentity.NormalizeTarget(target);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            throw new ArgumentException("Inserisci un ID Veltevio a 9 cifre o un alias valido.");
        }

        if (!IsRelayConnected)
        {
            throw new InvalidOperationException("Non connesso alla rete Veltevio. Verifica che il servizio Relay sia raggiungibile.");
        }

        await SendRelayEnvelopeAsync(RelayEnvelope.Create("session_invite", new SessionInvitePayload(
            $"inv_{Guid.NewGuid():N}",
            normalized,
            Identity.Id,
            Identity.Alias,
            Identity.DisplayName,
            string.IsNullOrWhiteSpace(message) ? null : message.Trim(),
            mode == "files" ? "files" : "desktop",
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())));
    }

    public void DismissInvitation(string inviteId)
    {
        lock (_invitations)
        {
            // Invitation ids match without regard to case.
            _invitations.RemoveAll(i => string.Equals(i.InviteId, inviteId, StringComparison.OrdinalIgnoreCase));
        }

        NotifyStateChanged();
    }

    /// <summary>
    /// Starts recording a viewed session, or stops and closes the running recording; returns the
    /// recording id, or null once stopped.
    /// </summary>
    public string? ToggleRecording(string sessionId)
    {
        var session = ViewerSession(sessionId);
        string? recordingId;
        if (session.Recorder is { } recorder)
        {
            // The field is cleared before the recorder is disposed, so Recorder never refers to a
            // disposed recorder.
            session.Recorder = null;
            recorder.Dispose();
            session.RecordingCompositor?.Dispose();
            session.RecordingCompositor = null;
            recordingId = null;
        }
        else
        {
            session.Recorder = new SessionRecorder(Workspace.RecordingsDirectory, session.View.PeerId, session.View.PeerDisplayName);
            recordingId = session.Recorder.RecordingId;
            // A new recording asks the host for a keyframe to start from, throttled and not
            // awaited.
            _ = RequestViewerKeyframeThrottledAsync(session, session.P2pTransport?.IsDirectActive == true);
        }

        session.View.IsRecording = recordingId is not null;
        session.View.ActiveRecordingId = recordingId;
        NotifyStateChanged();
        return recordingId;
    }

    public bool DeleteRecording(string recordingId)
    {
        var deleted = SessionRecorder.DeleteRecording(Workspace.RecordingsDirectory, recordingId);
        NotifyStateChanged();
        return deleted;
    }

    /// <summary>
    /// Throws for an unknown session and for a session this side hosts.
    /// </summary>
    private LiveSessionInternal ViewerSession(string sessionId) =>
        _sessions.TryGetValue(sessionId, out var session) && session.View.Role == "viewer"
            ? session
            : throw new InvalidOperationException("Sessione non attiva.");

    /// <summary>
    /// Asks the host to send Ctrl+Alt+Del; its answer comes back as a notice.
    /// </summary>
    public Task SendRemoteSasAsync(string sessionId) =>
        SendEncryptedChannelAsync(ViewerSession(sessionId), "control", new SessionControlMessage("send_sas"));

    public Task SetRemotePrivacyShieldAsync(string sessionId, bool enabled) =>
        SendEncryptedChannelAsync(ViewerSession(sessionId), "control", new SessionControlMessage("set_privacy", Enabled: enabled));

    public Task SendViewerAnnotationAsync(string sessionId, AnnotationChannelMessage annotation) =>
        SendEncryptedChannelAsync(ViewerSession(sessionId), "annotation", annotation);

    public Task SendViewerInputAsync(string sessionId, RemoteInputMessage input) =>
        SendEncryptedChannelAsync(ViewerSession(sessionId), "input", input);

    /// <summary>
    /// Mouse moves take the direct datagram when the UDP path is up, else binary relay channel 3.
    /// </summary>
    public async Task SendViewerBinaryMouseMoveAsync(string sessionId, int monitorIndex, double normX, double normY)
    {
        var session = ViewerSession(sessionId);
        var payload = PeerDirectUdpTransport.PackMouseMove(monitorIndex, normX, normY);
        // "!= true" also covers a session with no P2P transport, which then uses the relay.
        if (session.P2pTransport?.TrySendDatagram(P2pDatagramChannels.MouseMove, payload) != true)
        {
            await SendBinaryRelayChannelAsync(session, BinaryRelayChannels.MouseMove, payload, session.SessionCts.Token);
        }
    }

    /// <summary>
    /// Host side of set_privacy: the shield follows the viewer while the session allows it, and
    /// the viewer is told the state that resulted.
    /// </summary>
    private async Task ApplyPrivacyRequestAsync(LiveSessionInternal session, bool enabled)
    {
        // The shield turns on only when the viewer asks and the session allows it. Notice text is
        // sent only when an enable request is refused.
        var active = enabled && session.View.Permissions.AllowPrivacyScreen;
        OverlayHost.SetPrivacyShield(active, localHardwareInputLocked: active);
        session.View.PrivacyShieldActive = active;
        await SendEncryptedChannelAsync(session, "control", new SessionControlMessage("privacy_state",
            QualityProfile: enabled && !active ? "Schermo privacy non consentito su questo host." : null, Enabled: active));
    }

    /// <summary>
    /// Queues one background sync when the Team Vault is on; calls made while one is queued are
    /// folded into it.
    /// </summary>
    public void TriggerTeamVaultBackgroundSync()
    {
        // Exchange returns 1 when a sync is already queued, so that call does nothing more.
        if (!Workspace.GetSnapshot().TeamVault.Enabled || Interlocked.Exchange(ref _teamVaultSyncQueued, 1) == 1)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            // The flag is cleared before the sync starts, not after, so a trigger that arrives
            // while a sync runs queues one more sync instead of being lost.
            Interlocked.Exchange(ref _teamVaultSyncQueued, 0);
            try
            {
                // When the runtime has no token source, the sync runs without cancellation.
                await SyncTeamVaultNowAsync(_runtimeCts?.Token ?? CancellationToken.None);
            }
            catch
            {
            }
        });
    }

    private async Task TeamVaultPollingLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The delay comes first, so the loop's first sync starts 60 s after it begins.
                // Cancellation ends the loop.
                await Task.Delay(TeamVaultPollInterval, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // Polls go through the same queue flag, so they never stack on a sync that is still
            // queued.
            TriggerTeamVaultBackgroundSync();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // A second DisposeAsync returns at once.
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }

        // The keys are copied because CloseSessionAsync removes entries while this loop runs.
        foreach (var sessionId in _sessions.Keys.ToArray())
        {
            try
            {
                await CloseSessionAsync(sessionId, "Veltevio chiuso.");
            }
            catch
            {
            }
        }

        // The polling loops are awaited only after the handoff pause. Their exceptions are
        // ignored.
        await PauseForServiceHandoffAsync();
        foreach (var loop in new[] { _presenceLoopTask, _teamVaultLoopTask })
        {
            try
            {
                if (loop is not null)
                {
                    await loop;
                }
            }
            catch
            {
            }
        }

        // These are released after the loops have ended.
        _transferTrailingTimer.Dispose();
        AudioLoopback.Stop();
        OverlayHost.Dispose();
        _vaultHttp.Dispose();
    }
}
