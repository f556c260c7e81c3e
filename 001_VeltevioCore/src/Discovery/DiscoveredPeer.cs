/*
 * Describes a peer seen on the local network: its identity, sender IP address, relay port, local
 * last-seen time and an optional MAC address.
 */
namespace Veltevio.Core.Discovery;

public sealed record DiscoveredPeer(
    string Id,
    string FormattedId,
    string Alias,
    string DisplayName,
    string OsDescription,
    string IpAddress,
    int RelayPort,
    DateTimeOffset LastSeenUtc,
    string? MacAddress = null);
