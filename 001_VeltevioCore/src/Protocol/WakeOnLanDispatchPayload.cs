/*
 * Immutable wake-on-LAN request naming the target device, its MAC address, the broadcast IP, the
 * sender and a Unix-millisecond timestamp.
 */
namespace Veltevio.Core.Protocol;

public sealed record WakeOnLanDispatchPayload(
    string TargetDeviceId,
    string MacAddress,
    string BroadcastIp,
    string SenderId,
    long TimestampUnixMs);
