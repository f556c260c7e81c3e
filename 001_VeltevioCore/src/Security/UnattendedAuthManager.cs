/*
 * Manages the password for unattended access. It hashes passwords with PBKDF2-SHA256 and a random
 * salt, keeps the result with the session permissions in unattended.json, and limits guessing per
 * requester. Settings are read, replaced and saved under _sync. Each requester's attempt tracker
 * has its own lock and lives only in memory, so lockouts reset when the process restarts.
 * VerifyPassword snapshots the settings and hashes outside the settings lock.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Veltevio.Core.Security;

public sealed class UnattendedAuthManager
{
    private const int SaltSize = 16;
    private const int HashSize = 32;
    private const int DefaultIterations = 100_000;
    private const int MaxFailuresBeforeLockout = 5;
    private static readonly TimeSpan FailureWindow = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan LockoutDuration = TimeSpan.FromSeconds(60);

    private readonly string _storagePath;
    private UnattendedAccessModel _model;
    private readonly object _sync = new();
    /// <summary>
    /// Requester IDs are compared without regard to case, so "ABC" and "abc" share one tracker; all
    /// blank IDs share the "anonymous" entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, AttemptTracker> _attempts = new(StringComparer.OrdinalIgnoreCase);

    public UnattendedAuthManager(string profileDirectory)
    {
        Directory.CreateDirectory(profileDirectory);
        _storagePath = Path.Combine(profileDirectory, "unattended.json");
        _model = Load();
    }

    public bool IsEnabled
    {
        get
        {
            lock (_sync)
            {
                // A model marked enabled but with no stored hash still counts as disabled.
                return _model.Enabled && !string.IsNullOrEmpty(_model.HashBase64);
            }
        }
    }

    public SessionPermissions Permissions
    {
        get
        {
            lock (_sync)
            {
                return _model.Permissions;
            }
        }
    }

    public void ConfigurePassword(string password, SessionPermissions? permissions = null)
    {
        // Length counts the UTF-16 characters of the untrimmed string, and whitespace-only input
        // is rejected whatever its length.
        if (string.IsNullOrWhiteSpace(password) || password.Length < 8)
        {
            throw new ArgumentException("La password per l'accesso non presidiato deve contenere almeno 8 caratteri.");
        }

        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        // Hashing runs before the lock is taken, so slow key derivation does not block readers of
        // IsEnabled or Permissions.
        var hash = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password),
            salt,
            DefaultIterations,
            HashAlgorithmName.SHA256,
            HashSize);

        lock (_sync)
        {
            _model = new UnattendedAccessModel
            {
                Enabled = true,
                SaltBase64 = Convert.ToBase64String(salt),
                HashBase64 = Convert.ToBase64String(hash),
                Iterations = DefaultIterations,
                Permissions = permissions ?? _model.Permissions,
                UpdatedAtUtc = DateTimeOffset.UtcNow
            };
            SaveLocked();
        }
    }

    public void UpdatePermissions(SessionPermissions permissions)
    {
        lock (_sync)
        {
            _model.Permissions = permissions;
            _model.UpdatedAtUtc = DateTimeOffset.UtcNow;
            SaveLocked();
        }
    }

    public void Disable()
    {
        lock (_sync)
        {
            // Replacing the model drops the salt and hash and also resets permissions to the
            // all-allowed defaults.
            _model = new UnattendedAccessModel { Enabled = false };
            SaveLocked();
        }
    }

    public (bool IsValid, bool IsLocked) VerifyPassword(string requesterId, string candidatePassword)
    {
        var now = DateTimeOffset.UtcNow;
        var attemptKey = string.IsNullOrWhiteSpace(requesterId) ? "anonymous" : requesterId;
        // A new tracker's window starts at the first attempt seen for its key.
        var tracker = _attempts.GetOrAdd(attemptKey, _ => new AttemptTracker { WindowStartUtc = now });

        lock (tracker)
        {
            if (tracker.LockedUntilUtc.HasValue && tracker.LockedUntilUtc.Value > now)
            {
                return (false, true);
            }

            // The window is fixed, not sliding: five minutes after it began, the count and lockout
            // are cleared. Example: attempts 1 to 4 fail and the fifth sets a 60-second lockout;
            // if that lock expires inside the window, the count is still 5 or more, so the next
            // attempt locks again at once.
            if (now - tracker.WindowStartUtc > FailureWindow)
            {
                tracker.Count = 0;
                tracker.WindowStartUtc = now;
                tracker.LockedUntilUtc = null;
            }

            // The attempt counts as a failure before hashing, so concurrent guesses cannot pass
            // the check before any of them has been recorded; a valid password clears it below.
            RegisterFailure(tracker, now);
        }

        UnattendedAccessModel model;
        lock (_sync)
        {
            // Taking the reference under the lock gives a consistent salt, hash and iteration
            // count, because ConfigurePassword replaces the whole model rather than editing those
            // fields.
            model = _model;
        }

        // The failure registered above stands, so attempts against a disabled account or with an
        // empty password still count toward lockout.
        if (!model.Enabled || string.IsNullOrEmpty(model.HashBase64) || string.IsNullOrEmpty(candidatePassword))
        {
            return (false, tracker.LockedUntilUtc.HasValue && tracker.LockedUntilUtc.Value > now);
        }

        var salt = Convert.FromBase64String(model.SaltBase64);
        var expectedHash = Convert.FromBase64String(model.HashBase64);
        var computedHash = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(candidatePassword),
            salt,
            model.Iterations,
            HashAlgorithmName.SHA256,
            expectedHash.Length);

        var isValid = CryptographicOperations.FixedTimeEquals(expectedHash, computedHash);
        CryptographicOperations.ZeroMemory(computedHash);
        
        if (isValid)
        {
            lock (tracker)
            {
                // Success clears the failure count, including the one registered for this attempt,
                // but keeps the window start.
                tracker.Count = 0;
                tracker.LockedUntilUtc = null;
            }
            return (true, false);
        }

        return (false, tracker.LockedUntilUtc.HasValue && tracker.LockedUntilUtc.Value > now);
    }

    private static void RegisterFailure(AttemptTracker tracker, DateTimeOffset now)
    {
        // Re-entrant with the caller's lock on the same tracker.
        lock (tracker)
        {
            tracker.Count++;
            if (tracker.Count >= MaxFailuresBeforeLockout)
            {
                tracker.LockedUntilUtc = now.Add(LockoutDuration);
            }
        }
    }

    private UnattendedAccessModel Load()
    {
        if (!File.Exists(_storagePath))
        {
            return new UnattendedAccessModel { Enabled = false };
        }

        try
        {
            // A file holding JSON null yields a default model, which is disabled because Enabled
            // defaults to false; unreadable or invalid content also gives a disabled model instead
            // of throwing.
            return JsonSerializer.Deserialize<UnattendedAccessModel>(File.ReadAllText(_storagePath, Encoding.UTF8)) ?? new UnattendedAccessModel();
        }
        catch
        {
            return new UnattendedAccessModel { Enabled = false };
        }
    }

    private void SaveLocked()
    {
        // Callers hold _sync, and the temp file plus move means a failed write leaves the previous
        // unattended.json in place.
        var json = JsonSerializer.Serialize(_model, new JsonSerializerOptions { WriteIndented = true });
        var tempFile = _storagePath + ".tmp";
        File.WriteAllText(tempFile, json, Encoding.UTF8);
        File.Move(tempFile, _storagePath, overwrite: true);
    }

    private sealed class AttemptTracker
    {
        public int Count { get; set; }
        public DateTimeOffset? LockedUntilUtc { get; set; }
        public DateTimeOffset WindowStartUtc { get; set; } = DateTimeOffset.UtcNow;
    }
}
