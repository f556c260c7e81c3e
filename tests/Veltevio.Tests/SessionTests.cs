using System.Text.Json;

namespace Veltevio.Tests;

/// <summary>
/// Relay and two agents: the viewer asks, the host answers, through the program's own routes.
/// </summary>
public class SessionTests
{
    /// <summary>
    /// Returns the active sessions as an array so the tests can index them and check their count.
    /// </summary>
    private static JsonElement[] Sessions(JsonElement state) => state.GetProperty("activeSessions").EnumerateArray().ToArray();

    /// <summary>
    /// Both agents are connected to the relay, but no session is opened yet.
    /// </summary>
    private static async Task<(RelayHarness, AgentHarness Viewer, AgentHarness Host)> StartPairAsync()
    {
        var relay = await RelayHarness.StartAsync();
        var viewer = await AgentHarness.StartAsync("viewer");
        var host = await AgentHarness.StartAsync("host");
        await AgentHarness.ConnectPairAsync(relay, viewer, host);
        return (relay, viewer, host);
    }

    /// <summary>
    /// Starts a request from the viewer and returns its id and the host's view of it once it
    /// arrives.
    /// </summary>
    private static async Task<(string RequestId, JsonElement Incoming)> RequestAsync(AgentHarness viewer, AgentHarness host)
    {
        // The viewer's request id and the host's incoming entry come back separately. The response
        // is sent using the host entry's id, while chat before approval uses the viewer's id.
        var started = await viewer.PostAsync("api/sessions/connect", new { target = host.Id, mode = "desktop" });
        var hostState = await host.WaitForStateAsync(s => s.GetProperty("incomingRequests").GetArrayLength() == 1);
        return (started.GetProperty("requestId").GetString()!, hostState.GetProperty("incomingRequests")[0]);
    }

    [Fact]
    public async Task ApprovedSessionCarriesChatAndCloseEndsBothSidesWithAuditEntry()
    {
        var (relay, viewer, host) = await StartPairAsync();
        await using var _ = relay;
        await using var __ = viewer;
        await using var ___ = host;

        var (requestId, request) = await RequestAsync(viewer, host);
        // This chat is sent before approval and addressed to the request. It must show on the
        // host's pending request and then carry over into the session, which holds one message.
        await viewer.PostAsync("api/sessions/chat", new { targetId = requestId, text = "prima" });
        await host.WaitForStateAsync(s => s.GetProperty("incomingRequests")[0].GetProperty("messages").GetArrayLength() == 1);
        // Approval is given with an empty permissions object.
        await host.PostAsync("api/incoming/respond", new { requestId = request.GetProperty("requestId").GetString(), approve = true, permissions = new { } });

        var viewerSession = Sessions(await viewer.WaitForStateAsync(s => Sessions(s).Length == 1))[0];
        var hostSession = Sessions(await host.WaitForStateAsync(s => Sessions(s).Length == 1))[0];
        var sessionId = viewerSession.GetProperty("sessionId").GetString();
        // Both sides must agree on a single session id.
        Assert.Equal(sessionId, hostSession.GetProperty("sessionId").GetString());
        Assert.Equal(1, hostSession.GetProperty("chatMessages").GetArrayLength());

        await viewer.PostAsync("api/sessions/chat", new { targetId = sessionId, text = "ciao host" });
        await host.WaitForStateAsync(s => Sessions(s)[0].GetProperty("chatMessages").EnumerateArray().Any(m => m.GetProperty("text").GetString() == "ciao host"));

        await viewer.PostAsync("api/sessions/close", new { sessionId });
        // A close from the viewer ends the host's side as well, and leaves exactly one audit entry
        // on each agent.
        var hostAfter = await host.WaitForStateAsync(s => Sessions(s).Length == 0 && s.GetProperty("auditEntries").GetArrayLength() == 1);
        var viewerAfter = await viewer.WaitForStateAsync(s => s.GetProperty("auditEntries").GetArrayLength() == 1);
        Assert.Empty(Sessions(viewerAfter));
        Assert.Equal(host.Id, viewerAfter.GetProperty("auditEntries")[0].GetProperty("remoteId").GetString());
        Assert.Equal("incoming", hostAfter.GetProperty("auditEntries")[0].GetProperty("direction").GetString());
    }

    [Fact]
    public async Task DeniedAndOfflineRequestsShowRejectedOnTheViewer()
    {
        var (relay, viewer, host) = await StartPairAsync();
        await using var _ = relay;
        await using var __ = viewer;
        await using var ___ = host;

        var (_, request) = await RequestAsync(viewer, host);
        await host.PostAsync("api/incoming/respond", new { requestId = request.GetProperty("requestId").GetString(), approve = false, permissions = new { } });
        await viewer.WaitForStateAsync(s => s.GetProperty("pendingOutgoing")[0].GetProperty("status").GetString() == "rejected");

        // This id has no agent online, so the request ends as rejected, the second rejection in
        // the list.
        await viewer.PostAsync("api/sessions/connect", new { target = "123456789", mode = "desktop" });
        await viewer.WaitForStateAsync(s => s.GetProperty("pendingOutgoing").EnumerateArray().Count(o => o.GetProperty("status").GetString() == "rejected") == 2);
    }

    [Fact]
    public async Task UnattendedPasswordDecidesWithoutConsent()
    {
        var (relay, viewer, host) = await StartPairAsync();
        await using var _ = relay;
        await using var __ = viewer;
        await using var ___ = host;
        // Unattended access is turned on with input disallowed. Those permissions apply to
        // sessions that the password opens.
        await host.PostAsync("api/unattended", new { enabled = true, password = "Segreta-123", permissions = new { allowInput = false } });

        // A wrong password is rejected and marked as an authentication failure.
        await viewer.PostAsync("api/sessions/connect", new { target = host.Id, mode = "desktop", unattendedPassword = "sbagliata" });
        var refused = await viewer.WaitForStateAsync(s => s.GetProperty("pendingOutgoing")[0].GetProperty("status").GetString() == "rejected");
        Assert.True(refused.GetProperty("pendingOutgoing")[0].GetProperty("authFailed").GetBoolean());

        await viewer.PostAsync("api/sessions/connect", new { target = host.Id, mode = "desktop", unattendedPassword = "Segreta-123" });
        var session = Sessions(await host.WaitForStateAsync(s => Sessions(s).Length == 1))[0];
        Assert.True(session.GetProperty("wasUnattended").GetBoolean());
        Assert.False(session.GetProperty("permissions").GetProperty("allowInput").GetBoolean());
        // The correct password opens the session directly, with no incoming request left for the
        // host to approve.
        Assert.Equal(0, (await host.GetStateAsync()).GetProperty("incomingRequests").GetArrayLength());
    }

    [Fact]
    public async Task InvitationArrivesAndIsDismissed()
    {
        var (relay, viewer, host) = await StartPairAsync();
        await using var _ = relay;
        await using var __ = viewer;
        await using var ___ = host;

        // An invitation goes the other way, from the host to the viewer.
        await host.PostAsync("api/invitations/send", new { target = viewer.Id, message = "Aiutami", mode = "desktop" });
        var invite = (await viewer.WaitForStateAsync(s => s.GetProperty("invitations").GetArrayLength() == 1)).GetProperty("invitations")[0];
        Assert.Equal(host.Id, invite.GetProperty("senderId").GetString());

        await viewer.PostAsync("api/invitations/dismiss", new { inviteId = invite.GetProperty("inviteId").GetString() });
        await viewer.WaitForStateAsync(s => s.GetProperty("invitations").GetArrayLength() == 0);
    }
}
