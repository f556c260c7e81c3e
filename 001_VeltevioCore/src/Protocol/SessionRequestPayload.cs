namespace Veltevio.Core.Protocol;

/// <summary>
/// Viewer to host request asking for access.
/// </summary>
public sealed record SessionRequestPayload(
    string RequestId,
    string Target,
    string ViewerId,
    string? ViewerAlias,
    string? ViewerDisplayName,
    string ViewerPublicKeySpki,
    string? ViewerEcdhSpki,
    string RequestedMode,
    string? UnattendedPassword,
    long TimestampUnixMs,
    string Signature);
