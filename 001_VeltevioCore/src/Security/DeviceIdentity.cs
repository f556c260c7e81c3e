/*
 * Holds a device's ECDSA key pair and profile, loads them from or saves them to identity.json, and
 * derives public identifiers, signatures and a local vault key from that key. LoadOrCreate either
 * imports a stored PKCS#8 key or generates a P-256 key and saves it at once. The constructor then
 * computes Id and Fingerprint from the public key, so both stay fixed for the object's lifetime.
 * UpdateProfile and Save share _saveLock and write through a temporary file. Static helpers verify
 * signatures, derive IDs from any SPKI string and normalize IDs, targets and aliases.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Veltevio.Core.Security;

public sealed class DeviceIdentity : IDisposable
{
    private readonly ECDsa _ecdsa;
    /// <summary>
    /// Empty for identities made by CreateEphemeral, which makes Save and UpdateProfile skip all
    /// file writes.
    /// </summary>
    private readonly string _storagePath;
    /// <summary>
    /// Written back unchanged on every save, so a reloaded identity keeps the creation time stored
    /// in its file.
    /// </summary>
    private readonly DateTimeOffset _createdAtUtc;
    /// <summary>
    /// Monitor locks are re-entrant, so Save can take this lock again while UpdateProfile already
    /// holds it.
    /// </summary>
    private readonly object _saveLock = new();

    public string Id { get; }
    public string FormattedId => FormatId(Id);
    public string PublicKeySpkiBase64 { get; }
    public string Fingerprint { get; }
    public string Alias { get; private set; }
    public string DisplayName { get; private set; }

    private DeviceIdentity(ECDsa ecdsa, string storagePath, string alias, string displayName, DateTimeOffset createdAtUtc)
    {
        _ecdsa = ecdsa;
        _storagePath = storagePath;
        _createdAtUtc = createdAtUtc;
        // Id and Fingerprint both come from this SPKI encoding, so the same key always yields the
        // same pair, whatever public key the stored file records.
        PublicKeySpkiBase64 = Convert.ToBase64String(_ecdsa.ExportSubjectPublicKeyInfo());
        Id = ComputeIdFromSpki(PublicKeySpkiBase64);
        Fingerprint = ComputeFingerprintFromSpki(PublicKeySpkiBase64);
        Alias = alias;
        DisplayName = displayName;
    }

    public static DeviceIdentity LoadOrCreate(string profileDirectory, string? profileName = null)
    {
        Directory.CreateDirectory(profileDirectory);
        var identityFile = Path.Combine(profileDirectory, "identity.json");

        if (File.Exists(identityFile))
        {
            // A file that deserializes to null throws here, and invalid JSON or base64 also
            // surfaces as an exception rather than producing a new identity.
            var stored = JsonSerializer.Deserialize<StoredIdentityModel>(File.ReadAllText(identityFile, Encoding.UTF8)) 
                ?? throw new InvalidOperationException("File identità Veltevio non valido.");
            
            // No curve is set here; importing the PKCS#8 key takes the curve from the key itself.
            var ecdsa = ECDsa.Create();
            var privateKey = Convert.FromBase64String(stored.PrivateKeyPkcs8Base64);
            try
            {
                ecdsa.ImportPkcs8PrivateKey(privateKey, out _);
            }
            finally
            {
                // The decoded key bytes are wiped once the import has run, whether or not it
                // succeeded.
                CryptographicOperations.ZeroMemory(privateKey);
            }

            // A blank stored alias is rebuilt from the machine and profile names, and a present
            // one is normalized again on load.
            var alias = string.IsNullOrWhiteSpace(stored.Alias) ? BuildDefaultAlias(profileName) : NormalizeAlias(stored.Alias);
            // A blank display name falls back to the bare machine name, without the profile suffix
            // a new identity would get.
            var displayName = string.IsNullOrWhiteSpace(stored.DisplayName) ? Environment.MachineName : stored.DisplayName.Trim();
            return new DeviceIdentity(ecdsa, identityFile, alias, displayName, stored.CreatedAtUtc);
        }

        // A new key is saved before returning, so the next call with the same directory loads this
        // key instead of generating another.
        var generated = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var defaultAlias = BuildDefaultAlias(profileName);
        // Example: machine DESK01 with profile "work" gets display name "DESK01 (work)", while a
        // blank or "default" profile gives just "DESK01".
        var defaultDisplayName = string.IsNullOrWhiteSpace(profileName) || string.Equals(profileName, "default", StringComparison.OrdinalIgnoreCase)
            ? Environment.MachineName
            : $"{Environment.MachineName} ({profileName})";
        var identity = new DeviceIdentity(generated, identityFile, defaultAlias, defaultDisplayName, DateTimeOffset.UtcNow);
        identity.Save();
        return identity;
    }

    public static DeviceIdentity CreateEphemeral(string alias = "test@veltevio", string displayName = "Test Desk")
    {
        var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Nothing is written to disk, and the key lives only as long as this object.
        return new DeviceIdentity(ecdsa, string.Empty, NormalizeAlias(alias), displayName, DateTimeOffset.UtcNow);
    }

    public void UpdateProfile(string alias, string displayName)
    {
        lock (_saveLock)
        {
            // A blank argument keeps the current value, so one field can change without the other.
            if (!string.IsNullOrWhiteSpace(alias))
                Alias = NormalizeAlias(alias);
            if (!string.IsNullOrWhiteSpace(displayName))
                DisplayName = displayName.Trim();

            if (!string.IsNullOrEmpty(_storagePath))
                Save();
        }
    }

    private void Save()
    {
        if (string.IsNullOrEmpty(_storagePath)) return;
        
        lock (_saveLock)
        {
            // The exported buffer is wiped in the finally block even if serialization or the file
            // write throws.
            var privateKey = _ecdsa.ExportPkcs8PrivateKey();
            try
            {
                var stored = new StoredIdentityModel
                {
                    PrivateKeyPkcs8Base64 = Convert.ToBase64String(privateKey),
                    PublicKeySpkiBase64 = PublicKeySpkiBase64,
                    Alias = Alias,
                    DisplayName = DisplayName,
                    CreatedAtUtc = _createdAtUtc
                };
                var json = JsonSerializer.Serialize(stored, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                // Writing a .tmp file and then moving it over the target means a write that fails
                // partway leaves the previous identity.json in place.
                var tempFile = _storagePath + ".tmp";
                File.WriteAllText(tempFile, json, Encoding.UTF8);
                File.Move(tempFile, _storagePath, overwrite: true);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(privateKey);
            }
        }
    }

    public string SignPayload(string canonicalPayload)
    {
        // The signature covers the UTF-8 bytes hashed with SHA-256; VerifyPayload uses the same
        // encoding and hash, so it must receive the identical canonical string.
        var payloadBytes = Encoding.UTF8.GetBytes(canonicalPayload);
        var signature = _ecdsa.SignData(payloadBytes, HashAlgorithmName.SHA256);
        return Convert.ToBase64String(signature);
    }

    public byte[] DeriveLocalVaultKey()
    {
        var privateKey = _ecdsa.ExportPkcs8PrivateKey();
        try
        {
            // Salt and info are fixed apart from the Id, so every call on the same key returns the
            // same 32-byte key, while a different identity gets a different one.
            var salt = Encoding.UTF8.GetBytes("veltevio-local-vault-salt-v1");
            var info = Encoding.UTF8.GetBytes("veltevio-saved-credentials:" + Id);
            // Only the exported private-key buffer is wiped here; the returned key array is left
            // to the caller.
            return HKDF.DeriveKey(HashAlgorithmName.SHA256, privateKey, 32, salt, info);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(privateKey);
        }
    }

    public static bool VerifyPayload(string publicKeySpkiBase64, string canonicalPayload, string signatureBase64)
    {
        // Any failure, such as malformed base64, an unreadable key or a null argument, returns
        // false instead of throwing.
        try
        {
            var publicKey = Convert.FromBase64String(publicKeySpkiBase64);
            var signature = Convert.FromBase64String(signatureBase64);
            var payload = Encoding.UTF8.GetBytes(canonicalPayload);

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(publicKey, out _);
            return ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256);
        }
        catch
        {
            return false;
        }
    }

    public static string ComputeIdFromSpki(string publicKeySpkiBase64)
    {
        var publicKey = Convert.FromBase64String(publicKeySpkiBase64);
        var hash = SHA256.HashData(publicKey);
        // Reads the first eight hash bytes as an unsigned 64-bit integer, and modulo 900000000
        // plus 100000000 keeps the result in 100000000..999999999, so it always has nine digits.
        // Example: a remainder of 0 gives "100000000".
        var numericId = BitConverter.ToUInt64(hash, 0) % 900000000UL + 100000000UL;
        return numericId.ToString("D9");
    }

    public static string ComputeFingerprintFromSpki(string publicKeySpkiBase64)
    {
        var publicKey = Convert.FromBase64String(publicKeySpkiBase64);
        var hash = SHA256.HashData(publicKey);
        // Takes the first eight hash bytes as uppercase hex pairs joined by colons, giving 23
        // characters shaped like XX:XX:XX:XX:XX:XX:XX:XX.
        return string.Join(":", hash.Take(8).Select(b => b.ToString("X2")));
    }

    public static string FormatId(string rawId)
    {
        // Example: "123456789" and "123-456-789" both give "123 456 789". Input without exactly
        // nine digits comes back trimmed but otherwise unchanged, and null gives an empty string.
        var digits = new string((rawId ?? string.Empty).Where(char.IsDigit).ToArray());
        if (digits.Length == 9)
        {
            return $"{digits.Substring(0, 3)} {digits.Substring(3, 3)} {digits.Substring(6, 3)}";
        }
        return rawId?.Trim() ?? string.Empty;
    }

    public static string NormalizeTarget(string target)
    {
        if (string.IsNullOrWhiteSpace(target)) return string.Empty;

        var trimmed = target.Trim();
        var digits = new string(trimmed.Where(char.IsDigit).ToArray());
        
        // Se è un target puro di 9 cifre (eventualmente con spazi)
        if (digits.Length == 9)
        {
            // Example: " 123 456 789 " becomes "123456789", but "123-456-789" fails this check
            // because of its dashes and falls through to the lowercased form.
            if (trimmed.All(c => char.IsDigit(c) || char.IsWhiteSpace(c)))
            {
                return digits;
            }
        }

        // Se non è di 9 cifre pure, trattalo come alias testuale normalizzato in minuscolo.
        return trimmed.ToLowerInvariant();
    }

    /// <summary>
    /// rawAlias must not be null. Example: " My Desk! " becomes "mydesk@veltevio". Input with no
    /// kept characters becomes "desk@veltevio".
    /// </summary>
    public static string NormalizeAlias(string rawAlias)
    {
        var cleanAlias = new string(rawAlias.Trim().ToLowerInvariant()
            .Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '@' || c == '.')
            .ToArray());

        if (string.IsNullOrWhiteSpace(cleanAlias))
        {
            cleanAlias = "desk";
        }

        if (!cleanAlias.Contains('@'))
        {
            cleanAlias += "@veltevio";
        }
        return cleanAlias;
    }

    private static string BuildDefaultAlias(string? profileName)
    {
        // Example: machine "DESK_01" with profile "Sales Team" gives "desk01-salesteam@veltevio",
        // since underscores and spaces are dropped. A blank or "default" profile adds no suffix.
        var machineName = new string(Environment.MachineName.ToLowerInvariant()
            .Where(c => char.IsLetterOrDigit(c) || c == '-')
            .ToArray());
        
        if (string.IsNullOrWhiteSpace(machineName))
        {
            machineName = "workstation";
        }

        var alias = machineName;
        if (!string.IsNullOrWhiteSpace(profileName) && !string.Equals(profileName, "default", StringComparison.OrdinalIgnoreCase))
        {
            var cleanProfile = new string(profileName.ToLowerInvariant()
                .Where(c => char.IsLetterOrDigit(c) || c == '-')
                .ToArray());
            if (!string.IsNullOrWhiteSpace(cleanProfile))
            {
                alias = $"{machineName}-{cleanProfile}";
            }
        }

        return alias + "@veltevio";
    }

    public void Dispose()
    {
        // After disposal, signing, saving and vault-key derivation can no longer use the key.
        _ecdsa.Dispose();
    }
}
