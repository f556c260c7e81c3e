/*
 * Keeps remote passwords on disk as AES-256-GCM ciphertext, under a key derived once from the
 * DeviceIdentity, in a JSON file inside the profile directory. In memory, records sit in a
 * case-insensitive dictionary keyed by the normalized target ID, and each record may carry an
 * alias; lookups by either name go through FindEntryUnlocked. Every change takes the shared lock,
 * updates the dictionary and rewrites the whole file. The target ID is used as associated data, so
 * a ciphertext only decrypts under the record it was saved for. Entries whose names begin with
 * "__" are internal and are left out of listing and export.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Veltevio.Core.Security;

/// <summary>
/// One stored credential: the nonce, ciphertext and GCM tag are kept as separate Base64 strings,
/// and TryDecryptRecord needs all three to decode, with the nonce and tag at their fixed sizes.
/// </summary>
public sealed record EncryptedCredentialRecord(
    string TargetId,
    string Alias,
    string NonceBase64,
    string CiphertextBase64,
    string TagBase64,
    DateTimeOffset UpdatedAtUtc
);

/// <summary>
/// Root of the JSON file: SaveToDiskUnlocked always writes Version 1, and LoadFromDisk does not
/// check it.
/// </summary>
public sealed class SavedCredentialsFileModel
{
    public int Version { get; set; } = 1;
    public List<EncryptedCredentialRecord> Entries { get; set; } = new();
}

/// <summary>
/// Archivio locale delle password remote, cifrato sempre sul dispositivo controller (AES-256-GCM).
/// La chiave è derivata da <see cref="DeviceIdentity"/> fissa per installazione.
/// </summary>
public sealed class SavedCredentialsStore
{
    /// <summary>
    /// Property names are written in camelCase, so a file is only read back correctly with these
    /// same options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly string _filePath;
    /// <summary>
    /// Derived once in the constructor and used for every encrypt and decrypt; under a different
    /// key every stored record fails to decrypt.
    /// </summary>
    private readonly byte[] _vaultKey;
    private readonly Dictionary<string, EncryptedCredentialRecord> _entries = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards _entries and the file writes; methods ending in Unlocked expect the caller to already
    /// hold it.
    /// </summary>
    private readonly object _sync = new();

    /// <summary>Voce speciale: passphrase del Team Vault (stesso file cifrato, esportazione opzionale).</summary>
    public const string InternalTeamVaultTarget = "__team_vault_passphrase__";

    /// <summary>
    /// Creates the profile directory if absent and loads the file at once, so a corrupt file
    /// yields an empty store rather than an exception.
    /// </summary>
    public SavedCredentialsStore(string profileDirectory, DeviceIdentity identity)
    {
        Directory.CreateDirectory(profileDirectory);
        _filePath = Path.Combine(profileDirectory, "saved_passwords.json");
        _vaultKey = identity.DeriveLocalVaultKey();
        LoadFromDisk();
    }

    /// <summary>
    /// Merges every visible target ID and alias into one sorted, case-insensitively distinct list,
    /// so a target saved with an alias appears under both names; names starting with "__" are
    /// skipped.
    /// </summary>
    public string[] GetSavedTargetIds()
    {
        lock (_sync)
        {
            var merged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in _entries.Values)
            {
                if (!string.IsNullOrWhiteSpace(e.TargetId) && !e.TargetId.StartsWith("__", StringComparison.Ordinal))
                {
                    merged.Add(e.TargetId);
                }

                if (!string.IsNullOrWhiteSpace(e.Alias) && !e.Alias.StartsWith("__", StringComparison.Ordinal))
                {
                    merged.Add(e.Alias);
                }
            }

            return merged.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
        }
    }

    /// <summary>
    /// A name that normalizes to blank reports false without taking the lock.
    /// </summary>
    public bool HasSavedPassword(string targetOrAlias)
    {
        var norm = DeviceIdentity.NormalizeTarget(targetOrAlias);
        if (string.IsNullOrWhiteSpace(norm))
        {
            return false;
        }

        lock (_sync)
        {
            return FindEntryUnlocked(norm) is not null;
        }
    }

    /// <summary>
    /// Finds the record under the lock but decrypts outside it; a blank or unknown name, or a
    /// record that fails to decrypt, gives false with an empty password.
    /// </summary>
    public bool TryGetPassword(string targetOrAlias, out string password)
    {
        password = string.Empty;
        var norm = DeviceIdentity.NormalizeTarget(targetOrAlias);
        if (string.IsNullOrWhiteSpace(norm))
        {
            return false;
        }

        EncryptedCredentialRecord? rec;
        lock (_sync)
        {
            rec = FindEntryUnlocked(norm);
        }

        if (rec is null)
        {
            return false;
        }

        return TryDecryptRecord(rec, out password);
    }

    /// <summary>
    /// Encrypts outside the lock, then keeps each name pointing at one record: a record keyed by
    /// the new alias is dropped, and so is any other record whose alias equals the new alias or the
    /// new target. Example: saving "pc-01" with alias "office" removes a record keyed "office" and
    /// a record "pc-02" aliased "office", then stores "pc-01" and rewrites the file.
    /// </summary>
    public void SavePassword(string targetId, string? alias, string password)
    {
        var normTarget = DeviceIdentity.NormalizeTarget(targetId);
        if (string.IsNullOrWhiteSpace(normTarget))
        {
            throw new ArgumentException("ID o alias remoto non valido.", nameof(targetId));
        }

        if (string.IsNullOrWhiteSpace(password))
        {
            throw new ArgumentException("La password da memorizzare non può essere vuota.", nameof(password));
        }

        var normAlias = string.IsNullOrWhiteSpace(alias) ? null : DeviceIdentity.NormalizeTarget(alias);
        // An alias equal to the target adds nothing, so it is stored as null.
        if (string.Equals(normAlias, normTarget, StringComparison.OrdinalIgnoreCase))
        {
            normAlias = null;
        }

        var record = EncryptRecord(normTarget, normAlias, password);

        lock (_sync)
        {
            if (!string.IsNullOrEmpty(normAlias) && !string.Equals(normAlias, normTarget, StringComparison.OrdinalIgnoreCase))
            {
                _entries.Remove(normAlias);
            }

            foreach (var key in _entries.Where(kv =>
                         !string.Equals(kv.Key, normTarget, StringComparison.OrdinalIgnoreCase)
                         && ((!string.IsNullOrEmpty(normAlias)
                             && string.Equals(kv.Value.Alias, normAlias, StringComparison.OrdinalIgnoreCase))
                             || string.Equals(kv.Value.Alias, normTarget, StringComparison.OrdinalIgnoreCase)))
                         .Select(kv => kv.Key)
                         .ToArray())
            {
                _entries.Remove(key);
            }

            // Replaces any earlier record for the same target, including its alias, and persists
            // while still holding the lock.
            _entries[normTarget] = record;
            SaveToDiskUnlocked();
        }
    }

    /// <summary>
    /// Deletes the record keyed by the name and every record whose alias matches it, so removing by
    /// alias deletes the target's record; the file is rewritten only when something was removed.
    /// </summary>
    public bool RemovePassword(string targetOrAlias)
    {
        var norm = DeviceIdentity.NormalizeTarget(targetOrAlias);
        if (string.IsNullOrWhiteSpace(norm))
        {
            return false;
        }

        lock (_sync)
        {
            var removed = _entries.Remove(norm);
            foreach (var key in _entries.Where(kv => !string.IsNullOrEmpty(kv.Value.Alias)
                                                     && string.Equals(kv.Value.Alias, norm, StringComparison.OrdinalIgnoreCase))
                                        .Select(kv => kv.Key)
                                        .ToArray())
            {
                removed |= _entries.Remove(key);
            }

            if (removed)
            {
                SaveToDiskUnlocked();
            }

            return removed;
        }
    }

    /// <summary>Decifra tutte le voci (uso interno UI / migrazione). Le passphrase team rimangono nel file puro cifrato finché non esportate.</summary>
    public IReadOnlyList<(string TargetId, string? Alias, string Password)> ExportDecryptedForMigration()
    {
        var list = new List<(string, string?, string)>();
        lock (_sync)
        {
            foreach (var rec in _entries.Values)
            {
                // Internal "__" entries are skipped, as are records that fail to decrypt or hold
                // an empty password.
                if (rec.TargetId.StartsWith("__", StringComparison.Ordinal))
                {
                    continue;
                }

                if (TryDecryptRecord(rec, out var pwd) && !string.IsNullOrEmpty(pwd))
                {
                    list.Add((rec.TargetId, rec.Alias, pwd));
                }
            }
        }

        return list;
    }

    /// <summary>
    /// Tries the name as a dictionary key first, then scans the aliases in order, and the first
    /// match wins; the caller must hold _sync.
    /// </summary>
    private EncryptedCredentialRecord? FindEntryUnlocked(string normalizedQuery)
    {
        if (_entries.TryGetValue(normalizedQuery, out var byPk))
        {
            return byPk;
        }

        foreach (var rec in _entries.Values)
        {
            if (!string.IsNullOrEmpty(rec.Alias)
                && string.Equals(rec.Alias, normalizedQuery, StringComparison.OrdinalIgnoreCase))
            {
                return rec;
            }
        }

        return null;
    }

    /// <summary>
    /// Uses a fresh random 12-byte nonce on every save and the target ID as associated data; the
    /// UTF-8 plaintext buffer is zeroed even if encryption throws.
    /// </summary>
    private EncryptedCredentialRecord EncryptRecord(string normTarget, string? normAlias, string password)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var plain = Encoding.UTF8.GetBytes(password);
        var cipher = new byte[plain.Length];
        var tag = new byte[TagSize];
        var aad = BuildAad(normTarget);

        try
        {
            using var gcm = new AesGcm(_vaultKey, TagSize);
            gcm.Encrypt(nonce, plain, cipher, tag, aad);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }

        return new EncryptedCredentialRecord(
            normTarget,
            normAlias,
            Convert.ToBase64String(nonce),
            Convert.ToBase64String(cipher),
            Convert.ToBase64String(tag),
            DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Returns false with an empty password instead of throwing on any failure: bad Base64, a wrong
    /// nonce or tag length, or a tag mismatch from the wrong key or target.
    /// </summary>
    private bool TryDecryptRecord(EncryptedCredentialRecord rec, out string password)
    {
        password = string.Empty;
        try
        {
            var nonce = Convert.FromBase64String(rec.NonceBase64);
            var cipher = Convert.FromBase64String(rec.CiphertextBase64);
            var tag = Convert.FromBase64String(rec.TagBase64);
            if (nonce.Length != NonceSize || tag.Length != TagSize)
            {
                return false;
            }

            var plain = new byte[cipher.Length];
            try
            {
                using var gcm = new AesGcm(_vaultKey, TagSize);
                gcm.Decrypt(nonce, cipher, tag, plain, BuildAad(rec.TargetId));
                password = Encoding.UTF8.GetString(plain);
                return true;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plain);
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Lowercased so that case-insensitive lookups produce the same associated data as at
    /// encryption time, e.g. "PC-01" and "pc-01" both give "veltevio-cred-v1:pc-01".
    /// </summary>
    private static byte[] BuildAad(string normalizedTargetId)
    {
        return Encoding.UTF8.GetBytes($"veltevio-cred-v1:{normalizedTargetId.ToLowerInvariant()}");
    }

    /// <summary>
    /// Starts from an empty dictionary, and a missing file or a null entry list leaves the store
    /// empty. Each record is re-keyed by its normalized target ID, records with a blank ID are
    /// dropped, and a later duplicate replaces an earlier one.
    /// </summary>
    private void LoadFromDisk()
    {
        lock (_sync)
        {
            _entries.Clear();
            if (!File.Exists(_filePath))
            {
                return;
            }

            try
            {
                var raw = File.ReadAllText(_filePath, Encoding.UTF8);
                var model = JsonSerializer.Deserialize<SavedCredentialsFileModel>(raw, JsonOpts);
                if (model?.Entries is null)
                {
                    return;
                }

                foreach (var rec in model.Entries)
                {
                    var key = DeviceIdentity.NormalizeTarget(rec.TargetId);
                    if (string.IsNullOrWhiteSpace(key))
                    {
                        continue;
                    }

                    _entries[key] = rec with { TargetId = key };
                }
            }
            catch
            {
                // corrupted → reset vuoto, keeping the file as saved_passwords.json.bak so the next
                // save cannot destroy it; a file that cannot even be copied raises the error.
                File.Copy(_filePath, _filePath + ".bak", overwrite: true);
            }
        }
    }

    /// <summary>
    /// Writes the sorted entry list to a ".tmp" file and then moves it over the real file, so the
    /// old file is replaced only once the full JSON has been written; the caller holds _sync.
    /// </summary>
    private void SaveToDiskUnlocked()
    {
        var model = new SavedCredentialsFileModel
        {
            Version = 1,
            Entries = _entries.Values.OrderBy(e => e.TargetId, StringComparer.OrdinalIgnoreCase).ToList()
        };

        var json = JsonSerializer.Serialize(model, JsonOpts);
        var tmp = _filePath + ".tmp";
        File.WriteAllText(tmp, json, Encoding.UTF8);
        File.Move(tmp, _filePath, overwrite: true);
    }
}
