/*
 * Finds other devices on the LAN by broadcasting a JSON beacon every two seconds to a set of UDP
 * ports, and by listening on those same ports. Start binds one shared-address listener per port,
 * each with its own receive loop, plus one announce loop; ports that fail to bind are skipped.
 * Each accepted beacon updates a case-insensitive peer map keyed by id. Entries not refreshed
 * within ten seconds are pruned by the announce loop and by GetActivePeers. PeersUpdated fires
 * when a peer first appears, gains a MAC, or is pruned, and DisposeAsync cancels, closes the
 * sockets and awaits every loop.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Veltevio.Core.Network;
using Veltevio.Core.Protocol;
using Veltevio.Core.Security;

namespace Veltevio.Core.Discovery;

public sealed class LanDiscoveryService : IAsyncDisposable
{
    private const string MagicHeader = "VELTEVIO_LAN_V1";
    /// <summary>
    /// Used when no custom list is given; every port is both bound for listening and targeted by
    /// every beacon.
    /// </summary>
    private static readonly int[] DefaultPorts = [48960, 48961, 48962, 48963, 48964];
    private static readonly IPAddress LoopbackBroadcast = IPAddress.Parse("127.255.255.255");
    /// <summary>
    /// Concurrent because the receive loops, the announce loop and GetActivePeers all read and
    /// write it.
    /// </summary>
    private readonly ConcurrentDictionary<string, DiscoveredPeer> _peers = new(StringComparer.OrdinalIgnoreCase);
    private readonly DeviceIdentity _identity;
    private readonly int[] _ports;
    private CancellationTokenSource? _cts;
    private Task? _announceTask;
    private readonly List<UdpClient> _listeners = new();
    private readonly List<Task> _receiveTasks = new();

    /// <summary>
    /// Read each time a beacon is built, so a change takes effect with the next announcement.
    /// </summary>
    public int RelayPort { get; set; } = 4895;

    public event Action? PeersUpdated;

    public LanDiscoveryService(DeviceIdentity identity, int[]? customPorts = null)
    {
        _identity = identity;
        // A null or empty list falls back to the defaults; a custom array is kept by reference,
        // not copied.
        _ports = (customPorts != null && customPorts.Length > 0) ? customPorts : DefaultPorts;
    }

    public void Start()
    {
        // A second call while running does nothing.
        if (_cts != null) return;

        _cts = new CancellationTokenSource();

        foreach (var port in _ports)
        {
            UdpClient? listener = null;
            try
            {
                listener = new UdpClient();
                
                // Set before Bind so several sockets on the same host can bind the same port.
                listener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.EnableBroadcast = true;
                listener.Client.Bind(new IPEndPoint(IPAddress.Any, port));

                _listeners.Add(listener);
                // The task is not awaited here but is kept so DisposeAsync can wait for it.
                _receiveTasks.Add(ReceiveLoopAsync(listener, _cts.Token));
            }
            catch
            {
                // A port that cannot be bound is skipped; discovery carries on with the rest, even
                // if none bound.
                listener?.Dispose();
            }
        }

        _announceTask = AnnounceLoopAsync(_cts.Token);
    }

    public DiscoveredPeer[] GetActivePeers()
    {
        // Pruning first means callers never receive a peer last seen more than ten seconds ago.
        PruneStale();
        return _peers.Values.OrderBy(p => p.DisplayName, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private async Task AnnounceLoopAsync(CancellationToken ct)
    {
        using var sender = new UdpClient { EnableBroadcast = true };
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Errors from sending or pruning are swallowed so one failure does not stop the
                // announcements.
                await SendBeaconOnceAsync(sender);
                PruneStale();
            }
            catch
            {
            }

            try
            {
                // With a two-second period and the ten-second cutoff, a peer survives roughly four
                // lost beacons in a row.
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    public async Task BroadcastNowAsync()
    {
        // A separate short-lived socket keeps this one-off send apart from the announce loop's
        // sender.
        using var sender = new UdpClient { EnableBroadcast = true };
        await SendBeaconOnceAsync(sender);
    }

    private async Task SendBeaconOnceAsync(UdpClient sender)
    {
        // Built fresh on every send, so the timestamp and MAC lookup are current.
        var beacon = new DiscoveryBeacon(
            MagicHeader,
            _identity.Id,
            _identity.Alias,
            _identity.DisplayName,
            RuntimeInformation.OSDescription,
            RelayPort,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            WakeOnLanService.GetPrimaryLocalMacAddress());

        var payload = VeltevioJson.Serialize(beacon);
        var bytes = Encoding.UTF8.GetBytes(payload);

        // Each port gets two datagrams, so the five default ports mean ten sends per beacon; each
        // send fails on its own without stopping the rest.
        foreach (var port in _ports)
        {
            // Loopback delivery, as a broadcast: a unicast reaches only one of the sockets that
            // share the port, the loopback broadcast reaches them all.
            try { await sender.SendAsync(bytes, bytes.Length, new IPEndPoint(LoopbackBroadcast, port)); } catch { }
            // Broadcast delivery
            try { await sender.SendAsync(bytes, bytes.Length, new IPEndPoint(IPAddress.Broadcast, port)); } catch { }
        }
    }

    private async Task ReceiveLoopAsync(UdpClient listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Cancellation surfaces here as OperationCanceledException, which ends the loop
                // below.
                var result = await listener.ReceiveAsync(ct);
                var json = Encoding.UTF8.GetString(result.Buffer);

                var beacon = VeltevioJson.Deserialize<DiscoveryBeacon>(json);
                // Datagrams that fail to parse, lack the magic tag or carry a blank id are
                // dropped.
                if (beacon is null || beacon.Magic != MagicHeader || string.IsNullOrWhiteSpace(beacon.Id)) continue;
                // Our own beacons come back through the loopback and broadcast sends and must not
                // list us as a peer.
                if (string.Equals(beacon.Id, _identity.Id, StringComparison.OrdinalIgnoreCase)) continue;

                string? resolvedMac = null;
                // A valid MAC in the beacon wins; the ARP lookup on the sender address is used
                // only when it is missing or invalid.
                if (WakeOnLanService.TryNormalizeMacAddress(beacon.MacAddress, out var beaconMac))
                {
                    resolvedMac = beaconMac;
                }
                else
                {
                    // Fallback to Arp table resolution
                    resolvedMac = WakeOnLanService.TryResolveArpMac(result.RemoteEndPoint.Address);
                }

                // Only a first sighting or a newly learned MAC counts as news; the short-circuit
                // ensures existing is set when its MAC is read.
                var isNewInfo = !_peers.TryGetValue(beacon.Id, out var existing) || 
                               (!string.IsNullOrEmpty(resolvedMac) && string.IsNullOrEmpty(existing.MacAddress));

                _peers[beacon.Id] = new DiscoveredPeer(
                    beacon.Id,
                    DeviceIdentity.FormatId(beacon.Id),
                    beacon.Alias,
                    beacon.DisplayName,
                    beacon.OsDescription,
                    result.RemoteEndPoint.Address.ToString(),
                    beacon.RelayPort,
                    DateTimeOffset.UtcNow,
                    resolvedMac ?? existing?.MacAddress);

                if (isNewInfo)
                {
                    PeersUpdated?.Invoke();
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
            }
        }
    }

    private void PruneStale()
    {
        var cutoff = DateTimeOffset.UtcNow - TimeSpan.FromSeconds(10);
        var removed = false;

        foreach (var kvp in _peers)
        {
            if (kvp.Value.LastSeenUtc < cutoff)
            {
                // This overload removes the entry only if its value is unchanged, so a peer
                // refreshed during enumeration is kept.
                if (_peers.TryRemove(kvp))
                {
                    removed = true;
                }
            }
        }

        if (removed)
        {
            // Raised at most once per pass, however many peers were removed.
            PeersUpdated?.Invoke();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_cts != null)
        {
            await _cts.CancelAsync();

            foreach (var listener in _listeners)
            {
                try
                {
                    // Closing the sockets ends any receive still pending.
                    listener.Close();
                    listener.Dispose();
                }
                catch
                {
                }
            }

            if (_announceTask != null)
            {
                try { await _announceTask; } catch { }
            }

            foreach (var task in _receiveTasks)
            {
                try { await task; } catch { }
            }

            _cts.Dispose();
            // Clearing the source turns a second DisposeAsync call into a no-op.
            _cts = null;
        }
    }
}
