using System.Security.Cryptography;
using System.Text.Json;

namespace Veltevio.Core.Transport;

/// <summary>
/// Routing byte at the start of UDP datagrams for internal application channels.
/// </summary>
public static class P2pDatagramChannels
{
    /// <summary>
    /// Tag values must stay distinct and agree on both peers, since the receiver routes each
    /// datagram by this first byte alone.
    /// </summary>
    public const byte MouseMove = 1;
    public const byte Audio = 2;
    public const byte FrameAck = 3;
    public const byte CursorPos = 4;
    /// <summary>Keyframe request.</summary>
    public const byte KeyframeReq = 5;
}
