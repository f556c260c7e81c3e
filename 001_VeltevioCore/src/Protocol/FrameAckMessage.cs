/*
 * Immutable record pairing a frame's sequence and capture time with the viewer's receipt time,
 * both in Unix milliseconds.
 */
namespace Veltevio.Core.Protocol;

public sealed record FrameAckMessage(
    long Sequence,
    long CapturedAtUnixMs,
    long ViewerReceivedUnixMs);
