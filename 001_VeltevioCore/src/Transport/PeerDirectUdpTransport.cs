using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Veltevio.Core.Protocol;
using Veltevio.Core.Security;

namespace Veltevio.Core.Transport;

/// <summary>
/// Direct UDP path between the two peers of a session. Every datagram is sealed with the session key
/// (<see cref="SessionCipher.EncryptP2pPacket"/>) and its plaintext starts with a routing byte: the
/// application channels of <see cref="P2pDatagramChannels"/> or the internal tags below (probe,
/// probe reply, frame fragment). The path becomes active when an authenticated probe sent to one of
/// the peer's candidates comes back, and drops when the peer stays silent.
/// </summary>
public sealed class PeerDirectUdpTransport : IDisposable
{
    private const byte TagPing = 0xF0;
    private const byte TagPong = 0xF1;
    private const byte TagFragment = 0xF2;

    /// <summary>Fragment plaintext: [tag][frameId u32 BE][index u16 BE][count u16 BE][data].</summary>
    private const int FragmentHeaderBytes = 9;

    /// <summary>Fragment data size, so a sealed datagram stays well under a 1500-byte MTU.</summary>
    private const int FragmentDataBytes = 1200;

    /// <summary>Legacy JPEG frame header: magic "VBF",1, seq, monitor, width, height, capturedAt, quality length.</summary>
    private const int BinaryFrameHeaderBytes = 33;

    private static readonly TimeSpan ProbeInterval = TimeSpan.FromMilliseconds(200);
    private static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan SilenceLimit = TimeSpan.FromSeconds(5);

    private readonly SessionCipher _cipher;
    private readonly IPEndPoint _localEndPoint;
    private readonly bool _relayIsLoopback;
    private readonly CancellationTokenSource _life = new();
    private readonly TaskCompletionSource _activated = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object _gate = new();
    private readonly List<IPEndPoint> _remoteCandidates = new();
    private Socket? _socket;
    private volatile IPEndPoint? _peer;
    private IPEndPoint? _lastPeer;
    private volatile bool _probing;
    private volatile int _pacingBytesPerMs = 25_000;
    private bool _disposed;
    private long _lastHeardTicks;
    private uint _txFrameId;

    // Reassembly state, touched only by the receive loop.
    private uint _rxClosedFrameId;
    private uint _rxFrameId;
    private byte[][]? _rxParts;
    private int _rxReceived;

    /// <param name="cipher">Session cipher shared with the peer.</param>
    /// <param name="localEndPoint">Local endpoint to bind; null binds every IPv4 address on a free port.</param>
    /// <param name="relayIsLoopback">The relay is on this machine: loopback candidates are offered and accepted.</param>
    public PeerDirectUdpTransport(SessionCipher cipher, IPEndPoint? localEndPoint, bool relayIsLoopback)
    {
        _cipher = cipher;
        _localEndPoint = localEndPoint ?? new IPEndPoint(IPAddress.Any, 0);
        _relayIsLoopback = relayIsLoopback;
        LocalSessionNonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    }

    /// <summary>Raised with true when the direct path is verified, with false when the peer went silent.</summary>
    public event Action<bool>? DirectStateChanged;

    /// <summary>A complete frame, reassembled from its fragments.</summary>
    public event Action<byte[]>? FrameReceived;

    /// <summary>An application datagram: routing byte and payload.</summary>
    public event Action<byte, byte[]>? DatagramReceived;

    /// <summary>Raised on the receiving side when a frame lost one or more fragments.</summary>
    public event Action? PacketLossDetected;

    public bool IsDirectActive => _peer is not null;

    /// <summary>Round-trip time of the probes in milliseconds, smoothed; 0 until measured.</summary>
    public double SmoothedRttMs { get; private set; }

    /// <summary>Identifies this side's candidate offer, so a reflected offer is ignored.</summary>
    public string LocalSessionNonce { get; }

    /// <summary>
    /// Binds the socket and probes the peer's candidates until the direct path is active or the
    /// token is cancelled; cancellation ends probing quietly and the session stays on the relay.
    /// </summary>
    public async Task StartAsync(CancellationToken ct)
    {
        EnsureBound();
        _probing = true;
        try
        {
            await _activated.Task.WaitAsync(ct);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _probing = false;
        }
    }

    /// <summary>
    /// Host candidates: the bound port on this machine's IPv4 addresses, plus loopback when the relay
    /// is on loopback. No reflexive candidate is gathered: the relay runs no UDP reflector.
    /// </summary>
    public Task<List<P2pEndpointCandidate>> GatherCandidatesAsync(Uri? relayUri, int? relayPort, string sessionId, string sessionToken, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var port = ((IPEndPoint)EnsureBound().LocalEndPoint!).Port;
        List<IPAddress> addresses = !_localEndPoint.Address.Equals(IPAddress.Any)
            ? [_localEndPoint.Address]
            : NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus != OperationalStatus.Down)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses.Select(u => u.Address))
                .Append(IPAddress.Loopback)
                .ToList();
        var result = new List<P2pEndpointCandidate>();
        foreach (var address in addresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork).Distinct())
        {
            var loopback = IPAddress.IsLoopback(address);
            if (!loopback || _relayIsLoopback)
            {
                result.Add(new P2pEndpointCandidate(address.ToString(), port, "host", loopback ? 120 : 100));
            }
        }

        return Task.FromResult(result);
    }

    /// <summary>Takes the peer's candidates (channel "p2p"); they are probed while StartAsync runs.</summary>
    public void AddRemoteCandidates(P2pCandidateOfferMessage offer)
    {
        if (offer.SessionNonce == LocalSessionNonce)
        {
            return;
        }

        lock (_gate)
        {
            foreach (var candidate in offer.Candidates ?? [])
            {
                if (IPAddress.TryParse(candidate.Address, out var address) &&
                    address.AddressFamily == _localEndPoint.AddressFamily &&
                    candidate.Port is > 0 and <= 65535 &&
                    (_relayIsLoopback || !IPAddress.IsLoopback(address)))
                {
                    var endPoint = new IPEndPoint(address, candidate.Port);
                    if (!_remoteCandidates.Contains(endPoint))
                    {
                        _remoteCandidates.Add(endPoint);
                    }
                }
            }
        }
    }

    /// <summary>Sends [channel][payload] to the peer; false when the direct path is down or the send fails.</summary>
    public bool TrySendDatagram(byte channel, byte[] payload)
    {
        var peer = _peer;
        if (peer is null)
        {
            return false;
        }

        var plain = new byte[1 + payload.Length];
        plain[0] = channel;
        payload.CopyTo(plain, 1);
        return SendSealed(peer, plain);
    }

    /// <summary>
    /// Splits the frame into fragments and sends them paced to the rate set by the quality profile.
    /// Frames must be sent one after another: the receiver counts a frame as lost once a newer one
    /// starts. False means the caller falls back to the relay.
    /// </summary>
    public async Task<bool> TrySendFramePacedAsync(byte[] frame, CancellationToken ct)
    {
        var count = (frame.Length + FragmentDataBytes - 1) / FragmentDataBytes;
        if (_peer is null || count == 0 || count > ushort.MaxValue)
        {
            return false;
        }

        var frameId = Interlocked.Increment(ref _txFrameId);
        var started = Stopwatch.GetTimestamp();
        var plain = new byte[FragmentHeaderBytes + FragmentDataBytes];
        plain[0] = TagFragment;
        BinaryPrimitives.WriteUInt32BigEndian(plain.AsSpan(1), frameId);
        BinaryPrimitives.WriteUInt16BigEndian(plain.AsSpan(7), (ushort)count);
        for (var i = 0; i < count; i++)
        {
            var peer = _peer;
            if (peer is null)
            {
                return false;
            }

            var data = frame.AsSpan(i * FragmentDataBytes, Math.Min(FragmentDataBytes, frame.Length - i * FragmentDataBytes));
            BinaryPrimitives.WriteUInt16BigEndian(plain.AsSpan(5), (ushort)i);
            data.CopyTo(plain.AsSpan(FragmentHeaderBytes));
            if (!SendSealed(peer, plain.AsSpan(0, FragmentHeaderBytes + data.Length)))
            {
                return false;
            }

            // Every 16 fragments, wait when ahead of the pacing rate.
            var aheadMs = (i + 1) * FragmentDataBytes / (double)_pacingBytesPerMs - Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            if ((i + 1) % 16 == 0 && i + 1 < count && aheadMs >= 1)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(aheadMs), ct);
            }
        }

        return true;
    }

    /// <summary>Pacing rate: 50 MB/s for the larger best and ultra frames, 25 MB/s otherwise.</summary>
    public void UpdateQualityProfile(string profile) => _pacingBytesPerMs = profile is "best" or "ultra" ? 50_000 : 25_000;

    /// <summary>
    /// Legacy JPEG frame for the direct path. Layout (big-endian): 'V','B','F',1 | seq i64 | monitor
    /// i32 | width i32 | height i32 | capturedAt i64 | quality length u8 | quality UTF-8 | JPEG. It
    /// never starts with the TDF2 magic.
    /// </summary>
    public static byte[] PackBinaryFrame(long seq, int monitorIndex, int width, int height, long capturedAtUnixMs, string qualityProfile, byte[] jpegBytes)
    {
        var quality = Encoding.UTF8.GetBytes(qualityProfile ?? string.Empty);
        if (quality.Length > 255)
        {
            throw new ArgumentException("Profilo di qualità troppo lungo.", nameof(qualityProfile));
        }

        var packet = new byte[BinaryFrameHeaderBytes + quality.Length + jpegBytes.Length];
        "VBF"u8.CopyTo(packet);
        packet[3] = 1;
        BinaryPrimitives.WriteInt64BigEndian(packet.AsSpan(4), seq);
        BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(12), monitorIndex);
        BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(16), width);
        BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(20), height);
        BinaryPrimitives.WriteInt64BigEndian(packet.AsSpan(24), capturedAtUnixMs);
        packet[32] = (byte)quality.Length;
        quality.CopyTo(packet, BinaryFrameHeaderBytes);
        jpegBytes.CopyTo(packet, BinaryFrameHeaderBytes + quality.Length);
        return packet;
    }

    public static bool TryUnpackBinaryFrame(byte[] raw, out UnpackedBinaryFrame frame)
    {
        frame = default;
        if (raw.Length < BinaryFrameHeaderBytes || !raw.AsSpan(0, 3).SequenceEqual("VBF"u8) || raw[3] != 1 ||
            raw.Length < BinaryFrameHeaderBytes + raw[32])
        {
            return false;
        }

        var jpegOffset = BinaryFrameHeaderBytes + raw[32];
        frame = new UnpackedBinaryFrame(
            BinaryPrimitives.ReadInt64BigEndian(raw.AsSpan(4)),
            BinaryPrimitives.ReadInt32BigEndian(raw.AsSpan(12)),
            BinaryPrimitives.ReadInt32BigEndian(raw.AsSpan(16)),
            BinaryPrimitives.ReadInt32BigEndian(raw.AsSpan(20)),
            BinaryPrimitives.ReadInt64BigEndian(raw.AsSpan(24)),
            Encoding.UTF8.GetString(raw, BinaryFrameHeaderBytes, raw[32]),
            raw[jpegOffset..]);
        return true;
    }

    /// <summary>Mouse move payload (5 bytes): [monitorIndex:1][normX u16 BE][normY u16 BE].</summary>
    public static byte[] PackMouseMove(int monitorIndex, double normX, double normY)
    {
        var payload = new byte[5];
        payload[0] = (byte)Math.Clamp(monitorIndex, 0, 255);
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(1), TileDeltaFrameCodec.EncodeNormalizedUInt16(normX));
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(3), TileDeltaFrameCodec.EncodeNormalizedUInt16(normY));
        return payload;
    }

    public static bool TryDecodeMouseMove(byte[] payload, out int monitorIndex, out double normX, out double normY)
    {
        monitorIndex = 0;
        normX = 0;
        normY = 0;
        if (payload.Length != 5)
        {
            return false;
        }

        monitorIndex = payload[0];
        normX = TileDeltaFrameCodec.DecodeNormalizedUInt16(BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(1)));
        normY = TileDeltaFrameCodec.DecodeNormalizedUInt16(BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(3)));
        return true;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _peer = null;
        }

        _life.Cancel();
        _socket?.Dispose();
    }

    private Socket EnsureBound()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_socket is null)
            {
                var socket = new Socket(_localEndPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                socket.ReceiveBufferSize = 1 << 20;
                socket.Bind(_localEndPoint);
                _socket = socket;
                _ = ReceiveLoopAsync(socket, _life.Token);
                _ = ProbeLoopAsync(_life.Token);
            }

            return _socket;
        }
    }

    /// <summary>
    /// Probes the candidates while StartAsync runs, pings the active peer every second (RTT and
    /// liveness), and after a loss keeps pinging the last peer so the path can come back.
    /// </summary>
    private async Task ProbeLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var peer = _peer;
            try
            {
                if (peer is not null && Stopwatch.GetElapsedTime(Interlocked.Read(ref _lastHeardTicks)) > SilenceLimit)
                {
                    SetPeer(null, peer);
                    peer = null;
                }

                IPEndPoint[] targets;
                lock (_gate)
                {
                    targets = peer is not null ? [peer] : _probing ? [.. _remoteCandidates] : _lastPeer is { } last ? [last] : [];
                }

                foreach (var target in targets)
                {
                    SendPing(target);
                }

                await Task.Delay(peer is null ? ProbeInterval : KeepAliveInterval, ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch
            {
                // A failing state handler must not stop the probes.
            }
        }
    }

    private async Task ReceiveLoopAsync(Socket socket, CancellationToken ct)
    {
        var buffer = new byte[65536];
        EndPoint any = new IPEndPoint(_localEndPoint.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
        while (!ct.IsCancellationRequested)
        {
            SocketReceiveFromResult received;
            try
            {
                received = await socket.ReceiveFromAsync(buffer, SocketFlags.None, any, ct);
            }
            catch (SocketException) when (!ct.IsCancellationRequested)
            {
                // Windows reports an ICMP port-unreachable from a probed candidate here.
                continue;
            }
            catch
            {
                return;
            }

            if (!_cipher.TryDecryptP2pPacket(buffer.AsSpan(0, received.ReceivedBytes), out var plain) || plain.Length == 0)
            {
                continue;
            }

            try
            {
                Dispatch((IPEndPoint)received.RemoteEndPoint, plain);
            }
            catch
            {
                // A failing handler must not stop the receive loop.
            }
        }
    }

    private void Dispatch(IPEndPoint source, byte[] plain)
    {
        Interlocked.Exchange(ref _lastHeardTicks, Stopwatch.GetTimestamp());
        switch (plain[0])
        {
            case TagPing when plain.Length == 9:
                plain[0] = TagPong;
                SendSealed(source, plain);
                if (_peer is null)
                {
                    // The peer reached us: check the way back too.
                    SendPing(source);
                }

                break;
            case TagPong when plain.Length == 9:
                var rtt = Stopwatch.GetElapsedTime(BinaryPrimitives.ReadInt64BigEndian(plain.AsSpan(1))).TotalMilliseconds;
                SmoothedRttMs = SmoothedRttMs > 0 ? SmoothedRttMs * 0.875 + rtt * 0.125 : Math.Max(rtt, 0.001);
                SetPeer(source, null);
                break;
            case TagFragment when plain.Length > FragmentHeaderBytes:
                OnFragment(plain);
                break;
            case < TagPing:
                DatagramReceived?.Invoke(plain[0], plain[1..]);
                break;
        }
    }

    /// <summary>Moves the active peer from expected to next and raises DirectStateChanged on a change.</summary>
    private void SetPeer(IPEndPoint? next, IPEndPoint? expected)
    {
        lock (_gate)
        {
            if (_disposed || !Equals(_peer, expected))
            {
                return;
            }

            _peer = next;
            _lastPeer = next ?? _lastPeer;
        }

        if (next is not null)
        {
            _activated.TrySetResult();
        }

        DirectStateChanged?.Invoke(next is not null);
    }

    private void OnFragment(byte[] plain)
    {
        var frameId = BinaryPrimitives.ReadUInt32BigEndian(plain.AsSpan(1));
        int index = BinaryPrimitives.ReadUInt16BigEndian(plain.AsSpan(5));
        int count = BinaryPrimitives.ReadUInt16BigEndian(plain.AsSpan(7));
        if (frameId <= _rxClosedFrameId || index >= count)
        {
            return;
        }

        if (frameId > _rxClosedFrameId + 1)
        {
            // Frames are sent one after another, so every frame before this one is incomplete for good.
            _rxClosedFrameId = frameId - 1;
            _rxParts = null;
            PacketLossDetected?.Invoke();
        }

        if (_rxParts is null || _rxFrameId != frameId)
        {
            _rxFrameId = frameId;
            _rxParts = new byte[count][];
            _rxReceived = 0;
        }

        if (_rxParts.Length != count || _rxParts[index] is not null)
        {
            return;
        }

        _rxParts[index] = plain[FragmentHeaderBytes..];
        if (++_rxReceived < count)
        {
            return;
        }

        var parts = _rxParts;
        _rxParts = null;
        _rxClosedFrameId = frameId;
        var frame = new byte[parts.Sum(p => p.Length)];
        var offset = 0;
        foreach (var part in parts)
        {
            part.CopyTo(frame, offset);
            offset += part.Length;
        }

        FrameReceived?.Invoke(frame);
    }

    private void SendPing(IPEndPoint target)
    {
        var plain = new byte[9];
        plain[0] = TagPing;
        BinaryPrimitives.WriteInt64BigEndian(plain.AsSpan(1), Stopwatch.GetTimestamp());
        SendSealed(target, plain);
    }

    private bool SendSealed(IPEndPoint target, ReadOnlySpan<byte> plain)
    {
        try
        {
            return SendRaw(target, _cipher.EncryptP2pPacket(plain));
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
    }

    private bool SendRaw(IPEndPoint target, byte[] packet)
    {
        try
        {
            return _socket is { } socket && socket.SendTo(packet, target) == packet.Length;
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException)
        {
            return false;
        }
    }
}
