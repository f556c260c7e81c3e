using System.Net;
using System.Net.Sockets;
using Veltevio.Core.Network;

namespace Veltevio.Tests;

public class WakeOnLanTests
{
    [Theory]
    [InlineData("aa-bb-cc-dd-ee-0f", "AA:BB:CC:DD:EE:0F")]
    [InlineData("aabb.ccdd.ee0f", "AA:BB:CC:DD:EE:0F")]
    [InlineData("AA:BB:CC:DD:EE:0F", "AA:BB:CC:DD:EE:0F")]
    public void MacAddressesAreNormalised(string input, string expected)
    {
        Assert.True(WakeOnLanService.TryNormalizeMacAddress(input, out var normalized));
        Assert.Equal(expected, normalized);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("AA:BB:CC:DD:EE")]
    [InlineData("AA:BB:CC:DD:EE:GG")]
    public void InvalidMacAddressesAreRefused(string? input)
    {
        Assert.False(WakeOnLanService.TryNormalizeMacAddress(input, out _));
    }

    [Fact]
    public async Task MagicPacketIsSixFfThenSixteenMacs()
    {
        using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 9));

        var sent = await WakeOnLanService.SendLocalBroadcastAsync("01-23-45-67-89-ab", "127.0.0.1", CancellationToken.None);
        var packet = (await listener.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5))).Buffer;

        Assert.Equal(2, sent);
        Assert.Equal(102, packet.Length);
        Assert.All(packet[..6], b => Assert.Equal(0xFF, b));
        for (var i = 0; i < 16; i++)
        {
            Assert.Equal(new byte[] { 0x01, 0x23, 0x45, 0x67, 0x89, 0xAB }, packet[(6 + i * 6)..(12 + i * 6)]);
        }
    }
}
