/*
 * Immutable records for session handshake and lifetime messages: acceptance with peer identity,
 * keys, permissions and monitors; rejection or cancellation keyed by request id; permission
 * updates; per-channel encrypted traffic; and close.
 */
using System.Text.Json.Serialization;
using Veltevio.Core.Security;

namespace Veltevio.Core.Protocol;

/// <summary>
/// Links the request id to the new session id; PeerOsDescription comes last with a null default, so
/// callers may leave it out.
/// </summary>
public sealed record SessionEstablishedPayload(
    string SessionId,
    string RequestId,
    string SessionToken,               // assigned by host on accept
    string Role,                       // "viewer" | "host"
    string PeerId,
    string PeerFormattedId,
    string? PeerAlias,
    string PeerDisplayName,
    string PeerFingerprint,
    string PeerPublicKeySpki,
    string PeerEcdhSpki,
    string InitialMode,
    SessionPermissions Permissions,
    MonitorDescriptor[] Monitors,
    bool WasUnattended,
    string? PeerOsDescription = null);

public sealed record SessionRejectedPayload(
    string RequestId,
    string Reason);

public sealed record SessionCancelPayload(
    string RequestId,
    string? Reason = null);

public sealed record PermissionsUpdatePayload(
    string SessionId,
    SessionPermissions Permissions);

/// <summary>
/// The ciphertext is carried as a base64 string, sent alongside both the session id and the session
/// token.
/// </summary>
public sealed record SessionEncryptedPayload(
    string SessionId,
    string SessionToken,
    string Channel,                    // control|video|audio|input
    string EncryptedBase64);

public sealed record SessionClosePayload(
    string SessionId,
    string? Reason);
