using System.Net;
using System.Text.RegularExpressions;

namespace Veltevio.Tests;

public class StartupTests
{
    [Fact]
    public async Task StartedAgentServesItsStateToTheTokenHolder()
    {
        await using var harness = await AgentHarness.StartAsync();

        var state = await harness.GetStateAsync();

        Assert.Matches(new Regex("^[0-9]{9}$"), state.GetProperty("identity").GetProperty("id").GetString());
        Assert.False(state.GetProperty("relay").GetProperty("connected").GetBoolean());
        Assert.Equal(0, state.GetProperty("activeSessions").GetArrayLength());
        Assert.Equal("balanced", state.GetProperty("settings").GetProperty("defaultQuality").GetString());
    }

    [Fact]
    public async Task RequestWithoutTokenIsRefused()
    {
        await using var harness = await AgentHarness.StartAsync();
        using var anonymous = new HttpClient();

        using var response = await anonymous.GetAsync($"http://127.0.0.1:{harness.Ui.Port}/api/state");

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }
}
