using Veltevio.Core.Network;

namespace Veltevio.Tests;

public class WakeOnLanTests
{
    /// <summary>
    /// Dashed, dotted and colon forms must all come out as upper-case, colon-separated octets.
    /// </summary>
    [Theory]
    [InlineData("aa-bb-cc-dd-ee-0f", "AA:BB:CC:DD:EE:0F")]
    [InlineData("aabb.ccdd.ee0f", "AA:BB:CC:DD:EE:0F")]
    [InlineData("AA:BB:CC:DD:EE:0F", "AA:BB:CC:DD:EE:0F")]
    public void MacAddressesAreNormalised(string input, string expected)
    {
        Assert.True(WakeOnLanService.TryNormalizeMacAddress(input, out var normalized));
        Assert.Equal(expected, normalized);
    }

    /// <summary>
    /// Null input, only five octets and non-hex digits must all return false.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("AA:BB:CC:DD:EE")]
    [InlineData("AA:BB:CC:DD:EE:GG")]
    public void InvalidMacAddressesAreRefused(string? input)
    {
        Assert.False(WakeOnLanService.TryNormalizeMacAddress(input, out _));
    }
}
