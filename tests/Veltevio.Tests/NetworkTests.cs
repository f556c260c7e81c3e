using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Veltevio.Tests;

/// <summary>
/// TCP tunnels, the virtual adapter bridge and the Industrial VPN, through the program's routes.
/// </summary>
public class NetworkTests
{
    /// <summary>
    /// The caller owns the three harnesses and must dispose them.
    /// </summary>
    private static async Task<(RelayHarness, AgentHarness Viewer, AgentHarness Host, string SessionId)> StartSessionAsync()
    {
        var relay = await RelayHarness.StartAsync();
        var viewer = await AgentHarness.StartAsync("viewer");
        var host = await AgentHarness.StartAsync("host");
        return (relay, viewer, host, await AgentHarness.OpenSessionAsync(relay, viewer, host, new { }));
    }

    /// <summary>
    /// Port 0 lets the system pick a free port, read back from LocalEndpoint. Each client's bytes
    /// are copied back to it.
    /// </summary>
    private static TcpListener StartEchoServer(IPAddress address)
    {
        var listener = new TcpListener(address, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                // This is not awaited, so several clients echo at the same time and the accept
                // loop keeps going.
                _ = client.GetStream().CopyToAsync(client.GetStream());
            }
        });
        return listener;
    }

    private static async Task<string> RoundTripAsync(Stream stream, string text)
    {
        await stream.WriteAsync(Encoding.ASCII.GetBytes(text));
        // ASCII is one byte per character, so the echo is exactly text.Length bytes.
        var buffer = new byte[text.Length];
        await stream.ReadExactlyAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(15));
        return Encoding.ASCII.GetString(buffer);
    }

    [Fact]
    public async Task TunnelReachesHostSideEchoServerUntilPermissionIsRevoked()
    {
        var (relay, viewer, host, sessionId) = await StartSessionAsync();
        await using var _ = relay;
        await using var __ = viewer;
        await using var ___ = host;
        var echo = StartEchoServer(IPAddress.Loopback);
        var targetPort = ((IPEndPoint)echo.LocalEndpoint).Port;

        // With localPort 0 the agent picks the listening port, returned as listener.localPort.
        var started = await viewer.PostAsync("api/tunnels/start", new { sessionId, localPort = 0, targetHost = "127.0.0.1", targetPort });
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, started.GetProperty("listener").GetProperty("localPort").GetInt32());
        var stream = client.GetStream();
        Assert.Equal("ciao PLC", await RoundTripAsync(stream, "ciao PLC"));

        // The host's own control port is out of reach: its pipe closes without an answer.
        var blocked = await viewer.PostAsync("api/tunnels/start", new { sessionId, localPort = 0, targetPort = host.Ui.Port });
        using var uiClient = new TcpClient();
        await uiClient.ConnectAsync(IPAddress.Loopback, blocked.GetProperty("listener").GetProperty("localPort").GetInt32());
        Assert.Equal(0, await uiClient.GetStream().ReadAsync(new byte[1]).AsTask().WaitAsync(TimeSpan.FromSeconds(15)));

        // Revoking the permission on the host removes the viewer's listeners and closes the pipe
        // already open.
        await host.PostAsync("api/sessions/permissions", new { sessionId, permissions = new { allowTcpTunnel = false } });
        await viewer.WaitForStateAsync(s => s.GetProperty("listeners").GetArrayLength() == 0);
        Assert.Equal(0, await stream.ReadAsync(new byte[1]).AsTask().WaitAsync(TimeSpan.FromSeconds(15)));
        var refused = await viewer.PostAsync("api/tunnels/start", new { sessionId, localPort = 0, targetPort });
        Assert.False(refused.GetProperty("ok").GetBoolean());
        echo.Stop();
    }

    [Fact]
    public async Task TunnelPresetIsReplacedByIdAndDeleted()
    {
        await using var agent = await AgentHarness.StartAsync();
        // An upsert without presetId adds a preset; with it the preset is replaced, so only one
        // remains.
        var saved = await agent.PostAsync("api/tunnels/presets/upsert", new { name = "PLC linea 1", remoteHost = "192.168.0.10", remotePort = 102 });
        var id = saved.GetProperty("preset").GetProperty("presetId").GetString();
        var replaced = await agent.PostAsync("api/tunnels/presets/upsert", new { presetId = id, name = "PLC linea 2", remotePort = 502 });
        var preset = Assert.Single(replaced.GetProperty("state").GetProperty("tunnelPresets").EnumerateArray());
        Assert.Equal(("PLC linea 2", 502), (preset.GetProperty("name").GetString(), preset.GetProperty("remotePort").GetInt32()));
        // A remote port of 0 is refused.
        Assert.False((await agent.PostAsync("api/tunnels/presets/upsert", new { name = "x", remotePort = 0 })).GetProperty("ok").GetBoolean());

        var deleted = await agent.PostAsync("api/tunnels/presets/delete", new { id });
        Assert.Equal(0, deleted.GetProperty("state").GetProperty("tunnelPresets").GetArrayLength());
    }

    /// <summary>
    /// Both agents share one network namespace here: the "PLC" address lives on a bridge of the
    /// host side, and the test's socket is bound to the viewer's TAP so the kernel sends through
    /// the adapter (accept_local lets the answers from a local address in). The kernel's ARP
    /// query must be answered by the engine before the TCP exchange and the ping can happen; the
    /// echo reply comes only when the host really pinged the address.
    /// </summary>
    [Fact]
    public async Task VirtualAdapterCarriesTcpToHostSideServerOnAnnouncedSubnet()
    {
        foreach (var command in new[] { "link add plc0 type bridge", "addr add 10.213.0.5/24 dev plc0", "link set plc0 up" })
        {
            using var ip = Process.Start("ip", command);
            await ip.WaitForExitAsync();
        }

        File.WriteAllText("/proc/sys/net/ipv4/conf/all/accept_local", "1");
        var (relay, viewer, host, sessionId) = await StartSessionAsync();
        await using var _ = relay;
        await using var __ = viewer;
        await using var ___ = host;
        await viewer.WaitForStateAsync(s => s.GetProperty("activeSessions")[0].GetProperty("remoteDetectedSubnets").EnumerateArray().Any(n => n.GetString() == "10.213.0.0/24"));
        var plcAddress = IPAddress.Parse("10.213.0.5");
        var echo = StartEchoServer(plcAddress);

        var activated = await viewer.PostAsync("api/vnic/activate", new { sessionId, remoteSubnet = "10.213.0.0/24" });
        var status = activated.GetProperty("status");
        Assert.True(status.GetProperty("active").GetBoolean(), activated.ToString());
        // SO_BINDTODEVICE takes the interface name ending in a NUL byte.
        var device = Encoding.ASCII.GetBytes(status.GetProperty("adapterName").GetString() + "\0");
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        socket.SetRawSocketOption(1, 25, device); // SOL_SOCKET, SO_BINDTODEVICE
        await socket.ConnectAsync(new IPEndPoint(plcAddress, ((IPEndPoint)echo.LocalEndpoint).Port)).WaitAsync(TimeSpan.FromSeconds(15));
        using var stream = new NetworkStream(socket);
        Assert.Equal("lettura DB1", await RoundTripAsync(stream, "lettura DB1"));
        // Exactly one TCP flow is counted for the open connection.
        Assert.Equal(1, (await viewer.GetStateAsync()).GetProperty("virtualNic").GetProperty("activeTcpFlows").GetInt32());

        // A client that closes first gets the engine's FIN, and its ACK ends the flow without an
        // error in the engine's frame handling.
        var engineErrors = 0;
        EventHandler<System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs> onError = (_, e) =>
        {
            if (e.Exception is ObjectDisposedException && Environment.StackTrace.Contains("VirtualPlcNetworkEngine"))
                Interlocked.Increment(ref engineErrors);
        };
        AppDomain.CurrentDomain.FirstChanceException += onError;
        using (var closing = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
        {
            closing.SetRawSocketOption(1, 25, device);
            await closing.ConnectAsync(new IPEndPoint(plcAddress, ((IPEndPoint)echo.LocalEndpoint).Port)).WaitAsync(TimeSpan.FromSeconds(15));
            // Half-closing the send side sends the client's FIN first.
            closing.Shutdown(SocketShutdown.Send);
            // A read of 0 means the engine's FIN arrived.
            Assert.Equal(0, await closing.ReceiveAsync(new byte[1]).WaitAsync(TimeSpan.FromSeconds(15)));
        }

        // The closed flow is removed, and the first connection's flow is still counted.
        await viewer.WaitForStateAsync(s => s.GetProperty("virtualNic").GetProperty("activeTcpFlows").GetInt32() == 1);

        using var icmp = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Icmp);
        icmp.SetRawSocketOption(1, 25, device);
        // ICMP echo request: type 8, code 0, a zero checksum field at bytes 2-3, identifier,
        // sequence 1 and four payload bytes. The checksum is computed with that field zero, then
        // written into it.
        var echoRequest = new byte[] { 8, 0, 0, 0, 0x56, 0x4C, 0, 1, 1, 2, 3, 4 };
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(echoRequest.AsSpan(2), Veltevio.Core.Vpn.VirtualPlcNetworkEngine.ComputeOnesComplementChecksum(echoRequest));
        await icmp.SendToAsync(echoRequest, new IPEndPoint(plcAddress, 0));
        var reply = new byte[128];
        // A raw IPv4 socket receives the 20-byte IP header first (without options), so reply[20]
        // is the ICMP type, and 0 is an echo reply.
        await icmp.ReceiveAsync(reply).WaitAsync(TimeSpan.FromSeconds(15));
        Assert.Equal(0, reply[20]);
        // Unsubscribed before the assert, so later exceptions in the test are not counted.
        AppDomain.CurrentDomain.FirstChanceException -= onError;
        Assert.Equal(0, engineErrors);

        // Revoking the tunnel permission also ends the adapter's TCP flows.
        await host.PostAsync("api/sessions/permissions", new { sessionId, permissions = new { allowTcpTunnel = false } });
        Assert.Equal(0, await stream.ReadAsync(new byte[1]).AsTask().WaitAsync(TimeSpan.FromSeconds(15)));

        var deactivated = await viewer.PostAsync("api/vnic/deactivate", new { });
        Assert.False(deactivated.GetProperty("status").GetProperty("active").GetBoolean());
        echo.Stop();
    }

    [Fact]
    public async Task VpnConnectsThroughWireGuardWithWrittenConfigAndDisconnects()
    {
        await using var agent = await AgentHarness.StartAsync();
        // 32 bytes with values 1 to 32 make a 44-character base64 key.
        var peerKey = Convert.ToBase64String(Enumerable.Range(1, 32).Select(i => (byte)i).ToArray());
        var fields = new { interfaceAddress = "10.66.0.2/24", peerPublicKey = peerKey, endpoint = "127.0.0.1:51820", allowedIPs = new[] { "10.66.0.0/24", "192.168.10.0/24" } };
        // Connecting fails until the engine is installed.
        Assert.False((await agent.PostAsync("api/vpn/connect", fields)).GetProperty("ok").GetBoolean());
        Assert.True((await agent.PostAsync("api/vpn/install", new { })).GetProperty("status").GetProperty("engineInstalled").GetBoolean());
        // A key that is too short is refused.
        Assert.False((await agent.PostAsync("api/vpn/connect", fields with { peerPublicKey = "corta" })).GetProperty("ok").GetBoolean());

        var connected = (await agent.PostAsync("api/vpn/connect", fields)).GetProperty("status");
        Assert.True(connected.GetProperty("connected").GetBoolean());
        Assert.Equal("127.0.0.1:51820", connected.GetProperty("endpoint").GetString());
        var config = File.ReadAllText(Path.Combine(agent.ProfileDirectory, "VeltevioVPN.conf"));
        // The written file uses \n line ends and joins the AllowedIPs with ", ".
        Assert.Contains($"[Peer]\nPublicKey = {peerKey}\nEndpoint = 127.0.0.1:51820\nAllowedIPs = 10.66.0.0/24, 192.168.10.0/24\n", config);
        Assert.True((await agent.Http.GetFromJsonAsync<JsonElement>("api/vpn/status")).GetProperty("status").GetProperty("connected").GetBoolean());

        // A raw configuration without its own key replaces the tunnel and gets the profile's key.
        var raw = $"[Interface]\nAddress = 10.70.0.2/32\n\n[Peer]\nPublicKey = {peerKey}\nEndpoint = 127.0.0.1:51999\nAllowedIPs = 10.70.0.0/24\n";
        var fromRaw = (await agent.PostAsync("api/vpn/connect", new { rawConfig = raw })).GetProperty("status");
        Assert.True(fromRaw.GetProperty("connected").GetBoolean(), fromRaw.ToString());
        Assert.Equal(("127.0.0.1:51999", "10.70.0.2/32"), (fromRaw.GetProperty("endpoint").GetString(), fromRaw.GetProperty("interfaceAddress").GetString()));

        var disconnected = (await agent.PostAsync("api/vpn/disconnect", new { })).GetProperty("status");
        Assert.False(disconnected.GetProperty("connected").GetBoolean());
    }
}
