/*
 * Implements the user-facing session actions of the agent runtime. Most public methods look up a
 * live session by id in _sessions, update its View, call NotifyStateChanged so observers refresh,
 * and then forward the change to the peer. The change goes either as a message on a named
 * encrypted channel (control, audio, clipboard, chat, file, tunnel) through
 * SendEncryptedChannelAsync, or as a relay envelope. Host audio capture is recomputed by
 * UpdateHostAudioCaptureState whenever audio settings or permissions change, and
 * OnHostAudioPacketReady fans each captured packet out to qualifying sessions. Remote file queries
 * pair a request id with a waiter in _remoteFileWaiters and await the matching reply with a
 * ten-second timeout; folder uploads and downloads recurse through these queries.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Veltevio.Core.Audio;
using Veltevio.Core.Files;
using Veltevio.Core.Protocol;
using Veltevio.Core.Security;
using Veltevio.Core.Transport;
using Veltevio.Core.Tunnel;
using Veltevio.Host.Native;
using Veltevio.Host.Vpn;

namespace Veltevio.Host.Agent;

public sealed partial class VeltevioAgentRuntime : IAsyncDisposable
{
    /// <summary>
    /// Local state changes and observers are notified before anything is sent, so the UI reflects
    /// the toggle even if the send fails. A viewer asks the remote host to change audio; a host
    /// only recomputes whether its own loopback capture should run.
    /// </summary>
    public async Task SetSessionAudioAsync(string sessionId, bool enabled)
    {
        // An unknown session id is silently ignored rather than reported.
        if (!_sessions.TryGetValue(sessionId, out var session)) return;
        session.View.AudioEnabled = enabled;
        NotifyStateChanged();

        if (session.View.Role == "viewer")
        {
            await SendEncryptedChannelAsync(session, "control", new SessionControlMessage("set_audio_enabled", Enabled: enabled));
        }
        else
        {
            UpdateHostAudioCaptureState();
        }
    }

    /// <summary>
    /// Returns a tuple instead of throwing. A blank MAC short-circuits with zero packets, and any
    /// exception from the send is caught and turned into a failure message, so callers only need to
    /// inspect ok.
    /// </summary>
    public async Task<(int packetsSent, bool ok, string message)> TriggerWakeOnLanAsync(string targetDeviceId, string macAddress, string? broadcastIp = null)
    {
        if (string.IsNullOrWhiteSpace(macAddress))
        {
            return (0, false, "Indirizzo MAC non valido o mancante.");
        }

        try
        {
            // Passing default as the token means this send cannot be cancelled from here.
            var packetsSent = await Veltevio.Core.Network.WakeOnLanService.SendLocalBroadcastAsync(macAddress, broadcastIp, default);
            var message = $"Magic Packet inviato a {macAddress}.";
            // The notification is raised only on success.
            NotificationRaised?.Invoke("Wake-on-LAN", message);
            return (packetsSent, true, message);
        }
        catch (Exception ex)
        {
            return (0, false, $"Errore durante l'invio del pacchetto di rete WoL: {ex.Message}");
        }
    }

    /// <summary>
    /// Capture runs while at least one host-role session both permits audio and has it enabled. For
    /// example, with two host sessions where one has AllowAudio false and the other has both flags
    /// true, capture keeps running. Start or Stop is called on every recompute, whatever the
    /// previous state was.
    /// </summary>
    private void UpdateHostAudioCaptureState()
    {
        var anyHostSessionAudioActive = _sessions.Values.Any(s => s.View.Role == "host" && s.View.Permissions.AllowAudio && s.View.AudioEnabled);
        if (anyHostSessionAudioActive)
        {
            AudioLoopback.Start();
        }
        else
        {
            AudioLoopback.Stop();
        }
    }

    /// <summary>
    /// Distributes one encoded capture packet to every host session with audio allowed and enabled.
    /// The P2P datagram and the base64 string are each built lazily, at most once per packet, and
    /// reused across sessions, so ten sessions still cost a single encode of each form.
    /// </summary>
    private void OnHostAudioPacketReady(long seq, byte[] encodedPacket)
    {
        string? base64Cache = null;
        byte[]? p2pCachePayload = null;
        // Taken once so every session receives the same timestamp for this packet.
        var timestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var live in _sessions.Values)
        {
            if (live.View.Role != "host") continue;
            if (!live.View.Permissions.AllowAudio || !live.View.AudioEnabled) continue;

            // If the direct P2P path is active and the datagram send succeeds, this session is
            // done. If the send fails, control falls through to the encrypted channel as a
            // fallback.
            if (live.P2pTransport?.IsDirectActive == true)
            {
                p2pCachePayload ??= AudioPacketCodec.PackP2pAudioDatagram(seq, encodedPacket);
                if (live.P2pTransport.TrySendDatagram(P2pDatagramChannels.Audio, p2pCachePayload)) continue;
            }

            base64Cache ??= Convert.ToBase64String(encodedPacket);
            // The task is discarded so the capture callback is not blocked by network sends; the
            // session's own token is passed so pending sends are tied to that session's lifetime.
            _ = SendEncryptedChannelAsync(live, "audio", new AudioChannelMessage(base64Cache, timestampMs), live.SessionCts.Token);
        }
    }

    /// <summary>
    /// Handles the local operator ending privacy mode. Every host session that still has the shield
    /// marked active is cleared, and its remote side is told through a privacy_state control
    /// message whose final flag is false.
    /// </summary>
    private void OnLocalPrivacyEmergencyExit()
    {
        foreach (var live in _sessions.Values)
        {
            if (live.View.Role != "host") continue;
            if (!live.View.PrivacyShieldActive) continue;

            // Aggiorna lo stato interno dell'host
            live.View.PrivacyShieldActive = false;
            
            // Notifica il tecnico remoto tramite il canale di controllo cifrato
            _ = SendEncryptedChannelAsync(live, "control", new SessionControlMessage(
                "privacy_state", 
                null,
                "Lo schermo locale è stato ripristinato dall'operatore fisico.",
                null,
                null,
                false
            ));
        }

        // Runs once after the loop, even when no session matched.
        NotifyStateChanged();
    }

    /// <summary>
    /// Only viewers can pick a remote monitor. Selecting one also forces the local view back to
    /// desktop mode before the request is sent.
    /// </summary>
    public async Task SelectRemoteMonitorAsync(string sessionId, int monitorIndex)
    {
        if (!_sessions.TryGetValue(sessionId, out var session)) return;
        if (session.View.Role != "viewer") return;
        session.View.SelectedMonitor = monitorIndex;
        session.View.Mode = "desktop";
        NotifyStateChanged();

        await SendEncryptedChannelAsync(session, "control", new SessionControlMessage("select_monitor", monitorIndex));
    }

    /// <summary>
    /// Viewer-only, like monitor selection; the local profile is stored and shown before the host
    /// is asked to apply it.
    /// </summary>
    public async Task SetSessionQualityAsync(string sessionId, string qualityProfile)
    {
        if (!_sessions.TryGetValue(sessionId, out var session)) return;
        if (session.View.Role != "viewer") return;
        session.View.QualityProfile = qualityProfile;
        NotifyStateChanged();

        await SendEncryptedChannelAsync(session, "control", new SessionControlMessage("set_quality", QualityProfile: qualityProfile));
    }

    /// <summary>
    /// Unlike the monitor and quality setters, any role may change its local mode; only viewers
    /// forward the change to the peer.
    /// </summary>
    public async Task SetSessionModeAsync(string sessionId, string mode)
    {
        if (!_sessions.TryGetValue(sessionId, out var session)) return;
        session.View.Mode = mode;
        NotifyStateChanged();
        
        if (session.View.Role == "viewer")
        {
            await SendEncryptedChannelAsync(session, "control", new SessionControlMessage("set_mode", QualityProfile: mode));
        }
    }

    /// <summary>
    /// Records the current clipboard signature as already pushed, so the next automatic push skips
    /// whatever was on the clipboard when the session began. Any failure reading the clipboard is
    /// swallowed, leaving the previous signature in place.
    /// </summary>
    private static async Task CaptureInitialClipboardSignatureAsync(LiveSessionInternal session)
    {
        try
        {
            var snap = await ClipboardService.GetSnapshotAsync();
            session.LastPushedClipboardSignature = ClipboardService.ComputeSignature(snap);
        }
        catch { }
    }

    /// <summary>
    /// Returns the number of dropped files uploaded, and 0 for text or image sync or when nothing
    /// was sent. Automatic pushes skip empty or unchanged signatures, while a manual push always
    /// proceeds past that check.
    /// </summary>
    public async Task<int> PushLocalClipboardToSessionAsync(string sessionId, bool explicitManualPush = false)
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
        {
            throw new InvalidOperationException("Sessione non attiva.");
        }

        var snap = await ClipboardService.GetSnapshotAsync();
        var signature = ClipboardService.ComputeSignature(snap);

        if (!explicitManualPush)
        {
            if (string.IsNullOrEmpty(signature) || signature == session.LastPushedClipboardSignature) return 0;
        }

        // File drops take priority over text and images, and they need only file-transfer
        // permission, not clipboard permission. The signature is stored before uploading, so if an
        // upload throws, the same clipboard content is not retried automatically.
        if (snap.FileDropPaths is { Length: > 0 } paths && session.View.Permissions.AllowFileTransfer)
        {
            session.LastPushedClipboardSignature = signature;
            int uploadedCount = 0;
            // Each path goes to the remote desktop token one after another;
            // UploadFileToRemoteAsync accepts both files and folders.
            foreach (var path in snap.FileDropPaths)
            {
                await UploadFileToRemoteAsync(sessionId, path, "@desktop");
                uploadedCount++;
            }

            if (uploadedCount > 0)
            {
                // Trailing separators are trimmed so a dropped folder such as C:\Data\ is named
                // Data rather than an empty string.
                NotificationRaised?.Invoke("File copiato sul PC remoto",
                    uploadedCount == 1
                        ? $"Inviato '{Path.GetFileName(snap.FileDropPaths[0].TrimEnd('\\', '/'))}' sul Desktop remoto."
                        : $"Inviati {uploadedCount} elementi sul Desktop remoto.");
            }
            return uploadedCount;
        }

        // Without clipboard permission, an automatic push is silently dropped, but a manual one
        // reports the refusal as an exception.
        if (!session.View.Permissions.AllowClipboard)
        {
            if (explicitManualPush) throw new InvalidOperationException("Sincronizzazione appunti non consentita in questa sessione.");
            return 0;
        }

        // With neither text nor an image there is nothing to sync, and the signature is left
        // unchanged.
        if (string.IsNullOrEmpty(snap.Text) && string.IsNullOrWhiteSpace(snap.ImagePngBase64))
        {
            return 0;
        }

        // This path also returns 0, since no files were transferred.
        session.LastPushedClipboardSignature = signature;
        await SendEncryptedChannelAsync(session, "clipboard",
            new ClipboardSyncMessage(snap.Text, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), snap.ImagePngBase64));
        return 0;
    }

    /// <summary>
    /// The id is tried first as a live session, then as an incoming request, then as an outgoing
    /// request. The first match wins, and an id found in none is ignored. Whitespace-only text is
    /// dropped before any lookup.
    /// </summary>
    public async Task SendChatMessageAsync(string sessionOrRequestId, string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        var normalized = text.Trim();
        var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (_sessions.TryGetValue(sessionOrRequestId, out var session))
        {
            // Live sessions enforce AllowChat and send over the encrypted chat channel. The
            // pre-session branches below have no permission check and go through the relay as
            // pre_session_chat.
            if (!session.View.Permissions.AllowChat) throw new InvalidOperationException("La chat è disabilitata per questa sessione.");
            // Each message gets a fresh id and the local identity as sender, and the local copy
            // and the wire payload share one timestamp.
            var chat = new ChatWireMessage(Guid.NewGuid().ToString("N"), Identity.Id, Identity.DisplayName, normalized, ts);
            // The local copy is appended before sending so the sender sees it immediately.
            session.View.ChatMessages.Add(chat);
            NotifyStateChanged();
            await SendEncryptedChannelAsync(session, "chat", chat);
            return;
        }

        if (_incoming.TryGetValue(sessionOrRequestId, out var incoming))
        {
            var chat = new ChatWireMessage(Guid.NewGuid().ToString("N"), Identity.Id, Identity.DisplayName, normalized, ts);
            incoming.View.Messages.Add(chat);
            NotifyStateChanged();
            await SendRelayEnvelopeAsync(RelayEnvelope.Create("pre_session_chat",
                new PreSessionChatPayload(sessionOrRequestId, Identity.Id, Identity.DisplayName, normalized, ts)));
            return;
        }

        if (_outgoing.TryGetValue(sessionOrRequestId, out var pending))
        {
            var chat = new ChatWireMessage(Guid.NewGuid().ToString("N"), Identity.Id, Identity.DisplayName, normalized, ts);
            pending.View.Messages.Add(chat);
            NotifyStateChanged();
            await SendRelayEnvelopeAsync(RelayEnvelope.Create("pre_session_chat",
                new PreSessionChatPayload(sessionOrRequestId, Identity.Id, Identity.DisplayName, normalized, ts)));
        }
    }

    /// <summary>
    /// Applies new permissions to a hosted session and immediately tears down whatever they revoke:
    /// held input, file transfers, tunnels, the privacy shield and annotations. Audio capture is
    /// then recomputed. Viewer-role sessions are ignored.
    /// </summary>
    public async Task UpdateHostedPermissionsAsync(string sessionId, SessionPermissions permissions)
    {
        if (!_sessions.TryGetValue(sessionId, out var session)) return;
        if (session.View.Role != "host") return;
        session.View.Permissions = permissions;

        if (!permissions.AllowInput)
        {
            // Releasing held keys and buttons prevents input from staying pressed after injection
            // is revoked.
            InputInjector.ReleaseAllPressedInputs();
        }
        if (!permissions.AllowFileTransfer)
        {
            FileTransfers.AbortTransfersForSession(sessionId);
        }
        if (!permissions.AllowTcpTunnel)
        {
            TcpTunnels.StopAllForSession(sessionId);
        }

        // The shield is lowered only if it is currently shown, and local hardware input is
        // unlocked along with it.
        if (!permissions.AllowPrivacyScreen && OverlayHost.IsPrivacyActive)
        {
            OverlayHost.SetPrivacyShield(false, localHardwareInputLocked: false);
            session.View.PrivacyShieldActive = false;
        }

        if (!permissions.AllowAnnotations)
        {
            // A clear annotation message wipes the overlay drawings; an empty monitor list is
            // passed.
            OverlayHost.ApplyAnnotation(new AnnotationChannelMessage("clear", 0, "#F38B00", 3.5f, 0, 0, null), Array.Empty<MonitorDescriptor>());
        }

        UpdateHostAudioCaptureState();

        NotifyStateChanged();
        // Local enforcement happens first; the peer then learns the new permissions through the
        // relay rather than the session channel.
        await SendRelayEnvelopeAsync(RelayEnvelope.Create("permissions_update",
            new PermissionsUpdatePayload(sessionId, permissions)));
    }

    /// <summary>
    /// Sends a list_req keyed by a unique fl_ id on the file channel and awaits the reply for ten
    /// seconds. A timeout surfaces as the cancellation exception from WaitAsync, and a failed reply
    /// as InvalidOperationException. The finally block removes the waiter in every case.
    /// </summary>
    public async Task<DirectoryListingResult> ListRemoteDirectoryAsync(string sessionId, string? path)
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
        {
            throw new InvalidOperationException("Sessione non attiva.");
        }

        var reqId = $"fl_{Guid.NewGuid():N}";
        // RunContinuationsAsynchronously keeps whoever completes the waiter from running this
        // method's continuation inline.
        var tcs = new TaskCompletionSource<FileChannelMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before sending so a fast reply cannot arrive before it exists.
        _remoteFileWaiters[reqId] = tcs;

        try
        {
            await SendEncryptedChannelAsync(session, "file", new FileChannelMessage("list_req", reqId, TransferId: reqId, CurrentPath: path));

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var response = await tcs.Task.WaitAsync(cts.Token);
            if (!response.Success)
            {
                throw new InvalidOperationException(response.Error ?? "Impossibile leggere la cartella remota.");
            }

            // A missing path or entry list becomes an empty value, so callers can enumerate
            // without null checks.
            return new DirectoryListingResult(response.CurrentPath ?? string.Empty, response.ParentPath, response.Entries ?? Array.Empty<FileEntryDto>());
        }
        finally
        {
            _remoteFileWaiters.TryRemove(reqId, out _);
        }
    }

    /// <summary>
    /// Uses the same waiter pattern with an mk_ id. The parent goes in CurrentPath and the new
    /// folder name in ParentPath, and the reply's CurrentPath is returned as the created folder's
    /// path.
    /// </summary>
    public async Task<string> CreateRemoteDirectoryAsync(string sessionId, string? parentPath, string folderName)
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
        {
            throw new InvalidOperationException("Sessione non attiva.");
        }

        var reqId = $"mk_{Guid.NewGuid():N}";
        var tcs = new TaskCompletionSource<FileChannelMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        _remoteFileWaiters[reqId] = tcs;

        try
        {
            await SendEncryptedChannelAsync(session, "file", new FileChannelMessage("mkdir_req", reqId, TransferId: reqId, CurrentPath: parentPath, ParentPath: folderName));

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var response = await tcs.Task.WaitAsync(cts.Token);
            if (!response.Success)
            {
                throw new InvalidOperationException(response.Error ?? "Creazione cartella remota fallita.");
            }

            return response.CurrentPath ?? string.Empty;
        }
        finally
        {
            _remoteFileWaiters.TryRemove(reqId, out _);
        }
    }

    private async Task<string> ResolveRemoteSpecialFolderAsync(string sessionId, string? remoteDirOrToken)
    {
        var trimmed = (remoteDirOrToken ?? string.Empty).Trim();
        if (!string.IsNullOrEmpty(trimmed) && !trimmed.StartsWith('@'))
        {
            return trimmed;
        }

        var root = await ListRemoteDirectoryAsync(sessionId, string.Empty);
        var wantDownload = string.Equals(trimmed, "@downloads", StringComparison.OrdinalIgnoreCase);

        var target = root.Entries.FirstOrDefault(e => !e.IsDrive && e.IsDirectory && (wantDownload
            ? e.Name.Contains("Download", StringComparison.OrdinalIgnoreCase)
            : e.Name.Contains("Desktop", StringComparison.OrdinalIgnoreCase)));
        target ??= root.Entries.FirstOrDefault(e => !e.IsDrive && e.IsDirectory);
        target ??= root.Entries.FirstOrDefault(e => e.IsDirectory);

        if (target is null || string.IsNullOrWhiteSpace(target.FullPath))
        {
            throw new InvalidOperationException("Impossibile individuare una cartella di destinazione valida sul dispositivo remoto.");
        }

        return target.FullPath;
    }

    public async Task<string> UploadFileToRemoteAsync(string sessionId, string localFilePath, string? remoteDestinationDir)
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
        {
            throw new InvalidOperationException("Sessione non attiva.");
        }

        if (!session.View.Permissions.AllowFileTransfer)
        {
            throw new InvalidOperationException("Il trasferimento file è disabilitato dall'host remoto.");
        }

        var normalizedRemoteInput = string.IsNullOrWhiteSpace(remoteDestinationDir) ? "@desktop" : remoteDestinationDir.Trim();

        // Relative inputs become absolute against the current directory before the folder check.
        var fullLocal = Path.GetFullPath(localFilePath);
        if (Directory.Exists(fullLocal))
        {
            var internalResolvedParent = await ResolveRemoteSpecialFolderAsync(sessionId, normalizedRemoteInput);
            return await UploadDirectoryRecursiveAsync(session, fullLocal, internalResolvedParent, 0);
        }

        var transferId = $"up_{Guid.NewGuid():N}";
        // Both the send delegate and the cancellation token are bound to the session token, so
        // ending the session cancels the stream.
        await FileTransfers.StreamFileAsync(
            sessionId,
            transferId,
            "upload",
            fullLocal,
            normalizedRemoteInput,
            sendAsync: msg => SendEncryptedChannelAsync(session, "file", msg, session.SessionCts.Token),
            cancellationToken: session.SessionCts.Token,
            sourceFileCommittedOnReceive: true);

        return transferId;
    }

    /// <summary>
    /// Creates the folder remotely under remoteParentDir, streams its files, and then recurses into
    /// subfolders. It returns the id of the last transfer started, or a dir_ id when the tree holds
    /// no files. The root call passes depth 0 and anything deeper than 32 throws, so 33 nested
    /// levels fit.
    /// </summary>
    private async Task<string> UploadDirectoryRecursiveAsync(LiveSessionInternal session, string localDirFullPath, string remoteParentDir, int depth)
    {
        if (depth > 32)
        {
            throw new InvalidOperationException("Profondità annidamento cartelle eccessiva (max 32 livelli).");
        }

        var dirInfo = new DirectoryInfo(localDirFullPath);
        var remoteSubDir = await CreateRemoteDirectoryAsync(session.View.SessionId, remoteParentDir, dirInfo.Name);
        var lastTid = $"dir_{Guid.NewGuid():N}";

        foreach (var file in dirInfo.EnumerateFiles())
        {
            // Checked before each item, so an ended session stops the walk between files.
            session.SessionCts.Token.ThrowIfCancellationRequested();
            // Only files that are both system and hidden are skipped; either flag alone is still
            // uploaded.
            if ((file.Attributes & FileAttributes.System) != 0 && (file.Attributes & FileAttributes.Hidden) != 0) continue;

            var transferId = $"up_{Guid.NewGuid():N}";
            await FileTransfers.StreamFileAsync(
                session.View.SessionId,
                transferId,
                "upload",
                file.FullName,
                remoteSubDir,
                sendAsync: msg => SendEncryptedChannelAsync(session, "file", msg, session.SessionCts.Token),
                cancellationToken: session.SessionCts.Token,
                sourceFileCommittedOnReceive: true);
            lastTid = transferId;
        }

        foreach (var subDir in dirInfo.EnumerateDirectories())
        {
            session.SessionCts.Token.ThrowIfCancellationRequested();
            // Reparse points such as junctions and symbolic links are not followed, so a link
            // cannot pull in another tree or form a loop.
            if ((subDir.Attributes & FileAttributes.ReparsePoint) != 0) continue;
            if ((subDir.Attributes & FileAttributes.System) != 0 && (subDir.Attributes & FileAttributes.Hidden) != 0) continue;

            lastTid = await UploadDirectoryRecursiveAsync(session, subDir.FullName, remoteSubDir, depth + 1);
        }

        return lastTid;
    }

    public async Task<string> UploadBytesToRemoteAsync(string sessionId, string fileName, ReadOnlyMemory<byte> content, string? destinationDirectory = "@desktop")
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
        {
            throw new InvalidOperationException("Sessione non attiva.");
        }

        if (!session.View.Permissions.AllowFileTransfer)
        {
            throw new InvalidOperationException("Il trasferimento file è disabilitato dall'host remoto.");
        }

        var transferId = $"drop_{Guid.NewGuid():N}";
        await FileTransfers.StreamBytesAsync(
            sessionId,
            transferId,
            "upload",
            fileName,
            content,
            string.IsNullOrWhiteSpace(destinationDirectory) ? "@desktop" : destinationDirectory,
            sendAsync: msg => SendEncryptedChannelAsync(session, "file", msg, session.SessionCts.Token),
            cancellationToken: session.SessionCts.Token);

        return transferId;
    }

    /// <summary>
    /// Sends the request and returns the id without waiting for the file to arrive.
    /// </summary>
    public async Task<string> DownloadFileFromRemoteAsync(string sessionId, string remoteFilePath, string localDestinationDir)
    {
        return await DownloadPathFromRemoteAsync(sessionId, remoteFilePath, localDestinationDir, isDirectory: false, waitForCompletion: false);
    }

    /// <summary>
    /// Checks the session and permission and creates the local destination if needed. It then
    /// either walks a remote folder or sends a single download_req carrying the remote path and the
    /// local folder. When waiting, a completion status other than completed becomes an IOException,
    /// and the wait is capped at thirty minutes or the session's end.
    /// </summary>
    public async Task<string> DownloadPathFromRemoteAsync(string sessionId, string remoteSourcePath, string localDestinationDir, bool isDirectory, bool waitForCompletion = true)
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
        {
            throw new InvalidOperationException("Sessione non attiva.");
        }

        if (!session.View.Permissions.AllowFileTransfer)
        {
            throw new InvalidOperationException("Il trasferimento file è disabilitato dall'host remoto.");
        }

        var localDirectory = Path.GetFullPath(FileTransferService.ResolveDestinationDirectory(localDestinationDir));
        Directory.CreateDirectory(localDirectory);

        if (isDirectory)
        {
            return await DownloadDirectoryRecursiveAsync(session, remoteSourcePath, localDirectory, depth: 0);
        }

        var transferId = $"dl_{Guid.NewGuid():N}";
        // The waiter is registered before the request goes out, so a quick completion cannot be
        // missed; it is unregistered in finally.
        var waiter = waitForCompletion ? FileTransfers.RegisterIncomingWaiter(transferId) : null;
        try
        {
            await SendEncryptedChannelAsync(session, "file", new FileChannelMessage(
                "download_req",
                transferId,
                TransferId: transferId,
                CurrentPath: remoteSourcePath,
                ParentPath: localDirectory,
                Entries: null,
                FileName: null,
                ExpectedSha256: transferId,
                Error: null,
                TotalBytes: 0,
                ChunkIndex: 0,
                ChunkBase64: null,
                Success: true), session.SessionCts.Token);

            if (waiter is not null)
            {
                var transferResult = await waiter.Task.WaitAsync(TimeSpan.FromMinutes(30), session.SessionCts.Token);
                if (transferResult.Status != "completed")
                {
                    throw new IOException(transferResult.Error ?? "Download dal dispositivo remoto non riuscito.");
                }
            }

            return transferId;
        }
        finally
        {
            if (waiter is not null)
            {
                FileTransfers.UnregisterIncomingWaiter(transferId);
            }
        }
    }

    /// <summary>
    /// Creates a local folder named after the remote folder's last path segment, then downloads
    /// entries one at a time, waiting for each file to complete before starting the next. Drive
    /// entries are skipped. For example, C:\Logs\ trims to C:\Logs and yields Logs; a name that
    /// comes out empty falls back to CartellaRemota.
    /// </summary>
    private async Task<string> DownloadDirectoryRecursiveAsync(LiveSessionInternal session, string remoteDirPath, string localParentDir, int depth)
    {
        if (depth > 32)
        {
            throw new InvalidOperationException("Profondità annidamento cartelle eccessiva (max 32 livelli).");
        }

        var dirName = Path.GetFileName(remoteDirPath.TrimEnd('\\', '/'));
        if (string.IsNullOrWhiteSpace(dirName)) dirName = "CartellaRemota";

        // The returned path is used as the parent for every child entry.
        var targetLocalDir = FileTransferService.CreateDirectory(localParentDir, dirName);
        var listing = await ListRemoteDirectoryAsync(session.View.SessionId, remoteDirPath);
        var lastTid = $"dldir_{Guid.NewGuid():N}";

        foreach (var entry in listing.Entries)
        {
            session.SessionCts.Token.ThrowIfCancellationRequested();
            if (entry.IsDrive) continue;

            if (entry.IsDirectory)
            {
                lastTid = await DownloadDirectoryRecursiveAsync(session, entry.FullPath, targetLocalDir, depth + 1);
            }
            else
            {
                lastTid = await DownloadPathFromRemoteAsync(session.View.SessionId, entry.FullPath, targetLocalDir, isDirectory: false, waitForCompletion: true);
            }
        }

        return lastTid;
    }

    /// <summary>
    /// Starts a local listener for a viewer tunnel whose traffic is carried on the session's
    /// encrypted tunnel channel, with sends bound to the session token. Both the session and its
    /// tunnel permission are checked first.
    /// </summary>
    public ActiveTunnelListenerInfo StartSessionTunnel(string sessionId, int localPort, string targetHost, int targetPort)
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
        {
            throw new InvalidOperationException("Sessione non attiva.");
        }

        if (!session.View.Permissions.AllowTcpTunnel)
        {
            throw new InvalidOperationException("Il permesso Tunnel TCP è attualmente disattivato sull'host remoto.");
        }

        var info = TcpTunnels.StartViewerTunnel(
            sessionId,
            localPort,
            targetHost,
            targetPort,
            sendTunnelMsgAsync: msg => SendEncryptedChannelAsync(
                session,
                "tunnel",
                msg,
                session.SessionCts.Token));

        NotifyStateChanged();
        return info;
    }

    /// <summary>
    /// The tunnel id alone identifies the listener, so no session lookup is made.
    /// </summary>
    public void StopSessionTunnel(string tunnelId)
    {
        TcpTunnels.StopViewerTunnel(tunnelId);
        NotifyStateChanged();
    }

    /// <summary>
    /// Only a viewer whose session allows TCP tunnels can activate the bridge. A backend wrapping
    /// this runtime and the session is created for each activation and handed to VirtualNic.
    /// </summary>
    public async Task<VirtualNicStatusDto> ActivateVirtualNicBridgeAsync(string sessionId, string remoteSubnetOrIp, CancellationToken ct = default)
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
        {
            throw new InvalidOperationException("Sessione remota non attiva.");
        }

        if (session.View.Role != "viewer")
        {
            throw new InvalidOperationException("La scheda virtuale 'Veltevio Rete' si attiva dal PC tecnico collegato come Viewer.");
        }

        if (!session.View.Permissions.AllowTcpTunnel)
        {
            throw new InvalidOperationException("Il permesso Tunnel TCP / Rete PLC è disabilitato sull'host remoto.");
        }

        var remoteBackend = new SessionVirtualPlcRemoteBackend(this, session);
        var status = await VirtualNic.ActivateForSessionAsync(sessionId, remoteSubnetOrIp, remoteBackend, ct: ct);
        NotifyStateChanged();
        return status;
    }

    /// <summary>
    /// Takes no session id; observers are refreshed after deactivation returns.
    /// </summary>
    public async Task<VirtualNicStatusDto> DeactivateVirtualNicBridgeAsync()
    {
        var status = await VirtualNic.DeactivateAsync();
        NotifyStateChanged();
        return status;
    }
}
