// Stands in for the WireGuard programs (wireguard.exe /installtunnelservice and
// /uninstalltunnelservice, wg.exe show NAME dump) on machines without WireGuard for Windows.
// "Installing" the engine leaves a marker; installing a tunnel reads the .conf as WireGuard does
// (sections, keys, Base64 keys of 32 bytes, Address and AllowedIPs as IP/prefix lists, Endpoint
// as host:port) and records it in a file of its own, which makes the tunnel "up"; uninstalling
// removes that record. No traffic is sent anywhere.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Veltevio.Host.Vpn;

namespace Veltevio.Host.Platform;

internal sealed class WireGuardStandIn(string stateDirectory) : IWireGuardTools
{
    private string EngineMarker => Path.Combine(stateDirectory, "engine-installed");

    private string TunnelRecord(string tunnelName) => Path.Combine(stateDirectory, tunnelName + ".conf");

    public bool EngineInstalled => File.Exists(EngineMarker);

    public Task InstallEngineAsync()
    {
        Directory.CreateDirectory(stateDirectory);
        File.WriteAllText(EngineMarker, DateTimeOffset.UtcNow.ToString("O"));
        Console.WriteLine("[wireguard-standin] motore WireGuard installato (simulato).");
        return Task.CompletedTask;
    }

    public Task InstallTunnelServiceAsync(string configPath)
    {
        var tunnelName = Path.GetFileNameWithoutExtension(configPath);
        if (File.Exists(TunnelRecord(tunnelName)))
            throw new InvalidOperationException($"Tunnel {tunnelName} already installed and running");

        var text = File.ReadAllText(configPath);
        var sections = Parse(text);
        // Unknown sections and keys pass here; WireGuard for Windows rejects them.
        var iface = sections.FirstOrDefault(s => s.Is("Interface"))
            ?? throw new InvalidOperationException("Unable to parse configuration: missing [Interface] section");
        if (!IsKey(iface.Values.GetValueOrDefault("PrivateKey")))
            throw new InvalidOperationException("Unable to parse configuration: invalid PrivateKey");
        if (iface.Values.TryGetValue("Address", out var address) && !IsPrefixList(address))
            throw new InvalidOperationException($"Unable to parse configuration: invalid Address '{address}'");
        foreach (var peer in sections.Where(s => s.Is("Peer")).Select(s => s.Values))
        {
            if (!IsKey(peer.GetValueOrDefault("PublicKey")))
                throw new InvalidOperationException("Unable to parse configuration: invalid peer PublicKey");
            if (peer.TryGetValue("AllowedIPs", out var allowed) && !IsPrefixList(allowed))
                throw new InvalidOperationException($"Unable to parse configuration: invalid AllowedIPs '{allowed}'");
            if (peer.TryGetValue("Endpoint", out var endpoint) && !IsEndpoint(endpoint))
                throw new InvalidOperationException($"Unable to parse configuration: invalid Endpoint '{endpoint}'");
        }

        Directory.CreateDirectory(stateDirectory);
        File.WriteAllText(TunnelRecord(tunnelName), text, new UTF8Encoding(false));
        Console.WriteLine($"[wireguard-standin] tunnel {tunnelName} attivo ({iface.Values.GetValueOrDefault("Address")}).");
        return Task.CompletedTask;
    }

    public Task UninstallTunnelServiceAsync(string tunnelName)
    {
        if (!File.Exists(TunnelRecord(tunnelName)))
            throw new InvalidOperationException($"Tunnel {tunnelName} is not installed");

        File.Delete(TunnelRecord(tunnelName));
        Console.WriteLine($"[wireguard-standin] tunnel {tunnelName} fermato.");
        return Task.CompletedTask;
    }

    /// <summary>The format of <c>wg show NAME dump</c>; no handshake and no traffic, as no peer answers.</summary>
    public Task<string?> ShowDumpAsync(string tunnelName)
    {
        if (!File.Exists(TunnelRecord(tunnelName)))
            return Task.FromResult<string?>(null);

        var sections = Parse(File.ReadAllText(TunnelRecord(tunnelName)));
        var iface = sections.First(s => s.Is("Interface")).Values;
        var privateKey = iface["PrivateKey"];
        var sb = new StringBuilder();
        // Without a ListenPort this prints 0; a running WireGuard shows the port it picked.
        sb.Append($"{privateKey}\t{IndustrialVpnService.DerivePublicKey(privateKey)}\t{iface.GetValueOrDefault("ListenPort", "0")}\toff\n");
        foreach (var peer in sections.Where(s => s.Is("Peer")).Select(s => s.Values))
        {
            var allowed = string.Join(',', peer.GetValueOrDefault("AllowedIPs", "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            sb.Append($"{peer["PublicKey"]}\t{peer.GetValueOrDefault("PresharedKey", "(none)")}\t{peer.GetValueOrDefault("Endpoint", "(none)")}\t")
              .Append($"{(allowed.Length > 0 ? allowed : "(none)")}\t0\t0\t0\t{peer.GetValueOrDefault("PersistentKeepalive", "off")}\n");
        }

        return Task.FromResult<string?>(sb.ToString());
    }

    private sealed record Section(string Name, Dictionary<string, string> Values)
    {
        public bool Is(string name) => Name.Equals(name, StringComparison.OrdinalIgnoreCase);
    }

    private static List<Section> Parse(string text)
    {
        var sections = new List<Section>();
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.Split('#')[0].Trim();
            if (line.Length == 0)
                continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                sections.Add(new Section(line[1..^1].Trim(), new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)));
                continue;
            }

            var eq = line.IndexOf('=');
            if (eq <= 0 || sections.Count == 0)
                throw new InvalidOperationException($"Unable to parse configuration: line '{line}'");
            // A repeated key keeps only its last value here; WireGuard adds up repeated Address
            // and AllowedIPs lines.
            sections[^1].Values[line[..eq].Trim()] = line[(eq + 1)..].Trim();
        }

        return sections;
    }

    /// <summary>A comma-separated list of IP or IP/prefix entries; an empty value is an empty list.</summary>
    private static bool IsPrefixList(string value) =>
        value.Length == 0 || value.Split(',', StringSplitOptions.TrimEntries).All(entry =>
        {
            var parts = entry.Split('/');
            return parts.Length <= 2 && IPAddress.TryParse(parts[0], out var ip)
                && (parts[0].Contains(':') || parts[0].Count(c => c == '.') == 3)
                && (parts.Length == 1 || int.TryParse(parts[1], out var prefix) && prefix >= 0 && prefix <= (ip.AddressFamily == AddressFamily.InterNetwork ? 32 : 128));
        });

    /// <summary>host:port or [IPv6]:port, with a port from 1 to 65535.</summary>
    private static bool IsEndpoint(string value)
    {
        var colon = value.LastIndexOf(':');
        if (colon <= 0 || !ushort.TryParse(value[(colon + 1)..], out var port) || port == 0)
            return false;
        var host = value[..colon];
        return host.StartsWith('[') && host.EndsWith(']')
            ? IPAddress.TryParse(host[1..^1], out _)
            : !host.Contains(':') && Uri.CheckHostName(host) != UriHostNameType.Unknown;
    }

    private static bool IsKey(string? base64)
    {
        Span<byte> buffer = stackalloc byte[33];
        return base64 is not null && Convert.TryFromBase64String(base64, buffer, out var written) && written == 32;
    }
}
