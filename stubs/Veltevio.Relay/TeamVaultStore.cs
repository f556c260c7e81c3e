// Stand-in for the Veltevio relay server's Team Vault store: keeps one encrypted TeamVaultEnvelope
// per vault id in memory, under TeamVaultCrypto.BuildVaultEndpointBaseUrl(relayUrl) =
// http://HOST:PORT/team-vault. It stores the verifier of the bearer token, never the token, and
// never sees plaintext.
using Veltevio.Core.Protocol;
using Veltevio.Core.Security;
using Veltevio.Core.Storage;

namespace Veltevio.Relay;

public sealed class TeamVaultStore
{
    private readonly object _gate = new();
    private readonly Dictionary<string, (string Verifier, TeamVaultEnvelope Envelope)> _vaults = new();

    /// <summary>
    /// GET /team-vault/{vaultId}: 200 with the envelope, 404 when no vault exists yet, 401 on a
    /// wrong token. PUT /team-vault/{vaultId} with an envelope body: the first write sets the
    /// token verifier; later writes need the same token and a higher revision, otherwise 409 with
    /// the stored envelope. Success answers 200 {"revision":N}. Both need "Authorization: Bearer
    /// {authTokenHex}".
    /// </summary>
    public static void Map(WebApplication app)
    {
        app.MapGet("/team-vault/{vaultId}", (string vaultId, HttpRequest request, TeamVaultStore store) =>
            store.Get(vaultId, BearerToken(request)));
        app.MapPut("/team-vault/{vaultId}", (string vaultId, TeamVaultEnvelope envelope, HttpRequest request, TeamVaultStore store) =>
            store.Put(vaultId, BearerToken(request), envelope));
    }

    public IResult Get(string vaultId, string? token)
    {
        if (!TeamVaultCrypto.IsValidHex(vaultId, 32))
        {
            return Results.BadRequest();
        }

        lock (_gate)
        {
            if (!_vaults.TryGetValue(vaultId.ToLowerInvariant(), out var vault))
            {
                return Results.NotFound();
            }

            return TeamVaultCrypto.VerifyAuthTokenConstantTime(token ?? string.Empty, vault.Verifier)
                ? Results.Json(vault.Envelope, VeltevioJson.Options)
                : Results.Unauthorized();
        }
    }

    public IResult Put(string vaultId, string? token, TeamVaultEnvelope envelope)
    {
        if (!TeamVaultCrypto.IsValidHex(vaultId, 32)
            || !string.Equals(envelope.VaultId, vaultId, StringComparison.OrdinalIgnoreCase)
            || envelope.Revision < 1
            || string.IsNullOrEmpty(envelope.CiphertextBase64))
        {
            return Results.BadRequest();
        }

        if (token is null || !TeamVaultCrypto.IsValidHex(token, 64))
        {
            return Results.Unauthorized();
        }

        var key = vaultId.ToLowerInvariant();
        lock (_gate)
        {
            if (_vaults.TryGetValue(key, out var vault))
            {
                if (!TeamVaultCrypto.VerifyAuthTokenConstantTime(token, vault.Verifier))
                {
                    return Results.Unauthorized();
                }

                if (envelope.Revision <= vault.Envelope.Revision)
                {
                    return Results.Json(vault.Envelope, VeltevioJson.Options, statusCode: StatusCodes.Status409Conflict);
                }

                _vaults[key] = (vault.Verifier, envelope);
            }
            else
            {
                _vaults[key] = (TeamVaultCrypto.ComputeTokenVerifierSha256Hex(token), envelope);
            }
        }

        return Results.Json(new { revision = envelope.Revision }, VeltevioJson.Options);
    }

    private static string? BearerToken(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header["Bearer ".Length..].Trim() : null;
    }
}
