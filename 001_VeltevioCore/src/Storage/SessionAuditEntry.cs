/*
 * Immutable record of one remote session for auditing: its times and duration, direction, remote
 * and operator identity, unattended flag and notes.
 */
namespace Veltevio.Core.Storage;

/// <summary>
/// Being a record, two entries with identical fields compare equal.
/// </summary>
public sealed record SessionAuditEntry(
    string AuditId,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset EndedAtUtc,
    int DurationSeconds,
    string Direction,
    string RemoteId,
    string RemoteFormattedId,
    string RemoteAlias,
    string RemoteDisplayName,
    string Folder,
    string OperatorName,
    string OperatorDeviceId,
    bool WasUnattended,
    string Notes,
    long UpdatedAtUnixMs);
