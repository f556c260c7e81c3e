using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Veltevio.Core;
using Veltevio.Core.Directory;
using Veltevio.Core.Discovery;
using Veltevio.Core.Protocol;
using Veltevio.Core.Relay;
using Veltevio.Core.Security;
using Veltevio.Core.Storage;
using Veltevio.Core.Transport;
using Veltevio.Host.Native;
using Microsoft.Win32;

namespace Veltevio.Host.Agent;

public sealed partial class VeltevioAgentRuntime : IAsyncDisposable
{
    /// <summary>
    /// Each relay message type goes to its own handler, and unknown types complete at once without
    /// effect. The synchronous handlers run through Task.Run so the caller always gets a Task back.
    /// </summary>
    private Task HandleRelayEnvelopeAsync(RelayEnvelope env, CancellationToken ct) =>
        env.Type switch
        {
            "session_incoming" => OnSessionIncomingAsync(env.DecodePayload<SessionIncomingPayload>(), ct),

            "session_established" => Task.Run(() => OnSessionEstablished(env.DecodePayload<SessionEstablishedPayload>()), ct),

            "session_rejected" => Task.Run(() =>
            {
                var payload = env.DecodePayload<SessionRejectedPayload>();
                // The request may already be gone, for example after a local cancel. The
                // null-conditional dispose covers that case, and the error is raised either way.
                _outgoing.TryRemove(payload.RequestId, out var pending);
                pending?.Ecdh.Dispose();
                ErrorRaised?.Invoke("Richiesta di connessione Veltevio rifiutata dall'altro host.");
                NotifyStateChanged();
            }, ct),

            "session_cancel" => Task.Run(() =>
            {
                var payload = env.DecodePayload<SessionCancelPayload>();

                // A cancel carries only a request id, so both the incoming and the outgoing maps
                // are checked. Only the map that still holds the id produces a notification.
                if (_incoming.TryRemove(payload.RequestId, out var inc))
                {
                    NotificationRaised?.Invoke(
                        "Richiesta annullata",
                        $"{inc.View.FromDisplayName} ({inc.View.FromFormattedId}) ha chiuso la richiesta di connessione.");
                    NotifyStateChanged();
                }

                if (_outgoing.TryRemove(payload.RequestId, out var outCancel))
                {
                    outCancel.Ecdh.Dispose();
                    // The peer's reason is shown when present. Otherwise a generic message is
                    // used.
                    ErrorRaised?.Invoke(payload.Reason ?? "Richiesta di connessione annullata dall'altro host.");
                    NotifyStateChanged();
                }
            }, ct),

            "session_decision_delivery" => HandleDecisionDeliveryAsync(env.DecodePayload<SessionDecisionDeliveryPayload>(), ct),

            "session_ecdh_relay" => Task.Run(() =>
            {
                var payload = env.DecodePayload<SessionEcdhRelayPayload>();
                // Only a host that has already approved the request has an entry here. A cancelled
                // or unknown request id is ignored.
                if (_hostPendingEcdh.TryGetValue(payload.RequestId, out var hostInfo))
                {
                    var (ecdh, pending) = hostInfo;
                    if (payload.ChatMessage is not null)
                    {
                        // Chat sent alongside the viewer key is appended before the key is set, so
                        // it is included when the session copies the pre-session chat.
                        pending.Add(payload.ChatMessage);
                    }
                    ecdh.SetPeerPublicKey(payload.ViewerEcdhSpki);
                }
            }, ct),

            _ => Task.CompletedTask
        };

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

        // A blank password counts as no password, and a supplied one is trimmed before use.
        var providedPw = string.IsNullOrWhiteSpace(unattendedPassword) ? null : unattendedPassword!.Trim();
        var usedSavedPassword = false;

        string? candidatePw = providedPw;
        // A saved password is used only when none was typed and the caller did not ask to skip
        // saved credentials.
        if (candidatePw is null && !skipSavedPassword && SavedCredentials.TryGetPassword(normalized, out var saved))
        {
            candidatePw = saved;
            usedSavedPassword = true;
        }

        // Only a newly typed password is ever marked for saving. A password taken from storage is
        // never re-saved through this flag.
        var rememberAfterAccept = !usedSavedPassword && rememberPassword && !string.IsNullOrEmpty(candidatePw);

        var requestId = $"req_{Guid.NewGuid():N}";
        var ecdh = new EphemeralKeyAgreement();
        var issuedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // The signed text joins the fields with '|' in a fixed order. The verifier must build the
        // same string, so changing the order or a field breaks signature checks.
        var message = $"request|{requestId}|{normalized}|{Identity.Id}|{ecdh.PublicKeySpkiBase64}|{issuedAt}";
        var signature = Identity.SignPayload(message);

        // The candidate password is kept only when it is to be remembered after the session is
        // accepted.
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

        // The request is registered before sending, so a fast established, rejected or cancel
        // reply can find it.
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

        // The send is not tied to any caller token. Once the request is registered it is always
        // attempted.
        await SendRelayEnvelopeAsync(RelayEnvelope.Create("session_request", requestPayload), CancellationToken.None);
        return requestId;
    }

    /// <summary>
    /// Drops every pending incoming request from the same viewer, so a new request replaces older
    /// ones instead of stacking up.
    /// </summary>
    private void RemoveStaleIncomingForViewer(string viewerId)
    {
        if (string.IsNullOrWhiteSpace(viewerId))
        {
            return;
        }

        // This iterates a snapshot copy, which allows removal during the loop. Viewer ids are
        // compared case-insensitively.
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
    /// Local removal happens even when the relay is down. The peer is told only when the relay is
    /// connected.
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
    /// Fire-and-forget wrapper. Exceptions from the send are not observed here.
    /// </summary>
    public void CancelPendingOutgoing(string requestId) => _ = CancelOutgoingRequestAsync(requestId);

    private async Task OnSessionIncomingAsync(SessionIncomingPayload incoming, CancellationToken ct)
    {
        // The block key combines the viewer and the mode, so desktop and files requests are
        // throttled separately.
        var accessKey = $"{incoming.ViewerId}|{incoming.RequestedMode}";
        // An expired block stays in the map but no longer matches, because only a future time
        // blocks.
        if (_accessBlocks.TryGetValue(accessKey, out var blockUntil) && DateTimeOffset.UtcNow < blockUntil)
        {
            await SendDecisionInternalAsync(incoming, false, "Richieste troppo frequenti. Riprova tra qualche minuto.", null, null, false, ct);
            return;
        }

        // Verifica lista rossa sul dispositivo richiedente (ViewerId)
        var currentSnapshot = this.Workspace.GetSnapshot();
        // The red list is checked before stale requests are removed, so a blocked viewer's earlier
        // pending requests stay as they were.
        if (currentSnapshot.RedListIds != null &&
            currentSnapshot.RedListIds.Any(x => string.Equals(x, incoming.ViewerId, StringComparison.OrdinalIgnoreCase)))
        {
            NotificationRaised?.Invoke("Richiesta bloccata (Lista Rossa)", $"Il dispositivo {incoming.FromDisplayName} (ID: {incoming.ViewerId}) è in lista rossa ed è stato bloccato.");
            await SendDecisionInternalAsync(incoming, false, "Dispositivo sulla lista rossa.", null, null, false, ct);
            return;
        }

        // Rimuove le richieste in attesa dello stesso viewer
        RemoveStaleIncomingForViewer(incoming.ViewerId);

        // While the secure desktop is up, every request is rejected before any Winlogon or spawn
        // logic runs.
        if (_isUacSecureDesktop)
        {
            await SendDecisionInternalAsync(incoming, false, "Host temporaneamente occupato (schermata UAC attiva).", null, null, false, ct);
            return;
        }

        var exactMatcher = Workspace.Settings.ExactLaunchMatchSignal;

        var uacEncironment = new UacEnvironmentSignal(
            _isUacSecureDesktop,
            _hasUiAccessAttach,
            _elevationPromptActive,
            _accessDeniedCount,
            _lastAccessDeniedAt,
            exactMatcher);

        // When Winlogon is detected, the unattended password is used to authenticate. A failure
        // rejects the request, and a success continues to the normal checks.
        var autoExec = this.AutologonCoordinator.DetectAndHandleWinlogon(incoming.RequestId);
        if (autoExec.IsWinlogonDetected)
        {
            var rawDetails = new Dictionary<string, string>
            {
                ["authenticationId"] = incoming.ViewerId.Replace("-", ""),
                ["rdpDomain"] = Environment.MachineName.ToUpperInvariant()
            };

            // The password is dereferenced with the null-forgiving operator, so the payload must
            // carry it on this path. The 20000 value is passed through unchanged to the
            // coordinator.
            var authResult = this.AutologonCoordinator.AuthenticateInWinlogon(
                incoming.UnattendedPassword!,
                "veltevio-viewer",
                rawDetails,
                20000,
                exactMatcher);

            if (!authResult.Success)
            {
                await SendDecisionInternalAsync(incoming, false, authResult.FailureReason ?? "Credenziali rifiutate da Winlogon.", null, null, false, ct);
                return;
            }
        }

        var uacCoordinator = new UacNegotiationCoordinator();
        var spawnDecision = uacCoordinator.CalculateSpawnTarget(
            Environment.UserName,
            incoming.CallerIdentity,
            uacEncironment);

        // Refused spawns produce both a local error and a rejection to the viewer.
        if (!spawnDecision.CanProceed)
        {
            ErrorRaised?.Invoke($"Coordinator Veltevio ha bloccato la sessione: {spawnDecision.TerminationReason}");
            await SendDecisionInternalAsync(incoming, false, "Negoziazione di sessione interattiva non riuscita per Session 0 Isolation.", null, null, false, ct);
            return;
        }

        // This only informs the operator. The request still goes on to the attended or unattended
        // path below.
        if (spawnDecision.RequireElevatedSpawn && !incoming.IsUnattended)
        {
            NotificationRaised?.Invoke("Negoziazione UAC Automatica", $"Rilevata elevazione di sicurezza per {spawnDecision.EffectiveUsername}. Richiesta di conferma locale all'operatore.");
        }

        PendingIncomingInternal pendingInbound = default!;

        // An unattended request needs a known device profile with both a hash and a salt. Without
        // them the request is rejected.
        if (incoming.IsUnattended)
        {
            var profile = Workspace.GetSnapshot().KnownDevices.FirstOrDefault(d => d.Id == incoming.ViewerId);
            if (profile is null || profile.UnattendedPasswordHashB64 is null || profile.UnattendedPasswordSaltB64 is null)
            {
                await SendDecisionInternalAsync(incoming, false, "Accesso non presidiato non configurato su questo host.", null, null, false, ct);
                return;
            }

            var providedHash = LocalAuthService.DerivePasswordHashBase64(incoming.UnattendedPassword!, profile.UnattendedPasswordSaltB64);
            // The derived hash and the stored hash are compared as exact Base64 strings.
            if (!string.Equals(profile.UnattendedPasswordHashB64, providedHash, StringComparison.Ordinal))
            {
                // Failed unattended attempts are timestamped per viewer and mode key.
                if (!_accessAttempts.ContainsKey(accessKey))
                {
                    _accessAttempts[accessKey] = new Queue<DateTimeOffset>();
                }

                var queue = _accessAttempts[accessKey];
                queue.Enqueue(DateTimeOffset.UtcNow);

                // Pulizia dei tentativi più vecchi di un minuto
                while (queue.Count > 0 && DateTimeOffset.UtcNow - queue.Peek() > TimeSpan.FromMinutes(1))
                {
                    queue.Dequeue();
                }

                // Five failures inside the window block the key for five minutes. Later requests
                // are then refused at the top of this method.
                if (queue.Count >= 5)
                {
                    _accessBlocks[accessKey] = DateTimeOffset.UtcNow.AddMinutes(5);
                    ErrorRaised?.Invoke($"[Anti Brute-Force] Bloccato accesso non presidiato da {incoming.ViewerId} per password errate multiple.");
                    await SendDecisionInternalAsync(incoming, false, "Richieste troppo frequenti. Riprova tra qualche minuto.", null, null, false, ct);
                    return;
                }

                await SendDecisionInternalAsync(incoming, false, "Password accesso non presidiato errata.", null, null, false, ct);
                return;
            }

            // A correct password clears the failure history for the key.
            _accessAttempts.TryRemove(accessKey, out _);
            // The profile's saved permissions apply. When none are stored, the default set is
            // used.
            var permissions = profile.UnattendedPermissions ?? SessionPermissions.Default;
            pendingInbound = new PendingIncomingInternal
            {
                Wire = incoming,
                View = new PendingIncomingViewModel
                {
                    RequestId = incoming.RequestId,
                    FromId = incoming.ViewerId,
                    FromDisplayName = incoming.FromDisplayName,
                    FromFormattedId = incoming.ViewerFormattedId,
                    FromFingerprint = incoming.ViewerFingerprint,
                    RequestedMode = incoming.RequestedMode,
                    ProposedPermissions = permissions,
                    IsUnattended = true,
                    IsHighAssuranceHost = true
                }
            };
            // The request is registered so the UI shows it, then it is approved right away without
            // operator input.
            _incoming[incoming.RequestId] = pendingInbound;
            NotifyStateChanged();
            await ApproveIncomingInternalAsync(incoming, permissions, wasUnattended: true, ct);
            return;
        }

        // An attended request waits here until the operator responds, with the viewer's requested
        // permissions as the proposal.
        pendingInbound = new PendingIncomingInternal
        {
            Wire = incoming,
            View = new PendingIncomingViewModel
            {
                RequestId = incoming.RequestId,
                FromId = incoming.ViewerId,
                FromDisplayName = incoming.FromDisplayName,
                FromFormattedId = incoming.ViewerFormattedId,
                FromFingerprint = incoming.ViewerFingerprint,
                RequestedMode = incoming.RequestedMode,
                ProposedPermissions = incoming.RequestedPermissions,
                IsUnattended = false,
                IsHighAssuranceHost = false
            }
        };
        _incoming[incoming.RequestId] = pendingInbound;
        NotifyStateChanged();
    }

    /// <summary>
    /// Only requests still pending can be edited. Unknown ids are ignored.
    /// </summary>
    public void UpdateIncomingProposedPermissions(string requestId, SessionPermissions permissions)
    {
        if (_incoming.TryGetValue(requestId, out var pending))
        {
            pending.View.ProposedPermissions = permissions;
            NotifyStateChanged();
        }
    }

    public async Task RespondToIncomingRequestAsync(string requestId, bool approve, SessionPermissions? permissions = null)
    {
        // Removing the entry first makes the response single-use. A second call for the same id
        // does nothing.
        if (!_incoming.TryRemove(requestId, out var pending))
        {
            return;
        }

        // Estraiamo i messaggi di chat accumulati prima della sessione
        var preSessionChat = pending.View.Messages.ToList();
        NotifyStateChanged();

        if (!approve)
        {
            await SendDecisionInternalAsync(pending.Wire, false, "Connessione rifiutata dall'operatore locale.", null, null, false, CancellationToken.None);
            return;
        }

        // Explicit permissions override the proposed ones.
        await ApproveIncomingInternalAsync(pending.Wire, permissions ?? pending.View.ProposedPermissions, false, CancellationToken.None, preSessionChat);
    }

    private async Task ApproveIncomingInternalAsync(SessionIncomingPayload incoming, SessionPermissions? permissions, bool wasUnattended, CancellationToken ct, List<ChatWireMessage>? preSessionChat = null)
    {
        var ecdh = new EphemeralKeyAgreement();
        // The host key and the pre-session chat wait under the request id until the viewer key
        // arrives and the session is established.
        _hostPendingEcdh[incoming.RequestId] = (ecdh, preSessionChat ?? new List<ChatWireMessage>());

        // Capture available monitors before sending the decision
        var monitors = ScreenCapture.GetMonitors(false);

        await SendDecisionInternalAsync(incoming, true, null, ecdh.PublicKeySpkiBase64, permissions, wasUnattended, ct, monitors);
    }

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
        // The signed string uses the same '|' layout as requests. A rejection signs an empty key
        // field.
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

    private void OnSessionEstablished(SessionEstablishedPayload est)
    {
        EphemeralKeyAgreement? ecdh = null;
        PendingOutgoingInternal? pendingOut = null;
        var preSessionChat = new List<ChatWireMessage>();

        // The role decides which map holds the key pair. A viewer uses its outgoing request and a
        // host uses the pending key from approval.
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
                preSessionChat = hostInfo.PreSessionChat.ToList();
            }
        }

        // With no matching key pair (unknown id or a duplicate event) nothing is set up.
        if (ecdh is null)
        {
            return;
        }

        SessionCipher cipher;
        // The ephemeral key is disposed whether derivation succeeds or throws. On a throw, no
        // session is created.
        try
        {
            cipher = ecdh.DeriveSessionCipher(est.PeerEcdhSpki, est.SessionId);
        }
        finally
        {
            ecdh.Dispose();
        }

        var settings = Workspace.GetSnapshot().Settings;
        // Every new session starts from the configured default quality.
        var initialQuality = settings.DefaultQuality;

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

        // The session is registered before the transport starts, so transport callbacks and the
        // streaming loop find it in the map.
        _sessions[est.SessionId] = liveSession;
        InitializeSessionP2pTransport(liveSession);

        if (est.Role == "viewer")
        {
            // Credentials are saved only for unattended sessions that this agent requested.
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

            // LAN info is attached to the recent entry only when the peer is currently discovered.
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

            // Announces the binary frame format to the host. This is not awaited, so the session
            // setup is not delayed.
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
            // The streaming loop is started without awaiting. It ends when the session token is
            // cancelled or the session leaves the map.
            RunHostDesktopStreamingLoopAsync(liveSession);
        }

        NotifyStateChanged();
    }

    private static void ReleaseAckSignal(LiveSessionInternal session)
    {
        try
        {
            // The release happens only when the count is zero, so this signal never holds more
            // than one permit.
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

    private static void ReleaseFrameInFlightGate(LiveSessionInternal session)
    {
        try
        {
            // The frame gate is capped at two permits, which means at most two frames in flight.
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

    private static void RegisterHostFrameAck(
        LiveSessionInternal session,
        long sequence,
        long capturedAtUnixMs,
        bool fromP2p)
    {
        long prev;
        // Compare-and-swap loop that only ever raises the acked sequence. An older or duplicate
        // ack leaves it unchanged.
        do
        {
            prev = Interlocked.Read(ref session.LastAckedFrameSeq);
        }
        while (sequence > prev && Interlocked.CompareExchange(ref session.LastAckedFrameSeq, sequence, prev) != prev);

        // Se il canale P2P e' attivo, l'RTT e' gia' misurato dal trasporto diretto:
        // non sovrascrivere con la stima grossolana viewer-host dell'ACK frame.
        if (!fromP2p && session.P2pTransport?.IsDirectActive != true)
        {
            // The round trip is clamped to 1..9999 ms and then smoothed. For example, previous 40
            // and new 100 give 40*0.65+100*0.35 = 61.
            var roundTrip = (int)Math.Clamp(
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - capturedAtUnixMs,
                1,
                9999);
            var previousLatency = session.View.LatencyMs;
            session.View.LatencyMs = previousLatency <= 1
                ? roundTrip
                : Math.Max(1, (int)Math.Round(previousLatency * 0.65 + roundTrip * 0.35));
        }

        ReleaseFrameInFlightGate(session);
        ReleaseAckSignal(session);
    }

    private void InitializeSessionP2pTransport(LiveSessionInternal session)
    {
        try
        {
            // When the relay URL cannot be parsed, relayUri stays null and the link is treated as
            // not loopback.
            System.Uri.TryCreate(Workspace.GetSnapshot().Settings.RelayUrl, System.UriKind.Absolute, out var relayUri);
            bool isLoopback = relayUri?.IsLoopback == true;
            session.P2pTransport = new PeerDirectUdpTransport(session.Cipher, null, isLoopback);

            // Only the transition to active matters. Losing the direct link changes nothing here.
            session.P2pTransport.DirectStateChanged += isActive =>
            {
                if (!isActive)
                {
                    return;
                }
                if (session.View.Role == "viewer")
                {
                    session.View.TransportMode = "Direct P2P Locale";
                    session.View.LatencyMs = 2;
                }
                else if (session.View.Role == "host")
                {
                    // On a new direct link the host forces a keyframe and wakes the loop, so the
                    // viewer gets a full image over the new path.
                    session.DeltaCapture.RequestKeyframe();
                    session.AckSignal.Release();
                }

                MutateStateAndNotify(() => { });
            };

            if (session.View.Role == "viewer")
            {
                session.P2pTransport.FrameReceived += rawTdf2Bytes =>
                {
                    _ = ProcessIncomingTdf2PacketAsync(session, rawTdf2Bytes, viaDirectP2p: true);
                };

                // Viewer-side datagrams: cursor, input batch and UI queries or actions. Any other
                // type is dropped.
                session.P2pTransport.DatagramReceived += (type, data) =>
                {
                    if (type == TileDeltaFrameCodec.HdrCursorPosition)
                    {
                        var cursor = TileDeltaFrameCodec.UnpackCursorPacket(data);
                        EmitViewerCursorUpdate(session, cursor.MonitorIndex, cursor.IsVisible, cursor.NormX, cursor.NormY);
                        return;
                    }

                    if (type == TileDeltaFrameCodec.HdrInputBatch)
                    {
                        _ = TryApplyIncomingRemoteInputBatchAsync(session, data);
                        return;
                    }

                    if (type == TileDeltaFrameCodec.HdrUiQueryReq)
                    {
                        _ = ReplyUiTreeResponseAsync(session, data);
                        return;
                    }

                    if (type == TileDeltaFrameCodec.HdrUiActionReq)
                    {
                        _ = ExecuteUiActionThenReplyAsync(session, data);
                        return;
                    }

                    return;
                };
            }
            else if (session.View.Role == "host")
            {
                // On loss the host queues a keyframe locally and also sends the keyframe-request
                // datagram with payload 1.
                session.P2pTransport.PacketLossDetected += () =>
                {
                    session.DeltaCapture.RequestKeyframe();
                    byte[] kf = new byte[] { 1 };
                    session.P2pTransport?.TrySendDatagram(TileDeltaFrameCodec.HdrRequestKeyframe, kf);
                };

                session.P2pTransport.DatagramReceived += (type, data) =>
                {
                    if (type == TileDeltaFrameCodec.HdrInputBatch)
                    {
                        _ = ProcessIncomingRemoteInputBatchAsync(session, data);
                        return;
                    }

                    if (type == TileDeltaFrameCodec.HdrUiQueryReq)
                    {
                        ProcessIncomingUiQuery(session, data);
                        return;
                    }

                    if (type == TileDeltaFrameCodec.HdrUiActionReq)
                    {
                        ProcessIncomingUiAction(session, data);
                        return;
                    }

                    if (type == TileDeltaFrameCodec.HdrQualityProfile && data.Length >= 1)
                    {
                        // Quality codes 0..3 map to named profiles. Any other value falls back to
                        // balanced.
                        var q = data[0] switch
                        {
                            0 => "fast",
                            1 => "balanced",
                            2 => "best",
                            3 => "ultra",
                            _ => "balanced"
                        };
                        // Choosing a quality turns off low-power mode and forces a keyframe at the
                        // new profile.
                        LowPowerMode = false;
                        session.View.QualityProfile = q;
                        session.DeltaCapture.RequestKeyframe();
                        return;
                    }

                    if (type == TileDeltaFrameCodec.HdrLowPowerMode && data.Length >= 1)
                    {
                        LowPowerMode = data[0] != 0;
                        session.DeltaCapture.RequestKeyframe();
                        session.AckSignal.Release();
                        return;
                    }

                    // Type with first byte 2 is handled as a timing probe. It is answered at once
                    // over UDP with an encrypted 8-byte random payload.
                    if (type == TileDeltaFrameCodec.HdrRequestKeyframe &&
                        data.Length >= 1 &&
                        data[0] == 2)
                    {
                        // Ack attraverso canale UDP rapido
                        byte[] ackPayload = new byte[8];
                        Random.Shared.NextBytes(ackPayload);
                        byte[] frame = new byte[3 + ackPayload.Length];
                        frame[0] = 1; // Version
                        frame[1] = TileDeltaFrameCodec.HdrControlJson;
                        frame[2] = (byte)ackPayload.Length;
                        Buffer.BlockCopy(ackPayload, 0, frame, 3, ackPayload.Length);
                        byte[] encrypted = session.Cipher.Encrypt(frame);
                        _ = session.P2pTransport?.SendAsync(encrypted);

                        if (data.Length >= 9)
                        {
                            // Bytes 1..8 hold the echoed timestamp in milliseconds, read in this
                            // machine's byte order.
                            ulong echoTimestamp = BitConverter.ToUInt64(data, 1);
                            ulong nowTimestamp = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                            // A timestamp from the future is skipped, because the unsigned
                            // subtraction would wrap around.
                            if (echoTimestamp <= nowTimestamp)
                            {
                                int currentRtt = (int)(nowTimestamp - echoTimestamp);
                                if (session.View.LatencyMs <= 1)
                                {
                                    session.View.LatencyMs = currentRtt;
                                }
                                else
                                {
                                    // Smoothing is 0.7 old to 0.3 new. For example, 50 and 110
                                    // give 68. A value of 1 or less is treated as unset.
                                    session.View.LatencyMs = Math.Max(1, (int)Math.Round(session.View.LatencyMs * 0.7 + currentRtt * 0.3));
                                }
                            }
                        }

                        return;
                    }

                    switch (type)
                    {
                        // A monitor or lock change forces a full resync and wakes the loop.
                        case TileDeltaFrameCodec.HdrSetMonitor when data.Length >= 1:
                            session.View.SelectedMonitor = data[0];
                            session.DeltaCapture.ForceResync();
                            session.AckSignal.Release();
                            break;
                        case TileDeltaFrameCodec.HdrLockDisplay when data.Length >= 1:
                            session.View.LockDisplayGlobal = data[0] != 0;
                            session.DeltaCapture.ForceResync();
                            session.AckSignal.Release();
                            break;
                        case TileDeltaFrameCodec.HdrSetCaptureCursor when data.Length >= 1:
                            LowPowerMode = false;
                            session.View.CaptureCursor = data[0] != 0;
                            session.AckSignal.Release();
                            break;
                        case TileDeltaFrameCodec.HdrAudioData when data.Length >= 1:
                            session.View.LiveAudioEnabled = data[0] != 0;
                            session.AckSignal.Release();
                            break;
                        case TileDeltaFrameCodec.HdrPrivacyShield when data.Length >= 1:
                            bool active = data[0] != 0;
                            PrivacyShieldLockToggled?.Invoke(active);
                            break;
                        case TileDeltaFrameCodec.HdrVirtualNetDatagram:
                            // The datagram is copied so the queued message does not share the
                            // receive buffer.
                            var vnetInnerBytes = data.AsSpan().ToArray();
                            _ = _vnetMessages.Writer.WriteAsync(
                                (null,
                                 new VnetChannelMessage(
                                     VnetChannelMessageTypeNames.Datagram,
                                     MessageId: null,
                                     Payload: Convert.ToBase64String(vnetInnerBytes),
                                     TargetId: session.View.PeerId)));
                            break;
                    }

                    return;
                };
            }

            _ = Task.Run(async () =>
            {
                using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(session.SessionCts.Token);
                // The probe gets 8 s in immediate-P2P mode and 5 s otherwise. It is linked so that
                // ending the session stops it.
                probeCts.CancelAfter(TimeSpan.FromSeconds(ConnectivityModeImmediateP2p ? 8 : 5));
                try
                {
                    await session.P2pTransport.StartAsync(probeCts.Token);
                    // This keeps the task alive until the session ends. Any error, including
                    // cancellation, is swallowed.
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
    /// Replays the last keyframe packet to a newly connected UI, then asks each desktop viewer's
    /// host for a fresh keyframe.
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

                // The direct datagram is tried first, then the binary relay channel, then the JSON
                // control message for peers without the binary format.
                if ((session.P2pTransport?.IsDirectActive ?? false) &&
                    (session.P2pTransport?.TrySendDatagram(5, kfPayload)
                        ?? false))
                {
                    continue;
                }

                if (session.PeerSupportsTdf2Binary)
                {
                    await SendBinaryRelayChannelAsync(session, 5, kfPayload.AsMemory(),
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
        // 160 ms converted to stopwatch ticks. Requests closer together than that are dropped.
        if (now - last < (long)(160d * Stopwatch.Frequency / 1000d))
        {
            return;
        }

        // The timestamp is set before sending, so a failed send still counts toward the throttle.
        Interlocked.Exchange(ref session.LastKeyframeReqStopwatchTicks, now);

        var kfPayload = new byte[] { 1 };
        if (viaDirectP2p &&
            (session.P2pTransport?.IsDirectActive ?? false) &&
            (session.P2pTransport?.TrySendDatagram(5, kfPayload)
                ?? false))
        {
            return;
        }

        await SendBinaryRelayChannelAsync(
            session,
            5,
            kfPayload.AsMemory(),
            CancellationToken.None);
    }

    private async Task ProcessIncomingTdf2PacketAsync(LiveSessionInternal session, byte[] rawTdf2Bytes, bool viaDirectP2p)
    {
        var now = DateTimeOffset.UtcNow;

        session.ReceivedFramesInWindow++;
        var windowElapsed = now - session.FpsWindowStartUtc;
        var elapsedSec = windowElapsed.TotalSeconds;
        // FPS is measured over windows of at least one second. For example, 45 frames in 1.5 s
        // give 30.0.
        if (elapsedSec >= 1.0)
        {
            session.View.CurrentFps = Math.Round(session.ReceivedFramesInWindow / elapsedSec, 1);
            session.ReceivedFramesInWindow = 0;
            session.FpsWindowStartUtc = now;
        }

        if (session.P2pTransport is { } transport)
        {
            transport.UpdateQualityProfile(session.View.QualityProfile);

            if (session.P2pTransport?.IsDirectActive == true)
            {
                transport.ConfigureDecoderBudget(1);
            }
        }

        bool inferredP2p = viaDirectP2p || session.P2pTransport?.IsDirectActive == true;

        if (inferredP2p)
        {
            if (TileDeltaFrameCodec.TryParse(rawTdf2Bytes, out var parsedInnerHeader, out _, out _, out _))
            {
                int mIdx = parsedInnerHeader.MonitorIndex;

                // On the direct path, frames with monitor index 255 are kept only at best or ultra
                // quality.
                if (mIdx == 255 && session.View.QualityProfile != "best" && session.View.QualityProfile != "ultra")
                {
                    return;
                }

                bool hasSubTiles = session.P2pTransport != null &&
                    !session.P2pTransport.RxGroupAssemblers.IsEmpty;

                // With several sessions and no sub-tile groups pending, frames for a monitor other
                // than the selected one are dropped.
                if (!hasSubTiles && _sessions.Count > 1 && mIdx != session.View.SelectedMonitor && mIdx != 255)
                {
                    return;
                }
            }
        }

        if (!TileDeltaFrameCodec.TryDecodeIntoFrameBuffer(
                rawTdf2Bytes,
                session.ViewerFrameBuffer,
                out var innerHeader,
                out var width,
                out var height,
                out var capturedAtMs))
        {
            return;
        }

        bool isLocalP2p = viaDirectP2p && session.P2pTransport?.IsDirectActive == true;
        bool isWideScreenRelay = width >= 1280 && width <= 2200;

        int acceptedMonitorIdx = innerHeader.MonitorIndex;
        // The unsigned cast rejects negative indexes and indexes past the array in one comparison.
        if ((uint)acceptedMonitorIdx >= (uint)session.CurrentViewerFrame.Length)
        {
            return;
        }

        if (!isLocalP2p && acceptedMonitorIdx != 255 && acceptedMonitorIdx >= 0 &&
            acceptedMonitorIdx < session.CurrentViewerFrame.Length &&
            session.ReceivedFrames >= 0)
        {
            var lastSeq = session.LastAppliedViewerSeqByMonitor[acceptedMonitorIdx];
            // Outside local P2P, a frame that jumps more than 12 sequence numbers ahead within 600
            // ms of the last processed frame is dropped.
            if (lastSeq > 0 && innerHeader.Sequence > lastSeq + 12 &&
                (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - session.LastProcessedViewerFrameUnixMs < 600))
            {
                return;
            }
        }

        if (!viaDirectP2p && isWideScreenRelay && innerHeader.MonitorIndex != 255)
        {
            // Salto viewer: mantiene la catena principale fluida sotto banda stretta.
            session.ViewerRelayFrameCounter++;
            // For relayed frames 1280..2200 px wide, every other frame is dropped, which halves
            // the rate.
            if (session.ViewerRelayFrameCounter % 2 != 0)
            {
                return;
            }
        }

        session.ReceivedFrames++;

        // The dirty rectangle is clipped to the frame width and height. An origin outside the
        // frame gives a negative size and the frame is rejected below.
        int rectW = innerHeader.X + innerHeader.Width <= width ? innerHeader.Width : width - innerHeader.X;
        int rectH = innerHeader.Y + innerHeader.Height <= height ? innerHeader.Height : height - innerHeader.Y;

        if (innerHeader.X < 0 || innerHeader.Y < 0 || rectW < 0 || rectH < 0)
        {
            return;
        }

        if (session.PeerSupportsTdf2Binary)
        {
            session.DeltaApplyingOnHost = true;

            if (innerHeader.Type == TileDeltaFrameCodec.HdrKeyframe || innerHeader.MonitorIndex == 255)
            {
                // Aggiorna sempre l'UI con l'intero bitmap
                var full = session.ViewerFrameBuffer!;
                session.CurrentViewerFrame[acceptedMonitorIdx] = (byte[])full.Clone();
                ViewerBinaryFrameReceived?.Invoke(TileDeltaFrameCodec.PackUiBinaryFullFrame(
                    session.View.SessionId,
                    session.P2pTransport?.IsDirectActive ?? false,
                    session.View.CurrentFps,
                    width,
                    height,
                    session.CurrentViewerFrame[acceptedMonitorIdx]));
            }
            else
            {
                var full = session.ViewerFrameBuffer!;
                var target = session.CurrentViewerFrame[acceptedMonitorIdx];
                // Frames are 3 bytes per pixel. For example, 1920x1080 needs 6,220,800 bytes, and
                // a smaller buffer triggers a keyframe request instead of a patch.
                long frameBytes = (long)width * height * 3;
                if (target is null || target.Length < frameBytes || full.Length < frameBytes)
                {
                    session.DeltaApplyingOnHost = false;
                    _ = RequestViewerKeyframeThrottledAsync(session, viaDirectP2p);
                    return;
                }

                // Only the dirty rectangle is copied, row by row, into the retained frame for the
                // monitor.
                for (int y = 0; y < rectH; y++)
                {
                    Buffer.BlockCopy(full, ((innerHeader.Y + y) * width + innerHeader.X) * 3,
                                     session.CurrentViewerFrame[acceptedMonitorIdx], ((innerHeader.Y + y) * width + innerHeader.X) * 3, rectW * 3);
                }

                ViewerBinaryFrameReceived?.Invoke(TileDeltaFrameCodec.PackUiBinaryDeltaPatch(
                    session.View.SessionId,
                    session.P2pTransport?.IsDirectActive ?? false,
                    session.View.CurrentFps,
                    width,
                    height,
                    full,
                    innerHeader.X,
                    innerHeader.Y,
                    rectW,
                    rectH));

                bool isConsistent = true;
                // This is a sampled check: the first byte of every 16th row. A mismatch resyncs
                // the whole frame and asks for a keyframe.
                for (int y = 0; y < rectH; y += 16)
                {
                    if (session.CurrentViewerFrame[acceptedMonitorIdx][((innerHeader.Y + y) * width + innerHeader.X) * 3] !=
                        session.ViewerFrameBuffer![((innerHeader.Y + y) * width + innerHeader.X) * 3])
                    {
                        isConsistent = false;
                        break;
                    }
                }

                if (!isConsistent)
                {
                    session.ViewerFrameBuffer!.AsSpan(0, width * height * 3)
                        .CopyTo(session.CurrentViewerFrame[acceptedMonitorIdx]);
                    _ = RequestViewerKeyframeThrottledAsync(session, viaDirectP2p);
                }
            }

            session.DeltaApplyingOnHost = false;
        }
        else
        {
            session.DeltaApplyingOnHost = true;
            if (innerHeader.Type == TileDeltaFrameCodec.HdrKeyframe || innerHeader.MonitorIndex == 255)
            {
                CPUCopyKeyframe(session.ViewerFrameBuffer!, session.CurrentViewerFrame[acceptedMonitorIdx], width, height);
            }
            else
            {
                // Any error during the patch or the JPEG encode is caught and answered with a
                // throttled keyframe request.
                bool monitorParsed = true;
                try
                {
                    ApplyDirtyRect(session.CurrentViewerFrame[acceptedMonitorIdx], session.ViewerFrameBuffer!, width, height, innerHeader);

                    for (int y = 0; y < rectH; y++)
                    {
                        Buffer.BlockCopy(session.CurrentViewerFrame[acceptedMonitorIdx], ((innerHeader.Y + y) * width + innerHeader.X) * 3,
                                         session.ViewerFrameBuffer!, ((innerHeader.Y + y) * width + innerHeader.X) * 3, rectW * 3);
                    }

                    var jpgDirtyRegion = ScreenCaptureService.EncodeJpegOptimized(session.CurrentViewerFrame[acceptedMonitorIdx], rectW, rectH, 65,
                        innerHeader.X, innerHeader.Y, width, direct3DBgrOutput: false);
                    var jpgDirtyBase64 = Convert.ToBase64String(jpgDirtyRegion);

                    var emittedFrame = new ViewerFrameEvent(session.View.SessionId, acceptedMonitorIdx, width, height,
                        session.View.CurrentFps, session.View.LatencyMs, session.View.TransportMode, jpgDirtyBase64);

                    ViewerFrameReceived?.Invoke(emittedFrame);
                    OnSessionEcho?.Invoke(session.View.SessionId, emittedFrame);
                }
                catch { monitorParsed = false; }

                if (!monitorParsed)
                {
                    _ = RequestViewerKeyframeThrottledAsync(session, viaDirectP2p);
                }
            }

            session.DeltaApplyingOnHost = false;
        }
    }

    private void ProcessIncomingViewerFrame(LiveSessionInternal session, int monitorIndex, int width, int height, byte[]? rawJpegBytes, string jpegBase64, int? overrideRttMs = null)
    {
        var now = DateTimeOffset.UtcNow;

        session.ReceivedFramesInWindow++;
        var elapsedSec = (now - session.FpsWindowStartUtc).TotalSeconds;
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
        // A thumbnail is saved at most once every 10 seconds per session.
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

        // The Base64 is decoded at most once, because the thumbnail step may already have produced
        // the bytes.
        jpegBytes ??= Convert.FromBase64String(jpegBase64);

        var tiles = new[] { new EncodedDirtyTile(0, 0, (ushort)width, (ushort)height, jpegBytes) };
        // This sequence is local to the UI packet and counts up once per frame.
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

        // The last packet is kept so PulseUiConnectedAsync can replay it to a UI that connects
        // later.
        session.LastUiBinaryKeyframePacket = uiPacket;
        ViewerBinaryFrameReceived?.Invoke(uiPacket);
        ViewerFrameReceived?.Invoke(new ViewerFrameEvent(session.View.SessionId, monitorIndex, width, height,
            session.View.CurrentFps, session.View.LatencyMs, session.View.TransportMode, jpegBase64));
    }

    private async Task RunHostDesktopStreamingLoopAsync(LiveSessionInternal session)
    {
        var ct = session.SessionCts.Token;

        if (!session.PeerSupportsTdf2Binary)
        {
            // Peers without the binary format get up to 110 ms for an ack before the first frame.
            // Cancellation ends the loop.
            try { await session.AckSignal.WaitAsync(TimeSpan.FromMilliseconds(110), ct); }
            catch (OperationCanceledException) { return; }
        }

        while (!ct.IsCancellationRequested && _sessions.ContainsKey(session.View.SessionId))
        {
            try
            {
                bool isDirectP2p = session.P2pTransport?.IsDirectActive ?? false;

                // The privacy watchdog is refreshed only while some path to the viewer is up.
                if (session.View.PrivacyShieldActive && (IsRelayConnected || isDirectP2p))
                {
                    OverlayHost.TouchPrivacyWatchdog();
                }

                if (session.View.Mode == "files")
                {
                    await Task.Delay(150, ct);
                    continue;
                }

                // On a direct link, the transport's smoothed RTT replaces the latency estimate.
                if (isDirectP2p && session.P2pTransport is not null && session.P2pTransport.SmoothedRttMs > 0)
                {
                    session.View.LatencyMs = Math.Max(1, (int)Math.Round(session.P2pTransport.SmoothedRttMs));
                }

                if (session.PeerSupportsTdf2Binary)
                {
                    var deltaFwcToDelta = Interlocked.Read(ref session.LastSentFrameSeq);
                    var intraFwcToDelta = Interlocked.Read(ref session.LastAckedFrameSeq);
                    // Binary path: at most one unacked frame is allowed before waiting. Acks or
                    // wake-ups cut the 12 ms waits short.
                    if (deltaFwcToDelta - intraFwcToDelta >= 2)
                    {
                        // Troppi frame senza ACK: attende fino alla soglia di stallo, poi riallinea la sequenza.
                        var lastFrameSentTicks = Interlocked.Read(ref session.LastFrameSentStopwatchTicks);
                        // The direct stall limit is 3×latency+120 clamped to 180..650 ms. For
                        // example, 40 ms latency gives 240 ms. The relay limit is fixed at 2500
                        // ms.
                        var stallThresholdMs = isDirectP2p
                            ? Math.Clamp(session.View.LatencyMs * 3 + 120, 180, 650)
                            : 2500.0;
                        if ((Stopwatch.GetTimestamp() - lastFrameSentTicks) * 1000.0 / Stopwatch.Frequency < stallThresholdMs)
                        {
                            await session.AckSignal.WaitAsync(TimeSpan.FromMilliseconds(12), ct);
                            continue;
                        }

                        // After a stall everything but the last frame is treated as acked. On
                        // direct links a keyframe is also requested to repair possible loss.
                        Interlocked.Exchange(ref session.LastAckedFrameSeq, deltaFwcToDelta - 1);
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

                    // When there is no new video, only a changed cursor is sent: by datagram when
                    // direct, otherwise over the relay.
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
                                session.P2pTransport.TrySendDatagram(4, cursor);
                            if (!cursorSent)
                            {
                                await SendBinaryRelayChannelAsync(session, 4, cursor, ct);
                            }
                        }

                        await Task.Delay(10, ct);
                        continue;
                    }

                    session.LastSentFrameUtc = DateTimeOffset.UtcNow;
                    session.View.FrameWidth = captured.Width;
                    session.View.FrameHeight = captured.Height;
                    // The sent sequence is recorded before sending, so the in-flight check counts
                    // this frame even if the send is slow.
                    Interlocked.Exchange(ref session.LastSentFrameSeq, captured.Sequence);

                    Interlocked.Exchange(ref session.LastFrameSentStopwatchTicks, Stopwatch.GetTimestamp());

                    bool sentOutVnet = false;
                    if (isDirectP2p && session.P2pTransport is not null)
                    {
                        sentOutVnet = await session.P2pTransport.TrySendFramePacedAsync(captured.Tdf2Bytes, ct);
                    }

                    if (!sentOutVnet)
                    {
                        await SendBinaryRelayChannelAsync(session, 1, captured.Tdf2Bytes, ct);
                    }

                    // Frame pacing targets 28 ms at best quality and 16 ms otherwise, minus the
                    // capture and send time. Sleeps of 2 ms or less are skipped.
                    int deltaBudgetDelayMs = (session.View.QualityProfile == "best" ? 28 : 16) - (int)swDelta.ElapsedMilliseconds;
                    if (deltaBudgetDelayMs > 2)
                    {
                        await Task.Delay(deltaBudgetDelayMs, ct);
                    }

                    continue;
                }

                if (!isDirectP2p)
                {
                    // The JPEG path over the relay waits up to 220 ms for an in-flight slot. It
                    // keeps retrying until 2200 ms have passed since the last send, then sends
                    // without a slot.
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
                var forceFrame = elapsedMs < 400;

                var frame = ScreenCapture.TryCaptureFrame(
                    session.View.SelectedMonitor,
                    session.View.QualityProfile,
                    forceFrame,
                    session.View.LatencyMs);

                if (frame is null)
                {
                    // The slot is returned when capture yields nothing, so empty captures do not
                    // use up the two in-flight permits.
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

                // Per-profile frame budgets in ms: 16 ultra, 18 fast, 32 best, 20 for anything
                // else.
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
                    // After an unexpected error the loop backs off 180 ms. Cancellation during the
                    // backoff ends the loop.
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
