/*
 * Holds mutable workspace state: every collection property starts empty and settings start from
 * defaults, so a new instance, or one read from JSON that omits a property, keeps those initial
 * values.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Veltevio.Core.Storage;

#nullable enable

public sealed class WorkspaceStateFile
{
    public const string OfficialCloudRelayUrl = "wss://relay.example/veltevio/ws";
    public const string LegacySslipRelayUrl = "wss://veltevio.legacy-relay.example/ws";

    public HashSet<string> Favorites { get; set; } = [];

    public List<RecentSessionEntry> RecentSessions { get; set; } = [];

    public List<AddressBookContact> Contacts { get; set; } = [];

    /// <summary>
    /// Being a set, adding an ID already present leaves a single entry.
    /// </summary>
    public HashSet<string> DeletedContactIds { get; set; } = [];

    public List<string> Folders { get; set; } = [];

    public List<SavedTunnelPreset> TunnelPresets { get; set; } = [];

    public List<SessionAuditEntry> AuditEntries { get; set; } = [];

    public TeamVaultSettings TeamVault { get; set; } = new();

    public UserSettingsModel Settings { get; set; } = UserSettingsModel.CreateDefaults();
}
