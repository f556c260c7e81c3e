/*
 * One audio packet travels as Base64 text with a Unix-millisecond timestamp.
 */
namespace Veltevio.Core.Protocol;

public sealed record AudioChannelMessage(
    string PacketBase64,
    long TimestampUnixMs);
