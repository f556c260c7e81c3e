/*
 * Runs remote sessions from request to screen streaming. A viewer sends a signed session request
 * with an ephemeral key over the relay, and the host answers with a signed decision that carries
 * its own ephemeral key. When the relay reports the session established, both sides derive a
 * SessionCipher and register a LiveSessionInternal. Pending state sits in _outgoing, _incoming and
 * _hostPendingEcdh and is taken out with TryRemove, so a repeated decision or establishment for
 * the same request finds nothing and stops. After that, a direct UDP transport is probed in the
 * background, and frames fall back to the relay whenever a direct send is unavailable or fails.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Veltevio.Core;
using Veltevio.Core.Discovery;
using Veltevio.Core.Protocol;
using Veltevio.Core.Security;
using Veltevio.Core.Storage;
using Veltevio.Core.Transport;
using Veltevio.Host.Native;
using Microsoft.Win32;

namespace Veltevio.Host.Agent;

public sealed partial class VeltevioAgentRuntime : IAsyncDisposable
{
    /// <summary>
    /// Builds and sends a signed session request, returning its generated request id. A password
    /// given by the caller is trimmed and wins. Otherwise a saved password for the normalized
    /// target is used, unless skipSavedPassword is set. Only a newly typed, non-empty password with
    /// rememberPassword set is kept for saving after acceptance; a password that came from storage
    /// is never saved again from here.
    /// </summary>
    public async Task<string> StartOutgoingSessionAsync(string target, string mode = "desktop", string? unattendedPassword = null, bool rememberPassword = false, bool skipSavedPassword = false)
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

        string? candidatePw = string.IsNullOrWhiteSpace(unattendedPassword) ? null : unattendedPassword.Trim();
        var usedSavedPassword = false;

        if (candidatePw is null && !skipSavedPassword && SavedCredentials.TryGetPassword(normalized, out var saved))
        {
            candidatePw = saved;
            usedSavedPassword = true;
        }

        // Example: with no typed password and a saved one found, usedSavedPassword is true, so
        // this is false even if rememberPassword is true.
        var rememberAfterAccept = !usedSavedPassword && rememberPassword && !string.IsNullOrEmpty(candidatePw);

        var requestId = $"req_{Guid.NewGuid():N}";
        // The ephemeral key pair stays in the pending entry until OnSessionEstablished derives the
        // cipher or the request is cancelled; both paths dispose it.
        var ecdh = new EphemeralKeyAgreement();
        var issuedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // The signed text joins request id, target, own id, ephemeral public key and issue time
        // with '|', so the receiver can check that none of these were altered.
        var message = $"request|{requestId}|{normalized}|{Identity.Id}|{ecdh.PublicKeySpkiBase64}|{issuedAt}";
        var signature = Identity.SignPayload(message);

        var pending = new PendingOutgoingInternal
        {
            Ecdh = ecdh,
            CandidatePassword = rememberAfterAccept ? candidatePw : null,
            RememberPassword = rememberAfterAccept,
            UsedSavedPassword = usedSavedPassword,
            View = new PendingOutgoingViewModel
            {
                RequestId = requestId,
                Target = normalized,
                RequestedMode = mode == "files" ? "files" : "desktop",
                UsedSavedPassword = usedSavedPassword
            }
        };

        // The entry must be stored before the request goes out, because OnSessionEstablished looks
        // it up by request id and ignores requests it cannot find.
        _outgoing[requestId] = pending;
        NotifyStateChanged();

        var requestPayload = new SessionRequestPayload(
            requestId,
            normalized,
            Identity.Id,
            Identity.Alias,
            Identity.DisplayName,
            Identity.PublicKeySpkiBase64,
            ecdh.PublicKeySpkiBase64,
            pending.View.RequestedMode,
            candidatePw,
            issuedAt,
            signature);

        await SendRelayEnvelopeAsync(RelayEnvelope.Create("session_request", requestPayload), CancellationToken.None);
        return requestId;
    }

    /// <summary>
    /// Drops every incoming request whose viewer id matches, ignoring case. It iterates over a
    /// snapshot array so that entries can be removed during the loop, and a blank id removes
    /// nothing.
    /// </summary>
    private void RemoveStaleIncomingForViewer(string viewerId)
    {
        if (string.IsNullOrWhiteSpace(viewerId))
        {
            return;
        }

        foreach (var kv in _incoming.ToArray())
        {
            if (!string.Equals(kv.Value.Wire.ViewerId, viewerId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            _incoming.TryRemove(kv.Key, out _);
        }
    }

    /// <summary>
    /// Forgets the local pending request, if it exists, and disposes its key pair. It tells the
    /// relay about the cancel whenever the relay is connected, even if no local entry was found. A
    /// blank reason is replaced by a default operator message.
    /// </summary>
    public async Task CancelOutgoingRequestAsync(string? requestId, string? reason = null)
    {
        if (string.IsNullOrWhiteSpace(requestId))
        {
            return;
        }

        if (_outgoing.TryRemove(requestId, out var pending))
        {
            pending.Ecdh.Dispose();
            NotifyStateChanged();
        }

        if (IsRelayConnected)
        {
            await SendRelayEnvelopeAsync(RelayEnvelope.Create("session_cancel", new SessionCancelPayload(
                requestId, string.IsNullOrWhiteSpace(reason) ? "Richiesta annullata dall'operatore." : reason.Trim())), CancellationToken.None);
        }
    }

    /// <summary>
    /// Starts the cancel without waiting for it, for callers that cannot await.
    /// </summary>
    public void CancelPendingOutgoing(string requestId) => _ = CancelOutgoingRequestAsync(requestId);

    /// <summary>
    /// Only changes a request that is still waiting for the operator; once it has been answered,
    /// the update is silently ignored.
    /// </summary>
    public void UpdateIncomingProposedPermissions(string requestId, SessionPermissions permissions)
    {
        if (_incoming.TryGetValue(requestId, out var pending))
        {
            pending.View.ProposedPermissions = permissions;
            NotifyStateChanged();
        }
    }

    /// <summary>
    /// TryRemove means only the first answer for a request id takes effect, and later calls return
    /// immediately. A rejection sends a decision with no host key and no permissions. An approval
    /// uses the explicit permissions, or otherwise the ones proposed earlier.
    /// </summary>
    public async Task RespondToIncomingRequestAsync(string requestId, bool approve, SessionPermissions? permissions = null)
    {
        if (!_incoming.TryRemove(requestId, out var pending))
        {
            return;
        }

        // Estraiamo i messaggi di chat accumulati prima della sessione
        var preSessionChat = pending.View.Messages.ToList();
        // The request has just left the incoming list, so the UI is refreshed before the network
        // round-trip.
        NotifyStateChanged();

        if (!approve)
        {
            await SendDecisionInternalAsync(pending.Wire, false, "Connessione rifiutata dall'operatore locale.", null, null, false, CancellationToken.None);
            return;
        }

        await ApproveIncomingInternalAsync(pending.Wire, permissions ?? pending.View.ProposedPermissions, false, CancellationToken.None, preSessionChat);
    }

    /// <summary>
    /// Creates the host's ephemeral key and parks it with the pre-session chat under the request id
    /// before sending the approval. That way OnSessionEstablished, in the host role, can find both
    /// when the relay confirms.
    /// </summary>
    private async Task ApproveIncomingInternalAsync(SessionIncomingPayload incoming, SessionPermissions? permissions, bool wasUnattended, CancellationToken ct, List<ChatWireMessage>? preSessionChat = null)
    {
        var ecdh = new EphemeralKeyAgreement();
        _hostPendingEcdh[incoming.RequestId] = (ecdh, preSessionChat ?? new List<ChatWireMessage>());

        // Capture available monitors before sending the decision
        var monitors = ScreenCapture.GetMonitors(false);

        // The monitor list is read here and sent inside the decision, so the viewer learns the
        // host's screens together with the approval.
        await SendDecisionInternalAsync(incoming, true, null, ecdh.PublicKeySpkiBase64, permissions, wasUnattended, ct, monitors);
    }

    /// <summary>
    /// Signs and sends the approve or reject decision through the relay. It is used for both
    /// operator answers and unattended approvals; wasUnattended is passed through to the payload.
    /// </summary>
    private async Task SendDecisionInternalAsync(
        SessionIncomingPayload incoming,
        bool approved,
        string? rejectReason,
        string? hostEcdhSpki,
        SessionPermissions? permissions,
        bool wasUnattended,
        CancellationToken ct,
        MonitorDescriptor[]? monitors = null)
    {
        var issuedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The bool is formatted by interpolation as "True" or "False", and a missing host key
        // becomes an empty field. For example, a rejection signs "decision|req_x|False|<own
        // id>||<ms>".
        var message = $"decision|{incoming.RequestId}|{approved}|{Identity.Id}|{hostEcdhSpki ?? ""}|{issuedAt}";
        var signature = Identity.SignPayload(message);

        var payload = new SessionDecisionPayload(
            incoming.RequestId,
            approved,
            rejectReason,
            Identity.Id,
            Identity.Alias,
            Identity.DisplayName,
            Identity.PublicKeySpkiBase64,
            hostEcdhSpki,
            permissions,
            monitors,
            wasUnattended,
            issuedAt,
            signature);

        await SendRelayEnvelopeAsync(RelayEnvelope.Create("session_decision", payload), ct);
    }

    /// <summary>
    /// Turns a relay confirmation into a live session. A viewer finds its key pair in _outgoing; a
    /// host finds it in _hostPendingEcdh. An unknown role or an unknown request id returns without
    /// doing anything. The pre-session chat from the matching pending entry is copied into the new
    /// session.
    /// </summary>
    private void OnSessionEstablished(SessionEstablishedPayload est)
    {
        EphemeralKeyAgreement? ecdh = null;
        PendingOutgoingInternal? pendingOut = null;
        var preSessionChat = new List<ChatWireMessage>();

        if (est.Role == "viewer")
        {
            if (_outgoing.TryRemove(est.RequestId, out var pending))
            {
                pendingOut = pending;
                ecdh = pending.Ecdh;
                preSessionChat = pending.View.Messages.ToList();
            }
        }
        else if (est.Role == "host")
        {
            if (_hostPendingEcdh.TryRemove(est.RequestId, out var hostInfo))
            {
                ecdh = hostInfo.Ecdh;
                preSessionChat = hostInfo.MessageQueue.ToList();
            }
        }

        if (ecdh is null)
        {
            return;
        }

        SessionCipher cipher;
        try
        {
            // The key pair is disposed in finally even if derivation throws; the exception then
            // leaves this method before any session is registered.
            cipher = ecdh.DeriveSessionCipher(est.PeerEcdhSpki, est.SessionId);
        }
        finally
        {
            ecdh.Dispose();
        }

        var settings = Workspace.GetSnapshot().Settings;
        var initialQuality = settings.DefaultQuality;

        // The first monitor is always selected, and quality starts from the workspace default
        // setting.
        var view = new ActiveSessionViewModel
        {
            SessionId = est.SessionId,
            Role = est.Role,
            PeerId = est.PeerId,
            PeerFormattedId = est.PeerFormattedId,
            PeerAlias = est.PeerAlias,
            PeerDisplayName = est.PeerDisplayName,
            PeerFingerprint = est.PeerFingerprint,
            PeerOsDescription = est.PeerOsDescription ?? string.Empty,
            Mode = est.InitialMode,
            Permissions = est.Permissions,
            Monitors = est.Monitors,
            SelectedMonitor = 0,
            QualityProfile = initialQuality,
            WasUnattended = est.WasUnattended
        };

        view.ChatMessages.AddRange(preSessionChat);

        var liveSession = new LiveSessionInternal
        {
            View = view,
            SessionToken = est.SessionToken,
            Cipher = cipher,
            SessionCts = new CancellationTokenSource()
        };

        // The session is registered before P2P setup and streaming start, because the host
        // streaming loop stops as soon as its id is missing from _sessions.
        _sessions[est.SessionId] = liveSession;
        InitializeSessionP2pTransport(liveSession);

        if (est.Role == "viewer")
        {
            // Passwords are stored only after an unattended session has really been accepted. A
            // newly typed one is saved if the user asked; a saved one that worked is copied under
            // the peer's real id and alias, since the target may have been an alias.
            if (est.WasUnattended && pendingOut is not null)
            {
                if (pendingOut.RememberPassword && !string.IsNullOrEmpty(pendingOut.CandidatePassword))
                {
                    SavedCredentials.SavePassword(est.PeerId, est.PeerAlias, pendingOut.CandidatePassword);
                }
                else if (pendingOut.UsedSavedPassword && SavedCredentials.TryGetPassword(pendingOut.View.Target, out var previousPw))
                {
                    SavedCredentials.SavePassword(est.PeerId, est.PeerAlias, previousPw);
                }
            }

            // MAC and IP are filled only when the peer is currently seen by LAN discovery, matched
            // by id ignoring case; otherwise they are recorded as null.
            var peer = LanDiscovery.GetActivePeers().FirstOrDefault(p =>
                string.Equals(p.Id, est.PeerId, StringComparison.OrdinalIgnoreCase));

            Workspace.RecordRecentSession(
                est.PeerId,
                est.PeerAlias,
                est.PeerDisplayName,
                0,
                null,
                peer?.MacAddress,
                peer?.IpAddress);

            _ = CaptureInitialClipboardSignatureAsync(liveSession);

            // Tells the host that this viewer understands the binary TDF2 frame format.
            _ = SendEncryptedChannelAsync(liveSession, "control", new SessionControlMessage(
                "viewer_caps",
                null,
                "tdf2_bin_v1"), liveSession.SessionCts.Token);
        }
        else if (est.Role == "host")
        {
            if (est.WasUnattended)
            {
                NotificationRaised?.Invoke("Accesso remoto non presidiato avviato", $"{est.PeerDisplayName} ({est.PeerFormattedId}) si è collegato a questo PC.");
            }

            UpdateHostedSessionsOverlayBanner();
            UpdateHostAudioCaptureState();
            _ = SendEncryptedChannelAsync(liveSession, "vnet", new VnetChannelMessage(
                "subnets_announce",
                "init",
                null,
                null,
                Vpn.IndustrialVpnService.DetectLocalSubnets(),
                true,
                0,
                null), liveSession.SessionCts.Token);
            // The loop runs for the whole session and is not awaited, so this method returns right
            // away.
            RunHostDesktopStreamingLoopAsync(liveSession);
        }

        NotifyStateChanged();
    }

    /// <summary>
    /// Keeps AckSignal acting like a single flag: it releases only when the count is zero, so many
    /// acknowledgements wake the loop once. If another thread releases between the check and
    /// Release, the resulting exception is absorbed.
    /// </summary>
    private static void ReleaseAckSignal(LiveSessionInternal session)
    {
        try
        {
            if (session.AckSignal.CurrentCount == 0)
            {
                session.AckSignal.Release();
            }
        }
        catch
        {
            // Ignora.
        }
    }

    /// <summary>
    /// Gives back one in-flight frame slot, but never raises the count above two, so repeated
    /// acknowledgements cannot allow more than two frames in flight.
    /// </summary>
    private static void ReleaseFrameInFlightGate(LiveSessionInternal session)
    {
        try
        {
            if (session.FrameInFlightGate.CurrentCount < 2)
            {
                session.FrameInFlightGate.Release();
            }
        }
        catch
        {
            // Ignora.
        }
    }

    /// <summary>
    /// Records a viewer acknowledgement and wakes the streaming loop.
    /// </summary>
    private static void RegisterHostFrameAck(
        LiveSessionInternal session,
        long sequence,
        long capturedAtUnixMs,
        bool fromP2p)
    {
        long prev;
        do
        {
            // The compare-and-swap loop only moves LastAckedFrameSeq forward. For example, with 10
            // already stored, an ack for 8 changes nothing and an ack for 12 stores 12, even with
            // concurrent callers.
            prev = Interlocked.Read(ref session.LastAckedFrameSeq);
        }
        while (sequence > prev && Interlocked.CompareExchange(ref session.LastAckedFrameSeq, sequence, prev) != prev);

        // Se il canale P2P e' attivo, l'RTT e' gia' misurato dal trasporto diretto:
        // non sovrascrivere con la stima grossolana viewer-host dell'ACK frame.
        if (!fromP2p && session.P2pTransport?.IsDirectActive != true)
        {
            // This round trip runs from capture to acknowledgement, clamped to 1..9999 ms.
            var roundTrip = (int)Math.Clamp(
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - capturedAtUnixMs,
                1,
                9999);
            var previousLatency = session.View.LatencyMs;
            // Exponential smoothing with weight 0.35 on the new sample. For example, a previous
            // value of 40 and a sample of 100 give 26 + 35 = 61. A previous value of 1 or less
            // means no history, so the raw sample is taken.
            session.View.LatencyMs = previousLatency <= 1
                ? roundTrip
                : Math.Max(1, (int)Math.Round(previousLatency * 0.65 + roundTrip * 0.35));
        }

        ReleaseFrameInFlightGate(session);
        ReleaseAckSignal(session);
    }

    /// <summary>
    /// Creates the direct UDP transport with the session cipher and wires its events back into the
    /// session. A loopback relay URL is passed on as a flag, and an unparsable URL counts as not
    /// loopback. Any setup error is swallowed, and the session goes on over the relay.
    /// </summary>
    private void InitializeSessionP2pTransport(LiveSessionInternal session)
    {
        try
        {
            Uri.TryCreate(Workspace.GetSnapshot().Settings.RelayUrl, UriKind.Absolute, out var relayUri);
            bool isLoopback = relayUri?.IsLoopback == true;
            session.P2pTransport = new PeerDirectUdpTransport(session.Cipher, null, isLoopback);

            var p2p = session.P2pTransport;
            p2p.DirectStateChanged += isDirect => HandleDirectTransportChanged(session, p2p, isDirect);
            p2p.FrameReceived += rawBytes => HandleDirectFrameDatagram(session, p2p, rawBytes);
            p2p.DatagramReceived += (channel, payload) => HandleDirectControlDatagram(session, channel, payload);
            // Loss is seen by the viewer, which asks the host for a keyframe to repair its delta
            // chain.
            p2p.PacketLossDetected += () => _ = RequestViewerKeyframeThrottledAsync(session, viaDirectP2p: true);
            StartP2pCandidateGatherLoop(session, p2p, relayUri);

            // Gives the direct transport 8 seconds to start in immediate-P2P mode and 5 seconds
            // otherwise. It then parks until the session is cancelled, so the linked token source
            // is disposed only when the session ends. Every exception, including timeout, is
            // swallowed.
            _ = Task.Run(async () =>
            {
                using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(session.SessionCts.Token);
                probeCts.CancelAfter(TimeSpan.FromSeconds(ConnectivityModeImmediateP2p ? 8 : 5));
                try
                {
                    await session.P2pTransport.StartAsync(probeCts.Token);
                    await Task.Delay(Timeout.Infinite, session.SessionCts.Token);
                }
                catch
                {
                }
            }, session.SessionCts.Token);
        }
        catch
        {
            // Ignora inizializzazione silente P2P
        }
    }

    /// <summary>
    /// Skips packing entirely when nobody listens for binary cursor packets.
    /// </summary>
    private void EmitViewerCursorUpdate(LiveSessionInternal session, int monitorIndex, bool visible, double normX, double normY)
    {
        if (ViewerBinaryCursorReceived is null)
        {
            return;
        }

        var packet = TileDeltaFrameCodec.PackUiBinaryCursor(session.View.SessionId, monitorIndex, visible, normX, normY);
        ViewerBinaryCursorReceived(packet);
    }

    /// <summary>
    /// Runs when a UI client connects, for each viewer desktop session. It first replays the last
    /// cached frame packet so the UI has an image at once. It then asks the host for a fresh
    /// keyframe by direct datagram, then binary relay if the peer supports TDF2, and otherwise a
    /// JSON control message. Errors are swallowed per session so one failing session does not stop
    /// the others; this path is not throttled.
    /// </summary>
    public async Task PulseUiConnectedAsync(Func<byte[], Task> sendInitialPacket)
    {
        foreach (var session in _sessions.Values)
        {
            if (session.View.Role != "viewer" || session.View.Mode == "files")
            {
                continue;
            }

            var kf = session.LastUiBinaryKeyframePacket;
            if (kf is { Length: > 0 })
            {
                try { await sendInitialPacket(kf); } catch { }
            }

            try
            {
                var kfPayload = new byte[] { 1 };

                if ((session.P2pTransport?.IsDirectActive ?? false) &&
                    (session.P2pTransport?.TrySendDatagram(P2pDatagramChannels.KeyframeReq, kfPayload)
                        ?? false))
                {
                    continue;
                }

                if (session.PeerSupportsTdf2Binary)
                {
                    await SendBinaryRelayChannelAsync(session, BinaryRelayChannels.KeyframeRequest, kfPayload.AsMemory(),
                        CancellationToken.None);
                    continue;
                }

                await SendEncryptedChannelAsync(
                    session,
                    "control",
                    new SessionControlMessage("request_keyframe"),
                    CancellationToken.None);
            }
            catch { }
        }
    }

    /// <summary>Richiede un keyframe al massimo ogni 160 ms.</summary>
    private async Task RequestViewerKeyframeThrottledAsync(LiveSessionInternal session, bool viaDirectP2p)
    {
        var now = Stopwatch.GetTimestamp();
        var last = Interlocked.Read(ref session.LastKeyframeReqStopwatchTicks);
        // 160 ms expressed in stopwatch ticks. For example, with a 10,000,000 Hz stopwatch the
        // limit is 1,600,000 ticks since the last request.
        if (now - last < (long)(160d * Stopwatch.Frequency / 1000d))
        {
            return;
        }

        Interlocked.Exchange(ref session.LastKeyframeReqStopwatchTicks, now);

        var kfPayload = new byte[] { 1 };
        // The datagram is tried only when the caller came from the direct transport and it is
        // still active. Any other case, or a failed datagram, falls back to the binary relay
        // channel.
        if (viaDirectP2p &&
            (session.P2pTransport?.IsDirectActive ?? false) &&
            (session.P2pTransport?.TrySendDatagram(P2pDatagramChannels.KeyframeReq, kfPayload)
                ?? false))
        {
            return;
        }

        await SendBinaryRelayChannelAsync(
            session,
            BinaryRelayChannels.KeyframeRequest,
            kfPayload.AsMemory(),
            CancellationToken.None);
    }

    /// <summary>
    /// Handles one whole JPEG frame on the viewer. It updates FPS, latency and frame size, saves a
    /// thumbnail now and then, feeds the recorder, and republishes the image to the UI as a
    /// single-tile TDF2 packet.
    /// </summary>
    private void ProcessIncomingViewerFrame(LiveSessionInternal session, int monitorIndex, int width, int height, byte[]? rawJpegBytes, string jpegBase64, int? overrideRttMs = null)
    {
        var now = DateTimeOffset.UtcNow;

        session.ReceivedFramesInWindow++;
        var elapsedSec = (now - session.FpsWindowStartUtc).TotalSeconds;
        // FPS is counted over windows of at least one second. For example, 31 frames in 1.03 s
        // gives 30.1, and then the counter restarts.
        if (elapsedSec >= 1.0)
        {
            session.View.CurrentFps = Math.Round(session.ReceivedFramesInWindow / elapsedSec, 1);
            session.ReceivedFramesInWindow = 0;
            session.FpsWindowStartUtc = now;
        }

        if (overrideRttMs.HasValue)
        {
            session.View.LatencyMs = overrideRttMs.Value;
        }

        session.View.FrameWidth = width;
        session.View.FrameHeight = height;

        var jpegBytes = rawJpegBytes;
        // A thumbnail is produced at most every 10 seconds. The base64 text is decoded here only
        // when needed, and the ??= below reuses that result instead of decoding twice.
        if ((now - session.LastThumbnailSavedUtc).TotalSeconds >= 10)
        {
            session.LastThumbnailSavedUtc = now;
            jpegBytes ??= Convert.FromBase64String(jpegBase64);

            var thumbnail = ScreenCaptureService.CreateThumbnailDataUrlFromJpeg(jpegBytes, 320, 180);
            if (!string.IsNullOrEmpty(thumbnail))
            {
                Workspace.UpdateSessionThumbnail(session.View.PeerId, thumbnail);
            }
        }

        session.Recorder?.AppendFrame(width, height, jpegBase64);

        jpegBytes ??= Convert.FromBase64String(jpegBase64);

        // One tile covers the whole frame, because a JPEG frame carries no delta regions.
        var tiles = new[] { new EncodedDirtyTile(0, 0, (ushort)width, (ushort)height, jpegBytes) };
        var sequence = ++session.LastAppliedViewerSeq;

        var tdf2 = TileDeltaFrameCodec.PackTdf2(
            true,
            false,
            monitorIndex,
            sequence,
            width,
            height,
            now.ToUnixTimeMilliseconds(),
            0d,
            0d,
            session.View.QualityProfile,
            tiles);

        var uiPacket = TileDeltaFrameCodec.PackUiBinaryFrame(
            session.View.SessionId,
            session.P2pTransport?.IsDirectActive ?? false,
            session.View.CurrentFps,
            session.View.LatencyMs,
            tdf2);

        // Cached so that PulseUiConnectedAsync can show the latest image to a UI that connects
        // later.
        session.LastUiBinaryKeyframePacket = uiPacket;
        ViewerBinaryFrameReceived?.Invoke(uiPacket);
        ViewerFrameReceived?.Invoke(new ViewerFrameEvent(session.View.SessionId, monitorIndex, width, height,
            session.View.CurrentFps, session.View.LatencyMs, session.View.TransportMode, jpegBase64));
    }

    /// <summary>
    /// Host streaming loop, which runs until the session is cancelled or removed from _sessions.
    /// TDF2-capable peers get tile-delta frames, limited to two unacknowledged frames. Other peers
    /// get whole JPEG frames, limited by FrameInFlightGate on the relay. Errors other than
    /// cancellation back off 180 ms and retry.
    /// </summary>
    private async Task RunHostDesktopStreamingLoopAsync(LiveSessionInternal session)
    {
        var ct = session.SessionCts.Token;

        if (!session.PeerSupportsTdf2Binary)
        {
            // Peers without TDF2 get a short head start of up to 110 ms, waiting for an
            // acknowledgement signal; a timeout simply moves on.
            try { await session.AckSignal.WaitAsync(TimeSpan.FromMilliseconds(110), ct); }
            catch (OperationCanceledException) { return; }
        }

        while (!ct.IsCancellationRequested && _sessions.ContainsKey(session.View.SessionId))
        {
            try
            {
                bool isDirectP2p = session.P2pTransport?.IsDirectActive ?? false;

                // The privacy shield watchdog is refreshed only while some transport to the viewer
                // is up.
                if (session.View.PrivacyShieldActive && (IsRelayConnected || isDirectP2p))
                {
                    OverlayHost.TouchPrivacyWatchdog();
                }

                if (session.View.Mode == "files")
                {
                    await Task.Delay(150, ct);
                    continue;
                }

                // While the direct link is active, its smoothed RTT replaces the latency estimate
                // that was based on acknowledgements.
                if (isDirectP2p && session.P2pTransport is not null && session.P2pTransport.SmoothedRttMs > 0)
                {
                    session.View.LatencyMs = Math.Max(1, (int)Math.Round(session.P2pTransport.SmoothedRttMs));
                }

                if (session.PeerSupportsTdf2Binary)
                {
                    var lastSentSeq = Interlocked.Read(ref session.LastSentFrameSeq);
                    var lastAckedSeq = Interlocked.Read(ref session.LastAckedFrameSeq);
                    // Example: sent 12 and acked 10 means two frames are outstanding, so sending
                    // pauses.
                    if (lastSentSeq - lastAckedSeq >= 2)
                    {
                        // Troppi frame senza ACK: attende fino alla soglia di stallo, poi riallinea la sequenza.
                        var lastFrameSentTicks = Interlocked.Read(ref session.LastFrameSentStopwatchTicks);
                        // A direct link waits three RTTs plus 120 ms, clamped to 180..650 ms. For
                        // example, latency 40 gives 240 and latency 200 gives 650. The relay waits
                        // a fixed 2500 ms.
                        var stallThresholdMs = isDirectP2p
                            ? Math.Clamp(session.View.LatencyMs * 3 + 120, 180, 650)
                            : 2500.0;
                        if ((Stopwatch.GetTimestamp() - lastFrameSentTicks) * 1000.0 / Stopwatch.Frequency < stallThresholdMs)
                        {
                            await session.AckSignal.WaitAsync(TimeSpan.FromMilliseconds(12), ct);
                            continue;
                        }

                        // Marks all but the last frame as acknowledged so that exactly one more
                        // frame may go out. On the direct link the dropped deltas may be lost, so
                        // the next capture is asked to be a keyframe.
                        Interlocked.Exchange(ref session.LastAckedFrameSeq, lastSentSeq - 1);
                        if (isDirectP2p)
                        {
                            session.DeltaCapture.RequestKeyframe();
                        }
                    }

                    var swDelta = Stopwatch.StartNew();
                    var captured = ScreenCapture.CaptureDeltaFrame(
                        session.View.SelectedMonitor,
                        session.View.QualityProfile,
                        session.View.LatencyMs,
                        session.DeltaCapture,
                        false);

                    // No new image: only a changed cursor is sent, by datagram if the direct link
                    // takes it and otherwise over the relay, followed by a 10 ms pause.
                    if (!captured.HasVideoFrame || captured.Tdf2Bytes is null)
                    {
                        if (captured.CursorChanged)
                        {
                            var cursor = TileDeltaFrameCodec.PackCursorPacket(
                                captured.MonitorIndex,
                                captured.CursorVisible,
                                captured.CursorNormX,
                                captured.CursorNormY);
                            var cursorSent = isDirectP2p &&
                                session.P2pTransport is not null &&
                                session.P2pTransport.TrySendDatagram(P2pDatagramChannels.CursorPos, cursor);
                            if (!cursorSent)
                            {
                                await SendBinaryRelayChannelAsync(session, BinaryRelayChannels.CursorUpdate, cursor, ct);
                            }
                        }

                        await Task.Delay(10, ct);
                        continue;
                    }

                    session.LastSentFrameUtc = DateTimeOffset.UtcNow;
                    session.View.FrameWidth = captured.Width;
                    session.View.FrameHeight = captured.Height;
                    // The sequence and send time are recorded before sending, so the stall check
                    // above measures from this attempt even if the send is slow.
                    Interlocked.Exchange(ref session.LastSentFrameSeq, captured.Sequence);

                    Interlocked.Exchange(ref session.LastFrameSentStopwatchTicks, Stopwatch.GetTimestamp());

                    bool sentDirect = false;
                    if (isDirectP2p && session.P2pTransport is not null)
                    {
                        sentDirect = await session.P2pTransport.TrySendFramePacedAsync(captured.Tdf2Bytes, ct);
                    }

                    if (!sentDirect)
                    {
                        await SendBinaryRelayChannelAsync(session, BinaryRelayChannels.Tdf2Frame, captured.Tdf2Bytes, ct);
                    }

                    // Frame pacing: 28 ms for "best" and 16 ms otherwise, minus the time already
                    // spent. For example, 16 - 9 = 7 ms of sleep; a remainder of 2 ms or less is
                    // skipped.
                    int deltaBudgetDelayMs = (session.View.QualityProfile == "best" ? 28 : 16) - (int)swDelta.ElapsedMilliseconds;
                    if (deltaBudgetDelayMs > 2)
                    {
                        await Task.Delay(deltaBudgetDelayMs, ct);
                    }

                    continue;
                }

                // On the relay, whole JPEG frames need a free in-flight slot. After waiting 220 ms
                // without one, the loop retries while the last send is under 2200 ms old; after
                // that it captures anyway.
                if (!isDirectP2p)
                {
                    if (!await session.FrameInFlightGate.WaitAsync(TimeSpan.FromMilliseconds(220), ct))
                    {
                        var stallElapsed = DateTimeOffset.UtcNow - session.LastSentFrameUtc;
                        if (stallElapsed.TotalMilliseconds < 2200)
                        {
                            continue;
                        }
                    }
                }

                var sw = Stopwatch.StartNew();
                var elapsed = DateTimeOffset.UtcNow - session.LastSentFrameUtc;
                var elapsedMs = elapsed.TotalMilliseconds;
                // After 400 ms without a sent frame, a capture is forced even if the screen looks
                // unchanged.
                var forceFrame = elapsedMs >= 400;

                var frame = ScreenCapture.TryCaptureFrame(
                    session.View.SelectedMonitor,
                    session.View.QualityProfile,
                    forceFrame,
                    session.View.LatencyMs);

                if (frame is null)
                {
                    // The slot taken above goes back when nothing was captured, still capped at
                    // two.
                    if (!isDirectP2p && session.FrameInFlightGate.CurrentCount < 2)
                    {
                        try { session.FrameInFlightGate.Release(); } catch { }
                    }
                    await Task.Delay(14, ct);
                    continue;
                }

                session.LastSentFrameUtc = DateTimeOffset.UtcNow;
                session.View.FrameWidth = frame.Width;
                session.View.FrameHeight = frame.Height;

                // These frames use SentFrames for numbering, separate from the TDF2 sequence used
                // above.
                var seq = Interlocked.Increment(ref session.SentFrames);

                var sent = false;
                if (isDirectP2p && session.P2pTransport is not null)
                {
                    var wrapped = PeerDirectUdpTransport.PackBinaryFrame(
                        seq,
                        frame.MonitorIndex,
                        frame.Width,
                        frame.Height,
                        frame.CapturedAtUnixMs,
                        session.View.QualityProfile,
                        frame.JpegBytes);

                    sent = await session.P2pTransport.TrySendFramePacedAsync(wrapped, ct);
                }

                if (!sent)
                {
                    // Relay fallback: the JPEG travels as base64 inside the encrypted "frame"
                    // channel message.
                    var payload = new EncryptedFrameHeader(
                        seq,
                        frame.MonitorIndex,
                        frame.Width,
                        frame.Height,
                        frame.CapturedAtUnixMs,
                        session.View.QualityProfile,
                        Convert.ToBase64String(frame.JpegBytes));

                    await SendEncryptedChannelAsync(session, "frame", payload, ct);
                }

                // Per-quality frame budget in ms. For example, "fast" allows at most about 55
                // frames per second.
                var budgetMs = session.View.QualityProfile switch
                {
                    "ultra" => 16,
                    "fast" => 18,
                    "best" => 32,
                    _ => 20
                };
                var delayMs = budgetMs - (int)sw.ElapsedMilliseconds;
                if (delayMs > 2)
                {
                    await Task.Delay(delayMs, ct);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                try
                {
                    // A cancellation during the backoff ends the loop.
                    await Task.Delay(180, ct);
                }
                catch
                {
                    break;
                }
            }
        }
    }
}
