/*
 * Handles incoming connection requests, viewer frames and Wake-on-LAN for the agent runtime. A
 * request with an unattended password is checked and then approved or refused at once. Any other
 * request is stored in _incoming with proposed permissions and announced through
 * NotificationRaised and NotifyStateChanged, so it can be decided later. Each viewer TDF2 frame is
 * acknowledged and checked for sequence gaps, then feeds FPS and latency figures, thumbnails, the
 * recorder and the UI events, in that order. Wake-on-LAN looks up a missing MAC from known
 * devices, broadcasts locally and, while the relay is connected, also asks the relay to dispatch.
 */
using System.Text.Json;
using Veltevio.Core.Discovery;
using Veltevio.Core.Network;
using Veltevio.Core.Protocol;
using Veltevio.Core.Security;
using Veltevio.Core.Storage;
using Veltevio.Core.Transport;
using Veltevio.Host.Native;

namespace Veltevio.Host.Agent;
public sealed partial class VeltevioAgentRuntime : IAsyncDisposable
{
    /// <summary>
    /// The password path sends its decision straight away. A refused attempt returns before any
    /// pending entry is created.
    /// </summary>
    private async Task RouteIncomingPayloadAsync(SessionIncomingPayload incoming, CancellationToken ct)
    {
        if (!string.IsNullOrEmpty(incoming.UnattendedPassword))
        {
            if (!UnattendedAuth.IsEnabled)
            {
                await SendDecisionInternalAsync(incoming, false, "L'accesso non presidiato è disattivato su questo desk.", null, null, false, ct);
                return;
            }

            // lockedOut only chooses the refusal text. In both cases a failed check ends with a
            // negative decision.
            var (passwordOk, lockedOut) = UnattendedAuth.VerifyPassword(incoming.ViewerId, incoming.UnattendedPassword);
            if (!passwordOk)
            {
                string reason = lockedOut
                    ? "Troppi tentativi errati: accesso non presidiato temporaneamente bloccato per 60 secondi."
                    : "Password di accesso non presidiato non valida.";
                await SendDecisionInternalAsync(incoming, false, reason, null, null, false, ct);
                return;
            }

            SessionPermissions permissions;
            // A "files" request keeps the configured unattended permissions but turns input off,
            // so a file session cannot send input to the desk.
            if (incoming.RequestedMode == "files")
            {
                permissions = UnattendedAuth.Permissions with { AllowInput = false };
            }
            else
            {
                permissions = UnattendedAuth.Permissions;
            }

            // Earlier pending requests from this viewer are cleared first, in both the approved
            // and the queued path.
            RemoveStaleIncomingForViewer(incoming.ViewerId);
            await ApproveIncomingInternalAsync(incoming, permissions, true, ct);
            return;
        }

        RemoveStaleIncomingForViewer(incoming.ViewerId);
        // Without a password these permissions are only a proposal shown to the user. They are
        // FileManagerOnly for "files", otherwise the workspace's default interactive permissions.
        var proposed = incoming.RequestedMode == "files"
            ? SessionPermissions.FileManagerOnly
            : Workspace.GetSnapshot().Settings.DefaultInteractivePermissions;

        var view = new IncomingRequestViewModel
        {
            RequestId = incoming.RequestId,
            ViewerId = incoming.ViewerId,
            ViewerFormattedId = incoming.ViewerFormattedId,
            ViewerAlias = incoming.ViewerAlias,
            ViewerDisplayName = incoming.ViewerDisplayName,
            ViewerFingerprint = incoming.ViewerFingerprint,
            RequestedMode = incoming.RequestedMode,
            ProposedPermissions = proposed
        };

        // The entry is keyed by RequestId, so a repeated id replaces the earlier entry. The wire
        // payload is kept so the later decision can answer it.
        _incoming[incoming.RequestId] = new PendingIncomingInternal { Wire = incoming, View = view };
        NotificationRaised?.Invoke("Richiesta di connessione in arrivo", $"{incoming.ViewerDisplayName} ({incoming.ViewerFormattedId}) chiede di collegarsi.");
        NotifyStateChanged();
    }

    private async Task HandleInteractiveViewerFrameAsync(LiveSessionInternal session, byte[] rawTdf2Bytes, bool viaDirectP2p)
    {
        // A frame that fails to unpack is dropped with no ACK and no state change.
        if (!TileDeltaFrameCodec.TryUnpackTdf2(rawTdf2Bytes, out var packet)) return;
        // A host that sends TDF2 speaks the binary format, so keyframe requests can use it too.
        session.PeerSupportsTdf2Binary = true;

        // 1. ACK (direct p2p, altrimenti relay)
        var ackBytes = TileDeltaFrameCodec.PackBinaryFrameAck(packet.Sequence, packet.CapturedAtUnixMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        // The ACK uses the direct datagram channel only when the frame arrived that way, the link
        // is active and the send succeeds. In every other case it goes through the relay.
        if (!(viaDirectP2p && session.P2pTransport?.IsDirectActive == true && session.P2pTransport.TrySendDatagram(P2pDatagramChannels.FrameAck, ackBytes)))
            await SendBinaryRelayChannelAsync(session, BinaryRelayChannels.FrameAck, ackBytes, CancellationToken.None);

        // 2. Gestione gap/skip
        if (!packet.IsKeyframe)
        {
            // A delta at or below the last applied sequence is late or duplicated. It is
            // acknowledged but not applied.
            if (packet.Sequence <= session.LastAppliedViewerSeq) return;
            // A delta needs its predecessor. With 41 applied, frame 42 applies, while 43 asks for
            // a keyframe and is dropped. A value of 0 means nothing is applied yet, so a first
            // delta also asks for a keyframe.
            if (session.LastAppliedViewerSeq == 0 || packet.Sequence != session.LastAppliedViewerSeq + 1)
            {
                await RequestViewerKeyframeThrottledAsync(session, viaDirectP2p);
                return;
            }
            session.LastAppliedViewerSeq = packet.Sequence;
        }
        else
        {
            // A keyframe sets the baseline to its own sequence, even when that is lower than the
            // current one.
            session.LastAppliedViewerSeq = packet.Sequence;
        }

        var now = DateTimeOffset.UtcNow;

        // 3. FPS & metriche direct vs relay
        session.ReceivedFramesInWindow++;
        // The window closes after at least one second. For example, 30 frames over 1.2 s gives
        // 25.0 FPS, and the shown value stays until the next window closes.
        var elapsed = (now - session.FpsWindowStartUtc).TotalSeconds;
        if (elapsed >= 1.0)
        {
            session.View.CurrentFps = Math.Round(session.ReceivedFramesInWindow / elapsed, 1);
            session.ReceivedFramesInWindow = 0;
            session.FpsWindowStartUtc = now;
        }

        if (viaDirectP2p)
        {
            var p2p = session.P2pTransport;
            if (p2p?.SmoothedRttMs > 0)
                session.View.LatencyMs = Math.Max(1, (int)Math.Round(p2p.SmoothedRttMs));
        }
        else if (packet.CapturedAtUnixMs > 0)
        {
            // Relay latency is the time from capture to receipt, clamped to 1..9999 ms. For
            // example, captured at 1000 and received at 1085 gives 85.
            var transmitMs = (int)Math.Clamp(now.ToUnixTimeMilliseconds() - packet.CapturedAtUnixMs, 1, 9999);
            // The relay estimate is written only while no direct link is active, so the direct
            // RTT is not overwritten.
            if (session.P2pTransport?.IsDirectActive != true)
                session.View.LatencyMs = transmitMs;
        }

        session.View.FrameWidth = packet.FullWidth;
        session.View.FrameHeight = packet.FullHeight;

        // Only single-tile keyframes are saved as thumbnails, at most once every 12 seconds; the
        // update runs off this path and any error is ignored.
        if (packet.IsKeyframe && packet.Tiles.Length == 1)
        {
            if ((now - session.LastThumbnailSavedUtc).TotalSeconds >= 12 && packet.Tiles.Length > 0)
            {
                session.LastThumbnailSavedUtc = now;
                byte[] keyJpeg = packet.Tiles[0].JpegBytes;
                _ = Task.Run(() =>
                {
                    try
                    {
                        UpdateSessionThumbnailFromKeyframe(session, keyJpeg);
                    }
                    catch { }
                });
            }
        }

        // 4. Composizione registrazione video
        // Read once: ToggleRecording may stop the recording on another thread meanwhile.
        if (session.Recorder is { } recorder)
        {
            // The compositor is created on the first recorded frame and kept on the session. It
            // builds the full image from each packet; an empty result is not recorded.
            var compositor = session.RecordingCompositor ??= new ViewerRecordingCompositor();
            var jpegBase64 = compositor.ApplyAndEncodeBase64(packet);
            if (!string.IsNullOrEmpty(jpegBase64))
                recorder.AppendFrame(packet.FullWidth, packet.FullHeight, jpegBase64);
        }

        // 5. Trasmissione pacchetti binari alla WebView
        if (packet.IsKeyframe || ViewerBinaryFrameReceived != null)
        {
            // The frame is marked direct if it arrived directly or the direct link is currently
            // active.
            var isDirect = viaDirectP2p || session.P2pTransport?.IsDirectActive == true;
            var uiBinaryPacket = TileDeltaFrameCodec.PackUiBinaryFrame(
                session.View.SessionId,
                isDirect,
                session.View.CurrentFps,
                session.View.LatencyMs,
                rawTdf2Bytes);

            if (packet.IsKeyframe)
                session.LastUiBinaryKeyframePacket = uiBinaryPacket;

            ViewerBinaryFrameReceived?.Invoke(uiBinaryPacket);
        }

        // This event carries only the first tile, as base64 JPEG, together with the current
        // metrics.
        if (ViewerFrameReceived != null && packet.Tiles.Length > 0)
        {
            ViewerFrameReceived(new ViewerFrameEvent(
                session.View.SessionId,
                packet.MonitorIndex,
                packet.FullWidth,
                packet.FullHeight,
                session.View.CurrentFps,
                session.View.LatencyMs,
                session.View.TransportMode,
                Convert.ToBase64String(packet.Tiles[0].JpegBytes)));
        }
    }

    /// <summary>
    /// Throws ArgumentException when no valid MAC can be given or found. Returns the number of
    /// local packets sent, whether the relay was asked, and the normalized MAC.
    /// </summary>
    public async Task<(int SentPackets, bool RelayDispatched, string MacAddress)> SendWakeOnLanAsync(string? macAddress, string? broadcastIp, string? targetDeviceId)
    {
        string? mac = macAddress;
        string? broadcast = broadcastIp;

        // The lookup runs only when no MAC was passed. LAN peers come first, then contacts, then
        // recent sessions. A broadcast address passed by the caller is kept.
        if (string.IsNullOrWhiteSpace(mac) && !string.IsNullOrWhiteSpace(targetDeviceId))
        {
            string normId = DeviceIdentity.NormalizeTarget(targetDeviceId);
            var snapshot = Workspace.GetSnapshot();
            var peer = LanDiscovery.GetActivePeers().FirstOrDefault(p => string.Equals(p.Id, normId, StringComparison.OrdinalIgnoreCase));
            var contact = snapshot.Contacts.FirstOrDefault(c => string.Equals(c.Id, normId, StringComparison.OrdinalIgnoreCase));
            var recent = snapshot.RecentSessions.FirstOrDefault(r => string.Equals(r.Id, normId, StringComparison.OrdinalIgnoreCase));

            mac = peer?.MacAddress ?? contact?.MacAddress ?? recent?.MacAddress;
            broadcast ??= peer?.IpAddress ?? contact?.LastIpAddress ?? recent?.LastIpAddress;
        }

        if (!WakeOnLanService.TryNormalizeMacAddress(mac, out string normalizedMac))
            throw new ArgumentException("Nessun indirizzo MAC noto per questo dispositivo. Inserisci il MAC address (es. AA:BB:CC:DD:EE:FF) o connettiti prima in LAN per acquisirlo automaticamente.");

        int sentPackets = await WakeOnLanService.SendLocalBroadcastAsync(normalizedMac, broadcast, default);

        bool relayDispatched = false;
        // The relay dispatch is skipped when the relay is not connected, and RelayDispatched stays
        // false.
        if (IsRelayConnected)
        {
            await SendRelayEnvelopeAsync(RelayEnvelope.Create("wol_dispatch",
                new WakeOnLanDispatchPayload(targetDeviceId, normalizedMac, broadcast, Identity.Id, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())),
                CancellationToken.None);
            relayDispatched = true;
        }

        return (sentPackets, relayDispatched, normalizedMac);
    }
}
