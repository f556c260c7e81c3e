/*
 * Immutable team vault configuration; its defaults give a disabled vault that shares saved
 * passwords and has no recorded sync.
 */
namespace Veltevio.Core.Storage;

public sealed record TeamVaultSettings(
    bool Enabled = false,
    string VaultName = "Team JIT",
    bool ShareSavedPasswords = true,
    string VaultId = "",
    long LastRevision = 0,
    DateTimeOffset? LastSyncedUtc = null,
    string? LastSyncError = null);
