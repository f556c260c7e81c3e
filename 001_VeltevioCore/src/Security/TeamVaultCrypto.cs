/*
 * Derives team-vault key material from a passphrase and uses it to seal and open vault documents.
 * DeriveKeyMaterial stretches the trimmed passphrase with PBKDF2-SHA256 into a 32-byte seed. HKDF
 * then expands that seed under three info labels into a vault id, an auth token and an AES key,
 * and the key is wrapped in a SessionCipher. EncryptDocument and DecryptDocument move JSON through
 * that cipher, with associated data built from the vault id and revision. A stored SHA-256
 * verifier of the token lets a presented token be checked in fixed time.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Veltevio.Core.Protocol;
using Veltevio.Core.Storage;

namespace Veltevio.Core.Security;

public static class TeamVaultCrypto
{
    public const int Pbkdf2Iterations = 120_000;
    /// <summary>
    /// The salts and labels are constants, so the same passphrase always yields the same vault id,
    /// token and key.
    /// </summary>
    private static readonly byte[] Pbkdf2Salt = Encoding.UTF8.GetBytes("Veltevio.TeamVault.Salt.v1");
    private static readonly byte[] HkdfSalt = Encoding.UTF8.GetBytes("Veltevio.TeamVault.HkdfSalt.v1");
    private static readonly byte[] InfoVaultId = Encoding.UTF8.GetBytes("veltevio-team-vault-id-v1");
    private static readonly byte[] InfoAuthToken = Encoding.UTF8.GetBytes("veltevio-team-vault-auth-v1");
    private static readonly byte[] InfoAesKey = Encoding.UTF8.GetBytes("veltevio-team-vault-aes256-v1");

    public static TeamVaultKeyMaterial DeriveKeyMaterial(string passphrase)
    {
        // Null becomes empty and outer whitespace is dropped before the length check, so "
        // secret12 " and "secret12" derive identical material.
        var normalized = (passphrase ?? string.Empty).Trim();
        if (normalized.Length < 8)
        {
            throw new ArgumentException("La passphrase del Team Vault deve contenere almeno 8 caratteri.", nameof(passphrase));
        }

        var passphraseBytes = Encoding.UTF8.GetBytes(normalized);
        var seed = Rfc2898DeriveBytes.Pbkdf2(
            passphraseBytes,
            Pbkdf2Salt,
            Pbkdf2Iterations,
            HashAlgorithmName.SHA256,
            32);

        CryptographicOperations.ZeroMemory(passphraseBytes);

        try
        {
            // One seed and salt with distinct info labels give unrelated outputs: 16 bytes (32 hex
            // chars) for the id, and 32 bytes (64 hex chars) each for the token and the AES key.
            var vaultIdBytes = HKDF.DeriveKey(HashAlgorithmName.SHA256, seed, 16, HkdfSalt, InfoVaultId);
            var authBytes = HKDF.DeriveKey(HashAlgorithmName.SHA256, seed, 32, HkdfSalt, InfoAuthToken);
            var aesBytes = HKDF.DeriveKey(HashAlgorithmName.SHA256, seed, 32, HkdfSalt, InfoAesKey);

            try
            {
                var vaultId = Convert.ToHexString(vaultIdBytes).ToLowerInvariant();
                var authHex = Convert.ToHexString(authBytes).ToLowerInvariant();
                var verifierSha256Hex = ComputeTokenVerifierSha256Hex(authHex);
                var cipher = new SessionCipher(aesBytes);
                return new TeamVaultKeyMaterial
                {
                    VaultId = vaultId,
                    AuthTokenHex = authHex,
                    TokenVerifierSha256Hex = verifierSha256Hex,
                    Cipher = cipher
                };
            }
            finally
            {
                // The raw buffers are wiped once the hex strings and the cipher have been built
                // from them. The outer finally wipes the seed even if HKDF throws.
                CryptographicOperations.ZeroMemory(vaultIdBytes);
                CryptographicOperations.ZeroMemory(authBytes);
                CryptographicOperations.ZeroMemory(aesBytes);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(seed);
        }
    }

    /// <summary>SHA-256 dell'ASCII dell'hex minuscolo del token.</summary>
    public static string ComputeTokenVerifierSha256Hex(string authTokenHex)
    {
        // Trimming and lowercasing here let callers pass the token in either case and get the same
        // verifier.
        var normalized = (authTokenHex ?? string.Empty).Trim().ToLowerInvariant();
        var bytes = Encoding.ASCII.GetBytes(normalized);
        var hash = SHA256.HashData(bytes);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static bool VerifyAuthTokenConstantTime(string candidateTokenHex, string expectedSha256Hex)
    {
        // 64 characters is the hex length of the 32-byte auth token. Other lengths return false
        // without hashing.
        if (string.IsNullOrWhiteSpace(candidateTokenHex) || candidateTokenHex.Length != 64)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(expectedSha256Hex) || expectedSha256Hex.Length != 64)
        {
            return false;
        }

        var candidateSha = ComputeTokenVerifierSha256Hex(candidateTokenHex);
        var candidateBytes = Encoding.ASCII.GetBytes(candidateSha);
        // The stored verifier is lowercased so an uppercase copy still matches. Both sides are 64
        // ASCII bytes before the fixed-time compare.
        var expectedBytes = Encoding.ASCII.GetBytes(expectedSha256Hex.ToLowerInvariant());
        return CryptographicOperations.FixedTimeEquals(candidateBytes, expectedBytes);
    }

    public static bool IsValidHex(string value, int expectedLength)
    {
        if (string.IsNullOrEmpty(value) || value.Length != expectedLength)
        {
            return false;
        }

        foreach (var c in value)
        {
            // Upper- and lowercase digits are both accepted, so callers comparing against
            // lowercase values must normalize themselves.
            var isHex = c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F';
            if (!isHex)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Binding vault id and revision into the AAD makes a ciphertext decrypt only under the same
    /// pair; e.g. vault "ab12" at revision 7 gives "veltevio-vault:ab12:7".
    /// </summary>
    public static string BuildAad(string vaultId, long revision) =>
        $"veltevio-vault:{vaultId.ToLowerInvariant()}:{revision}";

    public static TeamVaultEnvelope EncryptDocument(
        TeamVaultKeyMaterial keys,
        long revision,
        TeamVaultDocument document)
    {
        var json = VeltevioJson.Serialize(document);
        var bytes = Encoding.UTF8.GetBytes(json);
        var aad = BuildAad(keys.VaultId, revision);
        var ciphertext = keys.Cipher.EncryptToBase64(bytes, aad);
        // The envelope records the same vault id and revision used in the AAD, so DecryptDocument
        // can rebuild it. Those fields must not be altered after encryption.
        return new TeamVaultEnvelope(keys.VaultId, revision, document.UpdatedAtUnixMs, ciphertext);
    }

    public static TeamVaultDocument DecryptDocument(TeamVaultKeyMaterial keys, TeamVaultEnvelope envelope)
    {
        var aad = BuildAad(envelope.VaultId, envelope.Revision);
        var plaintext = keys.Cipher.DecryptFromBase64(envelope.CiphertextBase64, aad);
        var json = Encoding.UTF8.GetString(plaintext);
        // A JSON null result is reported as a CryptographicException, so callers handle one
        // exception type for bad content.
        return VeltevioJson.Deserialize<TeamVaultDocument>(json)
               ?? throw new CryptographicException("Documento Team Vault decifrato vuoto o non valido.");
    }

    public static string BuildVaultEndpointBaseUrl(string relayWsUrl)
    {
        var httpBase = string.IsNullOrWhiteSpace(relayWsUrl) ? WorkspaceStateFile.OfficialCloudRelayUrl : relayWsUrl.Trim();
        if (httpBase.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
        {
            httpBase = "https://" + httpBase.Substring("wss://".Length);
        }
        else if (httpBase.StartsWith("ws://", StringComparison.OrdinalIgnoreCase))
        {
            httpBase = "http://" + httpBase.Substring("ws://".Length);
        }

        // Only an exact trailing "/ws" is cut. A "/ws/" with a slash is kept, because the slash is
        // trimmed afterwards.
        if (httpBase.EndsWith("/ws", StringComparison.OrdinalIgnoreCase))
        {
            httpBase = httpBase[..^3];
        }

        return httpBase.TrimEnd('/') + "/team-vault";
    }
}
