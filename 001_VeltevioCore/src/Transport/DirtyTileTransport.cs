using System.IO.Compression;

namespace Veltevio.Core.Transport;
/// <summary>One changed tile rectangle on the capture grid, in pixels.</summary>
public readonly record struct DirtyTileRegion(int X, int Y, int Width, int Height);

/// <summary>JPEG bytes for one tile rectangle on the host capture grid.</summary>
public readonly record struct EncodedDirtyTile(ushort X, ushort Y, ushort Width, ushort Height, byte[] JpegBytes);

/// <summary>Decoded TDF2 payload.</summary>
public readonly record struct UnpackedTdf2Frame(
    bool IsKeyframe,
    bool CursorVisible,
    int MonitorIndex,
    long Sequence,
    int FullWidth,
    int FullHeight,
    long CapturedAtUnixMs,
    double CursorNormX,
    double CursorNormY,
    string QualityProfile,
    EncodedDirtyTile[] Tiles);

/// <summary>
/// Each constant is the one-byte code that marks a binary message's kind; values must stay distinct
/// so ToChannelName maps each to one name.
/// </summary>
public static class BinaryRelayChannels
{
    /// <summary>Screen frame (TDF2).</summary>
    public const byte Tdf2Frame = 0x01;

    /// <summary>
    /// Codes 0x02 to 0x05 name the remaining message kinds.
    /// </summary>
    public const byte FrameAck = 0x02;
    public const byte MouseMove = 0x03;
    public const byte CursorUpdate = 0x04;
    public const byte KeyframeRequest = 0x05;

    /// <summary>
    /// Any code not listed maps to the generic "bin" name rather than throwing, so unknown channel
    /// bytes still get a label.
    /// </summary>
    public static string ToChannelName(byte code) => code switch
    {
        Tdf2Frame => "tdf2",
        FrameAck => "fack",
        MouseMove => "binput",
        CursorUpdate => "cursor",
        KeyframeRequest => "kfreq",
        _ => "bin",
    };
}
