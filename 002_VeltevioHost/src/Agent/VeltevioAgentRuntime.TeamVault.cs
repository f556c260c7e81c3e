using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Veltevio.Core.Protocol;
using Veltevio.Core.Security;
using Veltevio.Core.Storage;

namespace Veltevio.Host.Agent;

public sealed partial class VeltevioAgentRuntime : IAsyncDisposable
{
    /// <summary>
    /// Uploads tried in one sync; each 409 (another member wrote first) merges the newer envelope
    /// and tries again.
    /// </summary>
    private const int TeamVaultMaxUploadAttempts = 4;

    /// <summary>
    /// Derives the vault from the passphrase, keeps the passphrase in the local encrypted store,
    /// turns the vault on and runs the first sync. A failed first sync leaves the vault on, with
    /// the reason in LastSyncError, and throws.
    /// </summary>
    public async Task<TeamVaultSettings> ConfigureTeamVaultAsync(string vaultName, string passphrase, bool sharePasswords, CancellationToken ct)
    {
        // DeriveKeyMaterial rejects a passphrase shorter than 8 characters (after trimming) with
        // an ArgumentException in Italian, before any key is derived.
        var normalized = (passphrase ?? string.Empty).Trim();
        using var keys = TeamVaultCrypto.DeriveKeyMaterial(normalized);
        SavedCredentials.SavePassword(SavedCredentialsStore.InternalTeamVaultTarget, null, normalized);

        var current = Workspace.GetSnapshot().TeamVault;
        var sameVault = string.Equals(current.VaultId, keys.VaultId, StringComparison.OrdinalIgnoreCase);
        Workspace.UpdateTeamVaultSettings(new TeamVaultSettings(
            Enabled: true,
            VaultName: string.IsNullOrWhiteSpace(vaultName) ? current.VaultName : vaultName.Trim(),
            ShareSavedPasswords: sharePasswords,
            VaultId: keys.VaultId,
            LastRevision: sameVault ? current.LastRevision : 0,
            LastSyncedUtc: sameVault ? current.LastSyncedUtc : null));
        NotifyStateChanged();
        return await SyncTeamVaultNowAsync(ct);
    }

    /// <summary>
    /// One round trip with the vault on the relay host: fetch and merge the remote document, then
    /// upload the merged local one as the next revision unless it holds nothing the remote lacks.
    /// Failures are recorded in LastSyncError and thrown as InvalidOperationException.
    /// </summary>
    public async Task<TeamVaultSettings> SyncTeamVaultNowAsync(CancellationToken ct)
    {
        await _vaultSyncLock.WaitAsync(ct);
        try
        {
            var snapshot = Workspace.GetSnapshot();
            var settings = snapshot.TeamVault;
            if (!settings.Enabled)
            {
                throw new InvalidOperationException("Il Team Vault non è configurato.");
            }

            if (!SavedCredentials.TryGetPassword(SavedCredentialsStore.InternalTeamVaultTarget, out var passphrase))
            {
                return SaveTeamVaultState(settings.VaultId, s => s with { LastSyncError = "Passphrase del Team Vault non trovata: configura di nuovo il Team Vault." }, throwError: true);
            }

            using var keys = TeamVaultCrypto.DeriveKeyMaterial(passphrase);
            var url = $"{TeamVaultCrypto.BuildVaultEndpointBaseUrl(snapshot.Settings.RelayUrl)}/{keys.VaultId}";
            try
            {
                var (status, remote) = await SendTeamVaultRequestAsync(HttpMethod.Get, url, keys, null, ct);
                if (status != HttpStatusCode.NotFound)
                {
                    EnsureTeamVaultStatus(status);
                }

                for (var attempt = 1; ; attempt++)
                {
                    var remoteDocument = remote is null ? null : DecryptTeamVaultEnvelope(keys, remote);
                    if (remoteDocument is not null && Workspace.MergeFromTeamVault(remoteDocument))
                    {
                        NotifyStateChanged();
                    }

                    var local = Workspace.BuildTeamVaultDocument(settings.VaultName, Identity.Id,
                        ExchangeSharedCredentials(settings.ShareSavedPasswords, remoteDocument));
                    var revision = remote?.Revision ?? 0;
                    if (remoteDocument is not null && TeamVaultFingerprint(local) == TeamVaultFingerprint(remoteDocument))
                    {
                        return SaveTeamVaultState(keys.VaultId, s => s with { LastRevision = revision, LastSyncedUtc = DateTimeOffset.UtcNow, LastSyncError = null });
                    }

                    var envelope = TeamVaultCrypto.EncryptDocument(keys, revision + 1, local);
                    (status, remote) = await SendTeamVaultRequestAsync(HttpMethod.Put, url, keys, envelope, ct);
                    if (status == HttpStatusCode.OK)
                    {
                        return SaveTeamVaultState(keys.VaultId, s => s with { LastRevision = revision + 1, LastSyncedUtc = DateTimeOffset.UtcNow, LastSyncError = null });
                    }

                    if (status == HttpStatusCode.Conflict && (remote is null || attempt == TeamVaultMaxUploadAttempts))
                    {
                        throw new InvalidOperationException("Il Team Vault è stato modificato da altri membri durante la sincronizzazione: riprova.");
                    }

                    if (status != HttpStatusCode.Conflict)
                    {
                        EnsureTeamVaultStatus(status);
                    }
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                var reason = ex switch
                {
                    InvalidOperationException => ex.Message,
                    CryptographicException => "Impossibile decifrare il Team Vault: la passphrase non corrisponde.",
                    _ => $"Server del Team Vault non raggiungibile: {ex.Message}"
                };
                return SaveTeamVaultState(keys.VaultId, s => s with { LastSyncError = reason }, throwError: true);
            }
        }
        finally
        {
            _vaultSyncLock.Release();
        }
    }

    /// <summary>
    /// Turns the vault off and forgets its passphrase; name and sharing choice stay for the next
    /// configuration. Contacts and passwords already merged stay local.
    /// </summary>
    public void DisconnectTeamVault()
    {
        SavedCredentials.RemovePassword(SavedCredentialsStore.InternalTeamVaultTarget);
        var current = Workspace.GetSnapshot().TeamVault;
        Workspace.UpdateTeamVaultSettings(new TeamVaultSettings(VaultName: current.VaultName, ShareSavedPasswords: current.ShareSavedPasswords));
        NotifyStateChanged();
    }

    /// <summary>
    /// The status and, when the body is one, the envelope of a GET or PUT on the vault; the PUT
    /// answer 409 carries the stored envelope.
    /// </summary>
    private async Task<(HttpStatusCode Status, TeamVaultEnvelope? Envelope)> SendTeamVaultRequestAsync(
        HttpMethod method, string url, TeamVaultKeyMaterial keys, TeamVaultEnvelope? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", keys.AuthTokenHex);
        if (body is not null)
        {
            request.Content = new StringContent(VeltevioJson.Serialize(body), Encoding.UTF8, "application/json");
        }

        using var response = await _vaultHttp.SendAsync(request, ct);
        TeamVaultEnvelope? envelope = null;
        if (response.StatusCode is HttpStatusCode.Conflict || (method == HttpMethod.Get && response.StatusCode == HttpStatusCode.OK))
        {
            envelope = VeltevioJson.Deserialize<TeamVaultEnvelope>(await response.Content.ReadAsStringAsync(ct));
        }

        return (response.StatusCode, envelope);
    }

    private static void EnsureTeamVaultStatus(HttpStatusCode status)
    {
        switch (status)
        {
            case HttpStatusCode.OK:
                return;
            case HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden:
                throw new InvalidOperationException("Il server ha rifiutato le credenziali del Team Vault.");
            default:
                throw new InvalidOperationException($"Sincronizzazione del Team Vault non riuscita (HTTP {(int)status}).");
        }
    }

    private static TeamVaultDocument DecryptTeamVaultEnvelope(TeamVaultKeyMaterial keys, TeamVaultEnvelope envelope) =>
        string.Equals(envelope.VaultId, keys.VaultId, StringComparison.OrdinalIgnoreCase)
            ? TeamVaultCrypto.DecryptDocument(keys, envelope)
            : throw new InvalidOperationException("Il server ha restituito un Team Vault diverso da quello richiesto.");

    /// <summary>
    /// With sharing on, shared passwords this device lacks are saved locally (a local password for
    /// the same target wins) and all local ones are offered; with sharing off, the remote list is
    /// carried over untouched, so this device neither reads nor drops other members' passwords.
    /// </summary>
    private TeamSharedCredential[] ExchangeSharedCredentials(bool share, TeamVaultDocument? remote)
    {
        var incoming = remote?.SharedCredentials ?? [];
        if (!share)
        {
            return incoming;
        }

        foreach (var credential in incoming)
        {
            if (!string.IsNullOrWhiteSpace(credential.Password) && !SavedCredentials.HasSavedPassword(credential.TargetId))
            {
                try
                {
                    SavedCredentials.SavePassword(credential.TargetId, credential.Alias, credential.Password);
                }
                catch (ArgumentException)
                {
                }
            }
        }

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return SavedCredentials.ExportDecryptedForMigration()
            .Select(c => new TeamSharedCredential(c.TargetId, c.Alias ?? string.Empty, c.Password,
                incoming.FirstOrDefault(r => r.TargetId == c.TargetId && r.Password == c.Password)?.UpdatedAtUnixMs ?? now))
            .ToArray();
    }

    /// <summary>
    /// The document's contents in a fixed order, without who wrote it, when, or under which vault
    /// name, and without the contacts' MAC/IP, which LAN discovery rewrites locally without a newer
    /// timestamp (so the merge would not take them anyway): equal fingerprints mean an upload
    /// would change nothing for the other members.
    /// </summary>
    private static string TeamVaultFingerprint(TeamVaultDocument document) =>
        VeltevioJson.Serialize(document with
        {
            VaultName = string.Empty,
            UpdatedAtUnixMs = 0,
            UpdatedByDevice = string.Empty,
            Contacts = [.. (document.Contacts ?? []).Select(c => c with { MacAddress = null, LastIpAddress = null }).OrderBy(c => c.ContactId, StringComparer.OrdinalIgnoreCase)],
            DeletedContactIds = [.. (document.DeletedContactIds ?? []).Order(StringComparer.OrdinalIgnoreCase)],
            Folders = [.. (document.Folders ?? []).Order(StringComparer.OrdinalIgnoreCase)],
            TunnelPresets = [.. (document.TunnelPresets ?? []).OrderBy(p => p.PresetId, StringComparer.OrdinalIgnoreCase)],
            AuditEntries = [.. (document.AuditEntries ?? []).OrderBy(a => a.AuditId, StringComparer.OrdinalIgnoreCase)],
            SharedCredentials = [.. (document.SharedCredentials ?? []).Select(c => c with { UpdatedAtUnixMs = 0 }).OrderBy(c => c.TargetId, StringComparer.OrdinalIgnoreCase)]
        });

    /// <summary>
    /// Applies a sync outcome to the stored settings, unless the vault was disconnected or
    /// reconfigured meanwhile; with throwError the recorded LastSyncError is thrown.
    /// </summary>
    private TeamVaultSettings SaveTeamVaultState(string vaultId, Func<TeamVaultSettings, TeamVaultSettings> update, bool throwError = false)
    {
        var settings = Workspace.GetSnapshot().TeamVault;
        var result = settings.Enabled && string.Equals(settings.VaultId, vaultId, StringComparison.OrdinalIgnoreCase) ? update(settings) : settings;
        if (!ReferenceEquals(result, settings))
        {
            Workspace.UpdateTeamVaultSettings(result);
        }

        NotifyStateChanged();
        return throwError ? throw new InvalidOperationException(update(settings).LastSyncError) : result;
    }
}
