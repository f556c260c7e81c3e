/*
 * Immutable invite record carrying invite and target ids, the sender's id, alias and display name,
 * an optional message, the requested mode and a Unix-millisecond timestamp.
 */
namespace Veltevio.Core.Protocol;

public sealed record SessionInvitePayload(
    string InviteId,
    string Target,
    string SenderId,
    string SenderAlias,
    string SenderDisplayName,
    string? Message,
    string RequestedMode,
    long TimestampUnixMs);
