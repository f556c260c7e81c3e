using Veltevio.Core.Security;

namespace Veltevio.Core.Protocol;

/// <summary>
/// Host to viewer decision.
/// </summary>
public sealed record SessionDecisionPayload(
    string RequestId,
    bool Approved,
    string? RejectReason,
    string HostId,
    string? HostAlias,
    string? HostDisplayName,
    string HostPublicKeySpki,
    string? HostEcdhSpki,
    SessionPermissions Permissions,
    MonitorDescriptor[] Monitors,
    bool WasUnattended,
    long TimestampUnixMs,
    string Signature);
