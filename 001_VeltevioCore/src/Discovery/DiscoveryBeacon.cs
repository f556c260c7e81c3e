/*
 * Payload of each discovery datagram, serialized to JSON, tagged with a magic string and the
 * sender's timestamp.
 */
namespace Veltevio.Core.Discovery;

public sealed record DiscoveryBeacon(
    string Magic,
    string Id,
    string Alias,
    string DisplayName,
    string OsDescription,
    int RelayPort,
    long TimestampUnixMs,
    string? MacAddress = null);
