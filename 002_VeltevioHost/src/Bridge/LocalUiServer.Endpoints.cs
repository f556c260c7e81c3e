using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using Veltevio.Core.Files;
using Veltevio.Core.Network;
using Veltevio.Core.Protocol;
using Veltevio.Host.Vpn;
using Veltevio.Host.Update;
using Veltevio.Host.Service;

namespace Veltevio.Host.Bridge;

public sealed partial class LocalUiServer : IAsyncDisposable
{
    /// <summary>
    /// Only registers handlers. Each lambda reads _agent and its state when a request arrives, not
    /// when the route is mapped, so a reply always reflects the agent as it is at that moment.
    /// </summary>
    private void MapEndpoints(WebApplication app)
    {
        // Client WebSocket dell'interfaccia UI
        app.Map("/ui-ws", async ctx =>
        {
            // The route is mapped with Map, so it matches any HTTP verb. Only a real WebSocket
            // upgrade gets past this check; an ordinary request gets 400 and no body.
            if (!ctx.WebSockets.IsWebSocketRequest)
            {
                ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            // The using declaration disposes the socket when the handler returns, which happens
            // after the finally block below has removed the client and disposed its SendLock.
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            // The Id is a GUID in "N" format, which is 32 hex digits without dashes. It serves
            // both as the map key and as the client's identity; an equal key would simply
            // overwrite the existing entry.
            var client = new UiClient { Id = Guid.NewGuid().ToString("N"), Socket = ws };
            // From here on the client is listed in _uiClients, before its first snapshot is sent.
            // The finally block is the only place in this method that takes it out again.
            _uiClients[client.Id] = client;

            // The order matters: the snapshot goes out first, then the agent is told about the new
            // UI and given a callback that writes binary packets to this one client, and only then
            // does the handler block in the receive loop. The handler stays in that await for the
            // whole connection, so the finally block runs once the loop finishes, throws, or is
            // cancelled through RequestAborted.
            try
            {
                // Invia stato completo immediatamente
                await SendToClientAsync(client, new { type = "state", state = _agent.BuildFullStateSnapshot() });
                
                // Notifica la connessione della UI con il canale binario del client
                await _agent.PulseUiConnectedAsync(pkt => SendBinaryToClientAsync(client, pkt));

                await ReceiveUiClientLoopAsync(client, ctx.RequestAborted);
            }
            finally
            {
                // TryRemove tolerates an entry that is already gone. Removal comes before the lock
                // is disposed, so the client is no longer listed once its SendLock is released.
                _uiClients.TryRemove(client.Id, out _);
                client.SendLock.Dispose();
            }
        });

        // REST: Ottieni stato
        app.MapGet("/api/state", () => Results.Json(_agent.BuildFullStateSnapshot(), VeltevioJson.Options));

        // REST: Ripristina finestra
        app.MapPost("/api/window/restore", () =>
        {
            _agent.RequestConsoleRestore();
            return Results.Json(new { ok = true }, VeltevioJson.Options);
        });

        // REST: Aggiorna identità
        app.MapPost("/api/identity", async (HttpContext ctx) =>
        {
            // A null DTO means the body could not be read as the expected shape, and the request
            // is answered with BadReq. The same pattern opens almost every POST route below.
            var dto = await ReadJsonAsync<UpdateIdentityDto>(ctx);
            if (dto is null) return BadReq("Dati non validi.");

            // A missing alias or display name becomes an empty string rather than keeping the
            // stored value, which differs from the settings route, where blanks keep the existing
            // value.
            _agent.Identity.UpdateProfile(dto.Alias ?? string.Empty, dto.DisplayName ?? string.Empty);
            // The relay is reconnected on the URL already stored in settings. An identity change
            // therefore always causes a reconnect even though the relay address is unchanged, and
            // the request waits for that reconnect before it replies.
            await _agent.ReconnectRelayAsync(_agent.Workspace.GetSnapshot().Settings.RelayUrl);
            return OkState();
        });

        // REST: Impostazioni
        app.MapPost("/api/settings", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<UpdateSettingsDto>(ctx);
            if (dto is null) return BadReq("Impostazioni non valide.");

            var existing = _agent.Workspace.GetSnapshot().Settings;
            // A blank language keeps the stored one; otherwise the value is trimmed and
            // lowercased, so " IT " becomes "it".
            var lang = string.IsNullOrWhiteSpace(dto.UiLanguage)
                ? existing.UiLanguage
                : dto.UiLanguage.Trim().ToLowerInvariant();

            // This builds a new settings model field by field. A blank or whitespace-only string
            // keeps the existing value and any other string is trimmed; for example,
            // DefaultQuality " high " is stored as "high". A null DefaultInteractivePermissions
            // keeps the stored permissions, so a client can send only the fields it wants to
            // change.
            var newSettings = new Core.Storage.UserSettingsModel(
                string.IsNullOrWhiteSpace(dto.RelayUrl) ? existing.RelayUrl : dto.RelayUrl.Trim(),
                string.IsNullOrWhiteSpace(dto.DefaultQuality) ? existing.DefaultQuality : dto.DefaultQuality.Trim(),
                string.IsNullOrWhiteSpace(dto.RosterViewMode) ? existing.RosterViewMode : dto.RosterViewMode.Trim(),
                dto.DefaultInteractivePermissions ?? existing.DefaultInteractivePermissions,
                lang);

            // The comparison ignores case, so a relay URL that differs only in letter case does
            // not trigger a reconnect, although the new casing is still saved.
            var relayChanged = !string.Equals(existing.RelayUrl, newSettings.RelayUrl, StringComparison.OrdinalIgnoreCase);
            // The settings are stored before any reconnect. If ReconnectRelayAsync then throws,
            // the new settings remain saved, because this route has no try block to turn the
            // failure into BadReq.
            _agent.Workspace.UpdateSettings(newSettings);

            if (relayChanged)
            {
                await _agent.ReconnectRelayAsync(newSettings.RelayUrl);
            }

            return OkState();
        });

        // REST: Password non presidiata
        app.MapPost("/api/unattended", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<UpdateUnattendedDto>(ctx);
            if (dto is null) return BadReq("Parametri non validi.");

            try
            {
                // The branches are checked in order. Enabled=false disables the feature whatever
                // else is sent. A non-blank password configures the password together with the
                // given permissions. With no password, permissions alone are updated, but only
                // when the feature is already enabled. Any other case is rejected; for example,
                // enabled=true with an empty password while the feature is disabled returns the
                // message below. This route checks only that the password is not blank; any
                // stricter rule has to come from ConfigurePassword, whose exceptions the catch
                // returns.
                if (!dto.Enabled)
                {
                    _agent.UnattendedAuth.Disable();
                }
                else if (!string.IsNullOrWhiteSpace(dto.Password))
                {
                    _agent.UnattendedAuth.ConfigurePassword(dto.Password, dto.Permissions);
                }
                else if (dto.Permissions != null && _agent.UnattendedAuth.IsEnabled)
                {
                    _agent.UnattendedAuth.UpdatePermissions(dto.Permissions);
                }
                else
                {
                    return BadReq("Imposta una password di almeno 8 caratteri per attivare l'accesso non presidiato.");
                }

                return OkState();
            }
            catch (Exception ex)
            {
                // The exception message is sent to the UI as the error text, so messages thrown by
                // UnattendedAuth reach the user unchanged.
                return BadReq(ex.Message);
            }
        });

        // REST: Stabilisci sessione con peer
        app.MapPost("/api/sessions/connect", async (HttpContext ctx) =>
        {
            var body = await ReadJsonAsync<ConnectSessionDto>(ctx);
            if (body is null || string.IsNullOrWhiteSpace(body.Target))
            {
                return BadReq("Inserisci l'indirizzo o l'alias del desk remoto.");
            }

            try
            {
                // When ReplaceRequestId is present, that pending request is cancelled before the
                // new one starts. If the new start then throws, the old request stays cancelled.
                if (!string.IsNullOrWhiteSpace(body.ReplaceRequestId))
                {
                    await _agent.CancelOutgoingRequestAsync(body.ReplaceRequestId);
                }

                // Mode defaults to "desktop". The password, remember flag and skip flag are passed
                // through as sent, and the returned value goes back to the UI as requestId.
                var result = await _agent.StartOutgoingSessionAsync(
                    body.Target,
                    body.Mode ?? "desktop",
                    body.UnattendedPassword,
                    body.RememberPassword,
                    body.SkipSavedPassword);
                return Results.Json(new { ok = true, requestId = result, state = _agent.BuildFullStateSnapshot() }, VeltevioJson.Options);
            }
            catch (Exception ex)
            {
                return BadReq(ex.Message);
            }
        });

        // REST: salva password desk remoto
        app.MapPost("/api/credentials/save", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<SaveRemoteCredentialDto>(ctx);
            if (dto is null || string.IsNullOrWhiteSpace(dto.Target))
            {
                return BadReq("Specifica l'ID o l'alias del desk remoto.");
            }

            // A whitespace-only password is rejected here; a valid password is trimmed before it
            // is stored, so leading and trailing spaces are never saved.
            if (string.IsNullOrWhiteSpace(dto.Password))
            {
                return BadReq("Inserisci la password del desk remoto da memorizzare.");
            }

            try
            {
                _agent.SavedCredentials.SavePassword(dto.Target, dto.Alias, dto.Password.Trim());
                // The sync starts only after SavePassword succeeds. If saving throws, the catch
                // answers with BadReq and no sync is triggered.
                _agent.TriggerTeamVaultBackgroundSync();
                return OkState();
            }
            catch (Exception ex)
            {
                return BadReq(ex.Message);
            }
        });

        // REST: dimentica password salvata desk remoto
        app.MapPost("/api/credentials/forget", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<ForgetRemoteCredentialDto>(ctx);
            if (dto is null || string.IsNullOrWhiteSpace(dto.Target))
            {
                return BadReq("Specifica l'ID o l'alias del desk remoto.");
            }

            // Unlike the save route, removal does not call TriggerTeamVaultBackgroundSync, and the
            // reply is OkState whether or not a password was stored for that target.
            _agent.SavedCredentials.RemovePassword(dto.Target);
            return OkState();
        });

        // REST: verifica nuovi aggiornamenti
        app.MapPost("/api/updates/check", async (HttpContext ctx) =>
        {
            // The check is bound to RequestAborted, so it is cancelled if the UI drops the
            // request. The result is returned as status, next to the full state.
            var result = await _agent.Updater.CheckForUpdatesAsync(true, ctx.RequestAborted);
            return Results.Json(new { ok = true, status = result, state = _agent.BuildFullStateSnapshot() }, VeltevioJson.Options);
        });

        // REST: avvia download e installazione dell'aggiornamento
        app.MapPost("/api/updates/apply", () =>
        {
            // StartDownloadAndApply is called synchronously and not awaited. Its returned status
            // is what the reply carries, together with the current state.
            var status = _agent.Updater.StartDownloadAndApply();
            return Results.Json(new { ok = true, status, state = _agent.BuildFullStateSnapshot() }, VeltevioJson.Options);
        });

        // REST: Cancella richiesta in uscita
        app.MapPost("/api/sessions/cancel-outgoing", async (HttpContext ctx) =>
        {
            // A missing body or blank RequestId is ignored without error; the reply is OkState
            // either way.
            var dto = await ReadJsonAsync<RequestIdDto>(ctx);
            if (dto is not null && !string.IsNullOrWhiteSpace(dto.RequestId))
            {
                await _agent.CancelOutgoingRequestAsync(dto.RequestId);
            }
            return OkState();
        });

        // REST: Modifica permessi richiesta in entrata
        app.MapPost("/api/incoming/permissions", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<IncomingPermDto>(ctx);
            // The null-conditional check skips the update when either the DTO or its Permissions
            // is null, and the route still answers OkState.
            if (dto?.Permissions is not null && !string.IsNullOrWhiteSpace(dto.RequestId))
            {
                _agent.UpdateIncomingProposedPermissions(dto.RequestId, dto.Permissions);
            }
            return OkState();
        });

        // REST: Risposta a richiesta di controllo in entrata
        app.MapPost("/api/incoming/respond", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<IncomingRespondDto>(ctx);
            if (dto is null || string.IsNullOrWhiteSpace(dto.RequestId))
            {
                return BadReq("Richiesta non specificata.");
            }

            // Approve and Permissions are forwarded as sent; Permissions may be null here because
            // only the RequestId is validated.
            await _agent.RespondToIncomingRequestAsync(dto.RequestId, dto.Approve, dto.Permissions);
            return OkState();
        });

        // REST: Aggiorna permessi sessione hostata
        app.MapPost("/api/sessions/permissions", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<SessionPermDto>(ctx);
            if (dto?.Permissions is not null && !string.IsNullOrWhiteSpace(dto.SessionId))
            {
                // As with incoming permissions, missing input is skipped silently rather than
                // reported as an error.
                await _agent.UpdateHostedPermissionsAsync(dto.SessionId, dto.Permissions);
            }
            return OkState();
        });

        // REST: Seleziona monitor remoto
        app.MapPost("/api/sessions/monitor", async (HttpContext ctx) =>
        {
            // Invalid input returns OkState rather than BadReq, so the UI sees no error.
            // MonitorIndex is passed on without a range check.
            var dto = await ReadJsonAsync<SelectMonitorDto>(ctx);
            if (dto is null || string.IsNullOrWhiteSpace(dto.SessionId))
            {
                return OkState();
            }

            await _agent.SelectRemoteMonitorAsync(dto.SessionId, dto.MonitorIndex);
            return OkState();
        });

        // REST: Seleziona qualita sessione
        app.MapPost("/api/sessions/quality", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<SelectQualityDto>(ctx);
            // Both SessionId and QualityProfile must be non-blank; otherwise the request is a
            // silent no-op that still answers OkState.
            if (dto is null || string.IsNullOrWhiteSpace(dto.SessionId) || string.IsNullOrWhiteSpace(dto.QualityProfile))
            {
                return OkState();
            }

            await _agent.SetSessionQualityAsync(dto.SessionId, dto.QualityProfile);
            return OkState();
        });

        // REST: Seleziona modalita sessione
        app.MapPost("/api/sessions/mode", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<SelectModeDto>(ctx);
            // Same silent no-op rule as the quality route, here for the session mode.
            if (dto is null || string.IsNullOrWhiteSpace(dto.SessionId) || string.IsNullOrWhiteSpace(dto.Mode))
            {
                return OkState();
            }

            await _agent.SetSessionModeAsync(dto.SessionId, dto.Mode);
            return OkState();
        });

        // REST: Push clipboard locale verso il desk remoto
        app.MapPost("/api/sessions/clipboard/push", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<ClipboardPushDto>(ctx);
            if (dto is null || string.IsNullOrWhiteSpace(dto.SessionId))
            {
                return BadReq("Sessione non valida.");
            }

            try
            {
                // The returned count is reported to the UI as mimeCount. ExplicitManual is passed
                // through unchanged.
                var n = await _agent.PushLocalClipboardToSessionAsync(dto.SessionId, dto.ExplicitManual);
                return Results.Json(new
                {
                    ok = true,
                    mimeCount = n
                }, VeltevioJson.Options);
            }
            catch (Exception ex)
            {
                return BadReq(ex.Message);
            }
        });

        // REST: Invia messaggio chat
        app.MapPost("/api/sessions/chat", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<ChatPostDto>(ctx);
            // Whitespace-only text is rejected, but valid text is sent untrimmed.
            if (dto is null || string.IsNullOrWhiteSpace(dto.TargetId) || string.IsNullOrWhiteSpace(dto.Text))
            {
                return BadReq("Messaggio vuoto.");
            }

            try
            {
                await _agent.SendChatMessageAsync(dto.TargetId, dto.Text);
                return OkState();
            }
            catch (Exception ex)
            {
                return BadReq(ex.Message);
            }
        });

        // REST: Toggle Registrazione
        app.MapPost("/api/sessions/record", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<SessionIdDto>(ctx);
            if (dto is null || string.IsNullOrWhiteSpace(dto.SessionId))
            {
                return BadReq("Sessione non valida.");
            }

            try
            {
                // ToggleRecording is synchronous and returns a recording id, which goes into the
                // reply as recordingId next to a fresh snapshot.
                var recId = _agent.ToggleRecording(dto.SessionId);
                return Results.Json(new { ok = true, recordingId = recId, state = _agent.BuildFullStateSnapshot() }, VeltevioJson.Options);
            }
            catch (Exception ex)
            {
                return BadReq(ex.Message);
            }
        });

        // REST: Leggi Dettagli Recording completo
        app.MapGet("/api/recordings/{recordingId}", (string recordingId) =>
        {
            try
            {
                // The id comes straight from the URL segment and is combined with
                // RecordingsDirectory by ReadRecording. An unknown id or an unreadable file
                // surfaces as 400 with the exception message.
                var (header, frames) = Core.Storage.SessionRecorder.ReadRecording(_agent.Workspace.RecordingsDirectory, recordingId);
                return Results.Json(new { ok = true, header, frames }, VeltevioJson.Options);
            }
            catch (Exception ex)
            {
                return BadReq(ex.Message);
            }
        });

        // REST: Elimina Recording
        app.MapPost("/api/recordings/delete", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<RecordingIdDto>(ctx);
            if (dto is null || string.IsNullOrWhiteSpace(dto.RecordingId))
            {
                return BadReq("Registrazione non specificata.");
            }

            // ok is true even when nothing was deleted; the deleted value tells the UI whether a
            // recording was actually removed.
            var deleted = _agent.DeleteRecording(dto.RecordingId);
            return Results.Json(new { ok = true, deleted, state = _agent.BuildFullStateSnapshot() }, VeltevioJson.Options);
        });

        // REST: Chiudi sessione attiva
        app.MapPost("/api/sessions/close", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<SessionIdDto>(ctx);
            if (dto is not null && !string.IsNullOrWhiteSpace(dto.SessionId))
            {
                // The closing reason is always this fixed text. A missing or blank id is ignored
                // and the route still answers OkState.
                await _agent.CloseSessionAsync(dto.SessionId, "Sessione chiusa dall'utente.");
            }
            return OkState();
        });

        // REST: Invia Invito di Assistenza
        app.MapPost("/api/invitations/send", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<SendInviteDto>(ctx);
            if (dto is null || string.IsNullOrWhiteSpace(dto.Target))
            {
                return BadReq("Specifica il destinatario dell'invito.");
            }

            try
            {
                // A missing message becomes an empty string and a missing mode becomes "desktop".
                // The reply does not include state.
                await _agent.SendInvitationAsync(dto.Target, dto.Message ?? string.Empty, dto.Mode ?? "desktop");
                return Results.Json(new { ok = true }, VeltevioJson.Options);
            }
            catch (Exception ex)
            {
                return BadReq(ex.Message);
            }
        });

        // REST: Ignora Invito di Assistenza in arrivo
        app.MapPost("/api/invitations/dismiss", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<InviteIdDto>(ctx);
            if (dto is not null && !string.IsNullOrWhiteSpace(dto.InviteId))
            {
                _agent.DismissInvitation(dto.InviteId);
            }
            return OkState();
        });

        // REST: Gestione preferiti
        app.MapPost("/api/favorites/toggle", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<IdDto>(ctx);
            if (dto is not null && !string.IsNullOrWhiteSpace(dto.Id))
            {
                // The presence refresh is awaited before the reply, so the snapshot in OkState
                // already reflects the toggled favorite.
                _agent.Workspace.ToggleFavorite(dto.Id);
                await _agent.RefreshPresenceNowAsync();
            }
            return OkState();
        });

        // REST: Rimozione cronologia
        app.MapPost("/api/recents/remove", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<IdDto>(ctx);
            if (dto is not null && !string.IsNullOrWhiteSpace(dto.Id))
            {
                // Missing input is skipped silently, as in the other removal routes.
                _agent.Workspace.RemoveRecentSession(dto.Id);
            }
            return OkState();
        });

        // REST: Inserimento/Aggiornamento contatto
        app.MapPost("/api/contacts/upsert", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<UpsertContactDto>(ctx);
            if (dto is null || string.IsNullOrWhiteSpace(dto.Id))
            {
                return BadReq("ID contatto obbligatorio.");
            }

            try
            {
                // Only Id is required. Alias and DisplayName fall back to Id, Folder to "Ufficio",
                // Tags to an empty array and Notes to an empty string. For example, a body with
                // only id "123" stores alias "123", display name "123" in folder "Ufficio".
                // ContactId, MacAddress and LastIpAddress pass through as sent, possibly null.
                _agent.Workspace.UpsertContact(
                    dto.ContactId,
                    dto.Id,
                    dto.Alias ?? dto.Id,
                    dto.DisplayName ?? dto.Id,
                    dto.Folder ?? "Ufficio",
                    dto.Tags ?? Array.Empty<string>(),
                    dto.Notes ?? string.Empty,
                    dto.MacAddress,
                    dto.LastIpAddress);

                // ForgetSavedPassword=true takes priority over a SavedPassword in the same body.
                // If neither is given, any stored password is left as it is. A new password is
                // trimmed before saving.
                if (dto.ForgetSavedPassword == true)
                {
                    _agent.SavedCredentials.RemovePassword(dto.Id);
                }
                else if (!string.IsNullOrWhiteSpace(dto.SavedPassword))
                {
                    _agent.SavedCredentials.SavePassword(dto.Id, dto.Alias, dto.SavedPassword.Trim());
                }

                // The contact is already stored at this point. If the presence refresh throws, the
                // change stays saved, the sync is skipped, and the UI gets BadReq.
                await _agent.RefreshPresenceNowAsync();
                _agent.TriggerTeamVaultBackgroundSync();
                return OkState();
            }
            catch (Exception ex)
            {
                return BadReq(ex.Message);
            }
        });

        // REST: Wake-on-LAN — invia magic packet per accendere un PC remoto spento
        app.MapPost("/api/wol/wake", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<WakeOnLanReqDto>(ctx);
            // Only a missing body is rejected here. MacAddress, BroadcastIp and Id may each be
            // null, and SendWakeOnLanAsync decides which ones it needs.
            if (dto is null)
            {
                return BadReq("Parametri Wake-on-LAN mancanti.");
            }

            try
            {
                // The agent returns the number of local datagrams sent, whether the packet was
                // also forwarded through the relay, and the MAC it used. The message is built from
                // these values; with localSent 3 and relayForward false it ends with "(3
                // datagrammi locali).", and with relayForward true the relay text is inserted
                // before the closing parenthesis.
                var (localSent, relayForward, mac) = await _agent.SendWakeOnLanAsync(dto.MacAddress, dto.BroadcastIp, dto.Id);
                return Results.Json(new
                {
                    ok = true,
                    localBroadcastCount = localSent,
                    relayForwarded = relayForward,
                    mac,
                    message = $"Magic Packet Wake-on-LAN inviato a {mac} ({localSent} datagrammi locali{(relayForward ? " + inoltro Cloud Relay" : "")})."
                }, VeltevioJson.Options);
            }
            catch (Exception ex)
            {
                return BadReq(ex.Message);
            }
        });

        // REST: Trigger SAS Ctrl+Alt+Del (Secure Attention Sequence) da remoto
        app.MapPost("/api/sessions/sas", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<SessionIdDto>(ctx);
            if (dto is null || string.IsNullOrWhiteSpace(dto.SessionId))
            {
                return BadReq("Sessione non valida.");
            }

            try
            {
                // Any failure of the remote call, such as an unknown session, comes back as BadReq
                // with the exception message.
                await _agent.SendRemoteSasAsync(dto.SessionId);
                return Results.Json(new { ok = true }, VeltevioJson.Options);
            }
            catch (Exception ex)
            {
                return BadReq(ex.Message);
            }
        });

        // REST: Toggle Privacy Shield
        app.MapPost("/api/sessions/privacy", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<SessionToggleDto>(ctx);
            if (dto is null || string.IsNullOrWhiteSpace(dto.SessionId))
            {
                return BadReq("Sessione non valida.");
            }

            try
            {
                // Enabled is forwarded as sent; a body without it deserializes to the default
                // value of its type.
                await _agent.SetRemotePrivacyShieldAsync(dto.SessionId, dto.Enabled);
                return OkState();
            }
            catch (Exception ex)
            {
                return BadReq(ex.Message);
            }
        });

        // REST: Abilita / disabilita audio della sessione
        app.MapPost("/api/sessions/audio", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<SessionToggleDto>(ctx);
            if (dto is null || string.IsNullOrWhiteSpace(dto.SessionId))
            {
                return BadReq("Sessione non valida.");
            }

            // Unlike the privacy route, this handler has no try block, so an exception from
            // SetSessionAudioAsync reaches the framework instead of becoming BadReq.
            await _agent.SetSessionAudioAsync(dto.SessionId, dto.Enabled);
            return OkState();
        });

        // REST: Invia annotazione del viewer
        app.MapPost("/api/sessions/annotation", async (HttpContext ctx) =>
        {
            // The body is read straight into the packet type used by the UI, and both SessionId
            // and the Annotation object must be present.
            var dto = await ReadJsonAsync<UiSessionAnnotationPacket>(ctx);
            if (dto?.Annotation is null || string.IsNullOrWhiteSpace(dto.SessionId))
            {
                return BadReq("Annotazione non valida.");
            }

            try
            {
                await _agent.SendViewerAnnotationAsync(dto.SessionId, dto.Annotation);
                return Results.Json(new { ok = true }, VeltevioJson.Options);
            }
            catch (Exception ex)
            {
                return BadReq(ex.Message);
            }
        });

        // REST: Stato Industrial VPN WireGuard
        app.MapGet("/api/vpn/status", async () =>
        {
            // The status comes back next to ok, without the full state snapshot.
            var status = await _agent.VpnService.GetStatusAsync();
            return Results.Json(new { ok = true, status }, VeltevioJson.Options);
        });

        // REST: Installa motore WireGuard
        app.MapPost("/api/vpn/install", async () =>
        {
            try
            {
                // Status is queried after installation so the reply shows the engine as it is
                // after the install call, not before.
                await _agent.VpnService.InstallWireGuardEngineAsync();
                var status = await _agent.VpnService.GetStatusAsync();
                return Results.Json(new { ok = true, status }, VeltevioJson.Options);
            }
            catch (Exception ex)
            {
                return BadReq(ex.Message);
            }
        });

        // REST: Connetti tunnel Industrial VPN
        app.MapPost("/api/vpn/connect", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<ConnectVpnReqDto>(ctx);
            if (dto is null)
            {
                return BadReq("Parametri VPN mancanti.");
            }

            try
            {
                // Each missing field is replaced with a built-in default, and PeerPublicKey
                // becomes an empty string. RawConfig is passed as sent and may be null. No field
                // is validated here; any error from ConnectTunnelAsync is returned as BadReq.
                var status = await _agent.VpnService.ConnectTunnelAsync(
                    dto.InterfaceAddress ?? "10.66.0.2/24",
                    dto.PeerPublicKey ?? string.Empty,
                    dto.Endpoint ?? "vpn-gateway.example:51822",
                    dto.AllowedIPs ?? ["10.66.0.0/24"],
                    dto.RawConfig);

                return Results.Json(new { ok = true, status }, VeltevioJson.Options);
            }
            catch (Exception ex)
            {
                return BadReq(ex.Message);
            }
        });

        // REST: Disconnetti tunnel Industrial VPN
        app.MapPost("/api/vpn/disconnect", async () =>
        {
            try
            {
                // The status returned by the disconnect call is sent back as is.
                var status = await _agent.VpnService.DisconnectTunnelAsync();
                return Results.Json(new { ok = true, status }, VeltevioJson.Options);
            }
            catch (Exception ex)
            {
                return BadReq(ex.Message);
            }
        });

        // REST: Stato Virtual NIC Bridge
        app.MapGet("/api/vnic/status", () =>
        {
            // This call is synchronous, unlike the VPN status call.
            var status = _agent.VirtualNic.GetStatus();
            return Results.Json(new { ok = true, status }, VeltevioJson.Options);
        });

        // REST: Installa adattatore virtuale di sistema
        app.MapPost("/api/vnic/install", async (HttpContext ctx) =>
        {
            try
            {
                // Installation is bound to RequestAborted, so closing the request cancels the
                // wait.
                var status = await _agent.VirtualNic.EnsureAdapterInstalledAsync(ctx.RequestAborted);
                return Results.Json(new { ok = true, status, state = _agent.BuildFullStateSnapshot() }, VeltevioJson.Options);
            }
            catch (Exception ex)
            {
                return BadReq(ex.Message);
            }
        });

        // REST: Attiva ponte Virtual NIC per sessione e sottorete PLC remota
        app.MapPost("/api/vnic/activate", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<ActivateVnicDto>(ctx);
            // Both values must be non-blank. No format check happens here: the subnet string, a
            // single IP or a CIDR range, is handed on as given.
            if (dto is null || string.IsNullOrWhiteSpace(dto.SessionId) || string.IsNullOrWhiteSpace(dto.RemoteSubnet))
            {
                return BadReq("Specifica la sessione attiva e l'IP/sottorete del PLC remoto (es. 192.168.0.1 o 192.168.0.0/24).");
            }

            try
            {
                var status = await _agent.ActivateVirtualNicBridgeAsync(dto.SessionId, dto.RemoteSubnet, ctx.RequestAborted);
                return Results.Json(new { ok = true, status, state = _agent.BuildFullStateSnapshot() }, VeltevioJson.Options);
            }
            catch (Exception ex)
            {
                return BadReq(ex.Message);
            }
        });

        // REST: Disattiva ponte Virtual NIC corrente
        app.MapPost("/api/vnic/deactivate", async () =>
        {
            try
            {
                // The current bridge is deactivated without a session argument.
                var status = await _agent.DeactivateVirtualNicBridgeAsync();
                return Results.Json(new { ok = true, status, state = _agent.BuildFullStateSnapshot() }, VeltevioJson.Options);
            }
            catch (Exception ex)
            {
                return BadReq(ex.Message);
            }
        });

        // REST: Cancellazione contatto rubrica
        app.MapPost("/api/contacts/delete", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<IdDto>(ctx);
            if (dto is not null && !string.IsNullOrWhiteSpace(dto.Id))
            {
                // Deleting a contact triggers a sync but does not touch SavedCredentials, so a
                // password saved for that id remains stored.
                _agent.Workspace.DeleteContact(dto.Id);
                _agent.TriggerTeamVaultBackgroundSync();
            }
            return OkState();
        });

        // REST: Amministrazione cartelle rubrica
        app.MapPost("/api/contacts/folder", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<FolderDto>(ctx);
            if (dto is not null && !string.IsNullOrWhiteSpace(dto.Folder))
            {
                // The folder name is passed untrimmed; a blank name is ignored.
                _agent.Workspace.AddFolder(dto.Folder);
            }
            return OkState();
        });

        // REST: Export rubrica CSV
        app.MapGet("/api/contacts/export-csv", () =>
        {
            // The CSV is returned as plain text with a UTF-8 content type, not wrapped in JSON.
            return Results.Text(_agent.Workspace.ExportContactsCsv(), "text/csv; charset=utf-8");
        });

        // REST: Import rubrica CSV
        app.MapPost("/api/contacts/import-csv", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<ImportCsvDto>(ctx);
            if (dto is null)
            {
                return BadReq("CSV mancante.");
            }

            // A null Csv field becomes an empty string. The import count is returned as imported,
            // after the presence refresh has finished.
            var count = _agent.Workspace.ImportContactsCsv(dto.Csv ?? string.Empty);
            await _agent.RefreshPresenceNowAsync();
            return Results.Json(new { ok = true, imported = count, state = _agent.BuildFullStateSnapshot() }, VeltevioJson.Options);
        });

        // REST: File Browser filesystem locale
        app.MapGet("/api/files/local", (HttpContext ctx) =>
        {
            try
            {
                // When the path query parameter is absent, path is null and ListDirectory receives
                // null.
                var path = ctx.Request.Query["path"].FirstOrDefault();
                var listing = FileTransferService.ListDirectory(path);
                return Results.Json(new { ok = true, listing }, VeltevioJson.Options);
            }
            catch (Exception ex)
            {
                return BadReq(ex.Message);
            }
        });

        // REST: Crea cartella locale
        app.MapPost("/api/files/local/mkdir", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<MkdirDto>(ctx);
            if (dto is null)
            {
                return BadReq("Parametri mancanti.");
            }

            try
            {
                // Missing parent or folder names become empty strings; the service decides whether
                // they are acceptable and throws otherwise.
                var newPath = FileTransferService.CreateDirectory(dto.ParentPath ?? string.Empty, dto.FolderName ?? string.Empty);
                return Results.Json(new { ok = true, newPath }, VeltevioJson.Options);
            }
            catch (Exception ex)
            {
                return BadReq(ex.Message);
            }
        });

        // REST: Explorer remoto desk controllato
        app.MapGet("/api/files/remote", async (HttpContext ctx) =>
        {
            try
            {
                // Unlike the POST routes, a missing sessionId is not rejected here; it becomes an
                // empty string and ListRemoteDirectoryAsync reports the error.
                var sessionId = ctx.Request.Query["sessionId"].FirstOrDefault() ?? string.Empty;
                var path = ctx.Request.Query["path"].FirstOrDefault();
                var listing = await _agent.ListRemoteDirectoryAsync(sessionId, path);
                return Results.Json(new { ok = true, listing }, VeltevioJson.Options);
            }
            catch (Exception ex)
            {
                return BadReq(ex.Message);
            }
        });

        // REST: Crea cartella remota
        app.MapPost("/api/files/remote/mkdir", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<RemoteMkdirDto>(ctx);
            if (dto is null || string.IsNullOrWhiteSpace(dto.SessionId))
            {
                return BadReq("Sessione non valida.");
            }

            try
            {
                // Empty strings replace missing names, as in the local mkdir route; the new remote
                // path is returned.
                var newPath = await _agent.CreateRemoteDirectoryAsync(dto.SessionId, dto.ParentPath ?? string.Empty, dto.FolderName ?? string.Empty);
                return Results.Json(new { ok = true, newPath }, VeltevioJson.Options);
            }
            catch (Exception ex)
            {
                return BadReq(ex.Message);
            }
        });

        // REST: Upload verso desk controllato
        app.MapPost("/api/files/upload", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<FileTransferReqDto>(ctx);
            if (dto is null || string.IsNullOrWhiteSpace(dto.SessionId))
            {
                return BadReq("Parametri mancanti.");
            }

            try
            {
                // The upload is awaited and returns the path on the remote side.
                var remotePath = await _agent.UploadFileToRemoteAsync(dto.SessionId, dto.SourcePath ?? string.Empty, dto.DestinationDirectory ?? string.Empty);
                return Results.Json(new { ok = true, remotePath }, VeltevioJson.Options);
            }
            catch (Exception ex)
            {
                return BadReq(ex.Message);
            }
        });

        // REST: Download da desk controllato (singolo file o cartella ZIP)
        app.MapPost("/api/files/download", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<FileTransferReqDto>(ctx);
            if (dto is null || string.IsNullOrWhiteSpace(dto.SessionId))
            {
                return BadReq("Parametri mancanti.");
            }

            try
            {
                // The route waits until the file has arrived; IsDirectory selects the folder
                // download, which fetches the folder tree file by file.
                var localPath = await _agent.DownloadPathFromRemoteAsync(dto.SessionId, dto.SourcePath ?? string.Empty, dto.DestinationDirectory ?? string.Empty, dto.IsDirectory, waitForCompletion: true);
                return Results.Json(new { ok = true, localPath }, VeltevioJson.Options);
            }
            catch (Exception ex)
            {
                return BadReq(ex.Message);
            }
        });

        // REST: Upload tramite Drag-and-Drop di percorsi locali
        app.MapPost("/api/files/drop-upload", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<DropUploadTriggerDto>(ctx);
            // The list must contain at least one entry; the entries themselves are checked one by
            // one below.
            if (dto is null || string.IsNullOrWhiteSpace(dto.SessionId) || dto.Paths is null || dto.Paths.Count == 0)
            {
                return BadReq("Configurazione di rilascio File Browser non valida.");
            }

            var uploadedPaths = new List<string>();
            try
            {
                foreach (var localPath in dto.Paths)
                {
                    // Paths that exist neither as a file nor as a folder are skipped without
                    // error. For example, with three paths of which one is missing, uploadedPaths
                    // ends with two entries. If an upload throws partway through, earlier uploads
                    // stay done and the reply is BadReq without the list.
                    if (File.Exists(localPath) || Directory.Exists(localPath))
                    {
                        var remoteResult = await _agent.UploadFileToRemoteAsync(dto.SessionId, localPath, dto.TargetRemotePath ?? string.Empty);
                        uploadedPaths.Add(remoteResult);
                    }
                }
            }
            catch (Exception ex)
            {
                return BadReq(ex.Message);
            }

            return Results.Json(new { ok = true, uploadedPaths }, VeltevioJson.Options);
        });

        // REST: Upload del contenuto di file rilasciati nella pagina (multipart o JSON Base64)
        // (A body that returns the result keeps it off the RequestDelegate overload, which would
        // drop the IResult.)
        app.MapPost("/api/files/drop-upload-content", async (HttpContext ctx) =>
        {
            return await HandleDropUploadAsync(ctx);
        });

        // REST: Upsert preset tunnel TCP/OPC UA
        app.MapPost("/api/tunnels/presets/upsert", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<UpsertTunnelPresetDto>(ctx);
            // RemotePort must be positive; LocalPort is not checked here.
            if (dto is null || dto.RemotePort <= 0)
            {
                return BadReq("Parametri preset tunnel non validi.");
            }

            try
            {
                var preset = _agent.Workspace.UpsertTunnelPreset(
                    dto.PresetId,
                    dto.Name ?? $"PLC :{dto.RemotePort}",
                    dto.TargetDeskId,
                    dto.LocalPort,
                    dto.RemoteHost ?? "127.0.0.1",
                    dto.RemotePort,
                    dto.ProtocolHint ?? "tcp");
                _agent.TriggerTeamVaultBackgroundSync();

                return Results.Json(new { ok = true, preset, state = _agent.BuildFullStateSnapshot() }, VeltevioJson.Options);
            }
            catch (Exception ex)
            {
                return BadReq(ex.Message);
            }
        });

        // REST: Delete preset tunnel TCP
        app.MapPost("/api/tunnels/presets/delete", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<IdDto>(ctx);
            if (dto is not null && !string.IsNullOrWhiteSpace(dto.Id))
            {
                // Deletion and sync happen only for a non-blank id; the reply is OkState in both
                // cases.
                _agent.Workspace.DeleteTunnelPreset(dto.Id);
                _agent.TriggerTeamVaultBackgroundSync();
            }

            return OkState();
        });

        // REST: Aggiorna note operative intervento
        app.MapPost("/api/audit/notes", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<UpdateAuditNotesDto>(ctx);
            if (dto is null || string.IsNullOrWhiteSpace(dto.AuditId))
            {
                return BadReq("Intervento non specificato.");
            }

            // Notes default to an empty string, while Folder is passed as sent and may be null.
            _agent.Workspace.UpdateAuditEntryNotes(dto.AuditId, dto.Notes ?? string.Empty, dto.Folder);
            _agent.TriggerTeamVaultBackgroundSync();
            return OkState();
        });

        // REST: Elimina singolo record di log
        app.MapPost("/api/audit/delete", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<IdDto>(ctx);
            if (dto is not null && !string.IsNullOrWhiteSpace(dto.Id))
            {
                // Unlike the notes route, deleting an audit entry does not trigger a sync.
                _agent.Workspace.DeleteAuditEntry(dto.Id);
            }
            return OkState();
        });

        // REST: Esporta log di sessione CSV
        app.MapGet("/api/audit/export-csv", (HttpContext ctx) =>
        {
            // Folder is null when the query parameter is absent and is passed to ExportAuditCsv
            // unchanged.
            var folder = ctx.Request.Query["folder"].FirstOrDefault();
            return Results.Text(_agent.Workspace.ExportAuditCsv(folder), "text/csv; charset=utf-8");
        });

        // REST: Configura Team Vault
        app.MapPost("/api/team-vault/configure", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<ConfigureTeamVaultDto>(ctx);
            // Only a blank passphrase is rejected here. The length the message mentions is not
            // checked in this handler, so any such rule has to come from ConfigureTeamVaultAsync
            // through the catch.
            if (dto is null || string.IsNullOrWhiteSpace(dto.Passphrase))
            {
                return BadReq("Inserisci la passphrase segreta del Team Vault (almeno 8 caratteri).");
            }

            try
            {
                // VaultName and ShareSavedPasswords pass through as sent. The call is bound to
                // RequestAborted, and the resulting settings are returned with the state.
                var settings = await _agent.ConfigureTeamVaultAsync(dto.VaultName, dto.Passphrase, dto.ShareSavedPasswords, ctx.RequestAborted);
                return Results.Json(new { ok = true, settings, state = _agent.BuildFullStateSnapshot() }, VeltevioJson.Options);
            }
            catch (Exception ex)
            {
                return BadReq(ex.Message);
            }
        });

        // REST: Sync Team Vault adesso
        app.MapPost("/api/team-vault/sync", async (HttpContext ctx) =>
        {
            try
            {
                // A manual sync awaits completion and returns the updated settings, unlike
                // TriggerTeamVaultBackgroundSync used elsewhere.
                var settings = await _agent.SyncTeamVaultNowAsync(ctx.RequestAborted);
                return Results.Json(new { ok = true, settings, state = _agent.BuildFullStateSnapshot() }, VeltevioJson.Options);
            }
            catch (Exception ex)
            {
                return BadReq(ex.Message);
            }
        });

        // REST: Disconnetti Team Vault
        app.MapPost("/api/team-vault/disconnect", () =>
        {
            // Disconnection is synchronous and has no error handling in this route.
            _agent.DisconnectTeamVault();
            return OkState();
        });

        // REST: Avvio listener TCP di Tunnelling sulla sessione di controllo
        app.MapPost("/api/tunnels/start", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<StartTunnelDto>(ctx);
            if (dto is null || string.IsNullOrWhiteSpace(dto.SessionId))
            {
                return BadReq("Sessione mancante.");
            }

            try
            {
                // StartSessionTunnel is synchronous. TargetHost defaults to loopback, and both
                // ports are passed without a range check. The returned listener is sent back with
                // the state.
                var listener = _agent.StartSessionTunnel(dto.SessionId, dto.LocalPort, dto.TargetHost ?? "127.0.0.1", dto.TargetPort);
                return Results.Json(new { ok = true, listener, state = _agent.BuildFullStateSnapshot() }, VeltevioJson.Options);
            }
            catch (Exception ex)
            {
                return BadReq(ex.Message);
            }
        });

        // REST: Arresto listener TCP di Tunnelling
        app.MapPost("/api/tunnels/stop", async (HttpContext ctx) =>
        {
            var dto = await ReadJsonAsync<StopTunnelDto>(ctx);
            if (dto is not null && !string.IsNullOrWhiteSpace(dto.TunnelId))
            {
                // A missing tunnel id is ignored and OkState is still returned.
                _agent.StopSessionTunnel(dto.TunnelId);
            }
            return OkState();
        });

        // REST: Aggiorna Discovery e PresenceQuery
        app.MapPost("/api/discovery/refresh", async () =>
        {
            // The LAN broadcast finishes before presence is refreshed, and both complete before
            // OkState is built.
            await _agent.LanDiscovery.BroadcastNowAsync();
            await _agent.RefreshPresenceNowAsync();
            return OkState();
        });

        // REST: Stato Servizio Windows 24/7
        app.MapGet("/api/service/status", () =>
        {
            // Status comes from the static installation manager, not from the agent.
            var status = ServiceInstallationManager.GetStatus();
            return Results.Json(new { ok = true, status }, VeltevioJson.Options);
        });

        // REST: Installa e Avvia Servizio Windows 24/7
        app.MapPost("/api/service/install", async (HttpContext ctx) =>
        {
            // The body is optional: a null DTO is not rejected, and the null-conditional reads
            // below fall back to defaults.
            var body = await ReadJsonAsync<InstallServiceDto>(ctx);

            // A blank or missing password skips this block. Otherwise the password is trimmed and
            // must then be at least 8 characters; for example, "  abc1234  " trims to 7 characters
            // and is rejected before anything is installed. An accepted password is configured
            // before installation, so it stays set even if the install later fails.
            if (!string.IsNullOrWhiteSpace(body?.UnattendedPassword))
            {
                var pass = body.UnattendedPassword.Trim();
                if (pass.Length < 8)
                {
                    return BadReq("La password non presidiata deve contenere almeno 8 caratteri.");
                }

                _agent.UnattendedAuth.ConfigurePassword(pass);
            }

            // Sospende l'agente locale prima di passare il controllo al Servizio Windows.
            if (!ServiceInstallationManager.IsCurrentProcessServiceWorker)
            {
                // A process that is itself the service worker skips the pause; only the standalone
                // agent pauses before the install runs.
                await _agent.PauseForServiceHandoffAsync();
            }

            // The profile directory is handed to the installer. The desktop shortcut defaults to
            // true when the body or the field is missing.
            var result = await ServiceInstallationManager.TriggerInstallElevatedAsync(
                _agent.ProfileDirectory,
                desktopShortcut: body?.CreateDesktopShortcut ?? true);

            // On failure the agent is restarted under the same condition that paused it, so each
            // pause above is paired with a Start. The reply uses Results.BadRequest without
            // VeltevioJson.Options and reports whether the user cancelled.
            if (!result.Ok)
            {
                if (!ServiceInstallationManager.IsCurrentProcessServiceWorker)
                {
                    _agent.Start();
                }

                return Results.BadRequest(new { ok = false, cancelled = result.Cancelled, message = result.Message ?? "Installazione del Servizio Windows non riuscita." });
            }

            // Reindirizza l'interfaccia verso il bridge del Servizio Windows
            string? newWebViewUrl = null;
            // Without bridge details the install still counts as a success and switchUrl stays
            // null.
            if (result.Bridge is not null)
            {
                // The URL points at the service's bridge port on the loopback address and carries
                // its token as a query parameter.
                newWebViewUrl = $"http://127.0.0.1:{result.Bridge.Port}/?token={result.Bridge.Token}";
                if (!ServiceInstallationManager.IsCurrentProcessServiceWorker)
                {
                    // The switch event fires only in the standalone process; the null-conditional
                    // makes it a no-op when no handler is attached.
                    SwitchedToServiceBridge?.Invoke(result.Bridge);
                }
            }

            return Results.Json(new
            {
                ok = true,
                message = result.Message,
                switchUrl = newWebViewUrl,
                state = _agent.BuildFullStateSnapshot()
            }, VeltevioJson.Options);
        });

        // REST: Disinstalla Servizio Windows 24/7
        app.MapPost("/api/service/uninstall", async () =>
        {
            // Unlike install, uninstall neither pauses nor restarts the local agent.
            var result = await ServiceInstallationManager.TriggerUninstallElevatedAsync();
            if (!result.Ok)
            {
                // Failure is reported with the cancelled flag and a fallback message when the
                // manager gives none.
                return Results.BadRequest(new { ok = false, cancelled = result.Cancelled, message = result.Message ?? "Disinstallazione non riuscita." });
            }

            return Results.Json(new
            {
                ok = true,
                message = result.Message,
                state = _agent.BuildFullStateSnapshot()
            }, VeltevioJson.Options);
        });
    }
}
