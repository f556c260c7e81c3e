namespace Veltevio.Core.Protocol;

/// <summary>
/// Host to viewer notification that a request reached it.
/// </summary>
public sealed record SessionIncomingPayload(
    string RequestId,
    string ViewerId,
    string ViewerFormattedId,
    string? ViewerAlias,
    string? ViewerDisplayName,
    string ViewerFingerprint,
    string ViewerPublicKeySpki,
    string? ViewerEcdhSpki,
    string RequestedMode,
    string? UnattendedPassword,
    long TimestampUnixMs);
