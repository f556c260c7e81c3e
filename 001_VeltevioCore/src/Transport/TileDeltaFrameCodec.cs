/*
 * Builds and parses the binary packets of a screen-streaming link. These are TDF2 frames made of
 * JPEG dirty tiles, relay packets that wrap an encrypted payload behind a session id and token,
 * 24-byte frame acknowledgements, 6-byte cursor payloads, and UI frame, cursor and mouse-move
 * packets. Each tagged packet starts with three ASCII letters and a version byte, and every
 * multi-byte field is big-endian. Coordinates travel as fractions from 0 to 1, scaled to 16 bits
 * by EncodeNormalizedUInt16 and read back by DecodeNormalizedUInt16. PackTdf2 and TryUnpackTdf2
 * share one 34-byte header layout, and each unpacker returns false on a malformed packet instead
 * of throwing.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text;
using Veltevio.Core;
namespace Veltevio.Core.Transport;

public static class TileDeltaFrameCodec
{
    public const int DefaultTileSize = 64;
    /// <summary>
    /// The TDF2 header holds the 4-byte tag and version, flags, monitor, an 8-byte sequence, 2-byte
    /// width and height, an 8-byte capture time, 2-byte cursor x and y, a quality byte, reserved
    /// byte 31 and a 2-byte tile count. The first tile header starts at this offset.
    /// </summary>
    public const int HeaderBytes = 34;

    /// <summary>
    /// Quadrant merge: folds dirty tiles into at most one bounding rectangle per screen quadrant.
    /// </summary>
    private static List<DirtyTileRegion> CoalesceByQuadrants(List<DirtyTileRegion> input, int width, int height)
    {
        // A tile is assigned to the quadrant that holds its centre, so a tile that straddles a
        // midline lands in one quadrant only, and that quadrant's rectangle can then reach past
        // the midline.
        int midX = width / 2;
        int midY = height / 2;

        // Bounds are indexed 0 top-left, 1 top-right, 2 bottom-left and 3 bottom-right. Minimums
        // start at int.MaxValue and maximums at 0, so the first tile in a quadrant sets all four
        // bounds.
        Span<int> minX = stackalloc int[4] { int.MaxValue, int.MaxValue, int.MaxValue, int.MaxValue };
        Span<int> minY = stackalloc int[4] { int.MaxValue, int.MaxValue, int.MaxValue, int.MaxValue };
        Span<int> maxX = stackalloc int[4] { 0, 0, 0, 0 };
        Span<int> maxY = stackalloc int[4] { 0, 0, 0, 0 };

        foreach (var t in input)
        {
            // Integer division gives the centre. A tile at x 1000 that is 64 wide has its centre
            // at 1032.
            int cx = t.X + (t.Width / 2);
            int cy = t.Y + (t.Height / 2);
            // For example, at 1920x1080 the midpoints are 960 and 540, so a centre of (1032, 132)
            // gives q = 0 + 1 = 1, which is top-right.
            int q = (cy >= midY ? 2 : 0) + (cx >= midX ? 1 : 0);
            if (t.X < minX[q]) minX[q] = t.X;
            if (t.Y < minY[q]) minY[q] = t.Y;
            if (t.X + t.Width > maxX[q]) maxX[q] = t.X + t.Width;
            if (t.Y + t.Height > maxY[q]) maxY[q] = t.Y + t.Height;
        }

        var result = new List<DirtyTileRegion>(4);
        for (int q = 0; q < 4; q++)
        {
            // A quadrant that received no tile still has min MaxValue and max 0, so this test
            // fails and it adds no region. The result holds 0 to 4 rectangles.
            if (minX[q] < maxX[q] && minY[q] < maxY[q])
                result.Add(new DirtyTileRegion(minX[q], minY[q], maxX[q] - minX[q], maxY[q] - minY[q]));
        }
        // The regions come out in quadrant order rather than input order, and each rectangle can
        // cover unchanged pixels between the tiles it absorbed.
        return result;
    }

    /// <summary>
    /// Maximum number of merged dirty tiles.
    /// </summary>
    private const int MaxMergedTiles = 24;

    public static bool TryUnpackTdf2(
        ReadOnlySpan<byte> packet,
        out UnpackedTdf2Frame unpacked)
    {
        // unpacked stays default on every path that returns false.
        unpacked = default;
        // The packet must reach the full header length and carry the 'TDF' tag with version 2
        // before any field is read.
        if (packet.Length < HeaderBytes || packet[0] != (byte)'T' || packet[1] != (byte)'D' || packet[2] != (byte)'F' || packet[3] != 2)
            return false;

        // Bit 0 marks a keyframe and bit 1 a visible cursor; the other bits are not read.
        byte flags = packet[4];
        bool isKeyframe = (flags & 1) != 0;
        bool cursorVisible = (flags & 2) != 0;
        int monitorIndex = packet[5];
        long sequence = BinaryPrimitives.ReadInt64BigEndian(packet.Slice(6, 8));
        int width = BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(14, 2));
        int height = BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(16, 2));
        long capturedAtUnixMs = BinaryPrimitives.ReadInt64BigEndian(packet.Slice(18, 8));
        double cursorX = DecodeNormalizedUInt16(BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(26, 2)));
        double cursorY = DecodeNormalizedUInt16(BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(28, 2)));
        // Byte 1 and any unknown value map to "balanced", which matches the default PackTdf2
        // writes for unknown profile names. The reserved byte 31 is not read.
        string quality = packet[30] switch
        {
            3 => "ultra",
            2 => "best",
            0 => "fast",
            _ => "balanced"
        };
        int tileCount = BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(32, 2));

        // A header with a width or height outside 1..16384, or more than 256 tiles, rejects the
        // whole packet before any tile is allocated.
        if (width <= 0 || width > 16384 || height <= 0 || height > 16384 || tileCount < 0 || tileCount > 256)
            return false;

        var tiles = new EncodedDirtyTile[tileCount];
        int offset = HeaderBytes;
        for (int i = 0; i < tileCount; i++)
        {
            // Each tile starts with a 12-byte header: x, y, width and height as u16, then the JPEG
            // length as an i32.
            if (packet.Length - offset < 12) return false;
            ushort x = BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(offset, 2));
            ushort y = BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(offset + 2, 2));
            ushort tileWidth = BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(offset + 4, 2));
            ushort tileHeight = BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(offset + 6, 2));
            int dataLength = BinaryPrimitives.ReadInt32BigEndian(packet.Slice(offset + 8, 4));
            // The tile must be non-empty and lie inside the frame. At width 1920, a tile at x 1900
            // that is 64 wide ends at 1964 and is rejected. The ushort sums are computed as int,
            // so they cannot wrap.
            if (tileWidth == 0 || tileHeight == 0 || x + tileWidth > width || y + tileHeight > height) return false;
            // The length is compared with the bytes that remain instead of adding it to the
            // offset, so a huge or negative i32 length cannot overflow the check.
            if (dataLength <= 0 || dataLength > packet.Length - offset - 12) return false;
            // ToArray copies the JPEG bytes, so the decoded tiles stay valid after the caller
            // reuses the packet buffer.
            byte[] data = packet.Slice(offset + 12, dataLength).ToArray();
            tiles[i] = new EncodedDirtyTile(x, y, tileWidth, tileHeight, data);
            offset += 12 + dataLength;
        }

        // Any bytes left over after the last declared tile make the frame invalid, so the declared
        // and actual sizes must match exactly.
        if (offset != packet.Length) return false;

        unpacked = new UnpackedTdf2Frame(isKeyframe, cursorVisible, monitorIndex, sequence, width, height, capturedAtUnixMs, cursorX, cursorY, quality, tiles);
        return true;
    }

    /// <summary>
    /// Layout: 'TRB', version 1, channel code, session length, token length, session ASCII, token
    /// ASCII, then the encrypted payload to the end.
    /// </summary>
    public static byte[] PackBinaryRelayPacket(
        byte channelCode,
        string sessionId,
        string sessionToken,
        ReadOnlySpan<byte> encryptedPayload)
    {
        byte[] sessionBytes = Encoding.ASCII.GetBytes(sessionId);
        byte[] tokenBytes = Encoding.ASCII.GetBytes(sessionToken);
        // Each length must fit in its single length byte, so the session id is limited to 1..80
        // bytes and the token to 1..128. Encoding.ASCII turns non-ASCII characters into '?' before
        // the lengths are measured.
        if (sessionBytes.Length == 0 || sessionBytes.Length > 80)
            throw new ArgumentOutOfRangeException(nameof(sessionId));
        if (tokenBytes.Length == 0 || tokenBytes.Length > 128)
            throw new ArgumentOutOfRangeException(nameof(sessionToken));

        // An 8-byte session, a 32-byte token and a 100-byte payload give 7 + 8 + 32 + 100 = 147
        // bytes.
        var packet = new byte[7 + sessionBytes.Length + tokenBytes.Length + encryptedPayload.Length];
        packet[0] = (byte)'T';
        packet[1] = (byte)'R';
        packet[2] = (byte)'B';
        packet[3] = 1;
        packet[4] = channelCode;
        packet[5] = (byte)sessionBytes.Length;
        packet[6] = (byte)tokenBytes.Length;
        sessionBytes.CopyTo(packet.AsSpan(7, sessionBytes.Length));
        tokenBytes.CopyTo(packet.AsSpan(7 + sessionBytes.Length, tokenBytes.Length));
        encryptedPayload.CopyTo(packet.AsSpan(7 + sessionBytes.Length + tokenBytes.Length));
        return packet;
    }

    public static bool TryUnpackBinaryRelayHeader(
        ReadOnlySpan<byte> packet,
        out byte channelCode,
        out string sessionId,
        out ReadOnlySpan<byte> tokenAsciiBytes,
        out ReadOnlySpan<byte> encryptedPayload)
    {
        channelCode = 0;
        sessionId = string.Empty;
        tokenAsciiBytes = default;
        encryptedPayload = default;
        // Ten bytes is the smallest valid packet: the 7-byte fixed part plus at least one byte
        // each of session, token and payload.
        if (packet.Length < 10 || packet[0] != (byte)'T' || packet[1] != (byte)'R' || packet[2] != (byte)'B' || packet[3] != 1)
            return false;

        channelCode = packet[4];
        int sessionLength = packet[5];
        int tokenLength = packet[6];
        int payloadOffset = 7 + sessionLength + tokenLength;
        // Using <= rejects an empty payload as well as lengths that run past the packet. With
        // session 8 and token 32, payloadOffset is 47, so at least 48 bytes are needed.
        if (sessionLength == 0 || tokenLength == 0 || packet.Length <= payloadOffset)
            return false;

        sessionId = Encoding.ASCII.GetString(packet.Slice(7, sessionLength));
        // The token and payload are slices of the caller's buffer, not copies, so they are valid
        // only while that buffer is unchanged.
        tokenAsciiBytes = packet.Slice(7 + sessionLength, tokenLength);
        encryptedPayload = packet.Slice(payloadOffset);
        return true;
    }

    /// <summary>
    /// The ack is three big-endian int64 values: sequence, capture time and viewer receive time.
    /// TryUnpackBinaryFrameAck accepts exactly this 24-byte length.
    /// </summary>
    public static byte[] PackBinaryFrameAck(long sequence, long capturedAtUnixMs, long viewerReceivedUnixMs)
    {
        var payload = new byte[24];
        BinaryPrimitives.WriteInt64BigEndian(payload.AsSpan(0, 8), sequence);
        BinaryPrimitives.WriteInt64BigEndian(payload.AsSpan(8, 8), capturedAtUnixMs);
        BinaryPrimitives.WriteInt64BigEndian(payload.AsSpan(16, 8), viewerReceivedUnixMs);
        return payload;
    }

    public static bool TryUnpackBinaryFrameAck(
        ReadOnlySpan<byte> payload,
        out long sequence,
        out long capturedAtUnixMs,
        out long viewerReceivedUnixMs)
    {
        sequence = 0;
        capturedAtUnixMs = 0;
        viewerReceivedUnixMs = 0;
        if (payload.Length != 24) return false;
        sequence = BinaryPrimitives.ReadInt64BigEndian(payload.Slice(0, 8));
        capturedAtUnixMs = BinaryPrimitives.ReadInt64BigEndian(payload.Slice(8, 8));
        viewerReceivedUnixMs = BinaryPrimitives.ReadInt64BigEndian(payload.Slice(16, 8));
        return true;
    }

    /// <summary>
    /// Packs a TDF2 cursor payload (6 bytes).
    /// Layout: [monitorIndex:1][visible:1][normX_u16:2BE][normY_u16:2BE]
    /// </summary>
    public static byte[] PackCursorPacket(int monitorIndex, bool visible, double normX, double normY)
    {
        var payload = new byte[6];
        // The monitor index is clamped into one byte, so -1 becomes 0 and 300 becomes 255.
        payload[0] = (byte)Math.Clamp(monitorIndex, 0, 255);
        payload[1] = visible ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(2, 2), EncodeNormalizedUInt16(normX));
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(4, 2), EncodeNormalizedUInt16(normY));
        return payload;
    }

    /// <summary>
    /// Tries to read a 6-byte TDF2 cursor payload.
    /// </summary>
    public static bool TryUnpackCursorPacket(
        ReadOnlySpan<byte> payload,
        out int monitorIndex,
        out bool visible,
        out double normX,
        out double normY)
    {
        monitorIndex = 0;
        visible = false;
        normX = 0;
        normY = 0;
        if (payload.Length != 6) return false;
        monitorIndex = payload[0];
        visible = payload[1] != 0;
        normX = DecodeNormalizedUInt16(BinaryPrimitives.ReadUInt16BigEndian(payload.Slice(2, 2)));
        normY = DecodeNormalizedUInt16(BinaryPrimitives.ReadUInt16BigEndian(payload.Slice(4, 2)));
        return true;
    }

    /// <summary>
    /// Layout: 'UIF', version 1, session length, a direct-P2P flag, fps in tenths as u16, latency
    /// in milliseconds as u16, the session ASCII, then the TDF2 payload to the end.
    /// </summary>
    public static byte[] PackUiBinaryFrame(
        string sessionId,
        bool isDirectP2p,
        double fps,
        int latencyMs,
        ReadOnlySpan<byte> tdf2Payload)
    {
        byte[] sessionBytes = Encoding.ASCII.GetBytes(sessionId);
        var packet = new byte[10 + sessionBytes.Length + tdf2Payload.Length];
        packet[0] = (byte)'U';
        packet[1] = (byte)'I';
        packet[2] = (byte)'F';
        packet[3] = 1;
        packet[4] = (byte)sessionBytes.Length;
        packet[5] = isDirectP2p ? (byte)1 : (byte)0;
        // Fps is sent in tenths: 29.97 becomes 299.7, which rounds to 300. Clamping makes negative
        // rates 0, and rates above 6553.5 saturate at 65535.
        ushort fpsTenths = (ushort)Math.Clamp((int)Math.Round(fps * 10d), 0, 65535);
        ushort latency = (ushort)Math.Clamp(latencyMs, 0, 65535);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(6, 2), fpsTenths);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(8, 2), latency);
        sessionBytes.CopyTo(packet.AsSpan(10, sessionBytes.Length));
        tdf2Payload.CopyTo(packet.AsSpan(10 + sessionBytes.Length));
        return packet;
    }

    public static byte[] PackUiBinaryCursor(
        string sessionId,
        int monitorIndex,
        bool visible,
        double normX,
        double normY)
    {
        byte[] sessionBytes = Encoding.ASCII.GetBytes(sessionId);
        // There are 11 fixed bytes: tag and version, session length, monitor, visible flag, and
        // u16 x and y. The session id comes last here, unlike the relay packet.
        var packet = new byte[11 + sessionBytes.Length];
        packet[0] = (byte)'U';
        packet[1] = (byte)'I';
        packet[2] = (byte)'C';
        packet[3] = 1;
        packet[4] = (byte)sessionBytes.Length;
        packet[5] = (byte)Math.Clamp(monitorIndex, 0, 255);
        packet[6] = visible ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(7, 2), EncodeNormalizedUInt16(normX));
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(9, 2), EncodeNormalizedUInt16(normY));
        sessionBytes.CopyTo(packet.AsSpan(11, sessionBytes.Length));
        return packet;
    }

    public static bool TryUnpackUiBinaryMouseMove(
        ReadOnlySpan<byte> packet,
        out string sessionId,
        out int monitorIndex,
        out double normX,
        out double normY)
    {
        sessionId = string.Empty;
        monitorIndex = 0;
        normX = 0;
        normY = 0;
        // UIM has 10 fixed bytes with the session id from byte 10 on. The 11-byte minimum
        // guarantees at least one session byte.
        if (packet.Length < 11 || packet[0] != (byte)'U' || packet[1] != (byte)'I' || packet[2] != (byte)'M' || packet[3] != 1)
            return false;

        int sessionLength = packet[4];
        // The total length must equal 10 plus the declared session length exactly, so a packet
        // that is short or has trailing bytes is rejected.
        if (sessionLength <= 0 || packet.Length != 10 + sessionLength)
            return false;

        monitorIndex = packet[5];
        normX = DecodeNormalizedUInt16(BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(6, 2)));
        normY = DecodeNormalizedUInt16(BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(8, 2)));
        sessionId = Encoding.ASCII.GetString(packet.Slice(10, sessionLength));
        return true;
    }

    public static ushort EncodeNormalizedUInt16(double value)
    {
        // NaN and infinities encode as 0. Other values are clamped to 0..1, scaled by 65535 and
        // rounded to even. For example, 0.5 gives 32767.5, which becomes 32768 and decodes to
        // about 0.500008.
        if (!double.IsFinite(value)) return 0;
        return (ushort)Math.Clamp((int)Math.Round(Math.Clamp(value, 0d, 1d) * 65535d), 0, 65535);
    }

    /// <summary>
    /// The endpoints come back exactly: 0 gives 0.0 and 65535 gives 1.0.
    /// </summary>
    public static double DecodeNormalizedUInt16(ushort raw) => raw / 65535d;

    /// <summary>
    /// Packs a TDF2 frame: the exact inverse of <see cref="TryUnpackTdf2"/>, with the same 34-byte
    /// header, quality byte 0 fast, 1 balanced, 2 best, 3 ultra (other names become 1) and byte 31
    /// set to 0, then each tile's 12-byte header and JPEG bytes.
    /// </summary>
    public static byte[] PackTdf2(
        bool isKeyframe,
        bool cursorVisible,
        int monitorIndex,
        long sequence,
        int width,
        int height,
        long capturedAtUnixMs,
        double cursorX,
        double cursorY,
        string qualityProfile,
        EncodedDirtyTile[] tiles)
    {
        // The first pass sums the header and every tile's 12 bytes plus its JPEG length, so the
        // packet is allocated once at its exact size.
        int length = HeaderBytes;
        foreach (var tile in tiles)
        {
            length += 12 + tile.JpegBytes.Length;
        }

        var packet = new byte[length];
        packet[0] = (byte)'T';
        packet[1] = (byte)'D';
        packet[2] = (byte)'F';
        packet[3] = 2;
        packet[4] = (byte)((isKeyframe ? 1 : 0) | (cursorVisible ? 2 : 0));
        packet[5] = (byte)Math.Clamp(monitorIndex, 0, 255);
        BinaryPrimitives.WriteInt64BigEndian(packet.AsSpan(6, 8), sequence);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(14, 2), (ushort)width);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(16, 2), (ushort)height);
        BinaryPrimitives.WriteInt64BigEndian(packet.AsSpan(18, 8), capturedAtUnixMs);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(26, 2), EncodeNormalizedUInt16(cursorX));
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(28, 2), EncodeNormalizedUInt16(cursorY));
        packet[30] = qualityProfile switch
        {
            "fast" => 0,
            "best" => 2,
            "ultra" => 3,
            _ => 1
        };
        packet[31] = 0;
        // The count is written as a u16, but TryUnpackTdf2 rejects frames with more than 256
        // tiles.
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(32, 2), (ushort)tiles.Length);

        int offset = HeaderBytes;
        foreach (var tile in tiles)
        {
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(offset, 2), tile.X);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(offset + 2, 2), tile.Y);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(offset + 4, 2), tile.Width);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(offset + 6, 2), tile.Height);
            BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(offset + 8, 4), tile.JpegBytes.Length);
            // Because the buffer is sized exactly, the last tile's bytes end at the end of the
            // packet, which is the condition the unpacker's final length check requires.
            tile.JpegBytes.CopyTo(packet.AsSpan(offset + 12));
            offset += 12 + tile.JpegBytes.Length;
        }

        return packet;
    }

    /// <summary>
    /// Returns the dirty tiles as they are while there are at most 24 of them; more are folded into
    /// at most one rectangle per screen quadrant, which keeps a frame far below the 256-tile limit.
    /// </summary>
    public static List<DirtyTileRegion> MergeDirtyTiles(List<DirtyTileRegion> tiles, int width, int height)
        => tiles.Count <= MaxMergedTiles ? tiles : CoalesceByQuadrants(tiles, width, height);
}
