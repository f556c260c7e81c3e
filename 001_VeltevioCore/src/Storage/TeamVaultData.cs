/*
 * Immutable records: a vault document listing contacts, deleted contact IDs, folders, tunnel
 * presets, audit entries and shared credentials, and an envelope carrying a revision and Base64
 * ciphertext.
 */
namespace Veltevio.Core.Storage;

public sealed record TeamVaultDocument(
    int SchemaVersion,
    string VaultName,
    long UpdatedAtUnixMs,
    string UpdatedByDevice,
    AddressBookContact[] Contacts,
    string[] DeletedContactIds,
    string[] Folders,
    SavedTunnelPreset[] TunnelPresets,
    SessionAuditEntry[] AuditEntries,
    TeamSharedCredential[] SharedCredentials);

public sealed record TeamVaultEnvelope(
    string VaultId,
    long Revision,
    long UpdatedAtUnixMs,
    string CiphertextBase64);
