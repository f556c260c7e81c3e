/*
 * Bundles a team vault's ID, hex auth token, token verifier hash and SessionCipher; disposing it
 * disposes that cipher.
 */
namespace Veltevio.Core.Security;

public sealed class TeamVaultKeyMaterial : IDisposable
{
    public required string VaultId { get; init; }

    /// <summary>Token in hex (per header autenticazione).</summary>
    public required string AuthTokenHex { get; init; }

    public required string TokenVerifierSha256Hex { get; init; }

    public required SessionCipher Cipher { get; init; }

    public void Dispose()
    {
        Cipher.Dispose();
    }
}
