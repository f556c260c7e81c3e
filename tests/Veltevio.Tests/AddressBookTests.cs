using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Veltevio.Tests;

/// <summary>
/// Runs alone: the Wake-on-LAN test listens on 127.0.0.1:9.
/// </summary>
[CollectionDefinition(nameof(AddressBookTests), DisableParallelization = true)]
public class AddressBookCollection;

/// <summary>
/// Identity, settings, unattended access, address book, LAN discovery, Wake-on-LAN and audit log
/// through the routes of the local interface.
/// </summary>
[Collection(nameof(AddressBookTests))]
public class AddressBookTests
{
    /// <summary>
    /// Returns only after both agents are on the relay and the first has seen the second online, so
    /// callers can send at once.
    /// </summary>
    private static async Task<(RelayHarness, AgentHarness A, AgentHarness B)> StartPairAsync()
    {
        var relay = await RelayHarness.StartAsync();
        var a = await AgentHarness.StartAsync("alfa");
        var b = await AgentHarness.StartAsync("beta");
        await AgentHarness.ConnectPairAsync(relay, a, b);
        return (relay, a, b);
    }

    private static string?[] Strings(JsonElement state, string name) => state.GetProperty(name).EnumerateArray().Select(x => x.GetString()).ToArray();

    private static async Task<JsonElement> SessionAsync(AgentHarness agent) =>
        (await agent.WaitForStateAsync(s => s.GetProperty("activeSessions").GetArrayLength() == 1)).GetProperty("activeSessions")[0];

    [Fact]
    public async Task RenamedAgentIsOnlineUnderItsNewAliasAndBlankSettingsKeepTheirValues()
    {
        var (relay, a, b) = await StartPairAsync();
        // Disposed in reverse order, so both agents close before the relay they are connected to.
        await using var _ = relay;
        await using var __ = a;
        await using var ___ = b;

        // The alias comes back lowercased with "@veltevio" added.
        var identity = (await a.PostAsync("api/identity", new { alias = "Officina", displayName = "PC Officina" })).GetProperty("state").GetProperty("identity");
        Assert.Equal("officina@veltevio", identity.GetProperty("alias").GetString());
        // The id is toggled in mixed case, but the online map is keyed by the lowercase alias, so
        // the lookup ignores case.
        await b.PostAsync("api/favorites/toggle", new { id = "Officina@veltevio" });
        await b.WaitForStateAsync(s => s.GetProperty("remoteOnlineMap").TryGetProperty("officina@veltevio", out var online) && online.GetBoolean());

        // Only uiLanguage is sent: it is trimmed and lowercased, and relayUrl, left out, keeps the
        // relay set by ConnectPairAsync.
        var settings = (await a.PostAsync("api/settings", new { uiLanguage = " IT " })).GetProperty("state").GetProperty("settings");
        Assert.Equal("it", settings.GetProperty("uiLanguage").GetString());
        Assert.Equal(relay.WsUrl, settings.GetProperty("relayUrl").GetString());
    }

    [Fact]
    public async Task UnattendedNeedsAPasswordOfEightThenPermissionsChangeAloneAndItTurnsOff()
    {
        await using var a = await AgentHarness.StartAsync("alfa");
        async Task<JsonElement> Post(object body) => await a.PostAsync("api/unattended", body);

        // Without a password, or with one of five characters, enabling fails with the
        // eight-character error.
        Assert.Contains("8 caratteri", (await Post(new { enabled = true })).GetProperty("error").GetString());
        Assert.Contains("8 caratteri", (await Post(new { enabled = true, password = "corta" })).GetProperty("error").GetString());
        // Permissions alone cannot enable it while no password has been set.
        Assert.False((await Post(new { enabled = true, permissions = new { allowInput = false } })).GetProperty("ok").GetBoolean());

        await Post(new { enabled = true, password = "Segreta-123", permissions = new { allowInput = false } });
        // Once a password is set, later posts change the permissions without repeating it and stay
        // enabled.
        var changed = (await Post(new { enabled = true, permissions = new { allowChat = false } })).GetProperty("state").GetProperty("unattended");
        Assert.True(changed.GetProperty("enabled").GetBoolean());
        Assert.False(changed.GetProperty("permissions").GetProperty("allowChat").GetBoolean());

        var off = (await Post(new { enabled = false })).GetProperty("state").GetProperty("unattended");
        Assert.False(off.GetProperty("enabled").GetBoolean());
    }

    [Fact]
    public async Task ContactWithSavedPasswordConnectsWithoutTypingItUntilForgotten()
    {
        var (relay, viewer, host) = await StartPairAsync();
        await using var _ = relay;
        await using var __ = viewer;
        await using var ___ = host;
        await host.PostAsync("api/unattended", new { enabled = true, password = "Segreta-123" });

        // The MAC goes in with dashes and in lowercase; the contact later shows it with colons and
        // in uppercase.
        var saved = (await viewer.PostAsync("api/contacts/upsert", new { id = host.Id, macAddress = "aa-bb-cc-dd-ee-ff", lastIpAddress = "10.0.0.7", savedPassword = "Segreta-123" })).GetProperty("state");
        Assert.Contains(host.Id, Strings(saved, "savedTargetIds"));
        // No unattendedPassword is sent: the saved one makes the session unattended.
        await viewer.PostAsync("api/sessions/connect", new { target = host.Id, mode = "desktop" });
        Assert.True((await SessionAsync(host)).GetProperty("wasUnattended").GetBoolean());

        // forgetSavedPassword wins over a savedPassword in the same request, and fields left out
        // (MAC, IP) keep their values.
        var forgotten = (await viewer.PostAsync("api/contacts/upsert", new { id = host.Id, forgetSavedPassword = true, savedPassword = "altra-password" })).GetProperty("state");
        Assert.Empty(Strings(forgotten, "savedTargetIds"));
        var contact = forgotten.GetProperty("contacts")[0];
        Assert.Equal("AA:BB:CC:DD:EE:FF", contact.GetProperty("macAddress").GetString());
        Assert.Equal("10.0.0.7", contact.GetProperty("lastIpAddress").GetString());
    }

    [Fact]
    public async Task UnreadableWorkspaceAndPasswordFilesSurviveTheNextSave()
    {
        // The profile is filled before the agent starts, so the agent reads these files at
        // startup.
        var profile = Path.Combine(Path.GetTempPath(), "veltevio-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(profile);
        // Cut-off JSON that cannot be parsed.
        const string cut = "{\"contacts\":[{\"id\":\"111222333\",\"alias\":\"Linea 1\"}],";
        File.WriteAllText(Path.Combine(profile, "workspace.json"), cut);
        File.WriteAllText(Path.Combine(profile, "saved_passwords.json"), cut);
        await using var a = await AgentHarness.StartAsync("alfa", profileDirectory: profile);

        // The first save must not destroy the unreadable files: their exact content has to turn up
        // in the .bak files.
        var saved = (await a.PostAsync("api/contacts/upsert", new { id = "123456789", savedPassword = "Segreta-123" })).GetProperty("state");
        Assert.Equal(["123456789"], Strings(saved, "savedTargetIds"));
        Assert.Equal(cut, File.ReadAllText(Path.Combine(profile, "workspace.json.bak")));
        Assert.Equal(cut, File.ReadAllText(Path.Combine(profile, "saved_passwords.json.bak")));
    }

    [Fact]
    public async Task ContactsCsvOfOneAgentImportsIntoTheOther()
    {
        await using var a = await AgentHarness.StartAsync("alfa");
        await using var b = await AgentHarness.StartAsync("beta");
        // The spaced id is stored as "123456789" (the delete below uses that form). The quotes and
        // comma in displayName and notes test CSV quoting.
        await a.PostAsync("api/contacts/upsert", new { id = "123 456 789", alias = "Linea 2", displayName = "PLC \"L2\", reparto B", folder = "Clienti", tags = new[] { "plc", "siemens" }, notes = "Chiamare prima, sempre" });
        // A contact with only an id checks that empty fields survive the round trip too.
        await a.PostAsync("api/contacts/upsert", new { id = "987654321" });

        var imported = await b.PostAsync("api/contacts/import-csv", new { csv = await a.Http.GetStringAsync("api/contacts/export-csv") });
        Assert.Equal(2, imported.GetProperty("imported").GetInt32());
        // Rows are sorted, so the export order does not matter. ToString on the tags array gives
        // its JSON text, so whole arrays are compared.
        static string[] Rows(JsonElement state) => state.GetProperty("contacts").EnumerateArray()
            .Select(c => string.Join("|", new[] { "id", "alias", "displayName", "folder", "tags", "notes" }.Select(k => c.GetProperty(k).ToString()))).Order().ToArray();
        Assert.Equal(Rows(await a.GetStateAsync()), Rows(imported.GetProperty("state")));

        var deleted = await a.PostAsync("api/contacts/delete", new { id = "123456789" });
        Assert.Equal("987654321", Assert.Single(deleted.GetProperty("state").GetProperty("contacts").EnumerateArray()).GetProperty("id").GetString());
    }

    [Fact]
    public async Task AgentsOnSharedDiscoveryPortsSeeEachOtherAndTheContactLearnsTheAddress()
    {
        int port;
        // Binds a free UDP port and releases it, so both agents can share it for discovery.
        using (var probe = new UdpClient(0))
        {
            port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        }

        await using var a = await AgentHarness.StartAsync("alfa", [port]);
        // a adds b's id as a contact before b starts sending beacons, so the contact already
        // exists when a first hears b.
        await using var b = await AgentHarness.StartAsync("beta", [port], beforeStart: h => a.PostAsync("api/contacts/upsert", new { id = h.Id }));
        static bool Sees(JsonElement s, string id) => s.GetProperty("discoveredDevices").EnumerateArray().Any(d => d.GetProperty("id").GetString() == id);

        await b.WaitForStateAsync(s => Sees(s, a.Id));
        // The contact's lastIpAddress comes from the beacon's source, which is loopback here.
        await a.WaitForStateAsync(s => Sees(s, b.Id) && s.GetProperty("contacts")[0].TryGetProperty("lastIpAddress", out var ip) && ip.GetString() == "127.0.0.1");
    }

    [Fact]
    public async Task WakeOnLanLeavesFromBothAgentsAndTheSenderHearsTheRelayAck()
    {
        // Bound before anything is sent, so neither packet is missed. This fixed port is why the
        // collection runs alone.
        using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 9));
        var (relay, a, b) = await StartPairAsync();
        await using var _ = relay;
        await using var __ = a;
        await using var ___ = b;
        // Opened before the wake, so the relay's acknowledgement cannot arrive unseen.
        using var page = await a.ConnectUiSocketAsync();

        // Without a MAC on the contact, the wake fails with an error naming the MAC.
        Assert.Contains("MAC", (await a.PostAsync("api/wol/wake", new { id = b.Id })).GetProperty("error").GetString());
        await a.PostAsync("api/contacts/upsert", new { id = b.Id, macAddress = "01-23-45-67-89-ab" });
        // broadcastIp points the packets at the listener above.
        var woken = await a.PostAsync("api/wol/wake", new { id = b.Id, broadcastIp = "127.0.0.1" });
        Assert.True(woken.GetProperty("relayForwarded").GetBoolean());
        Assert.Equal("01:23:45:67:89:AB", woken.GetProperty("mac").GetString());

        // One packet from the sender, one from the other agent on wol_execute: 6 x 0xFF, then the
        // MAC 16 times.
        byte[] mac = [0x01, 0x23, 0x45, 0x67, 0x89, 0xAB];
        // 6 + 16 × 6 = 102 bytes.
        byte[] magic = [.. Enumerable.Repeat((byte)0xFF, 6), .. Enumerable.Repeat(mac, 16).SelectMany(b => b)];
        for (var i = 0; i < 2; i++)
        {
            var packet = await listener.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(15));
            Assert.Equal(magic, packet.Buffer);
        }

        await AgentHarness.ReceiveUntilAsync(page, (_, m) => Encoding.UTF8.GetString(m).Contains("Wake-on-LAN inoltrato"));
    }

    [Fact]
    public async Task AuditEntryTakesNotesAndFolderAndExportsOnlyUnderThatFolder()
    {
        var (relay, viewer, host) = await StartPairAsync();
        await using var _ = relay;
        await using var __ = viewer;
        await using var ___ = host;
        await host.PostAsync("api/unattended", new { enabled = true, password = "Segreta-123" });
        // With the password given, the host opens the session without an approval step.
        await viewer.PostAsync("api/sessions/connect", new { target = host.Id, mode = "desktop", unattendedPassword = "Segreta-123" });
        await viewer.PostAsync("api/sessions/close", new { sessionId = (await SessionAsync(viewer)).GetProperty("sessionId").GetString() });

        // Closing the session writes exactly one audit entry and one recent session.
        var closed = await viewer.WaitForStateAsync(s => s.GetProperty("auditEntries").GetArrayLength() == 1);
        var auditId = closed.GetProperty("auditEntries")[0].GetProperty("auditId").GetString()!;
        Assert.Single(closed.GetProperty("recentSessions").EnumerateArray());
        await viewer.PostAsync("api/audit/notes", new { auditId, notes = "Sostituito PLC", folder = "Magazzino" });
        // The folder filter ignores case. The id followed by a comma is the entry's CSV field.
        Assert.Contains(auditId + ",", await viewer.Http.GetStringAsync("api/audit/export-csv?folder=magazzino"));
        Assert.DoesNotContain(auditId, await viewer.Http.GetStringAsync("api/audit/export-csv?folder=Generale"));
        // An empty folder exports every entry.
        Assert.Contains("Sostituito PLC", await viewer.Http.GetStringAsync("api/audit/export-csv?folder="));

        Assert.Equal(0, (await viewer.PostAsync("api/audit/delete", new { id = auditId })).GetProperty("state").GetProperty("auditEntries").GetArrayLength());
        Assert.Equal(0, (await viewer.PostAsync("api/recents/remove", new { id = host.Id })).GetProperty("state").GetProperty("recentSessions").GetArrayLength());
    }
}
