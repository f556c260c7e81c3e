using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Veltevio.Core.Network;

/// <summary>
/// Wake-on-LAN: MAC addresses are kept as "AA:BB:CC:DD:EE:FF"; the magic packet is 6 bytes 0xFF
/// followed by the MAC repeated 16 times, sent by UDP broadcast to the discard and echo ports.
/// </summary>
public static class WakeOnLanService
{
    public const string DefaultBroadcastAddress = "255.255.255.255";
    private static readonly int[] MagicPacketPorts = [9, 7];

    /// <summary>
    /// Accepts 12 hex digits, optionally separated by ':', '-', '.' or spaces.
    /// </summary>
    public static bool TryNormalizeMacAddress(string? mac, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(mac))
        {
            return false;
        }

        var hex = new string(mac.Where(c => c is not (':' or '-' or '.' or ' ')).ToArray());
        if (hex.Length != 12 || !hex.All(Uri.IsHexDigit))
        {
            return false;
        }

        hex = hex.ToUpperInvariant();
        normalized = string.Join(':', Enumerable.Range(0, 6).Select(i => hex.Substring(i * 2, 2)));
        return true;
    }

    /// <summary>
    /// The MAC of the first active Ethernet/Wi-Fi adapter, preferring one with a default gateway.
    /// </summary>
    public static string? GetPrimaryLocalMacAddress()
    {
        try
        {
            var candidates = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && n.GetPhysicalAddress().GetAddressBytes().Length == 6)
                .OrderByDescending(n => n.GetIPProperties().GatewayAddresses.Count > 0);
            foreach (var nic in candidates)
            {
                if (TryNormalizeMacAddress(nic.GetPhysicalAddress().ToString(), out var mac) && mac != "00:00:00:00:00:00")
                {
                    return mac;
                }
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Looks up the MAC of a neighbour on the local network in the system's ARP table.
    /// </summary>
    public static string? TryResolveArpMac(IPAddress address)
    {
        try
        {
            if (address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(address))
            {
                return null;
            }

            if (OperatingSystem.IsWindows())
            {
                var mac = new byte[6];
                int length = mac.Length;
#pragma warning disable CS0618
                int dest = (int)address.Address;
#pragma warning restore CS0618
                return SendARP(dest, 0, mac, ref length) == 0 && length == 6
                    && TryNormalizeMacAddress(Convert.ToHexString(mac), out var winMac) ? winMac : null;
            }

            // /proc/net/arp: "IP address  HW type  Flags  HW address  Mask  Device"
            const string arpTable = "/proc/net/arp";
            if (!File.Exists(arpTable))
            {
                return null;
            }

            foreach (var line in File.ReadLines(arpTable).Skip(1))
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 4 && parts[0] == address.ToString()
                    && TryNormalizeMacAddress(parts[3], out var mac) && mac != "00:00:00:00:00:00")
                {
                    return mac;
                }
            }
        }
        catch
        {
        }

        return null;
    }

    public static byte[] BuildMagicPacket(string mac)
    {
        if (!TryNormalizeMacAddress(mac, out var normalized))
        {
            throw new ArgumentException("Indirizzo MAC non valido.", nameof(mac));
        }

        var macBytes = Convert.FromHexString(normalized.Replace(":", string.Empty));
        var packet = new byte[6 + 16 * 6];
        Array.Fill(packet, (byte)0xFF, 0, 6);
        for (int i = 0; i < 16; i++)
        {
            macBytes.CopyTo(packet, 6 + i * 6);
        }

        return packet;
    }

    /// <summary>
    /// Sends the magic packet to the given broadcast address (the limited broadcast when none is
    /// given) on each Wake-on-LAN port; returns how many datagrams left.
    /// </summary>
    public static async Task<int> SendLocalBroadcastAsync(string mac, string? broadcastIp, CancellationToken cancellationToken)
    {
        var packet = BuildMagicPacket(mac);
        var target = IPAddress.Parse(string.IsNullOrWhiteSpace(broadcastIp) ? DefaultBroadcastAddress : broadcastIp.Trim());
        using var udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
        int sent = 0;
        foreach (var port in MagicPacketPorts)
        {
            await udp.SendAsync(packet, new IPEndPoint(target, port), cancellationToken);
            sent++;
        }

        return sent;
    }

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern int SendARP(int destIp, int srcIp, byte[] macAddress, ref int physicalAddrLen);
}
