/*
 * Immutable record of user settings, with a factory that builds a baseline instance.
 */
using Veltevio.Core.Security;

namespace Veltevio.Core.Storage;

public sealed record UserSettingsModel(
    string RelayUrl,
    string DefaultQuality,
    string RosterViewMode,
    SessionPermissions DefaultInteractivePermissions,
    string? UiLanguage = null)
{
    /// <summary>
    /// UiLanguage is left at its null default, and the relay URL comes from WorkspaceStateFile.
    /// </summary>
    public static UserSettingsModel CreateDefaults() => new(
        WorkspaceStateFile.OfficialCloudRelayUrl,
        "balanced",
        "grid",
        SessionPermissions.DefaultInteractive);
}
