/*
 * Immutable record of a wake-on-LAN reply: the MAC address, how many peers relayed it, and a
 * Unix-millisecond timestamp.
 */
namespace Veltevio.Core.Protocol;

public sealed record WakeOnLanAckPayload(
    string MacAddress,
    int RelayedPeersCount,
    long TimestampUnixMs);
