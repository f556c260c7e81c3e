/*
 * Makes the hosts of a remote IPv4 subnet appear on a local TAP adapter. Frames read from the
 * adapter enter through ProcessOutboundEthernetFrameAsync. ARP requests for bridged addresses get
 * replies carrying MACs derived from the IP. ICMP echo requests become backend pings and are
 * answered only when the remote host replies, and TCP segments are terminated locally in per-flow
 * state. Each flow is keyed by client and target address/port in a concurrent dictionary, and its
 * mutable state is guarded by its own one-slot semaphore, shared by the frame path, the backend
 * data and close callbacks and the maintenance loop. The loop, started by the constructor,
 * retransmits the oldest unacknowledged server segment and evicts idle flows. Frames toward the
 * client leave through EmitToTapAsync, which counts them and calls the injected delegate.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Veltevio.Core.Tunnel;

namespace Veltevio.Core.Vpn;

/// <summary>
/// Motore L2/L3+TCP per il PLC aggiuntivo nella LAN (adattatore TAP).
///
/// <para>
/// Risponde alle richieste ARP per gli host della sottorete remota con MAC virtuali, inoltra i ping ICMP al
/// backend remoto e termina localmente i flussi TCP (handshake SYN/SYN-ACK, ritrasmissioni, chiusura),
/// inoltrandone i dati tramite <see cref="IVirtualPlcRemoteBackend"/>. Le destinazioni fuori dalla sottorete
/// vengono ignorate.
/// </para>
/// </summary>
public sealed class VirtualPlcNetworkEngine : IAsyncDisposable
{
    #region Tipi interni

    /// <summary>
    /// EtherType values read at frame offset 12 and IP protocol numbers read from IPv4 header byte
    /// 9.
    /// </summary>
    private const ushort EtherTypeIpv4 = 0x0800;
    private const ushort EtherTypeArp = 0x0806;
    private const byte IpProtoIcmp = 1;
    private const byte IpProtoTcp = 6;

    /// <summary>
    /// Flag bits as they appear in byte 13 of the TCP header; combinations such as SYN|ACK are
    /// built by OR-ing them.
    /// </summary>
    private const byte TcpFin = 0x01;
    private const byte TcpSyn = 0x02;
    private const byte TcpRst = 0x04;
    private const byte TcpPsh = 0x08;
    private const byte TcpAck = 0x10;

    /// <summary>
    /// DefaultMss is both the MSS advertised in every SYN-ACK and the upper bound when a client MSS
    /// is clamped, with 536 as the lower bound.
    /// </summary>
    private const int DefaultMss = 1360;
    /// <summary>
    /// Every segment toward the client advertises this fixed window; no window scaling option is
    /// ever sent.
    /// </summary>
    private const ushort AdvertisedWindow = 65535;
    /// <summary>
    /// Once this many flows exist, a new SYN is answered with RST|ACK instead of creating a flow.
    /// </summary>
    private const int MaxConcurrentFlows = 64;

    /// <summary>
    /// Addresses are stored in host order as produced by ToUInt32; the record struct gives value
    /// equality, so identical four-tuples map to the same dictionary entry.
    /// </summary>
    private readonly record struct TcpFlowKey(uint ClientIp, ushort ClientPort, uint TargetIp, ushort TargetPort);

    /// <summary>
    /// A segment sent toward the client that still waits for an ACK, kept with its exact sequence
    /// number, bytes and flags so the maintenance loop can resend it unchanged.
    /// </summary>
    private sealed class UnackedSegment
    {
        public required uint Seq { get; init; }
        public required byte[] Payload { get; init; }
        public required byte Flags { get; init; }
        public long LastSentTickMs { get; set; }
        public int Retries { get; set; }
    }

    /// <summary>
    /// ConnectingRemote lasts until the backend connect finishes, SynReceived until the client ACKs
    /// the SYN-ACK, Established carries data, FinSent follows the server FIN, and Closed means
    /// removal is pending.
    /// </summary>
    private enum FlowState
    {
        ConnectingRemote,
        SynReceived,
        Established,
        FinSent,
        Closed,
    }

    /// <summary>
    /// Per-connection TCP state. Apart from disposal, its fields are read and written under Gate by
    /// the frame path, the backend callbacks and the maintenance loop.
    /// </summary>
    private sealed class TcpFlowEntry : IAsyncDisposable
    {
        public required TcpFlowKey Key { get; init; }
        public required byte[] ClientMac { get; init; }
        public required byte[] VirtualTargetMac { get; init; }
        /// <summary>
        /// Randomly chosen 32-bit initial sequence number of the server side; the SYN-ACK uses it,
        /// and data starts at ServerIsn + 1.
        /// </summary>
        public required uint ServerIsn { get; init; }
        /// <summary>
        /// Taken from the client SYN's MSS option, already clamped to 536..DefaultMss, or
        /// DefaultMss when the option is absent.
        /// </summary>
        public int ClientMss { get; set; } = DefaultMss;

        /// <summary>
        /// Serializes all state changes of one flow; every holder releases it in a finally block.
        /// </summary>
        public SemaphoreSlim Gate { get; } = new(1, 1);
        /// <summary>
        /// Cancelled on disposal; it is linked into the remote connect and passed to every
        /// SendToRemoteAsync call.
        /// </summary>
        public CancellationTokenSource Cts { get; } = new();

        public FlowState State { get; set; }
        /// <summary>
        /// Kept in send order; the maintenance loop only ever retransmits element 0, the oldest
        /// one.
        /// </summary>
        public List<UnackedSegment> Unacked { get; } = new();

        /// <summary>
        /// RcvNxt is the next client sequence number expected, SndUna the oldest server sequence
        /// not yet acknowledged, and SndNxt the next server sequence to assign; all wrap modulo
        /// 2^32.
        /// </summary>
        public uint RcvNxt { get; set; }
        public uint SndUna { get; set; }
        public uint SndNxt { get; set; }

        public IVirtualTunnelPipe? RemotePipe { get; set; }
        /// <summary>
        /// Set when the remote side closes before the flow is Established, so the server FIN is
        /// sent as soon as the handshake completes.
        /// </summary>
        public bool RemoteClosedPendingFin { get; set; }

        /// <summary>
        /// Client data that arrived ahead of RcvNxt, keyed by its starting sequence; the receive
        /// path never stores more than 32 entries.
        /// </summary>
        public SortedDictionary<uint, byte[]> OutOfOrder { get; } = new();
        /// <summary>
        /// Remote data received before Established, replayed in arrival order once the client's
        /// handshake ACK arrives.
        /// </summary>
        public List<byte[]> PendingFromRemoteBeforeEst { get; } = new();

        /// <summary>
        /// A plain int field so Interlocked.Exchange and Volatile.Read can take it by reference; 1
        /// means the flow has been disposed.
        /// </summary>
        public int DisposedFlag;
        /// <summary>
        /// Refreshed by client segments and by remote data; the maintenance loop compares it with
        /// the current tick to evict idle flows.
        /// </summary>
        public long LastActivityTickMs { get; set; } = Environment.TickCount64;

        /// <summary>
        /// Idempotent: only the first caller to flip DisposedFlag from 0 to 1 cancels the token,
        /// disposes the remote pipe and disposes the token source.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref DisposedFlag, 1) != 0)
                return;

            try { Cts.Cancel(); } catch { }
            if (RemotePipe is not null)
            {
                try { await RemotePipe.DisposeAsync().ConfigureAwait(false); } catch { }
            }
            try { Cts.Dispose(); } catch { }
            // The gate is not disposed: a holder may still release it and a waiter still take it,
            // even when the flow is disposed under the gate; it holds no handle.
        }
    }

    #endregion

    /// <summary>
    /// All live flows; removal through TryRemove guarantees that only one caller gets the entry and
    /// disposes it.
    /// </summary>
    private readonly ConcurrentDictionary<TcpFlowKey, TcpFlowEntry> _flows = new();
    /// <summary>
    /// Limits concurrent backend pings to 16; an echo request arriving while all slots are taken is
    /// dropped, not queued.
    /// </summary>
    private readonly SemaphoreSlim _pingThrottle = new(16, 16);
    /// <summary>
    /// Subnet values kept as host-order integers so that membership is a single mask-and-compare.
    /// </summary>
    private readonly uint _networkHostOrder;
    private readonly uint _maskHostOrder;
    private readonly uint _broadcastHostOrder;
    private readonly uint _localAdapterIpHostOrder;
    private readonly IVirtualPlcRemoteBackend _backend;
    /// <summary>
    /// Receives every frame built for the client side: ARP replies, ICMP echo replies and TCP
    /// segments.
    /// </summary>
    private readonly Func<ReadOnlyMemory<byte>, ValueTask> _injectFrameAsync;
    private readonly CancellationTokenSource _engineCts = new();
    private readonly Task _maintenanceTask;
    /// <summary>
    /// _rxBytes counts frames injected toward the adapter and _txBytes counts frames read from it;
    /// both are updated with Interlocked.
    /// </summary>
    private long _rxBytes;
    private long _txBytes;
    private int _disposed;
    /// <summary>
    /// Incremented atomically for each IPv4 frame built; its low 16 bits become the IP
    /// Identification field.
    /// </summary>
    private int _ipIdCounter = 1;

    public IPAddress NetworkAddress { get; }
    public int PrefixLength { get; }
    public IPAddress LocalAdapterIp { get; }
    public string SubnetCidr => $"{NetworkAddress}/{PrefixLength}";
    /// <summary>
    /// Counts flows in every state, including ones waiting for the remote connect or already Closed
    /// but not yet removed.
    /// </summary>
    public int ActiveTcpFlows => _flows.Count;
    public long ReceivedBytes => Interlocked.Read(ref _rxBytes);
    public long SentBytes => Interlocked.Read(ref _txBytes);

    /// <summary>
    /// Validates the addresses, precomputes mask, network and broadcast, and starts the maintenance
    /// loop, so the instance must later be disposed to stop that loop.
    /// </summary>
    public VirtualPlcNetworkEngine(
        IPAddress networkAddress,
        int prefixLength,
        IPAddress localAdapterIp,
        IVirtualPlcRemoteBackend backend,
        Func<ReadOnlyMemory<byte>, ValueTask> injectFrameAsync)
    {
        if (networkAddress.AddressFamily != AddressFamily.InterNetwork ||
            localAdapterIp.AddressFamily != AddressFamily.InterNetwork)
        {
            throw new ArgumentException("Sono supportati solo indirizzi IPv4 industriali.");
        }

        // The same /16../30 range that ParseSubnetOrPlcIp accepts after turning /32 into /24.
        if (prefixLength is < 16 or > 30)
            throw new ArgumentOutOfRangeException(
                nameof(prefixLength),
                "Il prefisso di sottorete deve essere compreso tra /16 e /30.");

        // For /24: 1 << 8 is 256, minus 1 is 0xFF, and its complement is 0xFFFFFF00.
        _maskHostOrder = prefixLength == 0 ? 0u : unchecked(~((1u << (32 - prefixLength)) - 1));
        _networkHostOrder = ToUInt32(networkAddress) & _maskHostOrder;
        _broadcastHostOrder = _networkHostOrder | ~_maskHostOrder;
        _localAdapterIpHostOrder = ToUInt32(localAdapterIp);

        NetworkAddress = FromUInt32(_networkHostOrder);
        PrefixLength = prefixLength;
        LocalAdapterIp = localAdapterIp;
        _backend = backend;
        _injectFrameAsync = injectFrameAsync;
        // The loop runs on the thread pool until DisposeAsync cancels _engineCts and awaits this
        // task.
        _maintenanceTask = Task.Run(() => MaintenanceLoopAsync(_engineCts.Token));
    }

    #region Parsing CIDR / porta PLC

    public static (IPAddress Network, int Prefix, IPAddress? SingleHost) ParseSubnetOrPlcIp(string? rawInput)
    {
        if (string.IsNullOrWhiteSpace(rawInput))
        {
            throw new ArgumentException(
                "Specifica l'IP del PLC o la sottorete remota (es. 192.168.0.1 oppure 192.168.0.0/24).");
        }

        var text = rawInput.Trim();
        var slashIndex = text.IndexOf('/');

        IPAddress network;
        int prefix;
        IPAddress? singleHost = null;

        if (slashIndex < 0)
        {
            if (!IPAddress.TryParse(text, out var parsedSingle) ||
                parsedSingle.AddressFamily != AddressFamily.InterNetwork)
            {
                throw new ArgumentException($"Indirizzo IPv4 non valido: '{text}'.");
            }

            network = parsedSingle;
            prefix = 24;
            singleHost = parsedSingle;
        }
        else
        {
            var ipPart = text[..slashIndex].Trim();
            var prefixPart = text[(slashIndex + 1)..].Trim();

            if (!IPAddress.TryParse(ipPart, out var parsedNetwork) ||
                parsedNetwork.AddressFamily != AddressFamily.InterNetwork)
            {
                throw new ArgumentException($"Indirizzo IPv4 non valido: '{ipPart}'.");
            }

            // A non-numeric prefix such as "/abc" is rejected here; out-of-range numbers are
            // rejected just below.
            if (!int.TryParse(prefixPart, out prefix))
                throw new ArgumentException($"Prefisso CIDR non valido: '/{prefixPart}'.");

            if (prefix == 32)
            {
                prefix = 24;
                singleHost = parsedNetwork;
            }
            else if (prefix is < 16 or > 30)
                throw new ArgumentException("Usa una maschera compresa tra /16 e /30 (consigliato /24, es. 192.168.0.0/24).");

            network = parsedNetwork;
        }

        var bytes = network.GetAddressBytes();
        // Rejects first octet 0, loopback 127, 224 and above (multicast and reserved), and
        // link-local 169.254.x.x; only the given address is checked, before masking.
        if (bytes[0] == 0 || bytes[0] == 127 || bytes[0] >= 224 || (bytes[0] == 169 && bytes[1] == 254))
        {
            throw new ArgumentException(
                $"La rete '{text}' è riservata (loopback/multicast/link-local) e non può essere usata per il ponte PLC.");
        }

        var mask = unchecked(~((1u << (32 - prefix)) - 1u));
        var net = ToUInt32(network) & mask;
        var hostBits = ToUInt32(network) & ~mask;

        // hostBits is nonzero and net | hostBits differs from the broadcast, so the input named a
        // specific host inside the subnet.
        if (singleHost is null && hostBits != 0 && (net | hostBits) != (net | ~mask))
            singleHost = network;

        return (FromUInt32(net), prefix, singleHost);
    }

    public static IPAddress ChooseSafeLocalAdapterIp(
        IPAddress network,
        int prefixLength,
        IEnumerable<IPAddress>? excludedAddresses = null)
    {
        var mask = unchecked(~((1u << (32 - prefixLength)) - 1u));
        var net = ToUInt32(network) & mask;
        var broadcast = net | ~mask;

        var excluded = new HashSet<uint> { net, broadcast, net + 1, broadcast - 1 };
        if (excludedAddresses is not null)
        {
            foreach (var address in excludedAddresses)
            {
                if (address.AddressFamily == AddressFamily.InterNetwork)
                    excluded.Add(ToUInt32(address));
            }
        }

        // In a /30 all four addresses are excluded: this loop starts at net + 1 and never runs,
        // the second finds net + 1 excluded, and the method throws.
        for (var candidate = Math.Min(broadcast - 2, net + 250u); candidate > net + 1; candidate--)
        {
            if (!excluded.Contains(candidate)) return FromUInt32(candidate);
        }

        for (var candidate = broadcast - 2; candidate > net; candidate--)
        {
            if (!excluded.Contains(candidate)) return FromUInt32(candidate);
        }

        throw new InvalidOperationException("Nessun indirizzo IPv4 libero disponibile nella sottorete selezionata.");
    }

    public static IPAddress PrefixLengthToSubnetMask(int prefixLength)
    {
        var mask = prefixLength <= 0 ? 0u : unchecked(~((1u << (32 - prefixLength)) - 1));
        return FromUInt32(mask);
    }

    #endregion

    /// <summary>
    /// Entry point for frames read from the adapter. Bytes are counted before any filtering, so
    /// frames that are ignored still add to SentBytes.
    /// </summary>
    public async ValueTask ProcessOutboundEthernetFrameAsync(ReadOnlyMemory<byte> frame)
    {
        if (Volatile.Read(ref _disposed) != 0 || frame.Length < 14) return;

        Interlocked.Add(ref _txBytes, frame.Length);

        var span = frame.Span;
        // Only untagged frames are recognised, since the EtherType is read at the fixed offset 12.
        var ethertype = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(12, 2));

        if (ethertype == EtherTypeArp)
        {
            if (TryBuildArpReply(span, out var reply))
                await EmitToTapAsync(reply).ConfigureAwait(false);

            return;
        }

        // 34 bytes is the Ethernet header plus the smallest IPv4 header.
        if (ethertype != EtherTypeIpv4 || span.Length < 34)
            return;

        var ipStart = 14;
        var versionIhl = span[ipStart];
        if ((versionIhl >> 4) != 4) return;

        // IHL counts 32-bit words, so 0x45 gives 20 bytes. Lengths below use totalLength, so
        // Ethernet padding after the IP packet is ignored.
        var ihl = (versionIhl & 0x0F) * 4;
        var totalLength = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(ipStart + 2, 2));
        if (ihl < 20 || totalLength < ihl || ipStart + totalLength > span.Length) return;

        var sourceIp = BinaryPrimitives.ReadUInt32BigEndian(span.Slice(ipStart + 12, 4));
        var destinationIp = BinaryPrimitives.ReadUInt32BigEndian(span.Slice(ipStart + 16, 4));

        // Traffic to the local adapter, the network or broadcast address, or anything outside the
        // subnet is dropped without a reply.
        if (!IsBridgedRemoteHost(destinationIp))
            return;

        var protocol = span[ipStart + 9];
        var l4Offset = ipStart + ihl;
        var l4Length = totalLength - ihl;

        if (protocol == IpProtoIcmp && l4Length >= 8)
        {
            // The MAC and the ICMP bytes are copied because the echo is handled without awaiting
            // and the caller's frame memory may be reused.
            var clientMac = span.Slice(6, 6).ToArray();
            var icmpSegment = frame.Slice(l4Offset, l4Length).ToArray();
            _ = HandleIcmpEchoAsync(clientMac, sourceIp, destinationIp, icmpSegment);
            return;
        }

        if (protocol == IpProtoTcp && l4Length >= 20)
        {
            // TCP is awaited, so a caller that awaits each frame has segments of a flow processed
            // in arrival order.
            await HandleOutboundTcpSegmentAsync(frame, ipStart, l4Offset, l4Length, sourceIp, destinationIp)
                .ConfigureAwait(false);
            return;
        }
    }

    #region Rete virtuale (ARP / ICMP)

    /// <summary>
    /// True only for addresses inside the subnet other than the network address, the broadcast
    /// address and the local adapter address.
    /// </summary>
    private bool IsBridgedRemoteHost(uint ipHostOrder) =>
        (ipHostOrder & _maskHostOrder) == _networkHostOrder &&
        ipHostOrder != _networkHostOrder &&
        ipHostOrder != _broadcastHostOrder &&
        ipHostOrder != _localAdapterIpHostOrder;

    /// <summary>
    /// Answers Ethernet/IPv4 ARP requests (opcode 1) whose target is a bridged host. 42 bytes is 14
    /// for Ethernet plus 28 for the ARP body.
    /// </summary>
    private bool TryBuildArpReply(ReadOnlySpan<byte> frame, out byte[] reply)
    {
        reply = Array.Empty<byte>();
        if (frame.Length < 42) return false;

        var arp = frame.Slice(14, 28);
        var hardwareType = BinaryPrimitives.ReadUInt16BigEndian(arp[..2]);
        var protocolType = BinaryPrimitives.ReadUInt16BigEndian(arp.Slice(2, 2));
        var hardwareLength = arp[4];
        var protocolLength = arp[5];
        var opcode = BinaryPrimitives.ReadUInt16BigEndian(arp.Slice(6, 2));

        if (hardwareType != 1 || protocolType != EtherTypeIpv4 || hardwareLength != 6 || protocolLength != 4 ||
            opcode != 1)
        {
            return false;
        }

        var senderMac = arp.Slice(8, 6);
        var senderIp = BinaryPrimitives.ReadUInt32BigEndian(arp.Slice(14, 4));
        var targetIp = BinaryPrimitives.ReadUInt32BigEndian(arp.Slice(24, 4));

        if (!IsBridgedRemoteHost(targetIp)) return false;

        // Derived from the target IP, so each remote host always gets the same MAC, matching the
        // source MAC used later for its ICMP and TCP frames.
        var virtualPlcMac = BuildVirtualMac(targetIp);
        reply = new byte[42];
        // The Ethernet destination is the sender hardware address from the ARP body, not the
        // frame's source MAC.
        senderMac.CopyTo(reply.AsSpan(0, 6));
        virtualPlcMac.CopyTo(reply.AsSpan(6, 6));
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(12, 2), EtherTypeArp);

        var rsp = reply.AsSpan(14, 28);
        BinaryPrimitives.WriteUInt16BigEndian(rsp[..2], 1);
        BinaryPrimitives.WriteUInt16BigEndian(rsp.Slice(2, 2), EtherTypeIpv4);
        rsp[4] = 6;
        rsp[5] = 4;
        // Opcode 2 marks a reply. The sender fields carry the virtual MAC and requested IP, and
        // the target fields carry the requester.
        BinaryPrimitives.WriteUInt16BigEndian(rsp.Slice(6, 2), 2);
        virtualPlcMac.CopyTo(rsp.Slice(8, 6));
        BinaryPrimitives.WriteUInt32BigEndian(rsp.Slice(14, 4), targetIp);
        senderMac.CopyTo(rsp.Slice(18, 6));
        BinaryPrimitives.WriteUInt32BigEndian(rsp.Slice(24, 4), senderIp);
        return true;
    }

    /// <summary>
    /// Handles only echo requests (type 8, code 0). A reply is built only after the backend
    /// confirms the remote host answered, and every exception is swallowed because no caller awaits
    /// this task.
    /// </summary>
    private async Task HandleIcmpEchoAsync(byte[] clientMac, uint clientIp, uint targetIp, byte[] icmpSegment)
    {
        if (icmpSegment.Length < 8 || icmpSegment[0] != 8 || icmpSegment[1] != 0)
            return;

        // A zero timeout makes this a non-blocking try; when it fails the request is dropped and
        // the finally block is not entered.
        if (!await _pingThrottle.WaitAsync(0).ConfigureAwait(false))
            return;

        try
        {
            var remoteAddress = FromUInt32(targetIp).ToString();
            var respondedDirectly = await _backend
                .PingRemoteHostAsync(remoteAddress, _engineCts.Token)
                .ConfigureAwait(false);

            // Niente ICMP simulato se l'host remoto non risponde davvero.
            if (!respondedDirectly || Volatile.Read(ref _disposed) != 0)
                return;

            // The clone keeps identifier, sequence number and data. Type 0 marks an echo reply,
            // and the checksum field is zeroed before the checksum is computed over the whole ICMP
            // message.
            var replyIcmp = (byte[])icmpSegment.Clone();
            replyIcmp[0] = 0;
            replyIcmp[1] = 0;
            replyIcmp[2] = 0;
            replyIcmp[3] = 0;
            var checksum = ComputeOnesComplementChecksum(replyIcmp);
            BinaryPrimitives.WriteUInt16BigEndian(replyIcmp.AsSpan(2, 2), checksum);

            var virtualPlcMac = BuildVirtualMac(targetIp);
            // Source and destination are swapped relative to the request, so the reply appears to
            // come from the remote host's virtual MAC and IP.
            var frame = BuildIpv4Frame(virtualPlcMac, clientMac, targetIp, clientIp, IpProtoIcmp, replyIcmp);
            await EmitToTapAsync(frame).ConfigureAwait(false);
        }
        catch
        {
        }
        finally
        {
            // Reached only after a slot was acquired above, so each acquire is paired with exactly
            // one release.
            _pingThrottle.Release();
        }
    }

    #endregion

    #region TCP (handshake + dati)

    /// <summary>
    /// Handles one client TCP segment. RST tears the flow down, a bare SYN opens or re-answers a
    /// flow, a segment for an unknown flow gets RST, and all other segments are processed under the
    /// flow gate for ACKs, data and FIN.
    /// </summary>
    private async Task HandleOutboundTcpSegmentAsync(
        ReadOnlyMemory<byte> frame,
        int ipOffset,
        int tcpOffset,
        int tcpTotalLen,
        uint clientIp,
        uint targetIp)
    {
        var span = frame.Span;
        var tcp = span.Slice(tcpOffset, tcpTotalLen);

        var clientPort = BinaryPrimitives.ReadUInt16BigEndian(tcp[..2]);
        var targetPort = BinaryPrimitives.ReadUInt16BigEndian(tcp.Slice(2, 2));
        var seq = BinaryPrimitives.ReadUInt32BigEndian(tcp.Slice(4, 4));
        var ack = BinaryPrimitives.ReadUInt32BigEndian(tcp.Slice(8, 4));
        // The data offset is the high nibble times four; the check rejects headers shorter than 20
        // bytes or longer than the segment.
        var dataOffset = (tcp[12] >> 4) * 4;
        var flags = tcp[13];

        if (dataOffset < 20 || dataOffset > tcpTotalLen) return;

        var flowKey = new TcpFlowKey(clientIp, clientPort, targetIp, targetPort);
        var clientMac = span.Slice(6, 6).ToArray();

        // A client RST removes and disposes the flow without any reply; RST for an unknown flow is
        // ignored.
        if ((flags & TcpRst) != 0)
        {
            if (_flows.TryRemove(flowKey, out var rstFlow))
                await rstFlow.DisposeAsync().ConfigureAwait(false);
            return;
        }

        // A SYN for an existing key is a retransmission: in SynReceived the SYN-ACK is resent,
        // while in ConnectingRemote nothing is sent because the SYN-ACK waits for the backend
        // connect.
        if ((flags & TcpSyn) != 0 && (flags & TcpAck) == 0)
        {
            if (_flows.TryGetValue(flowKey, out var retransmitSynFlow))
            {
                if (retransmitSynFlow.State == FlowState.SynReceived)
                {
                    await SendTcpControlAsync(
                            retransmitSynFlow,
                            TcpSyn | TcpAck,
                            retransmitSynFlow.ServerIsn,
                            retransmitSynFlow.RcvNxt,
                            includeMssOption: true)
                        .ConfigureAwait(false);
                }

                return;
            }

            if (_flows.Count >= MaxConcurrentFlows)
            {
                var refusedMac = BuildVirtualMac(targetIp);
                // Refusal follows the SYN rule: sequence 0, ACK of client ISN + 1, flags RST|ACK.
                var refusedRst = BuildTcpFrame(refusedMac, clientMac, targetIp, clientIp, targetPort, clientPort,
                    0, seq + 1, TcpRst | TcpAck, 0, ReadOnlySpan<byte>.Empty, ReadOnlySpan<byte>.Empty);
                await EmitToTapAsync(refusedRst).ConfigureAwait(false);
                return;
            }

            // Options lie between the fixed 20-byte header and the data offset.
            var clientMss = ParseMssFromTcpOptions(tcp.Slice(20, dataOffset - 20));

            var isnMaterial = RandomNumberGenerator.GetBytes(4);
            var isn = BinaryPrimitives.ReadUInt32BigEndian(isnMaterial);

            // The SYN consumes one client sequence number, so RcvNxt is seq + 1; SndNxt is ISN + 1
            // because the SYN-ACK consumes one server sequence number.
            var entry = new TcpFlowEntry
            {
                Key = flowKey,
                ClientMac = clientMac,
                VirtualTargetMac = BuildVirtualMac(targetIp),
                ServerIsn = isn,
                ClientMss = clientMss,
                State = FlowState.ConnectingRemote,
                RcvNxt = unchecked(seq + 1u),
                SndUna = isn,
                SndNxt = unchecked(isn + 1u),
            };

            // Fails when a concurrent SYN already added the same key; the newer entry is disposed
            // and the existing flow is kept.
            if (!_flows.TryAdd(flowKey, entry))
            {
                await entry.DisposeAsync().ConfigureAwait(false);
                return;
            }

            // Not awaited, so the frame path is not blocked while the backend connects; the
            // SYN-ACK is sent only when the connect succeeds.
            _ = ConnectRemoteAndCompleteSynAsync(entry, seq);
            return;
        }

        // For an unknown flow, a segment carrying ACK gets a bare RST with sequence equal to that
        // ACK. Otherwise the RST has sequence 0 and RST|ACK acknowledging seq + 1.
        if (!_flows.TryGetValue(flowKey, out var flow))
        {
            var orphanRst = BuildTcpFrame(
                BuildVirtualMac(targetIp),
                clientMac,
                targetIp,
                clientIp,
                targetPort,
                clientPort,
                (flags & TcpAck) != 0 ? ack : 0,
                unchecked(seq + 1u),
                (flags & TcpAck) != 0 ? TcpRst : (byte)(TcpRst | TcpAck),
                0,
                ReadOnlySpan<byte>.Empty,
                ReadOnlySpan<byte>.Empty);
            await EmitToTapAsync(orphanRst).ConfigureAwait(false);
            return;
        }

        // The payload is copied before waiting on the gate, because the span cannot cross an
        // await.
        var payloadBytes = frame.Slice(tcpOffset + dataOffset, tcpTotalLen - dataOffset).ToArray();

        await flow.Gate.WaitAsync(_engineCts.Token).ConfigureAwait(false);
        try
        {
            // Rechecked under the gate because the flow may have been disposed or closed while
            // this call waited.
            if (Volatile.Read(ref flow.DisposedFlag) != 0 || flow.State == FlowState.Closed)
                return;

            flow.LastActivityTickMs = Environment.TickCount64;

            if ((flags & TcpAck) != 0)
            {
                // Handshake completion: the ACK must lie in (SndUna, SndNxt]. With ISN 1000,
                // SndUna is 1000 and SndNxt 1001, so only an ACK of 1001 completes it.
                if (flow.State == FlowState.SynReceived &&
                    SeqBefore(flow.SndUna, ack) && SeqBeforeOrEqual(ack, flow.SndNxt))
                {
                    flow.SndUna = ack;
                    flow.State = FlowState.Established;
                    // The SYN-ACK is dropped from the retransmission queue so the maintenance loop
                    // stops resending it.
                    flow.Unacked.RemoveAll(u => (u.Flags & TcpSyn) != 0);

                    if (flow.PendingFromRemoteBeforeEst.Count > 0)
                    {
                        // Remote data that arrived during the handshake is sent now, before any
                        // new data, and keeps its order.
                        foreach (var buffered in flow.PendingFromRemoteBeforeEst)
                            await QueueAndEmitInboundDataLockedAsync(flow, buffered).ConfigureAwait(false);

                        flow.PendingFromRemoteBeforeEst.Clear();
                    }

                    // A remote close that arrived before the handshake ended is applied now that
                    // the flow is established.
                    if (flow.RemoteClosedPendingFin && flow.State == FlowState.Established)
                        await SendServerFinLockedAsync(flow).ConfigureAwait(false);
                }
                else if (flow.State is FlowState.Established or FlowState.FinSent &&
                         SeqBefore(flow.SndUna, ack) &&
                         SeqBeforeOrEqual(ack, flow.SndNxt))
                {
                    flow.SndUna = ack;
                    // Drops every queued segment fully covered by the ACK, counting SYN or FIN as
                    // one sequence number. A segment at 5000 with 100 bytes goes once the ACK
                    // reaches 5100.
                    flow.Unacked.RemoveAll(u =>
                    {
                        var consumes = u.Payload.Length + ((u.Flags & (TcpSyn | TcpFin)) != 0 ? 1 : 0);
                        return SeqBeforeOrEqual(unchecked(u.Seq + (uint)consumes), ack);
                    });

                    // When the client acknowledges the server FIN, nothing remains outstanding, so
                    // the flow is closed and removed; the finally block still releases the gate.
                    if (flow.State == FlowState.FinSent && flow.SndUna == flow.SndNxt)
                    {
                        flow.State = FlowState.Closed;
                        _ = RemoveAndDisposeFlowAsync(flow.Key);
                        return;
                    }
                }
            }

            // Data and FIN are only processed once the handshake is complete.
            if (flow.State is not FlowState.Established and not FlowState.FinSent)
                return;

            var incomingSeq = seq;
            var incomingPayload = payloadBytes.AsSpan();

            // Trims bytes already received. With RcvNxt 2000 and a 30-byte segment at 1990,
            // overlap is 10 and the 20 new bytes are treated as starting at 2000. A segment wholly
            // before RcvNxt is only answered with an ACK.
            if (incomingPayload.Length > 0 && SeqBefore(incomingSeq, flow.RcvNxt))
            {
                var overlap = (int)(flow.RcvNxt - incomingSeq);
                if (overlap >= incomingPayload.Length)
                {
                    await SendTcpControlAsync(flow, TcpAck, flow.SndNxt, flow.RcvNxt, includeMssOption: false)
                        .ConfigureAwait(false);
                    return;
                }

                incomingPayload = incomingPayload[overlap..];
                incomingSeq = flow.RcvNxt;
            }

            var appliedInbound = false;
            if (incomingPayload.Length > 0)
            {
                // In-order data goes to the remote pipe, then any buffered chunk starting exactly
                // at the new RcvNxt is sent as well, repeatedly, before one cumulative ACK.
                if (incomingSeq == flow.RcvNxt)
                {
                    var contiguous = incomingPayload.ToArray();
                    if (flow.RemotePipe is not null)
                        await flow.RemotePipe.SendToRemoteAsync(contiguous, flow.Cts.Token).ConfigureAwait(false);
                    flow.RcvNxt += (uint)contiguous.Length;

                    while (flow.OutOfOrder.TryGetValue(flow.RcvNxt, out var nextChunk))
                    {
                        flow.OutOfOrder.Remove(flow.RcvNxt);
                        if (flow.RemotePipe is not null)
                            await flow.RemotePipe.SendToRemoteAsync(nextChunk, flow.Cts.Token).ConfigureAwait(false);
                        flow.RcvNxt += (uint)nextChunk.Length;
                    }

                    await SendTcpControlAsync(flow, TcpAck, flow.SndNxt, flow.RcvNxt, includeMssOption: false)
                        .ConfigureAwait(false);
                    appliedInbound = true;
                }
                else if (SeqBefore(flow.RcvNxt, incomingSeq) && flow.OutOfOrder.Count < 32)
                {
                    flow.OutOfOrder[incomingSeq] = incomingPayload.ToArray();
                    await SendTcpControlAsync(flow, TcpAck, flow.SndNxt, flow.RcvNxt, includeMssOption: false)
                        .ConfigureAwait(false);
                    appliedInbound = true;
                }
            }

            // A FIN is accepted only when it directly follows the segment's data as applied: a FIN
            // at 3000 with 50 bytes needs RcvNxt 3050 and moves it to 3051.
            if ((flags & TcpFin) != 0)
            {
                if (((int)seq + payloadBytes.Length) == (int)flow.RcvNxt)
                {
                    flow.RcvNxt = unchecked(flow.RcvNxt + 1);
                    await SendTcpControlAsync(flow, TcpAck, flow.SndNxt, flow.RcvNxt, includeMssOption: false)
                        .ConfigureAwait(false);
                    appliedInbound = true;

                    // The pipe is detached under the gate and disposed on a separate task, so the
                    // gate is not held during disposal and later data finds no pipe.
                    if (flow.RemotePipe is not null)
                    {
                        var pipeToHalfClose = flow.RemotePipe;
                        flow.RemotePipe = null;
                        _ = Task.Run(async () =>
                        {
                            try { await pipeToHalfClose.DisposeAsync().ConfigureAwait(false); }
                            catch { }
                        });
                    }

                    // The client FIN is answered with the server FIN at once; in FinSent the
                    // server FIN has already gone out.
                    if (flow.State == FlowState.Established)
                        await SendServerFinLockedAsync(flow).ConfigureAwait(false);
                }
                else if (!appliedInbound)
                {
                    await SendTcpControlAsync(flow, TcpAck, flow.SndNxt, flow.RcvNxt, includeMssOption: false)
                        .ConfigureAwait(false);
                    return;
                }
            }

            // An empty segment below RcvNxt, such as a keep-alive probe sent at RcvNxt - 1, gets
            // an ACK so the client keeps the connection.
            if (payloadBytes.Length == 0 && SeqBefore(seq, flow.RcvNxt) && !appliedInbound)
            {
                // Keep-alive TCP vuoto.
                await SendTcpControlAsync(flow, TcpAck, flow.SndNxt, flow.RcvNxt, includeMssOption: false)
                    .ConfigureAwait(false);
            }
        }
        finally
        {
            flow.Gate.Release();
        }
    }

    /// <summary>
    /// Opens the backend connection for a new flow. On failure, or if the engine or flow was
    /// disposed meanwhile, it removes the flow and sends RST|ACK. On success it stores the pipe,
    /// moves to SynReceived and sends a SYN-ACK queued for retransmission.
    /// </summary>
    private async Task ConnectRemoteAndCompleteSynAsync(TcpFlowEntry flow, uint clientIsn)
    {
        var remoteAddress = FromUInt32(flow.Key.TargetIp).ToString();
        IVirtualTunnelPipe? pipe = null;

        try
        {
            // Linked so that disposing either the engine or this flow cancels a pending connect.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(_engineCts.Token, flow.Cts.Token);

            // The callbacks capture this flow entry, so remote data and close events are applied
            // to its own state.
            pipe = await _backend.ConnectRemoteTcpAsync(
                remoteAddress,
                flow.Key.TargetPort,
                data => OnInboundRemoteTcpDataAsync(flow, data),
                () => OnInboundRemoteTcpClosed(flow),
                linkedCts.Token).ConfigureAwait(false);
        }
        catch
        {
            pipe = null;
        }

        if (pipe is null || Volatile.Read(ref _disposed) != 0 || Volatile.Read(ref flow.DisposedFlag) != 0)
        {
            if (pipe is not null)
            {
                try { await pipe.DisposeAsync().ConfigureAwait(false); }
                catch { }
            }

            if (_flows.TryRemove(flow.Key, out var removedFlow))
                await removedFlow.DisposeAsync().ConfigureAwait(false);

            // The RST acknowledges client ISN + 1 so the client accepts it as a refusal of its
            // SYN.
            var refusedRst = BuildTcpFrame(
                flow.VirtualTargetMac,
                flow.ClientMac,
                flow.Key.TargetIp,
                flow.Key.ClientIp,
                flow.Key.TargetPort,
                flow.Key.ClientPort,
                0,
                unchecked(clientIsn + 1u),
                TcpRst | TcpAck,
                0,
                ReadOnlySpan<byte>.Empty,
                ReadOnlySpan<byte>.Empty);
            await EmitToTapAsync(refusedRst).ConfigureAwait(false);
            return;
        }

        // Waits without a token; the DisposedFlag check below handles a flow disposed during the
        // wait.
        await flow.Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (Volatile.Read(ref flow.DisposedFlag) != 0)
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
                return;
            }

            flow.RemotePipe = pipe;
            flow.State = FlowState.SynReceived;
            // The SYN-ACK is queued before it is sent, so a lost SYN-ACK is resent by the
            // maintenance loop; the SYN-ACK check at 455 also resends on a repeated SYN.
            flow.Unacked.Add(new UnackedSegment
            {
                Seq = flow.ServerIsn,
                Payload = Array.Empty<byte>(),
                Flags = TcpSyn | TcpAck,
                LastSentTickMs = Environment.TickCount64,
            });

            await SendTcpControlAsync(flow, TcpSyn | TcpAck, flow.ServerIsn, flow.RcvNxt, includeMssOption: true)
                .ConfigureAwait(false);
        }
        finally
        {
            flow.Gate.Release();
        }
    }

    /// <summary>
    /// Backend callback for bytes from the remote side. Empty data is ignored. Before Established
    /// data is buffered; otherwise it is cut into segments and sent to the client.
    /// </summary>
    private async Task OnInboundRemoteTcpDataAsync(TcpFlowEntry flow, byte[] data)
    {
        if (data.Length == 0 || Volatile.Read(ref _disposed) != 0 || Volatile.Read(ref flow.DisposedFlag) != 0)
            return;

        await flow.Gate.WaitAsync(_engineCts.Token).ConfigureAwait(false);
        try
        {
            if (Volatile.Read(ref flow.DisposedFlag) != 0 || flow.State == FlowState.Closed)
                return;

            flow.LastActivityTickMs = Environment.TickCount64;

            // Any state other than Established buffers the data in PendingFromRemoteBeforeEst,
            // which the handshake ACK flushes.
            if (flow.State != FlowState.Established)
            {
                flow.PendingFromRemoteBeforeEst.Add(data);
                return;
            }

            await QueueAndEmitInboundDataLockedAsync(flow, data).ConfigureAwait(false);
        }
        finally
        {
            flow.Gate.Release();
        }
    }

    /// <summary>
    /// Caller must hold the gate. Splits data into segments of the clamped client MSS, assigns
    /// consecutive sequence numbers from SndNxt, queues each for retransmission and emits it.
    /// Example: 3000 bytes with a client MSS of 1460 clamped to 1360 give segments of 1360, 1360
    /// and 280 at SndNxt, SndNxt + 1360 and SndNxt + 2720.
    /// </summary>
    private async Task QueueAndEmitInboundDataLockedAsync(TcpFlowEntry flow, byte[] data)
    {
        var mss = Math.Clamp(flow.ClientMss, 536, DefaultMss);
        var offset = 0;

        while (offset < data.Length)
        {
            var chunkLength = Math.Min(mss, data.Length - offset);
            var chunk = new byte[chunkLength];
            Buffer.BlockCopy(data, offset, chunk, 0, chunkLength);
            offset += chunkLength;

            var segSeq = flow.SndNxt;
            flow.SndNxt = unchecked(flow.SndNxt + (uint)chunkLength);

            // Every data segment carries PSH|ACK and acknowledges the current RcvNxt.
            byte tcpFlags = TcpPsh | TcpAck;
            flow.Unacked.Add(new UnackedSegment
            {
                Seq = segSeq,
                Payload = chunk,
                Flags = tcpFlags,
                LastSentTickMs = Environment.TickCount64,
            });

            var frame = BuildTcpFrame(
                flow.VirtualTargetMac,
                flow.ClientMac,
                flow.Key.TargetIp,
                flow.Key.ClientIp,
                flow.Key.TargetPort,
                flow.Key.ClientPort,
                segSeq,
                flow.RcvNxt,
                tcpFlags,
                AdvertisedWindow,
                ReadOnlySpan<byte>.Empty,
                chunk);

            await EmitToTapAsync(frame).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// L'estremità remota ha chiuso: invia FIN al client se il flusso è stabilito, altrimenti lo rimanda
    /// al completamento dell'handshake.
    /// </summary>
    private void OnInboundRemoteTcpClosed(TcpFlowEntry flow)
    {
        // The callback is synchronous but needs the gate, so the work runs on the thread pool and
        // its exceptions, including cancellation of the wait, are swallowed.
        if (Volatile.Read(ref _disposed) != 0 || Volatile.Read(ref flow.DisposedFlag) != 0) return;

        _ = Task.Run(async () =>
        {
            try
            {
                await flow.Gate.WaitAsync(_engineCts.Token).ConfigureAwait(false);
                try
                {
                    // In FinSent or Closed nothing is done; before Established the FIN is deferred
                    // through RemoteClosedPendingFin.
                    if (flow.State == FlowState.Established)
                        await SendServerFinLockedAsync(flow).ConfigureAwait(false);
                    else if (flow.State is FlowState.SynReceived or FlowState.ConnectingRemote)
                        flow.RemoteClosedPendingFin = true;
                }
                finally
                {
                    flow.Gate.Release();
                }
            }
            catch
            {
                /* ignore */
            }
        });
    }

    /// <summary>
    /// Caller must hold the gate. The FIN takes the sequence number SndNxt and advances it by one,
    /// so the client's ACK of SndNxt closes the flow; it is also queued for retransmission.
    /// </summary>
    private async Task SendServerFinLockedAsync(TcpFlowEntry flow)
    {
        if (flow.State is FlowState.FinSent or FlowState.Closed) return;

        var finSeq = flow.SndNxt;
        flow.SndNxt = unchecked(flow.SndNxt + 1);
        flow.State = FlowState.FinSent;
        flow.Unacked.Add(new UnackedSegment
        {
            Seq = finSeq,
            Payload = Array.Empty<byte>(),
            Flags = TcpFin | TcpAck,
            LastSentTickMs = Environment.TickCount64,
        });

        await SendTcpControlAsync(flow, TcpFin | TcpAck, finSeq, flow.RcvNxt, includeMssOption: false)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Sends a segment without payload and does not queue it; callers that need retransmission
    /// queue it themselves. The MSS option is kind 2, length 4, then DefaultMss in big-endian (1360
    /// is 0x05 0x50).
    /// </summary>
    private ValueTask SendTcpControlAsync(TcpFlowEntry flow, byte flags, uint seq, uint ack, bool includeMssOption)
    {
        ReadOnlySpan<byte> option = includeMssOption
            ? new byte[] { 0x02, 0x04, (byte)(DefaultMss >> 8), unchecked((byte)DefaultMss) }
            : ReadOnlySpan<byte>.Empty;

        var frame = BuildTcpFrame(
            flow.VirtualTargetMac,
            flow.ClientMac,
            flow.Key.TargetIp,
            flow.Key.ClientIp,
            flow.Key.TargetPort,
            flow.Key.ClientPort,
            seq,
            ack,
            flags,
            AdvertisedWindow,
            option,
            ReadOnlySpan<byte>.Empty);

        return EmitToTapAsync(frame);
    }

    /// <summary>
    /// Every 350 ms this loop evicts idle flows and retransmits at most one segment per flow. Flows
    /// whose gate is busy are skipped until the next tick.
    /// </summary>
    private async Task MaintenanceLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(350, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            var now = Environment.TickCount64;
            foreach (var kv in _flows)
            {
                var flow = kv.Value;
                if (Volatile.Read(ref flow.DisposedFlag) != 0) continue;

                // Flows in FinSent are dropped after 8 s without activity, all others after 900000
                // ms (15 minutes).
                var inactivityMs = flow.State == FlowState.FinSent ? 8000L : 900000L;
                if (now - flow.LastActivityTickMs > inactivityMs)
                {
                    _ = RemoveAndDisposeFlowAsync(kv.Key);
                    continue;
                }

                // A zero timeout means the loop never waits behind a busy flow.
                if (!await flow.Gate.WaitAsync(0, ct).ConfigureAwait(false))
                    continue;

                try
                {
                    if (flow.Unacked.Count == 0) continue;

                    var pending = flow.Unacked[0];
                    // Timeout doubles from 450 ms with each retry and caps at 3600 ms: 450, 900,
                    // 1800, then 3600.
                    var rtoMs = Math.Min(3600L, 450L << Math.Min(pending.Retries, 3));
                    if (now - pending.LastSentTickMs < rtoMs) continue;

                    // With the timeouts above, an unanswered segment is resent seven times and the
                    // flow is dropped about 450 + 900 + 1800 + 5 × 3600 = 21150 ms after its first
                    // send, plus tick delays.
                    if (pending.Retries >= 7)
                    {
                        flow.State = FlowState.Closed;
                        _ = RemoveAndDisposeFlowAsync(kv.Key);
                        continue;
                    }

                    pending.Retries++;
                    pending.LastSentTickMs = now;

                    // A retransmitted SYN-ACK carries the same MSS option as the original.
                    ReadOnlySpan<byte> retOpts = (pending.Flags & TcpSyn) != 0
                        ? new byte[] { 0x02, 0x04, (byte)(DefaultMss >> 8), unchecked((byte)DefaultMss) }
                        : ReadOnlySpan<byte>.Empty;

                    // The ACK field uses the current RcvNxt, so a retransmission also acknowledges
                    // everything received since the first send.
                    var frame = BuildTcpFrame(
                        flow.VirtualTargetMac,
                        flow.ClientMac,
                        flow.Key.TargetIp,
                        flow.Key.ClientIp,
                        flow.Key.TargetPort,
                        flow.Key.ClientPort,
                        pending.Seq,
                        flow.RcvNxt,
                        pending.Flags,
                        AdvertisedWindow,
                        retOpts,
                        pending.Payload);

                    await EmitToTapAsync(frame).ConfigureAwait(false);
                }
                catch
                {
                    // Intenzionale: la maintenance loop non deve abortire per un flusso isolato.
                }
                finally
                {
                    flow.Gate.Release();
                }
            }
        }
    }

    /// <summary>
    /// TryRemove ensures that only one of several concurrent callers disposes the entry.
    /// </summary>
    private async Task RemoveAndDisposeFlowAsync(TcpFlowKey key)
    {
        if (_flows.TryRemove(key, out var removed))
            await removed.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The single outlet toward the adapter; after engine disposal frames are dropped and not
    /// counted.
    /// </summary>
    private async ValueTask EmitToTapAsync(byte[] frame)
    {
        if (Volatile.Read(ref _disposed) != 0) return;

        Interlocked.Add(ref _rxBytes, frame.Length);
        await _injectFrameAsync(frame).ConfigureAwait(false);
    }

    #endregion

    #region Builder L2/L3/L4

    /// <summary>
    /// Builds a TCP segment with options padded to a multiple of four bytes; padding bytes stay
    /// zero, which reads as end-of-options. A 4-byte MSS option gives a 24-byte header and data
    /// offset 6. Urgent pointer stays zero.
    /// </summary>
    private byte[] BuildTcpFrame(
        ReadOnlySpan<byte> srcMac,
        ReadOnlySpan<byte> dstMac,
        uint srcIp,
        uint dstIp,
        ushort srcPort,
        ushort dstPort,
        uint seq,
        uint ack,
        byte flags,
        ushort window,
        ReadOnlySpan<byte> options,
        ReadOnlySpan<byte> payload)
    {
        var optionsPad = (options.Length + 3) & ~3;
        var tcpHeaderLength = 20 + optionsPad;

        var tcpLength = tcpHeaderLength + payload.Length;

        var segment = new byte[tcpLength];
        BinaryPrimitives.WriteUInt16BigEndian(segment.AsSpan(0, 2), srcPort);
        BinaryPrimitives.WriteUInt16BigEndian(segment.AsSpan(2, 2), dstPort);
        BinaryPrimitives.WriteUInt32BigEndian(segment.AsSpan(4, 4), seq);
        BinaryPrimitives.WriteUInt32BigEndian(segment.AsSpan(8, 4), ack);
        // Header length in 32-bit words, stored in the high nibble.
        segment[12] = (byte)((tcpHeaderLength / 4) << 4);
        segment[13] = flags;
        BinaryPrimitives.WriteUInt16BigEndian(segment.AsSpan(14, 2), window);

        if (!options.IsEmpty) options.CopyTo(segment.AsSpan(20));
        if (!payload.IsEmpty) payload.CopyTo(segment.AsSpan(tcpHeaderLength));

        // The checksum field is still zero here, and the checksum routine skips offset 16 anyway.
        var checksum = ComputeTcpPseudoHeaderChecksum(srcIp, dstIp, segment);
        BinaryPrimitives.WriteUInt16BigEndian(segment.AsSpan(16, 2), checksum);

        return BuildIpv4Frame(srcMac, dstMac, srcIp, dstIp, IpProtoTcp, segment);
    }

    /// <summary>
    /// Wraps a layer-4 payload in Ethernet and a 20-byte IPv4 header with no options, TTL 64 and
    /// the Don't Fragment flag (0x4000).
    /// </summary>
    private byte[] BuildIpv4Frame(
        ReadOnlySpan<byte> srcMac,
        ReadOnlySpan<byte> dstMac,
        uint srcIp,
        uint dstIp,
        byte protocol,
        ReadOnlySpan<byte> l4Payload)
    {
        var ipTotalLength = 20 + l4Payload.Length;
        var frame = new byte[14 + ipTotalLength];

        dstMac.Slice(0, 6).CopyTo(frame.AsSpan(0, 6));
        srcMac.Slice(0, 6).CopyTo(frame.AsSpan(6, 6));
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(12, 2), EtherTypeIpv4);

        var ip = frame.AsSpan(14, 20);
        ip[0] = 0x45;
        ip[1] = 0;
        BinaryPrimitives.WriteUInt16BigEndian(ip.Slice(2, 2), (ushort)ipTotalLength);
        var identification = unchecked((ushort)Interlocked.Increment(ref _ipIdCounter));
        BinaryPrimitives.WriteUInt16BigEndian(ip.Slice(4, 2), identification);
        BinaryPrimitives.WriteUInt16BigEndian(ip.Slice(6, 2), 0x4000);
        ip[8] = 64;
        ip[9] = protocol;
        BinaryPrimitives.WriteUInt32BigEndian(ip.Slice(12, 4), srcIp);
        BinaryPrimitives.WriteUInt32BigEndian(ip.Slice(16, 4), dstIp);

        // Computed over the header only while its checksum field is still zero.
        var ipChecksum = ComputeOnesComplementChecksum(ip);
        BinaryPrimitives.WriteUInt16BigEndian(ip.Slice(10, 2), ipChecksum);

        l4Payload.CopyTo(frame.AsSpan(34));
        return frame;
    }

    /// <summary>
    /// Walks the TCP options: kind 0 ends the list, kind 1 is a one-byte NOP, and other kinds carry
    /// a length byte. A truncated or malformed option stops the walk. An MSS of 1460 gives 1360 and
    /// 500 gives 536; no MSS gives DefaultMss.
    /// </summary>
    private static int ParseMssFromTcpOptions(ReadOnlySpan<byte> options)
    {
        var i = 0;
        while (i < options.Length)
        {
            var kind = options[i];
            if (kind == 0) break;

            if (kind == 1)
            {
                i++;
                continue;
            }

            if (i + 1 >= options.Length) break;
            var length = options[i + 1];
            if (length < 2 || i + length > options.Length) break;

            if (kind == 2 && length == 4)
                return Math.Clamp((int)BinaryPrimitives.ReadUInt16BigEndian(options.Slice(i + 2, 2)), 536, DefaultMss);

            i += length;
        }

        return DefaultMss;
    }

    #endregion

    #region Utility

    public static byte[] BuildVirtualMac(uint ipv4HostOrder) => new byte[]
    {
        0x02, 0x54,
        (byte)(ipv4HostOrder >> 24),
        (byte)(ipv4HostOrder >> 16),
        (byte)(ipv4HostOrder >> 8),
        (byte)ipv4HostOrder,
    };

    /// <summary>
    /// Internet checksum: sums big-endian 16-bit words, pads an odd last byte with zero on the
    /// right, folds carries back into 16 bits, then complements.
    /// </summary>
    public static ushort ComputeOnesComplementChecksum(ReadOnlySpan<byte> data)
    {
        uint sum = 0;
        var i = 0;
        for (; i + 1 < data.Length; i += 2)
            sum += BinaryPrimitives.ReadUInt16BigEndian(data.Slice(i, 2));

        if (i < data.Length) sum += (uint)data[i] << 8;

        while (sum > 0xFFFF) sum = (sum & 0xFFFF) + (sum >> 16);
        return (ushort)~sum;
    }

    /// <summary>
    /// Adds the pseudo-header (source, destination, protocol, TCP length) to the segment words,
    /// skipping the word at offset 16 so an existing checksum value does not affect the result.
    /// </summary>
    public static ushort ComputeTcpPseudoHeaderChecksum(uint srcIp, uint dstIp, ReadOnlySpan<byte> tcpSegment)
    {
        uint sum = 0;
        sum += (ushort)((srcIp >> 16) & 0xFFFF);
        sum += (ushort)(srcIp & 0xFFFF);
        sum += (ushort)((dstIp >> 16) & 0xFFFF);
        sum += (ushort)(dstIp & 0xFFFF);
        sum += IpProtoTcp;
        sum += (uint)tcpSegment.Length;

        var i = 0;
        for (; i + 1 < tcpSegment.Length; i += 2)
        {
            if (i == 16) continue; // campo checksum
            sum += BinaryPrimitives.ReadUInt16BigEndian(tcpSegment.Slice(i, 2));
        }

        if (i < tcpSegment.Length) sum += (uint)tcpSegment[i] << 8;

        while (sum > 0xFFFF) sum = (sum & 0xFFFF) + (sum >> 16);
        return (ushort)~sum;
    }

    /// <summary>
    /// Modular sequence comparison through the signed difference: a = 0xFFFFFFF0 and b = 0x10 give
    /// -32, so a counts as before b despite being numerically larger.
    /// </summary>
    private static bool SeqBefore(uint a, uint b) => unchecked((int)(a - b)) < 0;
    private static bool SeqBeforeOrEqual(uint a, uint b) => unchecked((int)(a - b)) <= 0;

    public static uint ToUInt32(IPAddress ip) => BinaryPrimitives.ReadUInt32BigEndian(ip.GetAddressBytes());

    public static IPAddress FromUInt32(uint value)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
        return new IPAddress(bytes);
    }

    #endregion

    public async ValueTask DisposeAsync()
    {
        // Order: cancel, wait for the maintenance loop, then dispose the flows, so the loop is no
        // longer touching flows that are about to be disposed.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        try { _engineCts.Cancel(); } catch { }

        try { await _maintenanceTask.ConfigureAwait(false); } catch { }

        // Each entry is removed before disposal, so a flow removed concurrently by another path is
        // not disposed twice.
        foreach (var kv in _flows)
        {
            if (_flows.TryRemove(kv.Key, out var flow))
                await flow.DisposeAsync().ConfigureAwait(false);
        }

        // The ping throttle and engine token are disposed last, after the loop has stopped and the
        // flows are gone.
        _pingThrottle.Dispose();
        _engineCts.Dispose();
    }
}
