/*
 * Read-only struct record holding one frame's metadata and JPEG bytes; equality compares the byte
 * array by reference, not by its contents.
 */
namespace Veltevio.Core.Transport;

public readonly record struct UnpackedBinaryFrame(
    long Sequence,
    int MonitorIndex,
    int Width,
    int Height,
    long CapturedAtUnixMs,
    string QualityProfile,
    byte[] JpegBytes);
