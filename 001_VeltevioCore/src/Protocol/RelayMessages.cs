/*
 * Records carried as envelope payloads: host registration and its acknowledgement, peer lookup
 * requests with presence answers, and monitor layout.
 */
namespace Veltevio.Core.Protocol;

public sealed record MonitorDescriptor(
    int Index,
    string Name,
    int X,
    int Y,
    int Width,
    int Height,
    bool IsPrimary);

public sealed record RegisterHostPayload(
    string Id,
    string Alias,
    string DisplayName,
    string OsDescription,
    string PublicKeySpki,
    long TimestampUnixMs,
    string Signature);

public sealed record RegisteredAckPayload(
    string Id,
    string FormattedId,
    string Alias,
    int OnlineCount);

/// <summary>
/// When sent through RelayEnvelope.Create, property names are written in camelCase, so Targets
/// becomes targets in the JSON.
/// </summary>
public sealed record LookupPeersPayload(string[] Targets);

public sealed record PeerPresenceItem(
    string Query,
    string Id,
    string Alias,
    string DisplayName,
    string OsDescription,
    bool Online);

public sealed record PeerPresenceResponsePayload(PeerPresenceItem[] Peers);
