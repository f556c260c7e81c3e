using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using Veltevio.Core.Protocol;
using Veltevio.Core.Vpn;

namespace Veltevio.Host.Vpn;

/// <summary>
/// A virtual network adapter that carries Ethernet frames: frames the system sends through it are
/// read with <see cref="ReadFrame"/>, frames written with <see cref="WriteFrame"/> reach the system.
/// </summary>
internal interface IVirtualNicAdapter : IDisposable
{
    string Name { get; }
    string InstanceId { get; }

    /// <summary>Gives the adapter <paramref name="address"/>/<paramref name="prefixLength"/> and brings it up.</summary>
    Task ConfigureAsync(IPAddress address, int prefixLength);

    /// <summary>Removes the address set by <see cref="ConfigureAsync"/>.</summary>
    Task UnconfigureAsync();

    /// <summary>Blocks until a frame arrives (its length) or <paramref name="ct"/> is cancelled (0).</summary>
    int ReadFrame(byte[] buffer, CancellationToken ct);

    /// <summary>Delivers one frame to the system; a frame that cannot be delivered is dropped.</summary>
    void WriteFrame(ReadOnlySpan<byte> frame);
}

/// <summary>
/// The "Veltevio Rete" virtual adapter of the technician's PC: while active, the PLC subnet of a
/// session appears on it through a <see cref="VirtualPlcNetworkEngine"/>, so local tools reach the
/// remote PLCs over the session's encrypted channels.
/// </summary>
public sealed class VeltevioVirtualNicService
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private IVirtualNicAdapter? _adapter;
    private VirtualPlcNetworkEngine? _engine;
    private CancellationTokenSource? _pumpCts;
    private Task? _pumpTask;
    private string? _boundSessionId;
    private string _statusMessage = "Scheda virtuale non ancora installata.";

    private static string DefaultAdapterName => OperatingSystem.IsWindows() ? WintunVirtualNic.AdapterName : "veltevio0";

    public VirtualNicStatusDto GetStatus()
    {
        var adapter = _adapter;
        var engine = _engine;
        return new VirtualNicStatusDto(
            adapter is not null,
            adapter?.Name ?? DefaultAdapterName,
            adapter?.InstanceId ?? string.Empty,
            engine is not null,
            engine is null ? null : _boundSessionId,
            engine?.SubnetCidr,
            engine?.LocalAdapterIp.ToString(),
            engine?.ActiveTcpFlows ?? 0,
            engine?.ReceivedBytes ?? 0,
            engine?.SentBytes ?? 0,
            _statusMessage);
    }

    public async Task<VirtualNicStatusDto> EnsureAdapterInstalledAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            EnsureAdapter();
        }
        finally
        {
            _gate.Release();
        }

        return GetStatus();
    }

    public async Task<VirtualNicStatusDto> ActivateForSessionAsync(
        string sessionId,
        string subnetOrIp,
        IVirtualPlcRemoteBackend backend,
        CancellationToken ct = default)
    {
        var (network, prefix, singleHost) = VirtualPlcNetworkEngine.ParseSubnetOrPlcIp(subnetOrIp);
        await _gate.WaitAsync(ct);
        try
        {
            var adapter = EnsureAdapter();
            await StopBridgeAsync();

            // The adapter's own address avoids every address of this PC and the PLC named by the user.
            var excluded = LocalIPv4Addresses();
            if (singleHost is not null)
                excluded.Add(singleHost);
            var localIp = VirtualPlcNetworkEngine.ChooseSafeLocalAdapterIp(network, prefix, excluded);
            await adapter.ConfigureAsync(localIp, prefix);

            var engine = new VirtualPlcNetworkEngine(network, prefix, localIp, backend, frame =>
            {
                adapter.WriteFrame(frame.Span);
                return ValueTask.CompletedTask;
            });
            var pumpCts = new CancellationTokenSource();
            _engine = engine;
            _boundSessionId = sessionId;
            _pumpCts = pumpCts;
            _pumpTask = Task.Factory.StartNew(() => PumpFrames(adapter, engine, pumpCts.Token), TaskCreationOptions.LongRunning);
            _statusMessage = $"Ponte attivo verso {engine.SubnetCidr}: la scheda '{adapter.Name}' usa l'indirizzo {localIp}.";
        }
        finally
        {
            _gate.Release();
        }

        return GetStatus();
    }

    public async Task<VirtualNicStatusDto> DeactivateAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (await StopBridgeAsync())
                _statusMessage = "Ponte disattivato.";
        }
        finally
        {
            _gate.Release();
        }

        return GetStatus();
    }

    private IVirtualNicAdapter EnsureAdapter()
    {
        if (_adapter is not null)
            return _adapter;

#if WINDOWS
        _adapter = WintunVirtualNic.OpenOrCreate();
#else
        _adapter = OperatingSystem.IsWindows()
            ? WintunVirtualNic.OpenOrCreate()
            : new Veltevio.Host.Platform.LinuxTapAdapter(DefaultAdapterName);
#endif
        _statusMessage = $"Scheda virtuale '{_adapter.Name}' pronta.";
        return _adapter;
    }

    private async Task<bool> StopBridgeAsync()
    {
        var engine = _engine;
        if (engine is null)
            return false;

        _pumpCts?.Cancel();
        if (_pumpTask is not null)
            await _pumpTask;
        _engine = null;
        _boundSessionId = null;
        _pumpCts?.Dispose();
        _pumpCts = null;
        _pumpTask = null;
        await engine.DisposeAsync();
        try
        {
            await _adapter!.UnconfigureAsync();
        }
        catch (Exception)
        {
            // The address stays on the adapter; the next activation replaces it.
        }

        return true;
    }

    /// <summary>Frames from the adapter go to the engine in order, on a thread of their own.</summary>
    private void PumpFrames(IVirtualNicAdapter adapter, VirtualPlcNetworkEngine engine, CancellationToken ct)
    {
        var buffer = new byte[65536 + 14];
        while (!ct.IsCancellationRequested)
        {
            int length;
            try
            {
                length = adapter.ReadFrame(buffer, ct);
            }
            catch (Exception ex)
            {
                _statusMessage = "Lettura dalla scheda virtuale interrotta: " + ex.Message;
                return;
            }

            if (length <= 0)
                continue;

            try
            {
                engine.ProcessOutboundEthernetFrameAsync(buffer.AsSpan(0, length).ToArray()).AsTask().GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                // A frame the engine cannot handle is dropped; the next one is read.
            }
        }
    }

    private static List<IPAddress> LocalIPv4Addresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
            .Select(unicast => unicast.Address)
            .Where(address => address.AddressFamily == AddressFamily.InterNetwork)
            .ToList();
}

/// <summary>
/// The Wintun adapter "Veltevio Rete" (wintun.dll next to the program). Wintun carries IP packets:
/// read packets get an Ethernet header (destination = the engine's virtual MAC of the target IP),
/// written frames lose it, and ARP never crosses a layer-3 adapter.
/// </summary>
internal sealed class WintunVirtualNic : IVirtualNicAdapter
{
    public const string AdapterName = "Veltevio Rete";

    private const int ErrorNoMoreItems = 259;
    private const uint RingCapacity = 0x400000;
    private static readonly byte[] LocalMac = [0x02, 0x56, 0x45, 0x4C, 0x54, 0x01];

    private static string IdentityPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Veltevio", "virtual-nic.json");

    private readonly nint _adapter;
    private readonly nint _session;
    private readonly nint _readEvent;
    private readonly uint _interfaceIndex;
    private IPAddress? _configuredAddress;

    [DllImport("wintun.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint WintunCreateAdapter(string name, string tunnelType, ref Guid requestedGuid);

    [DllImport("wintun.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint WintunOpenAdapter(string name);

    [DllImport("wintun.dll")]
    private static extern void WintunCloseAdapter(nint adapter);

    [DllImport("wintun.dll")]
    private static extern void WintunGetAdapterLUID(nint adapter, out ulong luid);

    [DllImport("wintun.dll", SetLastError = true)]
    private static extern nint WintunStartSession(nint adapter, uint capacity);

    [DllImport("wintun.dll")]
    private static extern void WintunEndSession(nint session);

    [DllImport("wintun.dll")]
    private static extern nint WintunGetReadWaitEvent(nint session);

    [DllImport("wintun.dll", SetLastError = true)]
    private static extern nint WintunReceivePacket(nint session, out uint packetSize);

    [DllImport("wintun.dll")]
    private static extern void WintunReleaseReceivePacket(nint session, nint packet);

    [DllImport("wintun.dll", SetLastError = true)]
    private static extern nint WintunAllocateSendPacket(nint session, uint packetSize);

    [DllImport("wintun.dll")]
    private static extern void WintunSendPacket(nint session, nint packet);

    [DllImport("iphlpapi.dll")][DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int ConvertInterfaceLuidToGuid(ref ulong luid, out Guid guid);

    [DllImport("iphlpapi.dll")][DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int ConvertInterfaceLuidToIndex(ref ulong luid, out uint index);

    [DllImport("kernel32.dll")][DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint WaitForSingleObject(nint handle, uint milliseconds);

    private WintunVirtualNic(nint adapter, nint session, string instanceId, uint interfaceIndex)
    {
        _adapter = adapter;
        _session = session;
        _readEvent = WintunGetReadWaitEvent(session);
        _interfaceIndex = interfaceIndex;
        InstanceId = instanceId;
    }

    public string Name => AdapterName;
    public string InstanceId { get; }

    /// <summary>
    /// Opens the adapter, or creates it with the GUID stored last time so Windows keeps treating it
    /// as the same network; its identity is stored as <see cref="StoredVirtualNicIdentity"/>.
    /// </summary>
    public static WintunVirtualNic OpenOrCreate()
    {
        StoredVirtualNicIdentity? stored = null;
        try
        {
            if (File.Exists(IdentityPath))
                stored = JsonSerializer.Deserialize<StoredVirtualNicIdentity>(File.ReadAllText(IdentityPath), VeltevioJson.Options);
        }
        catch (JsonException)
        {
        }

        var requested = Guid.TryParse(stored?.NetCfgInstanceId, out var storedGuid) ? storedGuid : Guid.NewGuid();
        nint adapter;
        try
        {
            adapter = WintunOpenAdapter(AdapterName);
            if (adapter == 0)
                adapter = WintunCreateAdapter(AdapterName, "Veltevio", ref requested);
        }
        catch (DllNotFoundException)
        {
            throw new InvalidOperationException("wintun.dll non trovato accanto a Veltevio: impossibile creare la scheda virtuale.");
        }

        if (adapter == 0)
            throw new InvalidOperationException($"Creazione della scheda virtuale non riuscita (errore {Marshal.GetLastPInvokeError()}): servono i privilegi di amministratore.");

        WintunGetAdapterLUID(adapter, out var luid);
        var netCfgInstanceId = ConvertInterfaceLuidToGuid(ref luid, out var guid) == 0 ? guid.ToString("B").ToUpperInvariant() : string.Empty;
        ConvertInterfaceLuidToIndex(ref luid, out var interfaceIndex);
        var session = WintunStartSession(adapter, RingCapacity);
        if (session == 0)
        {
            var error = Marshal.GetLastPInvokeError();
            WintunCloseAdapter(adapter);
            throw new InvalidOperationException($"Avvio della sessione sulla scheda virtuale non riuscito (errore {error}).");
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(IdentityPath)!);
            File.WriteAllText(IdentityPath, JsonSerializer.Serialize(
                new StoredVirtualNicIdentity(netCfgInstanceId, stored?.DeviceInstanceId, AdapterName), VeltevioJson.Options));
        }
        catch (IOException)
        {
        }

        return new WintunVirtualNic(adapter, session, netCfgInstanceId, interfaceIndex);
    }

    public async Task ConfigureAsync(IPAddress address, int prefixLength)
    {
        var mask = VirtualPlcNetworkEngine.PrefixLengthToSubnetMask(prefixLength);
        var (code, output) = await IndustrialVpnService.RunProcessAsync("netsh", "interface", "ipv4", "set", "address",
            $"name={_interfaceIndex}", "source=static", $"address={address}", $"mask={mask}");
        if (code != 0)
            throw new InvalidOperationException($"Impossibile assegnare {address} alla scheda '{AdapterName}': {output.Trim()}");
        _configuredAddress = address;
    }

    public async Task UnconfigureAsync()
    {
        if (_configuredAddress is null)
            return;

        await IndustrialVpnService.RunProcessAsync("netsh", "interface", "ipv4", "delete", "address",
            $"name={_interfaceIndex}", $"address={_configuredAddress}");
        _configuredAddress = null;
    }

    public int ReadFrame(byte[] buffer, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var packet = WintunReceivePacket(_session, out var size);
            if (packet == 0)
            {
                var error = Marshal.GetLastPInvokeError();
                if (error != ErrorNoMoreItems)
                    throw new IOException($"Wintun: errore {error} in ricezione.");
                WaitForSingleObject(_readEvent, 250);
                continue;
            }

            try
            {
                // Only IPv4 packets are bridged.
                if (size < 20 || size + 14 > buffer.Length || (Marshal.ReadByte(packet) >> 4) != 4)
                    continue;
                Marshal.Copy(packet, buffer, 14, (int)size);
            }
            finally
            {
                WintunReleaseReceivePacket(_session, packet);
            }

            VirtualPlcNetworkEngine.BuildVirtualMac(BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(14 + 16, 4))).CopyTo(buffer, 0);
            LocalMac.CopyTo(buffer, 6);
            buffer[12] = 0x08;
            buffer[13] = 0x00;
            return (int)size + 14;
        }

        return 0;
    }

    public void WriteFrame(ReadOnlySpan<byte> frame)
    {
        if (frame.Length <= 14 || frame[12] != 0x08 || frame[13] != 0x00)
            return;

        var payload = frame[14..];
        var packet = WintunAllocateSendPacket(_session, (uint)payload.Length);
        if (packet == 0)
            return;
        unsafe
        {
            payload.CopyTo(new Span<byte>((void*)packet, payload.Length));
        }

        WintunSendPacket(_session, packet);
    }

    public void Dispose()
    {
        WintunEndSession(_session);
        WintunCloseAdapter(_adapter);
    }
}
