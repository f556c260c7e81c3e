/*
 * Routes data that arrives for live sessions into the runtime's session, input, cursor, audio,
 * file and presence state. Binary relay packets are matched to a session and decrypted with that
 * session's cipher under a label made of the session id and channel name. They are then dispatched
 * by channel and by the session's role. Direct UDP traffic takes a parallel route, split into
 * control datagrams and frame datagrams. JSON relay envelopes are switched on their type string
 * and update the dictionaries keyed by session or request id (_sessions, _incoming, _outgoing,
 * _hostPendingEcdh, _peerOnlineMap) and the locked invitation list, usually ending with
 * NotifyStateChanged.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Veltevio.Core.Audio;
using Veltevio.Core.Discovery;
using Veltevio.Core.Files;
using Veltevio.Core.Protocol;
using Veltevio.Core.Security;
using Veltevio.Core.Storage;
using Veltevio.Core.Transport;
using Veltevio.Host.Native;

namespace Veltevio.Host.Agent;

public sealed partial class VeltevioAgentRuntime : IAsyncDisposable
{
    /// <summary>
    /// Drops a packet silently at each stage: a bad header, an unknown session id, a failed
    /// decrypt, or a channel whose role or decode check does not match. No error is reported back
    /// to the sender.
    /// </summary>
    private async Task HandleBinaryRelayMessageAsync(ReadOnlyMemory<byte> rawPacket, CancellationToken ct)
    {
        if (!TileDeltaFrameCodec.TryUnpackBinaryRelayHeader(rawPacket.Span, out var channel, out var sessionId, out _, out _))
        {
            return;
        }

        // Packets for a session id that is not in _sessions are ignored.
        if (!_sessions.TryGetValue(sessionId, out var session))
        {
            return;
        }

        byte[] plainBytes;
        try
        {
            // The two length bytes are read straight from the raw packet at fixed offsets 5 and 6,
            // separately from the header unpack above.
            var sessionIdLength = rawPacket.Span[5];
            var tokenLength = rawPacket.Span[6];
            // Offset of the encrypted part: 7 fixed header bytes plus the two length bytes read at
            // offsets 5 and 6. For example, sessionIdLength 4 and tokenLength 2 give 7 + 4 + 2 = 13.
            var payloadOffset = 7 + sessionIdLength + tokenLength;
            // The label passed with the ciphertext joins the session id and the channel name with
            // a colon. If the computed offset runs past the end of the packet, the slice throws
            // inside this try, and that drop works the same way as a decrypt exception.
            plainBytes = session.Cipher.Decrypt(rawPacket.Span[payloadOffset..], $"{sessionId}:{BinaryRelayChannels.ToChannelName(channel)}");
        }
        catch
        {
            return;
        }

        // Every case also checks the session role. Viewers act only on frames and cursor packets.
        // Hosts act only on acks, keyframe requests and mouse moves, and mouse moves also need
        // AllowInput. Any other combination, or a payload that fails to decode, falls through and
        // does nothing.
        switch (channel)
        {
            case BinaryRelayChannels.Tdf2Frame when session.View.Role == "viewer":
                // The false argument marks the frame as coming over the relay. The direct UDP path
                // passes true.
                await HandleInteractiveViewerFrameAsync(session, plainBytes, false);
                break;
            case BinaryRelayChannels.FrameAck when session.View.Role == "host" && TileDeltaFrameCodec.TryUnpackBinaryFrameAck(plainBytes, out var sequence, out var capturedAt, out _):
                RegisterHostFrameAck(session, sequence, capturedAt, false);
                break;
            case BinaryRelayChannels.MouseMove when session.View.Role == "host" && session.View.Permissions.AllowInput && PeerDirectUdpTransport.TryDecodeMouseMove(plainBytes, out var monitorIndex, out var x, out var y):
                // A relay mouse move becomes a "mousemove" RemoteInputMessage with zeros and nulls
                // in the unused fields. The monitor list is queried again for every move.
                InputInjector.ApplyInput(true, true, ScreenCapture.GetMonitors(false), new RemoteInputMessage("mousemove", x, y, monitorIndex, 0, 0, 0, null, null, 0));
                break;
            case BinaryRelayChannels.CursorUpdate when session.View.Role == "viewer" && TileDeltaFrameCodec.TryUnpackCursorPacket(plainBytes, out var cursorMonitor, out var cursorVisible, out var cursorX, out var cursorY):
                EmitViewerCursorUpdate(session, cursorMonitor, cursorVisible, cursorX, cursorY);
                break;
            case BinaryRelayChannels.KeyframeRequest when session.View.Role == "host":
                // The keyframe request is followed by ReleaseAckSignal, the same pair of calls
                // used by the direct path and by the transport-change handler.
                session.DeltaCapture.RequestKeyframe();
                ReleaseAckSignal(session);
                break;
        }
    }

    /// <summary>
    /// Handles control datagrams on the direct path. Here mouse moves use channel 1 and acks use
    /// channel 3, unlike the relay numbering in HandleBinaryRelayMessageAsync; channel
    /// 5 means keyframe in both; channels 4 and 2 carry the host cursor and sound to the viewer.
    /// </summary>
    private void HandleDirectControlDatagram(LiveSessionInternal session, byte channel, byte[] payload)
    {
        // The checks run in order, and the first channel whose decode succeeds returns. Unlike the
        // relay path, no branch here checks the session role. Audio only needs AudioEnabled, and
        // mouse input only needs AllowInput.
        if (channel == P2pDatagramChannels.CursorPos && TileDeltaFrameCodec.TryUnpackCursorPacket(payload, out var cursorMonitor, out var cursorVisible, out var cursorX, out var cursorY))
        {
            EmitViewerCursorUpdate(session, cursorMonitor, cursorVisible, cursorX, cursorY);
            return;
        }

        // The first output of the audio unpack is discarded. Only the encoded bytes are passed on,
        // as base64 in the event.
        if (channel == P2pDatagramChannels.Audio && session.View.AudioEnabled && AudioPacketCodec.TryUnpackP2pAudioDatagram(payload, out _, out var encodedAudio))
        {
            ViewerAudioReceived?.Invoke(new ViewerAudioEvent(session.View.SessionId, Convert.ToBase64String(encodedAudio)));
            return;
        }

        if (channel == P2pDatagramChannels.MouseMove && session.View.Permissions.AllowInput && PeerDirectUdpTransport.TryDecodeMouseMove(payload, out var monitorIndex, out var x, out var y))
        {
            InputInjector.ApplyInput(true, true, ScreenCapture.GetMonitors(false), new RemoteInputMessage("mousemove", x, y, monitorIndex, 0, 0, 0, null, null, 0));
            return;
        }

        // The true argument marks the ack as arriving on the direct path.
        if (channel == P2pDatagramChannels.FrameAck && TileDeltaFrameCodec.TryUnpackBinaryFrameAck(payload, out var seq, out var capturedAt, out _))
        {
            RegisterHostFrameAck(session, seq, capturedAt, true);
            return;
        }

        // A keyframe request carries no payload, so the payload is not read for this channel.
        if (channel == P2pDatagramChannels.KeyframeReq)
        {
            session.DeltaCapture.RequestKeyframe();
            ReleaseAckSignal(session);
        }
    }

    /// <summary>
    /// Called when the session switches between the direct path and the relay. The host forces a
    /// fresh keyframe so the viewer is not left decoding deltas against state sent on the other
    /// path.
    /// </summary>
    private void HandleDirectTransportChanged(LiveSessionInternal session, PeerDirectUdpTransport p2p, bool isDirect)
    {
        session.View.TransportMode = isDirect ? "P2P UDP" : "Cloud Relay";
        if (session.View.Role == "host")
        {
            session.DeltaCapture.RequestKeyframe();
            ReleaseAckSignal(session);
        }

        if (isDirect && p2p.SmoothedRttMs > 0)
        {
            // Latency is updated only on the direct path and only once an RTT has been measured.
            // It is rounded and clamped to at least 1. For example, an RTT of 0.4 ms rounds to 0
            // and is stored as 1.
            session.View.LatencyMs = Math.Max(1, (int)Math.Round(p2p.SmoothedRttMs));
        }

        NotifyStateChanged();
    }

    private void HandleDirectFrameDatagram(LiveSessionInternal session, PeerDirectUdpTransport p2p, byte[] rawBytes)
    {
        // Datagrams that start with the bytes 'T','D','F' followed by version 2, and are at least
        // a full header long, go to the interactive frame handler. Anything else is tried as a
        // single-frame packet.
        if (rawBytes.Length >= TileDeltaFrameCodec.HeaderBytes && rawBytes[0] == (byte)'T' && rawBytes[1] == (byte)'D' && rawBytes[2] == (byte)'F' && rawBytes[3] == 2)
        {
            // The task is not awaited, so the UDP receive callback is not blocked while the frame
            // is processed.
            _ = HandleInteractiveViewerFrameAsync(session, rawBytes, true);
            return;
        }

        if (!PeerDirectUdpTransport.TryUnpackBinaryFrame(rawBytes, out var frame))
        {
            return;
        }

        // The ack carries the frame's sequence number, its capture time and the local receive
        // time, all in Unix milliseconds.
        long receivedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var directAck = TileDeltaFrameCodec.PackBinaryFrameAck(frame.Sequence, frame.CapturedAtUnixMs, receivedAt);
        // The ack goes out on the direct channel only while the direct path is active. It is
        // always sent as well over the encrypted relay channel, without awaiting and with no
        // cancellation token.
        if (p2p.IsDirectActive)
        {
            p2p.TrySendDatagram(P2pDatagramChannels.FrameAck, directAck);
        }

        _ = SendEncryptedChannelAsync(session, "frame_ack", new FrameAckMessage(frame.Sequence, frame.CapturedAtUnixMs, receivedAt), CancellationToken.None);

        var base64 = Convert.ToBase64String(frame.JpegBytes);
        // Latency is the rounded smoothed RTT, at least 1, or null when no RTT has been measured
        // yet.
        ProcessIncomingViewerFrame(session, frame.MonitorIndex, frame.Width, frame.Height, frame.JpegBytes, base64, p2p.SmoothedRttMs > 0 ? Math.Max(1, (int)Math.Round(p2p.SmoothedRttMs)) : null);
    }

    /// <summary>
    /// Runs in the background without being awaited. Any exception, including cancellation of the
    /// session token, is swallowed, so a failed gather simply sends no offer.
    /// </summary>
    private void StartP2pCandidateGatherLoop(LiveSessionInternal session, PeerDirectUdpTransport p2p, Uri? relayUri)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                int? relayPort = relayUri == null ? null : (relayUri.IsDefaultPort ? 4895 : relayUri.Port);
                var gathered = await p2p.GatherCandidatesAsync(relayUri, relayPort, session.View.SessionId, session.SessionToken, session.SessionCts.Token);
                // The offer is sent only if at least one candidate was gathered and the session
                // was not cancelled while gathering.
                if (gathered.Count > 0 && !session.SessionCts.IsCancellationRequested)
                {
                    var offerMsg = new P2pCandidateOfferMessage(
                        p2p.LocalSessionNonce,
                        gathered.ToArray(),
                        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                    await SendEncryptedChannelAsync(session, "p2p", offerMsg, session.SessionCts.Token);
                }
            }
            catch { }
        });
    }

    private void UpdateSessionThumbnailFromKeyframe(LiveSessionInternal session, byte[] keyJpeg)
    {
        // The keyframe JPEG is scaled into a 320 by 180 data URL. A null or empty result leaves
        // the stored thumbnail unchanged. The thumbnail is stored under the peer id, not the
        // session id.
        var dataUrl = ScreenCaptureService.CreateThumbnailDataUrlFromJpeg(keyJpeg, 320, 180);
        if (!string.IsNullOrEmpty(dataUrl))
        {
            Workspace.UpdateSessionThumbnail(session.View.PeerId, dataUrl);
        }
    }

    private async Task ServeFileDownloadAsync(LiveSessionInternal session, FileChannelMessage msg, string transferId)
    {
        try
        {
            // Each message produced by the stream is sent over the encrypted "file" channel. Null
            // paths from the request are replaced with empty strings before streaming.
            await FileTransfers.StreamFileAsync(
                session.View.SessionId,
                transferId,
                "download_serve",
                msg.CurrentPath ?? string.Empty,
                msg.ParentPath ?? string.Empty,
                m => SendEncryptedChannelAsync(session, "file", m, session.SessionCts.Token),
                session.SessionCts.Token,
                false);
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation, is reported to the peer as a
            // "transfer_status" message carrying the exception text. CancellationToken.None is
            // used so this send is not cut short by the session token.
            await SendEncryptedChannelAsync(
                session,
                "file",
                new FileChannelMessage("transfer_status", transferId, null, null, null, null, null, transferId, null, 0L, 0, null, null, false, ex.Message),
                CancellationToken.None);
        }
    }

    /// <summary>
    /// These three helpers compare ids ordinally and ignore case, so "AB12" matches "ab12".
    /// </summary>
    private static bool IsSamePeer(DiscoveredPeer peer, string normId)
    {
        return string.Equals(peer.Id, normId, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSameContact(AddressBookContact contact, string normId)
    {
        return string.Equals(contact.Id, normId, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSameRecentSession(RecentSessionEntry entry, string normId)
    {
        return string.Equals(entry.Id, normId, StringComparison.OrdinalIgnoreCase);
    }

    private async Task OnIncomingMessageAsync(RelayEnvelope env, CancellationToken ct)
    {
        // Unknown envelope types are ignored. In every case, a payload that deserializes to null
        // is skipped.
        switch (env.Type)
        {
            case "registered":
                RelayStatusMessage = "Rete Veltevio pronta";
                NotifyStateChanged();
                break;
            case "peer_presence":
                {
                    var resp = env.ReadData<PeerPresenceResponsePayload>();
                    if (resp?.Peers != null)
                    {
                        foreach (var entry in resp.Peers)
                        {
                            var normTarget = DeviceIdentity.NormalizeTarget(entry.Query);
                            // Online state is stored under the normalized query and also under the
                            // resolved id when one is returned, so a lookup by either key works.
                            // Later entries overwrite earlier ones.
                            _peerOnlineMap[normTarget] = entry.Online;
                            if (!string.IsNullOrEmpty(entry.Id))
                            {
                                _peerOnlineMap[entry.Id] = entry.Online;
                            }
                        }
                        // State is notified once per response, after all entries are applied, and
                        // only when the peer list is present.
                        NotifyStateChanged();
                    }
                }
                break;
            case "session_incoming":
                {
                    var incoming = env.ReadData<SessionIncomingPayload>();
                    if (incoming != null)
                    {
                        await RouteIncomingPayloadAsync(incoming, ct);
                    }
                }
                break;
            case "session_established":
                {
                    var est = env.ReadData<SessionEstablishedPayload>();
                    if (est != null)
                    {
                        OnSessionEstablished(est);
                    }
                }
                break;
            case "session_rejected":
                {
                    var rej = env.ReadData<SessionRejectedPayload>();
                    // Only requests still in _outgoing are handled. The entry is kept and marked
                    // "rejected" rather than removed, and its key-exchange object is disposed.
                    if (rej != null && _outgoing.TryGetValue(rej.RequestId, out var pend))
                    {
                        pend.View.Status = "rejected";
                        pend.View.RejectReason = rej.Reason;
                        if (!string.IsNullOrWhiteSpace(rej.Reason))
                        {
                            // The attempt counts as an authentication failure when the reason
                            // contains any of three substrings, ignoring case. For example, "wrong
                            // password" matches "Password".
                            if (rej.Reason.Contains("Password", StringComparison.OrdinalIgnoreCase)
                                || rej.Reason.Contains("presidiato", StringComparison.OrdinalIgnoreCase)
                                || rej.Reason.Contains("tentativi", StringComparison.OrdinalIgnoreCase))
                            {
                                pend.View.AuthFailed = true;
                            }
                        }
                        pend.Ecdh.Dispose();
                        NotifyStateChanged();
                    }
                }
                break;
            case "session_cancel":
                {
                    var cancel = env.ReadData<SessionCancelPayload>();
                    if (cancel != null && !string.IsNullOrWhiteSpace(cancel.RequestId))
                    {
                        // The request is removed from both pending maps. State is notified only if
                        // either removal succeeded, so a repeated cancel for the same request does
                        // nothing.
                        var removed = _incoming.TryRemove(cancel.RequestId, out _);
                        if (_hostPendingEcdh.TryRemove(cancel.RequestId, out var pendingHost))
                        {
                            pendingHost.Ecdh.Dispose();
                            removed = true;
                        }
                        if (removed)
                        {
                            NotifyStateChanged();
                        }
                    }
                }
                break;
            case "pre_session_chat":
                {
                    var chat = env.ReadData<PreSessionChatPayload>();
                    if (chat != null)
                    {
                        // Each pre-session chat line gets a fresh GUID, formatted with "N" as 32
                        // hex digits without hyphens.
                        var msgId = Guid.NewGuid();
                        var chatMsg = new ChatWireMessage(msgId.ToString("N"), chat.SenderId, chat.SenderName, chat.Text, chat.TimestampUnixMs);
                        // Incoming requests are checked before outgoing ones. A chat line for an
                        // unknown request id is dropped.
                        if (_incoming.TryGetValue(chat.RequestId, out var inc))
                        {
                            inc.View.Messages.Add(chatMsg);
                            NotifyStateChanged();
                        }
                        else if (_outgoing.TryGetValue(chat.RequestId, out var outSession))
                        {
                            outSession.View.Messages.Add(chatMsg);
                            NotifyStateChanged();
                        }
                    }
                }
                break;
            case "permissions_update":
                {
                    var permUpd = env.ReadData<PermissionsUpdatePayload>();
                    if (permUpd != null && _sessions.TryGetValue(permUpd.SessionId, out var s))
                    {
                        // The permission set is replaced as a whole, and each revoked permission
                        // then triggers its own cleanup. Pressed inputs are released only when
                        // this side is the host.
                        s.View.Permissions = permUpd.Permissions;
                        if (!permUpd.Permissions.AllowTcpTunnel)
                        {
                            TcpTunnels.StopAllForSession(permUpd.SessionId);
                        }
                        if (!permUpd.Permissions.AllowFileTransfer)
                        {
                            FileTransfers.AbortTransfersForSession(permUpd.SessionId);
                        }
                        if (s.View.Role == "host" && !permUpd.Permissions.AllowInput)
                        {
                            InputInjector.ReleaseAllPressedInputs();
                        }
                        if (!permUpd.Permissions.AllowPrivacyScreen)
                        {
                            // The host lifted its shield when it revoked the permission.
                            s.View.PrivacyShieldActive = false;
                        }
                        NotifyStateChanged();
                    }
                }
                break;
            case "session_payload":
                {
                    var encPayload = env.ReadData<SessionEncryptedPayload>();
                    if (encPayload != null)
                    {
                        await OnEncryptedSessionPayloadAsync(encPayload);
                    }
                }
                break;
            case "session_close":
                {
                    var closePayload = env.ReadData<SessionClosePayload>();
                    if (closePayload != null)
                    {
                        CleanupSessionLocal(closePayload.SessionId, closePayload.Reason);
                    }
                }
                break;
            case "session_invite":
                {
                    var invite = env.ReadData<SessionInvitePayload>();
                    if (invite != null)
                    {
                        lock (_invitations)
                        {
                            // Invitations are kept newest first and capped at 20. Inserting a 21st
                            // removes the one at index 20, which is the oldest.
                            _invitations.Insert(0, invite);
                            if (_invitations.Count > 20)
                            {
                                _invitations.RemoveAt(_invitations.Count - 1);
                            }
                        }

                        NotificationRaised?.Invoke(
                            "Invito Veltevio ricevuto",
                            $"{invite.SenderDisplayName} ({DeviceIdentity.FormatId(invite.SenderId)}) ti invita a connetterti.");

                        NotifyStateChanged();
                    }
                }
                break;
            case "wol_execute":
                {
                    var wolData = env.ReadData<WakeOnLanDispatchPayload>();
                    // An envelope whose MAC address fails to normalize is ignored without any
                    // notice.
                    if (wolData != null && Veltevio.Core.Network.WakeOnLanService.TryNormalizeMacAddress(wolData.MacAddress, out var normMac))
                    {
                        // The magic packet is sent in the background, to the broadcast address the
                        // sender chose. Failures are ignored, so the relay gets no reply from here.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await Veltevio.Core.Network.WakeOnLanService.SendLocalBroadcastAsync(normMac, wolData.BroadcastIp, default);
                            }
                            catch { }
                        });
                    }
                }
                break;
            case "wol_ack":
                {
                    var ack = env.ReadData<WakeOnLanAckPayload>();
                    // A notification is raised only when at least one other node relayed the
                    // packet.
                    if (ack != null && ack.RelayedPeersCount > 0)
                    {
                        NotificationRaised?.Invoke(
                            "Wake-on-LAN inoltrato",
                            $"Magic Packet per {ack.MacAddress} rilanciato anche da {ack.RelayedPeersCount} nodi sulla rete Veltevio.");
                    }
                }
                break;
            case "relay_error":
                {
                    var err = env.ReadData<RelayErrorPayload>();
                    if (err != null)
                    {
                        // Relay errors are shown to the user only as a notification. No session
                        // state changes.
                        NotificationRaised?.Invoke("Avviso Rete Veltevio", err.Message);
                    }
                }
                break;
        }
    }
}
