/*
 * Keeps a per-profile workspace state (favorites, recent sessions, address book contacts, folders,
 * tunnel presets, session audit entries and settings) in one JSON file. That state is held in
 * memory as a single WorkspaceStateFile. The constructor creates the profile and recordings
 * directories and loads the file once. Mutating methods then take the _sync lock, change the
 * in-memory state and call SaveLocked, which rewrites the whole file through a temporary file.
 * Readers get JSON deep copies or CSV text built under the same lock. The team vault methods
 * export contacts, tombstones, folders, presets and audits into a document and merge a remote one
 * back by newest timestamp.
 */
using System.Text;
using Veltevio.Core.Protocol;
using Veltevio.Core.Security;

namespace Veltevio.Core.Storage;

public sealed class WorkspaceStore
{
    /// <summary>
    /// Full path of workspace.json inside the profile directory; SaveLocked writes a sibling .tmp
    /// file next to it and Load's recovery writes a sibling .bak file.
    /// </summary>
    private readonly string _filePath;
    /// <summary>
    /// Guards both _state and the file writes, so two saves never interleave and no reader sees a
    /// half-applied change.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// The only live copy of the workspace; it is replaced only by Load in the constructor and is
    /// mutated in place by the methods below.
    /// </summary>
    private WorkspaceStateFile _state;

    public string RecordingsDirectory { get; }

    /// <summary>
    /// The profile directory is created before anything else so Load and later saves never fail on
    /// a missing folder; recordings get their own subfolder, created up front as well.
    /// </summary>
    public WorkspaceStore(string profileDirectory)
    {
        Directory.CreateDirectory(profileDirectory);
        _filePath = Path.Combine(profileDirectory, "workspace.json");
        RecordingsDirectory = Path.Combine(profileDirectory, "recordings");
        Directory.CreateDirectory(RecordingsDirectory);
        _state = Load();
    }

    /// <summary>
    /// Returns a deep copy made by a JSON round trip, so callers can read or change the result
    /// freely without touching _state outside the lock; a null deserialization falls back to an
    /// empty state.
    /// </summary>
    public WorkspaceStateFile GetSnapshot()
    {
        lock (_sync)
        {
            return VeltevioJson.Deserialize<WorkspaceStateFile>(VeltevioJson.Serialize(_state)) ?? new WorkspaceStateFile();
        }
    }

    /// <summary>
    /// Flips membership of the normalized id and returns the new state: true means the id is now a
    /// favorite. The file is saved on every call.
    /// </summary>
    public bool ToggleFavorite(string rawId)
    {
        var normalized = DeviceIdentity.NormalizeTarget(rawId);
        lock (_sync)
        {
            var favorite = !_state.Favorites.Contains(normalized);
            if (favorite)
            {
                _state.Favorites.Add(normalized);
            }
            else
            {
                _state.Favorites.Remove(normalized);
            }

            SaveLocked();
            return favorite;
        }
    }

    /// <summary>
    /// Moves the peer to the front of the recent list, creating or replacing its entry, and keeps
    /// at most 30 entries. Blank thumbnail and IP values and an unparsable MAC do not erase what
    /// was stored, because they fall back to the previous entry.
    /// </summary>
    public void RecordRecentSession(string id, string alias, string displayName, int durationSeconds, string? thumbnailDataUrl, string? macAddress = null, string? lastIpAddress = null)
    {
        var normalized = DeviceIdentity.NormalizeTarget(id);
        // A MAC that TryNormalizeMacAddress rejects, including null, becomes null here and so
        // counts as "not supplied" below.
        var normalizedMac = Network.WakeOnLanService.TryNormalizeMacAddress(macAddress, out var m) ? m : null;
        lock (_sync)
        {
            // The previous entry is captured before it is removed, so its thumbnail, MAC and IP
            // can be carried into the replacement.
            var existing = _state.RecentSessions.FirstOrDefault(r => string.Equals(r.Id, normalized, StringComparison.OrdinalIgnoreCase));
            _state.RecentSessions.RemoveAll(r => string.Equals(r.Id, normalized, StringComparison.OrdinalIgnoreCase));
            _state.RecentSessions.Insert(
                0,
                new RecentSessionEntry(
                    normalized,
                    DeviceIdentity.FormatId(normalized),
                    alias,
                    displayName,
                    DateTimeOffset.UtcNow,
                    Math.Max(0, durationSeconds),
                    !string.IsNullOrWhiteSpace(thumbnailDataUrl) ? thumbnailDataUrl : existing?.ThumbnailDataUrl,
                    normalizedMac ?? existing?.MacAddress,
                    !string.IsNullOrWhiteSpace(lastIpAddress) ? lastIpAddress : existing?.LastIpAddress));
            // Entries sit newest first after the Insert at index 0, so trimming from index 30
            // drops the oldest; with 31 entries, RemoveRange(30, 1) removes only the last one.
            if (_state.RecentSessions.Count > 30)
            {
                _state.RecentSessions.RemoveRange(30, _state.RecentSessions.Count - 30);
            }
            SaveLocked();
        }
    }

    /// <summary>
    /// Fills in MAC and IP for every recent session and every contact whose id matches, keeping
    /// stored values where the new one is missing. It writes the file only when at least one record
    /// actually changes.
    /// </summary>
    public void UpdatePeerHardwareInfo(string id, string? macAddress, string? ipAddress)
    {
        var normalized = DeviceIdentity.NormalizeTarget(id);
        var normalizedMac = Network.WakeOnLanService.TryNormalizeMacAddress(macAddress, out var m) ? m : null;
        // Nothing to apply when the id is blank or neither a usable MAC nor a non-blank IP was
        // given, so the lock and save are skipped.
        if (string.IsNullOrWhiteSpace(normalized) || (normalizedMac is null && string.IsNullOrWhiteSpace(ipAddress)))
        {
            return;
        }

        lock (_sync)
        {
            var changed = false;
            for (var i = 0; i < _state.RecentSessions.Count; i++)
            {
                var record = _state.RecentSessions[i];
                if (!string.Equals(record.Id, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var mac = normalizedMac ?? record.MacAddress;
                var ip = !string.IsNullOrWhiteSpace(ipAddress) ? ipAddress : record.LastIpAddress;
                // Both comparisons use ordinary string equality, so a record already holding the
                // same values is left untouched and does not count as a change.
                if (mac != record.MacAddress || ip != record.LastIpAddress)
                {
                    _state.RecentSessions[i] = record with { MacAddress = mac, LastIpAddress = ip };
                    changed = true;
                }
            }

            for (var i = 0; i < _state.Contacts.Count; i++)
            {
                var contact = _state.Contacts[i];
                if (!string.Equals(contact.Id, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var mac = normalizedMac ?? contact.MacAddress;
                var ip = !string.IsNullOrWhiteSpace(ipAddress) ? ipAddress : contact.LastIpAddress;
                if (mac != contact.MacAddress || ip != contact.LastIpAddress)
                {
                    _state.Contacts[i] = contact with { MacAddress = mac, LastIpAddress = ip };
                    changed = true;
                }
            }

            if (changed)
            {
                SaveLocked();
            }
        }
    }

    /// <summary>
    /// A blank thumbnail is ignored, so this method can never clear a stored thumbnail. Only the
    /// first matching recent session is updated, and the file is saved only when one is found.
    /// </summary>
    public void UpdateSessionThumbnail(string id, string thumbnailDataUrl)
    {
        if (string.IsNullOrWhiteSpace(thumbnailDataUrl))
        {
            return;
        }

        var normalized = DeviceIdentity.NormalizeTarget(id);
        lock (_sync)
        {
            var index = _state.RecentSessions.FindIndex(r => string.Equals(r.Id, normalized, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                _state.RecentSessions[index] = _state.RecentSessions[index] with { ThumbnailDataUrl = thumbnailDataUrl };
                SaveLocked();
            }
        }
    }

    /// <summary>
    /// Removes every entry with the normalized id; the file is saved even when nothing matched.
    /// </summary>
    public void RemoveRecentSession(string id)
    {
        var normalized = DeviceIdentity.NormalizeTarget(id);
        lock (_sync)
        {
            _state.RecentSessions.RemoveAll(r => string.Equals(r.Id, normalized, StringComparison.OrdinalIgnoreCase));
            SaveLocked();
        }
    }

    /// <summary>
    /// Creates or replaces a contact, matching an existing one by contact id or by normalized
    /// device id. Blank alias and display name fall back to the id forms, tags are trimmed and
    /// de-duplicated case-insensitively, and the folder is registered if new. Returns the stored
    /// record; throws ArgumentException when the id normalizes to blank.
    /// </summary>
    public AddressBookContact UpsertContact(
        string? contactId,
        string id,
        string alias,
        string displayName,
        string folder,
        string[] tags,
        string notes,
        string? macAddress = null,
        string? lastIpAddress = null)
    {
        var normalizedId = DeviceIdentity.NormalizeTarget(id);
        if (string.IsNullOrWhiteSpace(normalizedId))
        {
            throw new ArgumentException("L'ID o alias del contatto è obbligatorio.");
        }

        // A blank folder falls back to the fixed default folder name used here and in
        // ImportContactsCsv.
        var safeFolder = string.IsNullOrWhiteSpace(folder) ? "Ufficio" : folder.Trim();
        var normalizedMac = Network.WakeOnLanService.TryNormalizeMacAddress(macAddress, out var m) ? m : null;
        lock (_sync)
        {
            if (!_state.Folders.Contains(safeFolder, StringComparer.OrdinalIgnoreCase))
            {
                _state.Folders.Add(safeFolder);
            }

            // When no contact id is passed a fresh one is generated, so the FindIndex below can
            // still hit an existing contact only through its device id; that contact then takes
            // the new cid.
            var cid = string.IsNullOrWhiteSpace(contactId) ? $"cnt_{Guid.NewGuid():N}" : contactId!;
            var existingIndex = _state.Contacts.FindIndex(c => c.ContactId == cid || string.Equals(c.Id, normalizedId, StringComparison.OrdinalIgnoreCase));
            var existing = existingIndex >= 0 ? _state.Contacts[existingIndex] : null;
            // MAC rule: a normalizable value wins; an exactly empty string clears it; null or any
            // other unparsable value keeps the existing MAC. A blank IP keeps the existing one,
            // otherwise the trimmed IP is stored.
            var contact = new AddressBookContact(
                cid,
                normalizedId,
                DeviceIdentity.FormatId(normalizedId),
                string.IsNullOrWhiteSpace(alias) ? normalizedId : alias.Trim(),
                string.IsNullOrWhiteSpace(displayName) ? DeviceIdentity.FormatId(normalizedId) : displayName.Trim(),
                safeFolder,
                (tags ?? Array.Empty<string>()).Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                notes?.Trim() ?? string.Empty,
                DateTimeOffset.UtcNow,
                normalizedMac ?? (macAddress == string.Empty ? null : existing?.MacAddress),
                string.IsNullOrWhiteSpace(lastIpAddress) ? existing?.LastIpAddress : lastIpAddress.Trim());

            if (existingIndex >= 0)
            {
                _state.Contacts[existingIndex] = contact;
            }
            else
            {
                _state.Contacts.Add(contact);
            }

            // Clearing both tombstones lets a deliberately re-added contact survive the next
            // MergeFromTeamVault, which would otherwise delete it again.
            _state.DeletedContactIds.Remove(contact.ContactId);
            _state.DeletedContactIds.Remove(contact.Id);
            SaveLocked();
            return contact;
        }
    }

    /// <summary>
    /// Removes contacts whose contact id equals the argument or whose device id matches it
    /// case-insensitively. Both ids of each removed contact are recorded as tombstones, which
    /// BuildTeamVaultDocument shares and MergeFromTeamVault applies on other devices.
    /// </summary>
    public void DeleteContact(string contactId)
    {
        lock (_sync)
        {
            // The matches are copied with ToArray before the tombstones are added, so the set is
            // settled before the RemoveAll below runs.
            foreach (var removed in _state.Contacts.Where(c => c.ContactId == contactId || string.Equals(c.Id, contactId, StringComparison.OrdinalIgnoreCase)).ToArray())
            {
                _state.DeletedContactIds.Add(removed.ContactId);
                _state.DeletedContactIds.Add(removed.Id);
            }

            _state.Contacts.RemoveAll(c => c.ContactId == contactId || string.Equals(c.Id, contactId, StringComparison.OrdinalIgnoreCase));
            SaveLocked();
        }
    }

    /// <summary>
    /// Creates or replaces a tunnel preset by preset id, compared case-insensitively. The local
    /// port may be 0 through 65535, while the remote port must be 1 through 65535; out-of-range
    /// values throw ArgumentOutOfRangeException before any state changes.
    /// </summary>
    public SavedTunnelPreset UpsertTunnelPreset(string? presetId, string name, string targetDeskId, int localPort, string remoteHost, int remotePort, string protocolHint)
    {
        if (localPort is < 0 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(localPort), "Porta locale non valida.");
        }

        if (remotePort is <= 0 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(remotePort), "Porta remota non valida.");
        }

        // Defaults for blank inputs: the name is built from the remote port (remotePort 502 gives
        // "PLC :502"), the host is the loopback address, and the protocol is "tcp". A given
        // protocol is trimmed and lowercased.
        var safeName = string.IsNullOrWhiteSpace(name) ? $"PLC :{remotePort}" : name.Trim();
        var safeTarget = string.IsNullOrWhiteSpace(targetDeskId) ? string.Empty : DeviceIdentity.NormalizeTarget(targetDeskId);
        var safeHost = string.IsNullOrWhiteSpace(remoteHost) ? "127.0.0.1" : remoteHost.Trim();
        var safeProtocol = string.IsNullOrWhiteSpace(protocolHint) ? "tcp" : protocolHint.Trim().ToLowerInvariant();
        var pid = string.IsNullOrWhiteSpace(presetId) ? $"tunp_{Guid.NewGuid():N}" : presetId!.Trim();
        // This timestamp is what MergeFromTeamVault compares, so the newest write of a preset wins
        // across devices.
        var updated = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        var preset = new SavedTunnelPreset(pid, safeName, safeTarget, localPort, safeHost, remotePort, safeProtocol, updated);
        lock (_sync)
        {
            var index = _state.TunnelPresets.FindIndex(p => string.Equals(p.PresetId, pid, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                _state.TunnelPresets[index] = preset;
            }
            else
            {
                _state.TunnelPresets.Add(preset);
            }

            SaveLocked();
            return preset;
        }
    }

    public void DeleteTunnelPreset(string presetId)
    {
        lock (_sync)
        {
            if (_state.TunnelPresets.RemoveAll(p => string.Equals(p.PresetId, presetId, StringComparison.OrdinalIgnoreCase)) > 0)
            {
                SaveLocked();
            }
        }
    }

    /// <summary>
    /// Appends one session to the audit log, newest first, and caps the log at 500 entries. Folder
    /// and display name are taken from a contact matched by normalized id or by alias when one
    /// exists. Returns the stored row.
    /// </summary>
    public SessionAuditEntry RecordAuditEntry(
        DateTimeOffset startedAtUtc,
        DateTimeOffset endedAtUtc,
        string direction,
        string remoteId,
        string remoteAlias,
        string remoteDisplayName,
        string operatorName,
        string operatorDeviceId,
        bool wasUnattended,
        string notes = "")
    {
        var normRemote = DeviceIdentity.NormalizeTarget(remoteId);
        // Duration is rounded to whole seconds with a floor of 1: a 0.4 s session gives 1, and a
        // 90.6 s session gives 91.
        var duration = Math.Max(1, (int)Math.Round((endedAtUtc - startedAtUtc).TotalSeconds));
        var updated = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        lock (_sync)
        {
            var contact = _state.Contacts.FirstOrDefault(c => string.Equals(c.Id, normRemote, StringComparison.OrdinalIgnoreCase) || string.Equals(c.Alias, remoteAlias, StringComparison.OrdinalIgnoreCase));
            // Without a matching contact the session is filed under the fixed fallback folder
            // "Generale".
            var folder = contact?.Folder ?? "Generale";
            var display = !string.IsNullOrWhiteSpace(contact?.DisplayName)
                ? contact.DisplayName
                : string.IsNullOrWhiteSpace(remoteDisplayName) ? DeviceIdentity.FormatId(normRemote) : remoteDisplayName.Trim();

            // The id joins the start time as a 14-digit timestamp with the first 8 hex characters
            // of a new GUID, so two sessions starting in the same second still get distinct ids.
            var row = new SessionAuditEntry(
                $"aud_{startedAtUtc:yyyyMMddHHmmss}_{Guid.NewGuid().ToString("N")[..8]}",
                startedAtUtc,
                endedAtUtc,
                duration,
                string.IsNullOrWhiteSpace(direction) ? "outgoing" : direction,
                normRemote,
                DeviceIdentity.FormatId(normRemote),
                remoteAlias ?? string.Empty,
                display,
                folder,
                string.IsNullOrWhiteSpace(operatorName) ? Environment.MachineName : operatorName.Trim(),
                operatorDeviceId ?? string.Empty,
                wasUnattended,
                notes?.Trim() ?? string.Empty,
                updated);
            // Inserting at index 0 keeps the newest recorded row first, which the cap below and
            // BuildTeamVaultDocument's Take(400) rely on.
            _state.AuditEntries.Insert(0, row);
            if (_state.AuditEntries.Count > 500)
            {
                _state.AuditEntries.RemoveRange(500, _state.AuditEntries.Count - 500);
            }

            SaveLocked();
            return row;
        }
    }

    /// <summary>
    /// Replaces the notes and optionally the folder of one audit entry and returns the new row, or
    /// null when the id is unknown. A null or blank folder keeps the current one, and a new folder
    /// is added to the folder list.
    /// </summary>
    public SessionAuditEntry? UpdateAuditEntryNotes(string auditId, string notes, string? folder = null)
    {
        lock (_sync)
        {
            var index = _state.AuditEntries.FindIndex(a => string.Equals(a.AuditId, auditId, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                return null;
            }

            var current = _state.AuditEntries[index];
            var safeFolder = string.IsNullOrWhiteSpace(folder) ? current.Folder : folder.Trim();
            if (!_state.Folders.Contains(safeFolder, StringComparer.OrdinalIgnoreCase))
            {
                _state.Folders.Add(safeFolder);
            }

            // Bumping UpdatedAtUnixMs makes this edit win over older copies when
            // MergeFromTeamVault compares timestamps on another device.
            var updated = current with { Notes = notes?.Trim() ?? string.Empty, Folder = safeFolder, UpdatedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
            _state.AuditEntries[index] = updated;
            SaveLocked();
            return updated;
        }
    }

    /// <summary>
    /// Case-insensitive id match; the file is written only when something was removed.
    /// </summary>
    public void DeleteAuditEntry(string auditId)
    {
        lock (_sync)
        {
            if (_state.AuditEntries.RemoveAll(a => string.Equals(a.AuditId, auditId, StringComparison.OrdinalIgnoreCase)) > 0)
            {
                SaveLocked();
            }
        }
    }

    /// <summary>
    /// Builds an audit CSV, newest start first, optionally limited to one folder; a null, blank or
    /// "Tutti" filter includes every folder. Times are converted to local time, and the minutes
    /// column uses the invariant culture so its decimal point never clashes with the comma
    /// separator.
    /// </summary>
    public string ExportAuditCsv(string? folderFilter = null)
    {
        lock (_sync)
        {
            var sb = new StringBuilder();
            sb.AppendLine("AuditId,DataInizioLocale,DataFineLocale,DurataSecondi,DurataMinuti,Direzione,ClienteCartella,DeskRemoto,IdRemoto,Tecnico,IdTecnico,NonPresidiato,Note");
            var rows = _state.AuditEntries.AsEnumerable();
            if (!string.IsNullOrWhiteSpace(folderFilter) && !string.Equals(folderFilter, "Tutti", StringComparison.OrdinalIgnoreCase))
            {
                rows = rows.Where(a => string.Equals(a.Folder, folderFilter, StringComparison.OrdinalIgnoreCase));
            }

            foreach (var row in rows.OrderByDescending(x => x.StartedAtUtc))
            {
                // Floating division keeps fractions: 90 seconds gives 1.5, written as "1.50".
                var minutes = row.DurationSeconds / 60.0;
                sb.Append(EscapeCsv(row.AuditId)).Append(',')
                  .Append(EscapeCsv(row.StartedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"))).Append(',')
                  .Append(EscapeCsv(row.EndedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"))).Append(',')
                  .Append(row.DurationSeconds).Append(',')
                  .Append(minutes.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
                  .Append(EscapeCsv(row.Direction)).Append(',')
                  .Append(EscapeCsv(row.Folder)).Append(',')
                  .Append(EscapeCsv(row.RemoteDisplayName)).Append(',')
                  .Append(EscapeCsv(row.RemoteFormattedId)).Append(',')
                  .Append(EscapeCsv(row.OperatorName)).Append(',')
                  .Append(EscapeCsv(row.OperatorDeviceId)).Append(',')
                  .Append(row.WasUnattended ? "SI" : "NO").Append(',')
                  .Append(EscapeCsv(row.Notes)).AppendLine();
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// Replaces the whole team vault settings object and saves; there is no field-level merge.
    /// </summary>
    public void UpdateTeamVaultSettings(TeamVaultSettings settings)
    {
        lock (_sync)
        {
            _state.TeamVault = settings;
            SaveLocked();
        }
    }

    /// <summary>
    /// Packs the shareable parts of the state into a vault document: all contacts, tombstones,
    /// folders and presets, plus the first 400 audit entries in stored order. Arrays are copied
    /// under the lock so the document does not change with later edits; a blank vault name gets a
    /// fixed default.
    /// </summary>
    public TeamVaultDocument BuildTeamVaultDocument(string vaultName, string updatedByDevice, TeamSharedCredential[] sharedCredentials)
    {
        lock (_sync)
        {
            const int formatVersion = 1;
            var name = string.IsNullOrWhiteSpace(vaultName) ? "Team NORVATIA" : vaultName.Trim();
            return new TeamVaultDocument(
                formatVersion,
                name,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                updatedByDevice,
                _state.Contacts.ToArray(),
                _state.DeletedContactIds.ToArray(),
                _state.Folders.ToArray(),
                _state.TunnelPresets.ToArray(),
                _state.AuditEntries.Take(400).ToArray(),
                sharedCredentials);
        }
    }

    /// <summary>
    /// Merges a remote vault into the local state and returns whether anything changed. Tombstones
    /// are applied first, so local and incoming contacts carrying a deleted id are dropped.
    /// Contacts, presets and audit entries are then added when missing or replaced when the remote
    /// copy is strictly newer; equal timestamps keep the local copy. Audits are finally re-sorted
    /// and capped.
    /// </summary>
    public bool MergeFromTeamVault(TeamVaultDocument remote)
    {
        lock (_sync)
        {
            var changed = false;
            foreach (var tombstone in remote.DeletedContactIds ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(tombstone))
                {
                    continue;
                }

                // Add reports whether the tombstone was new, so already known deletions do not
                // count as a change.
                if (_state.DeletedContactIds.Add(tombstone))
                {
                    changed = true;
                }
            }

            // Local contacts deleted elsewhere are purged here, before any remote contact is
            // considered.
            if (_state.Contacts.RemoveAll(c => _state.DeletedContactIds.Contains(c.ContactId) || _state.DeletedContactIds.Contains(c.Id)) > 0)
            {
                changed = true;
            }

            foreach (var folder in remote.Folders ?? Array.Empty<string>())
            {
                var safe = (folder ?? string.Empty).Trim();
                if (!string.IsNullOrEmpty(safe) && !_state.Folders.Contains(safe, StringComparer.OrdinalIgnoreCase))
                {
                    _state.Folders.Add(safe);
                    changed = true;
                }
            }

            foreach (var rc in remote.Contacts ?? Array.Empty<AddressBookContact>())
            {
                if (_state.DeletedContactIds.Contains(rc.ContactId) || _state.DeletedContactIds.Contains(rc.Id))
                {
                    continue;
                }

                // A remote contact matches a local one by contact id or by device id, both
                // case-insensitively, so the same device added independently on two machines
                // merges into one record.
                var index = _state.Contacts.FindIndex(c => string.Equals(c.ContactId, rc.ContactId, StringComparison.OrdinalIgnoreCase) || string.Equals(c.Id, rc.Id, StringComparison.OrdinalIgnoreCase));
                if (index < 0)
                {
                    _state.Contacts.Add(rc);
                    changed = true;
                }
                else if (rc.UpdatedAtUtc > _state.Contacts[index].UpdatedAtUtc)
                {
                    _state.Contacts[index] = rc;
                    changed = true;
                }
            }

            foreach (var rp in remote.TunnelPresets ?? Array.Empty<SavedTunnelPreset>())
            {
                var index = _state.TunnelPresets.FindIndex(p => string.Equals(p.PresetId, rp.PresetId, StringComparison.OrdinalIgnoreCase));
                if (index < 0)
                {
                    _state.TunnelPresets.Add(rp);
                    changed = true;
                }
                else if (rp.UpdatedAtUnixMs > _state.TunnelPresets[index].UpdatedAtUnixMs)
                {
                    _state.TunnelPresets[index] = rp;
                    changed = true;
                }
            }

            foreach (var ra in remote.AuditEntries ?? Array.Empty<SessionAuditEntry>())
            {
                var index = _state.AuditEntries.FindIndex(a => string.Equals(a.AuditId, ra.AuditId, StringComparison.OrdinalIgnoreCase));
                if (index < 0)
                {
                    // Remote-only audit rows are appended at the end; the re-sort below restores
                    // newest-first order by start time.
                    _state.AuditEntries.Add(ra);
                    changed = true;
                }
                else if (ra.UpdatedAtUnixMs > _state.AuditEntries[index].UpdatedAtUnixMs)
                {
                    _state.AuditEntries[index] = ra;
                    changed = true;
                }
            }

            if (changed)
            {
                // This runs only when something changed, so an unchanged merge neither reorders
                // the audit list nor writes the file.
                _state.AuditEntries = _state.AuditEntries.OrderByDescending(a => a.StartedAtUtc).Take(500).ToList();
                SaveLocked();
            }

            return changed;
        }
    }

    /// <summary>
    /// Trims the name, ignores blank ones, and adds it only if no folder with the same name
    /// ignoring case exists; the file is saved only on an actual add.
    /// </summary>
    public void AddFolder(string folderName)
    {
        var name = (folderName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        lock (_sync)
        {
            if (!_state.Folders.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                _state.Folders.Add(name);
                SaveLocked();
            }
        }
    }

    /// <summary>
    /// Replaces the whole settings object and saves.
    /// </summary>
    public void UpdateSettings(UserSettingsModel settings)
    {
        lock (_sync)
        {
            _state.Settings = settings;
            SaveLocked();
        }
    }

    /// <summary>
    /// Writes contacts in the column order ImportContactsCsv reads, with tags joined by ';', which
    /// the import splits on. MAC and IP are not exported.
    /// </summary>
    public string ExportContactsCsv()
    {
        lock (_sync)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Id,Alias,DisplayName,Folder,Tags,Notes");
            foreach (var c in _state.Contacts)
            {
                sb.Append(EscapeCsv(c.Id)).Append(',')
                  .Append(EscapeCsv(c.Alias)).Append(',')
                  .Append(EscapeCsv(c.DisplayName)).Append(',')
                  .Append(EscapeCsv(c.Folder)).Append(',')
                  .Append(EscapeCsv(string.Join(';', c.Tags))).Append(',')
                  .Append(EscapeCsv(c.Notes)).AppendLine();
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// Imports contacts from CSV text, one row per line, and returns how many rows were applied,
    /// including rows that updated existing contacts. Missing columns fall back to the id or the
    /// default folder. Each row goes through UpsertContact, which saves on its own, so an exception
    /// on a later row leaves the earlier rows stored.
    /// </summary>
    public int ImportContactsCsv(string csvText)
    {
        if (string.IsNullOrWhiteSpace(csvText))
        {
            return 0;
        }

        // Splitting on both CR and LF with empty entries removed handles Windows and Unix line
        // endings and skips blank lines.
        var lines = csvText.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        var count = 0;
        // The header is skipped only when the first non-empty line starts with "Id,", which is
        // what ExportContactsCsv writes.
        foreach (var line in lines.Skip(lines[0].StartsWith("Id,", StringComparison.OrdinalIgnoreCase) ? 1 : 0))
        {
            var parts = ParseCsvLine(line);
            if (parts.Count < 1 || string.IsNullOrWhiteSpace(parts[0]))
            {
                continue;
            }

            var id = parts[0];
            var alias = parts.Count > 1 ? parts[1] : id;
            var display = parts.Count > 2 ? parts[2] : id;
            var folder = parts.Count > 3 ? parts[3] : "Ufficio";
            var tags = parts.Count > 4 ? parts[4].Split(';', StringSplitOptions.RemoveEmptyEntries) : Array.Empty<string>();
            var notes = parts.Count > 5 ? parts[5] : string.Empty;
            // Null MAC and IP make UpsertContact keep whatever is already stored for a matched
            // contact.
            UpsertContact(null, id, alias, display, folder, tags, notes, null, null);
            count++;
        }

        return count;
    }

    /// <summary>
    /// Quotes a field containing a comma, quote or line feed and doubles its quotes: say "hi"
    /// becomes "say ""hi""". Other values pass unchanged, and null becomes empty.
    /// </summary>
    private static string EscapeCsv(string value)
    {
        var v = value ?? string.Empty;
        if (v.Contains(',') || v.Contains('"') || v.Contains('\n'))
        {
            return "\"" + v.Replace("\"", "\"\"") + "\"";
        }

        return v;
    }

    /// <summary>
    /// Splits one CSV line on commas outside quotes, with a doubled quote inside quotes producing
    /// one literal quote. For example, a,"b,""c""",d yields a, then b,"c", then d. A quote in the
    /// middle of a field just toggles quoting, so ab"c,d" yields the single field abc,d.
    /// </summary>
    private static List<string> ParseCsvLine(string line)
    {
        var result = new List<string>();
        var cur = new StringBuilder();
        var inQuotes = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (inQuotes)
            {
                if (ch == '"' && i + 1 < line.Length && line[i + 1] == '"')
                {
                    cur.Append('"');
                    i++;
                }
                else if (ch == '"')
                {
                    inQuotes = false;
                }
                else
                {
                    cur.Append(ch);
                }
            }
            else if (ch == '"')
            {
                inQuotes = true;
            }
            else if (ch == ',')
            {
                result.Add(cur.ToString());
                cur.Clear();
            }
            else
            {
                cur.Append(ch);
            }
        }

        // The field after the last comma is added here, so an empty line yields one empty field
        // and a trailing comma yields a final empty field.
        result.Add(cur.ToString());
        return result;
    }

    /// <summary>
    /// Reads the state file, or returns a fresh state when the file does not exist.
    /// </summary>
    private WorkspaceStateFile Load()
    {
        if (!File.Exists(_filePath))
        {
            return new WorkspaceStateFile();
        }

        try
        {
            var loaded = VeltevioJson.Deserialize<WorkspaceStateFile>(File.ReadAllText(_filePath, Encoding.UTF8)) ?? new WorkspaceStateFile();
            // Two fixed relay URLs and a blank one are rewritten to
            // WorkspaceStateFile.OfficialCloudRelayUrl in memory only; the change reaches disk
            // with the next save.
            if (string.Equals(loaded.Settings.RelayUrl, "ws://127.0.0.1:4895/ws", StringComparison.OrdinalIgnoreCase)
                || string.Equals(loaded.Settings.RelayUrl, "wss://veltevio.203-0-113-10.sslip.io/ws", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(loaded.Settings.RelayUrl))
            {
                loaded.Settings = loaded.Settings with { RelayUrl = WorkspaceStateFile.OfficialCloudRelayUrl };
            }

            return loaded;
        }
        catch
        {
            // The unreadable file is kept as workspace.json.bak, so the next save cannot destroy
            // it; a file that cannot even be copied stops the start instead.
            File.Copy(_filePath, _filePath + ".bak", overwrite: true);
            return new WorkspaceStateFile();
        }
    }

    /// <summary>
    /// Must be called while holding _sync, as every caller in this class does. The JSON goes to a
    /// .tmp file first and is then moved over workspace.json, so an interrupted write leaves the
    /// previous file whole instead of a partial one.
    /// </summary>
    private void SaveLocked()
    {
        var json = VeltevioJson.Serialize(_state);
        var tmp = _filePath + ".tmp";
        File.WriteAllText(tmp, json, Encoding.UTF8);
        File.Move(tmp, _filePath, overwrite: true);
    }
}
