using System.Buffers.Binary;

namespace Veltevio.Core.Audio;

/// <summary>
/// Uncompressed audio packets: a 16-byte header followed by interleaved 16-bit PCM samples.
/// Layout: [sequence:8BE][sampleRate:4BE][channels:2BE][bitsPerSample:2BE, always 16][samples:2LE each].
/// The samples start at an even offset, so a page can read them as an Int16Array directly.
/// </summary>
public static class AudioPacketCodec
{
    public const int HeaderBytes = 16;

    public static byte[] Encode(long sequence, int sampleRate, int channels, ReadOnlySpan<short> samples)
    {
        var packet = new byte[HeaderBytes + samples.Length * 2];
        BinaryPrimitives.WriteInt64BigEndian(packet.AsSpan(0, 8), sequence);
        BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(8, 4), sampleRate);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(12, 2), (ushort)channels);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(14, 2), 16);
        for (int i = 0; i < samples.Length; i++)
            BinaryPrimitives.WriteInt16LittleEndian(packet.AsSpan(HeaderBytes + i * 2, 2), samples[i]);
        return packet;
    }

    /// <summary>
    /// Payload of direct datagram channel 2 (P2pDatagramChannels.Audio): [seq:8BE][encoded packet].
    /// </summary>
    public static byte[] PackP2pAudioDatagram(long seq, byte[] encoded)
    {
        var payload = new byte[8 + encoded.Length];
        BinaryPrimitives.WriteInt64BigEndian(payload.AsSpan(0, 8), seq);
        encoded.CopyTo(payload, 8);
        return payload;
    }

    public static bool TryUnpackP2pAudioDatagram(ReadOnlySpan<byte> payload, out long seq, out byte[] encoded)
    {
        seq = 0;
        encoded = Array.Empty<byte>();
        if (payload.Length < 8 + HeaderBytes) return false;
        seq = BinaryPrimitives.ReadInt64BigEndian(payload.Slice(0, 8));
        encoded = payload.Slice(8).ToArray();
        return true;
    }
}
