using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Veltevio.Core.Security;

namespace Veltevio.Tests;

public class TeamVaultTests
{
    private const string Passphrase = "segreto-condiviso";

    private static async Task<WebApplication> StartRelayAsync()
    {
        // Port 0 lets the system choose a free port; the real address is read from relay.Urls
        // after start.
        var relay = Veltevio.Relay.Program.Create(["--urls", "http://127.0.0.1:0"]);
        await relay.StartAsync();
        return relay;
    }

    private static string RelayUrl(WebApplication relay) => $"ws://127.0.0.1:{new Uri(relay.Urls.First()).Port}/ws";

    private static async Task<AgentHarness> StartMemberAsync(string name, string relayUrl)
    {
        var harness = await AgentHarness.StartAsync(name);
        await harness.PostAsync("api/settings", new { relayUrl });
        return harness;
    }

    private static async Task ConfigureAsync(AgentHarness harness) =>
        Assert.True((await harness.PostAsync("api/team-vault/configure", new { vaultName = "Team", passphrase = Passphrase })).GetProperty("ok").GetBoolean());

    private static string[] Values(JsonElement state, string list, string field) =>
        [.. state.GetProperty(list).EnumerateArray().Select(e => e.GetProperty(field).GetString()!).Order()];

    [Fact]
    public async Task MembersWithTheSamePassphraseShareContactsPresetsAndPasswords()
    {
        await using var relay = await StartRelayAsync();
        var relayUrl = RelayUrl(relay);
        await using var a = await StartMemberAsync("a", relayUrl);
        await using var b = await StartMemberAsync("b", relayUrl);
        await a.PostAsync("api/contacts/upsert", new { id = "111222333", alias = "alfa" });
        await a.PostAsync("api/tunnels/presets/upsert", new { name = "PLC A", targetDeskId = "111222333", localPort = 5020, remoteHost = "10.0.0.1", remotePort = 502 });
        await a.PostAsync("api/credentials/save", new { target = "111222333", password = "pwAlfa123" });
        await b.PostAsync("api/contacts/upsert", new { id = "444555666", alias = "beta" });

        // B configures second and so merges what a already stored. The extra sync on a brings b's
        // contact back to a.
        await ConfigureAsync(a);
        await ConfigureAsync(b);
        await a.PostAsync("api/team-vault/sync", new { });

        foreach (var member in new[] { a, b })
        {
            var state = await member.GetStateAsync();
            // The values are sorted, so the merge order doesn't affect the assertions.
            Assert.Equal(["111222333", "444555666"], Values(state, "contacts", "id"));
            Assert.Equal(["PLC A"], Values(state, "tunnelPresets", "name"));
            Assert.True(member.Agent.SavedCredentials.TryGetPassword("111222333", out var password));
            Assert.Equal("pwAlfa123", password);
            // After a good sync, the error field must be absent, not just empty.
            Assert.False(state.GetProperty("teamVault").TryGetProperty("lastSyncError", out _));
        }
    }

    [Fact]
    public async Task SyncWithAVaultHeldUnderAnotherTokenIsRefused()
    {
        await using var relay = await StartRelayAsync();
        var relayUrl = RelayUrl(relay);
        await using var a = await StartMemberAsync("a", relayUrl);
        // The vault id of the passphrase, already held on the relay under another token.
        using var keys = TeamVaultCrypto.DeriveKeyMaterial(Passphrase);
        using var wrong = TeamVaultCrypto.DeriveKeyMaterial("un-altro-segreto");
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Put, $"{TeamVaultCrypto.BuildVaultEndpointBaseUrl(relayUrl)}/{keys.VaultId}")
        {
            Content = JsonContent.Create(new { vaultId = keys.VaultId, revision = 1, updatedAtUnixMs = 0, ciphertextBase64 = "AAAA" }),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", wrong.AuthTokenHex);
        // The relay accepts the first writer of a vault id, which binds the vault to that token.
        Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(request)).StatusCode);

        var refused = await a.PostAsync("api/team-vault/configure", new { vaultName = "Team", passphrase = Passphrase });

        // Configuring with the right passphrase now presents a different token, and the relay
        // refuses it.
        Assert.False(refused.GetProperty("ok").GetBoolean());
        Assert.Equal("Il server ha rifiutato le credenziali del Team Vault.", refused.GetProperty("error").GetString());
        // The same message is kept as the last sync error in the agent's state.
        Assert.Equal(refused.GetProperty("error").GetString(), (await a.GetStateAsync()).GetProperty("teamVault").GetProperty("lastSyncError").GetString());
    }
}
