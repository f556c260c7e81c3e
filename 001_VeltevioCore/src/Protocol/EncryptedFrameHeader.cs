/*
 * Immutable record holding one frame's sequence number, monitor index, size, capture time, quality
 * profile and JPEG image as Base64 text.
 */
namespace Veltevio.Core.Protocol;

public sealed record EncryptedFrameHeader(
    long Sequence,
    int MonitorIndex,
    int Width,
    int Height,
    long CapturedAtUnixMs,
    string QualityProfile,
    string JpegBase64);
