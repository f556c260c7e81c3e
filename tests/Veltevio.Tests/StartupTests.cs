using System.Net;
using System.Text.RegularExpressions;

namespace Veltevio.Tests;

public class StartupTests
{
    [Fact]
    public async Task StartedAgentServesItsStateToTheTokenHolder()
    {
        // The agent runs alone, so the relay is reported as not connected.
        await using var harness = await AgentHarness.StartAsync();

        var state = await harness.GetStateAsync();

        // Agent ids are exactly nine digits.
        Assert.Matches(new Regex("^[0-9]{9}$"), state.GetProperty("identity").GetProperty("id").GetString());
        Assert.False(state.GetProperty("relay").GetProperty("connected").GetBoolean());
        Assert.Equal(0, state.GetProperty("activeSessions").GetArrayLength());
        Assert.Equal("balanced", state.GetProperty("settings").GetProperty("defaultQuality").GetString());
    }

    [Fact]
    public async Task PageAndScriptAreServedWithoutTokenWhileApiStaysClosed()
    {
        await using var harness = await AgentHarness.StartAsync();
        // A new client with the same base address but none of the harness's headers, so no token
        // is sent.
        using var anonymous = new HttpClient { BaseAddress = harness.Http.BaseAddress };

        using var page = await anonymous.GetAsync("/");
        using var script = await anonymous.GetAsync("/app.js");
        using var api = await anonymous.GetAsync("/api/state");

        Assert.Equal("text/html", page.Content.Headers.ContentType?.MediaType);
        Assert.Contains("app.js", await page.Content.ReadAsStringAsync());
        Assert.Equal("text/javascript", script.Content.Headers.ContentType?.MediaType);
        Assert.Equal(HttpStatusCode.Unauthorized, api.StatusCode);
    }
}
