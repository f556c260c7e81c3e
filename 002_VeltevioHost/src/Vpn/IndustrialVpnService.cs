using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Veltevio.Core.Protocol;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Veltevio.Host.Vpn;

/// <summary>
/// State of the Industrial VPN tunnel shown by the UI; the public key is the one the gateway
/// administrator registers as peer.
/// </summary>
public sealed record IndustrialVpnStatusDto(
    bool EngineInstalled,
    bool Connected,
    string TunnelName,
    string PublicKey,
    string InterfaceAddress,
    string Endpoint,
    string[] AllowedIPs,
    long LatestHandshakeUnix,
    long ReceivedBytes,
    long SentBytes,
    string StatusMessage);

/// <summary>
/// The WireGuard programs the service drives: install the engine, install/remove the tunnel
/// service from a .conf file (tunnel name = file name), and the <c>wg show NAME dump</c> text
/// (null when the tunnel is not running).
/// </summary>
internal interface IWireGuardTools
{
    bool EngineInstalled { get; }
    Task InstallEngineAsync();
    Task InstallTunnelServiceAsync(string configPath);
    Task UninstallTunnelServiceAsync(string tunnelName);
    Task<string?> ShowDumpAsync(string tunnelName);
}

/// <summary>
/// Industrial VPN over WireGuard: keeps the profile (Curve25519 key pair, tunnel fields) in the
/// profile folder, writes the tunnel's .conf next to it and drives the WireGuard tunnel service.
/// </summary>
public sealed class IndustrialVpnService
{
    private const string DefaultTunnelName = "VeltevioVPN";
    private const int DefaultKeepaliveSeconds = 25;

    private readonly string _profileDirectory;
    private readonly string _profilePath;
    private readonly IWireGuardTools _tools;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private IndustrialVpnProfileStoreModel _profile;
    private IndustrialVpnStatusDto _cached;

    public IndustrialVpnService(string profileDirectory)
    {
        _profileDirectory = profileDirectory;
        _profilePath = Path.Combine(profileDirectory, "industrial-vpn.json");
#if WINDOWS
        _tools = new WindowsWireGuardTools();
#else
        _tools = OperatingSystem.IsWindows()
            ? new WindowsWireGuardTools()
            : new Veltevio.Host.Platform.WireGuardStandIn(Path.Combine(profileDirectory, "wireguard-standin"));
#endif
        _profile = LoadOrCreateProfile();
        _cached = BuildStatus(null, "Stato del tunnel non ancora verificato.");
    }

    public IndustrialVpnStatusDto GetCachedStatus() => _cached;

    public async Task<IndustrialVpnStatusDto> GetStatusAsync()
    {
        var dump = _tools.EngineInstalled ? await _tools.ShowDumpAsync(_profile.TunnelName) : null;
        _cached = BuildStatus(dump, null);
        return _cached;
    }

    public async Task InstallWireGuardEngineAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (!_tools.EngineInstalled)
                await _tools.InstallEngineAsync();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<IndustrialVpnStatusDto> ConnectTunnelAsync(
        string interfaceAddress,
        string peerPublicKey,
        string endpoint,
        string[] allowedIps,
        string? rawConfig)
    {
        await _gate.WaitAsync();
        try
        {
            if (!_tools.EngineInstalled)
                throw new InvalidOperationException("Motore WireGuard non installato: installalo prima di connettere il tunnel.");

            string configText;
            if (!string.IsNullOrWhiteSpace(rawConfig))
            {
                configText = ApplyRawConfig(rawConfig);
            }
            else
            {
                if (!IsWireGuardKey(peerPublicKey))
                    throw new ArgumentException("Chiave pubblica del peer WireGuard non valida (32 byte in Base64).");

                _profile = _profile with
                {
                    InterfaceAddress = interfaceAddress.Trim(),
                    PeerPublicKey = peerPublicKey.Trim(),
                    Endpoint = endpoint.Trim(),
                    AllowedIPs = allowedIps.Select(a => a.Trim()).Where(a => a.Length > 0).ToArray()
                };
                configText = BuildConfigText(_profile);
            }

            SaveProfile();
            var configPath = Path.Combine(_profileDirectory, _profile.TunnelName + ".conf");
            await File.WriteAllTextAsync(configPath, configText, new UTF8Encoding(false));

            // A tunnel service already installed under the same name, running or not, is replaced
            // by the new configuration; when there is none, the removal fails and is ignored.
            try
            {
                await _tools.UninstallTunnelServiceAsync(_profile.TunnelName);
            }
            catch (InvalidOperationException)
            {
            }

            await _tools.InstallTunnelServiceAsync(configPath);

            var dump = await _tools.ShowDumpAsync(_profile.TunnelName);
            _cached = BuildStatus(dump, dump is null ? "Il servizio del tunnel è installato ma non risulta attivo." : null);
            return _cached;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<IndustrialVpnStatusDto> DisconnectTunnelAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (_tools.EngineInstalled && await _tools.ShowDumpAsync(_profile.TunnelName) is not null)
                await _tools.UninstallTunnelServiceAsync(_profile.TunnelName);

            var dump = _tools.EngineInstalled ? await _tools.ShowDumpAsync(_profile.TunnelName) : null;
            _cached = BuildStatus(dump, dump is null ? "Tunnel disconnesso." : null);
            return _cached;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// IPv4 networks (CIDR) of this machine's interfaces that are up, loopback excluded. Linux
    /// reports interfaces without carrier detection (WireGuard, dummy) as "unknown": they count too.
    /// </summary>
    public static string[] DetectLocalSubnets()
    {
        var result = new List<string>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                nic.OperationalStatus is not (OperationalStatus.Up or OperationalStatus.Unknown))
            {
                continue;
            }

            foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(unicast.Address))
                    continue;

                var prefix = unicast.PrefixLength;
                var mask = prefix == 0 ? 0u : uint.MaxValue << (32 - prefix);
                var bytes = unicast.Address.GetAddressBytes();
                var network = ((uint)bytes[0] << 24 | (uint)bytes[1] << 16 | (uint)bytes[2] << 8 | bytes[3]) & mask;
                var cidr = $"{network >> 24}.{(network >> 16) & 255}.{(network >> 8) & 255}.{network & 255}/{prefix}";
                if (!result.Contains(cidr))
                    result.Add(cidr);
            }
        }

        return result.ToArray();
    }

    /// <summary>
    /// True when Windows verifies the Authenticode signature of <paramref name="path"/> (file hash
    /// and certificate chain, WinVerifyTrust) and the signer subject names
    /// <paramref name="publisher"/>. Only Windows reads Authenticode; elsewhere false.
    /// </summary>
    public static bool VerifyAuthenticodeSignature(string path, string publisher)
    {
        if (!OperatingSystem.IsWindows() || !WinVerifyTrustFile(path))
            return false;

        try
        {
            // X509CertificateLoader has no reader for the signer of an Authenticode-signed file.
#pragma warning disable SYSLIB0057
            using var signer = X509Certificate.CreateFromSignedFile(path);
#pragma warning restore SYSLIB0057
            return signer.Subject.Contains(publisher, StringComparison.OrdinalIgnoreCase);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// WinVerifyTrust with WINTRUST_ACTION_GENERIC_VERIFY_V2, no UI and revocation checked on the
    /// whole chain; true only when it answers success.
    /// </summary>
    private static unsafe bool WinVerifyTrustFile(string path)
    {
        fixed (char* filePath = path)
        {
            var file = new WINTRUST_FILE_INFO { cbStruct = (uint)sizeof(WINTRUST_FILE_INFO), pcwszFilePath = (nint)filePath };
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)sizeof(WINTRUST_DATA),
                dwUIChoice = 2, // WTD_UI_NONE
                fdwRevocationChecks = 1, // WTD_REVOKE_WHOLECHAIN
                dwUnionChoice = 1, // WTD_CHOICE_FILE
                pFile = (nint)(&file),
            };
            var genericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            return WinVerifyTrust(-1, ref genericVerifyV2, ref data) == 0;
        }
    }

    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public nint pcwszFilePath, hFile, pgKnownSubject;
    }

    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public nint pPolicyCallbackData, pSIPClientData;
        public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData, pwszURLReference;
        public uint dwProvFlags, dwUIContext;
        public nint pSignatureSettings;
    }

    [DllImport("wintrust.dll")][DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int WinVerifyTrust(nint hwnd, ref Guid actionId, ref WINTRUST_DATA data);

    private IndustrialVpnStatusDto BuildStatus(string? dump, string? message)
    {
        var installed = _tools.EngineInstalled;
        long handshake = 0, rx = 0, tx = 0;
        var endpoint = _profile.Endpoint;
        // wg show NAME dump: the interface line, then one line per peer with public key, preshared
        // key, endpoint, allowed IPs, latest handshake, rx bytes, tx bytes, keepalive (tab-separated).
        var peer = dump?.Split('\n', StringSplitOptions.RemoveEmptyEntries).Skip(1).FirstOrDefault()?.Split('\t');
        if (peer is { Length: >= 7 })
        {
            endpoint = peer[2] == "(none)" ? endpoint : peer[2];
            long.TryParse(peer[4], out handshake);
            long.TryParse(peer[5], out rx);
            long.TryParse(peer[6], out tx);
        }

        message ??= !installed ? "Motore WireGuard non installato."
            : dump is null ? "Tunnel non attivo."
            : handshake == 0 ? $"Tunnel {_profile.TunnelName} attivo, in attesa del primo handshake con il gateway."
            : $"Tunnel {_profile.TunnelName} attivo, ultimo handshake {DateTimeOffset.FromUnixTimeSeconds(handshake).ToLocalTime():HH:mm:ss}.";

        return new IndustrialVpnStatusDto(
            installed,
            dump is not null,
            _profile.TunnelName,
            _profile.PublicKey,
            _profile.InterfaceAddress,
            endpoint,
            _profile.AllowedIPs,
            handshake,
            rx,
            tx,
            message);
    }

    /// <summary>
    /// A raw configuration is used as written; without its own PrivateKey the profile's key is put
    /// into [Interface]. The profile takes over the values the configuration names.
    /// </summary>
    private string ApplyRawConfig(string rawConfig)
    {
        var text = rawConfig.Replace("\r\n", "\n").Trim() + "\n";
        var lines = text.Split('\n').ToList();
        var interfaceLine = lines.FindIndex(l => l.Trim().Equals("[Interface]", StringComparison.OrdinalIgnoreCase));
        if (interfaceLine < 0)
            throw new ArgumentException("Configurazione WireGuard non valida: manca la sezione [Interface].");

        var privateKey = ConfigValue(text, "Interface", "PrivateKey");
        if (privateKey is null)
        {
            lines.Insert(interfaceLine + 1, "PrivateKey = " + _profile.PrivateKey);
            text = string.Join('\n', lines);
        }
        else if (!IsWireGuardKey(privateKey))
        {
            throw new ArgumentException("Configurazione WireGuard non valida: PrivateKey non è una chiave di 32 byte in Base64.");
        }

        _profile = _profile with
        {
            PrivateKey = privateKey ?? _profile.PrivateKey,
            PublicKey = privateKey is null ? _profile.PublicKey : DerivePublicKey(privateKey),
            InterfaceAddress = ConfigValue(text, "Interface", "Address") ?? string.Empty,
            PeerPublicKey = ConfigValue(text, "Peer", "PublicKey") ?? string.Empty,
            Endpoint = ConfigValue(text, "Peer", "Endpoint") ?? string.Empty,
            AllowedIPs = (ConfigValue(text, "Peer", "AllowedIPs") ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            PersistentKeepalive = int.TryParse(ConfigValue(text, "Peer", "PersistentKeepalive"), out var keepalive) ? keepalive : 0
        };
        return text;
    }

    private static string BuildConfigText(IndustrialVpnProfileStoreModel profile)
    {
        var sb = new StringBuilder();
        sb.Append("[Interface]\n");
        sb.Append("PrivateKey = ").Append(profile.PrivateKey).Append('\n');
        sb.Append("Address = ").Append(profile.InterfaceAddress).Append("\n\n");
        sb.Append("[Peer]\n");
        sb.Append("PublicKey = ").Append(profile.PeerPublicKey).Append('\n');
        sb.Append("Endpoint = ").Append(profile.Endpoint).Append('\n');
        sb.Append("AllowedIPs = ").Append(string.Join(", ", profile.AllowedIPs)).Append('\n');
        if (profile.PersistentKeepalive > 0)
            sb.Append("PersistentKeepalive = ").Append(profile.PersistentKeepalive).Append('\n');
        return sb.ToString();
    }

    /// <summary>First value of <paramref name="key"/> in the first [<paramref name="section"/>] that has it.</summary>
    private static string? ConfigValue(string text, string section, string key)
    {
        string? current = null;
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.Split('#')[0].Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                current = line[1..^1].Trim();
                continue;
            }

            var eq = line.IndexOf('=');
            if (eq > 0 && string.Equals(current, section, StringComparison.OrdinalIgnoreCase) &&
                line[..eq].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                return line[(eq + 1)..].Trim();
            }
        }

        return null;
    }

    private IndustrialVpnProfileStoreModel LoadOrCreateProfile()
    {
        if (File.Exists(_profilePath))
        {
            try
            {
                var stored = JsonSerializer.Deserialize<IndustrialVpnProfileStoreModel>(File.ReadAllText(_profilePath), VeltevioJson.Options);
                if (stored is not null && IsWireGuardKey(stored.PrivateKey))
                    return stored with { AllowedIPs = stored.AllowedIPs ?? [] };
            }
            catch (JsonException)
            {
            }
        }

        // New Curve25519 key pair, clamped as X25519 (and WireGuard) requires.
        var privateKey = new byte[X25519PrivateKeyParameters.KeySize];
        new X25519PrivateKeyParameters(new SecureRandom()).Encode(privateKey, 0);
        var privateBase64 = Convert.ToBase64String(privateKey);
        _profile = new IndustrialVpnProfileStoreModel(
            DefaultTunnelName, privateBase64, DerivePublicKey(privateBase64), string.Empty, string.Empty, string.Empty, [], DefaultKeepaliveSeconds);
        SaveProfile();
        return _profile;
    }

    private void SaveProfile()
    {
        Directory.CreateDirectory(_profileDirectory);
        // Temp file then move, so an interrupted write leaves the previous profile whole.
        var tempFile = _profilePath + ".tmp";
        File.WriteAllText(tempFile, JsonSerializer.Serialize(_profile, VeltevioJson.Options), Encoding.UTF8);
        File.Move(tempFile, _profilePath, overwrite: true);
    }

    private static bool IsWireGuardKey(string? base64)
    {
        Span<byte> buffer = stackalloc byte[33];
        return !string.IsNullOrWhiteSpace(base64) && Convert.TryFromBase64String(base64.Trim(), buffer, out var written) && written == 32;
    }

    internal static string DerivePublicKey(string privateKeyBase64) =>
        Convert.ToBase64String(new X25519PrivateKeyParameters(Convert.FromBase64String(privateKeyBase64.Trim())).GeneratePublicKey().GetEncoded());

    internal static async Task<(int ExitCode, string Output)> RunProcessAsync(string fileName, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo(fileName)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var argument in arguments)
            startInfo.ArgumentList.Add(argument);

        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException($"Impossibile avviare {fileName}.");
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, (await stdout) + (await stderr));
    }
}

/// <summary>
/// WireGuard for Windows: wireguard.exe manages tunnel services, wg.exe reads their state.
/// </summary>
internal sealed class WindowsWireGuardTools : IWireGuardTools
{
    private const string InstallerUrl = "https://download.wireguard.com/windows-client/wireguard-installer.exe";

    private static string InstallDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WireGuard");

    private static string WireGuardExe => Path.Combine(InstallDirectory, "wireguard.exe");
    private static string WgExe => Path.Combine(InstallDirectory, "wg.exe");

    public bool EngineInstalled => File.Exists(WireGuardExe) && File.Exists(WgExe);

    public async Task InstallEngineAsync()
    {
        var setupPath = Path.Combine(Path.GetTempPath(), $"wireguard-installer-{Environment.ProcessId}.exe");
        try
        {
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) })
            await using (var target = File.Create(setupPath))
            {
                await (await http.GetStreamAsync(InstallerUrl)).CopyToAsync(target);
            }

            if (!IndustrialVpnService.VerifyAuthenticodeSignature(setupPath, "WireGuard LLC"))
                throw new InvalidOperationException("Il programma di installazione di WireGuard non ha una firma digitale valida.");

            using var setup = Process.Start(new ProcessStartInfo(setupPath) { UseShellExecute = true, Verb = "runas" })
                ?? throw new InvalidOperationException("Impossibile avviare l'installazione di WireGuard.");
            await setup.WaitForExitAsync();
        }
        finally
        {
            try { File.Delete(setupPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        if (!EngineInstalled)
            throw new InvalidOperationException("Installazione di WireGuard non completata.");
    }

    public async Task InstallTunnelServiceAsync(string configPath)
    {
        var (code, output) = await IndustrialVpnService.RunProcessAsync(WireGuardExe, "/installtunnelservice", configPath);
        if (code != 0)
            throw new InvalidOperationException("WireGuard non ha avviato il tunnel: " + output.Trim());
    }

    public async Task UninstallTunnelServiceAsync(string tunnelName)
    {
        var (code, output) = await IndustrialVpnService.RunProcessAsync(WireGuardExe, "/uninstalltunnelservice", tunnelName);
        if (code != 0)
            throw new InvalidOperationException("WireGuard non ha fermato il tunnel: " + output.Trim());
    }

    public async Task<string?> ShowDumpAsync(string tunnelName)
    {
        var (code, output) = await IndustrialVpnService.RunProcessAsync(WgExe, "show", tunnelName, "dump");
        return code == 0 ? output : null;
    }
}
