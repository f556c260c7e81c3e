using System.Diagnostics;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Microsoft.Win32;
using Veltevio.Core.Protocol;

namespace Veltevio.Host.Update;

/// <summary>
/// Compares the release manifest (<see cref="RemoteReleaseManifest"/>, camelCase JSON) with the
/// running version, downloads the offered package with progress, checks its SHA-256 against the
/// manifest and starts it as the installer. Snapshot states: idle, checking, up_to_date, available,
/// downloading, verifying, installing, error.
/// </summary>
public sealed class AppUpdateService
{
    /// <summary>Feed used when no --update-manifest URL is given, beside the official relay.</summary>
    public const string DefaultManifestUrl = "https://relay.example/veltevio/updates/manifest.json";

    private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);
    private static readonly TimeSpan ManifestTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(250);

    // No client-wide timeout: a package download may take long; the manifest fetch has its own.
    private readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private readonly SemaphoreSlim _checkGate = new(1, 1);
    private readonly object _sync = new();
    private readonly string _manifestUrl;
    private readonly bool _enableAutoChecks;
    private UpdateStatusSnapshot _snapshot;
    private Timer? _timer;

    public AppUpdateService(string? manifestUrl, bool enableAutoChecks)
    {
        _manifestUrl = string.IsNullOrWhiteSpace(manifestUrl) ? DefaultManifestUrl : manifestUrl.Trim();
        _enableAutoChecks = enableAutoChecks;
        _snapshot = new UpdateStatusSnapshot(CurrentVersion, null, false, "idle", null, null, 0, null, null, null, 0, 0, 0,
            $"Versione installata: {CurrentVersion}.", null);
    }

    /// <summary>Informational version of the Host assembly, without the "+commit" suffix.</summary>
    public static string CurrentVersion { get; } = ReadCurrentVersion();

    public event Action? StatusChanged;

    public UpdateStatusSnapshot GetSnapshot()
    {
        lock (_sync)
        {
            return _snapshot;
        }
    }

    /// <summary>
    /// First check 30 s after start, then every 6 hours; only when automatic checks are on. Calling
    /// it again (the agent restarts after a service handoff) keeps the one timer.
    /// </summary>
    public void StartBackgroundChecks()
    {
        if (!_enableAutoChecks)
        {
            return;
        }

        lock (_sync)
        {
            _timer ??= new Timer(_ => _ = CheckForUpdatesAsync(false, CancellationToken.None), null, FirstCheckDelay, CheckInterval);
        }
    }

    /// <summary>
    /// Fetches the manifest and compares its version. A failed check the user asked for becomes the
    /// "error" state; a failed background check leaves the snapshot as it was (offline stays quiet).
    /// While a package is downloading or being verified the snapshot is returned unchanged.
    /// </summary>
    public async Task<UpdateStatusSnapshot> CheckForUpdatesAsync(bool userInitiated, CancellationToken ct)
    {
        await _checkGate.WaitAsync(ct);
        try
        {
            var before = GetSnapshot();
            if (IsBusy(before.State))
            {
                return before;
            }

            if (userInitiated)
            {
                Update(s => IsBusy(s.State) ? null : s with { State = "checking", StatusMessage = "Verifica degli aggiornamenti in corso..." });
            }

            UpdateStatusSnapshot result;
            try
            {
                result = await FetchStatusAsync(ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                result = userInitiated
                    ? before with { State = "error", StatusMessage = $"Impossibile verificare gli aggiornamenti: {ex.Message}", LastCheckedUtc = DateTimeOffset.UtcNow }
                    : before;
            }
            catch
            {
                Update(s => IsBusy(s.State) ? null : before);
                throw;
            }

            return Update(s => IsBusy(s.State) ? null : result);
        }
        finally
        {
            _checkGate.Release();
        }
    }

    /// <summary>
    /// Starts downloading the package found by the last check, in the background; progress, the
    /// hash check and the installer start show in the snapshot. A package whose SHA-256 differs
    /// from the manifest is deleted and never started.
    /// </summary>
    public UpdateStatusSnapshot StartDownloadAndApply()
    {
        UpdateStatusSnapshot? target = null;
        var current = Update(s =>
        {
            if (IsBusy(s.State))
            {
                return null;
            }

            if (!s.UpdateAvailable || string.IsNullOrWhiteSpace(s.DownloadUrl) || string.IsNullOrWhiteSpace(s.Sha256))
            {
                return s with { StatusMessage = "Nessun pacchetto di aggiornamento da installare: verifica prima gli aggiornamenti." };
            }

            target = s with { State = "downloading", DownloadPercent = 0, DownloadedBytes = 0, TotalBytes = s.FileSize, StatusMessage = $"Download della versione {s.LatestVersion}..." };
            return target;
        });

        if (target is not null)
        {
            _ = Task.Run(() => DownloadAndApplyAsync(target));
        }

        return current;
    }

    /// <summary>
    /// True when the Evergreen WebView2 runtime is registered (per machine, 64- or 32-bit view, or
    /// per user) with a real version; always false outside Windows.
    /// </summary>
    public static bool IsWebView2RuntimeInstalled()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        const string clientKey = @"Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
        return HasRuntimeVersion(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\" + clientKey)
            || HasRuntimeVersion(Registry.LocalMachine, @"SOFTWARE\" + clientKey)
            || HasRuntimeVersion(Registry.CurrentUser, @"SOFTWARE\" + clientKey);
    }

    [SupportedOSPlatform("windows")]
    private static bool HasRuntimeVersion(RegistryKey root, string path)
    {
        try
        {
            using var key = root.OpenSubKey(path);
            return key?.GetValue("pv") is string pv && pv.Length > 0 && pv != "0.0.0.0";
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    private async Task<UpdateStatusSnapshot> FetchStatusAsync(CancellationToken ct)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(ManifestTimeout);
        var manifestUri = new Uri(_manifestUrl);
        var manifest = await _http.GetFromJsonAsync<RemoteReleaseManifest>(manifestUri, VeltevioJson.Options, timeout.Token)
            ?? throw new InvalidDataException("manifest vuoto.");
        var latest = ParseVersion(manifest.Version) ?? throw new InvalidDataException($"versione non valida nel manifest: '{manifest.Version}'.");
        var now = DateTimeOffset.UtcNow;

        if (latest <= ParseVersion(CurrentVersion))
        {
            return new UpdateStatusSnapshot(CurrentVersion, manifest.Version, false, "up_to_date", null, null, 0, null,
                manifest.ReleaseNotes, manifest.PublishedAt, 0, 0, 0, $"Veltevio è aggiornato (versione {CurrentVersion}).", now);
        }

        // The slim installer does not carry the WebView2 runtime, so it is chosen only where that
        // runtime is already installed.
        var slim = IsWebView2RuntimeInstalled() && !string.IsNullOrWhiteSpace(manifest.SlimDownloadUrl) && !string.IsNullOrWhiteSpace(manifest.SlimSha256);
        var (kind, url, size, sha) = slim
            ? ("slim", manifest.SlimDownloadUrl, manifest.SlimFileSize, manifest.SlimSha256)
            : ("full", manifest.DownloadUrl, manifest.FileSize, manifest.Sha256);
        var offered = !string.IsNullOrWhiteSpace(url) && !string.IsNullOrWhiteSpace(sha);
        return new UpdateStatusSnapshot(CurrentVersion, manifest.Version, true, "available",
            offered ? kind : null,
            offered ? new Uri(manifestUri, url).AbsoluteUri : null,
            offered ? size : 0,
            offered ? sha!.Trim() : null,
            manifest.ReleaseNotes, manifest.PublishedAt, 0, 0, offered ? size : 0,
            offered
                ? $"È disponibile la versione {manifest.Version}."
                : $"È disponibile la versione {manifest.Version}, ma il manifest non indica un pacchetto con hash SHA-256.",
            now);
    }

    private async Task DownloadAndApplyAsync(UpdateStatusSnapshot target)
    {
        var fileName = Path.GetFileName(new Uri(target.DownloadUrl!).LocalPath);
        var directory = Path.Combine(Path.GetTempPath(), "Veltevio", "updates");
        var path = Path.Combine(directory, string.IsNullOrWhiteSpace(fileName) ? "Veltevio-Setup.exe" : fileName);
        try
        {
            Directory.CreateDirectory(directory);
            using (var response = await _http.GetAsync(target.DownloadUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength ?? target.FileSize;
                await using var source = await response.Content.ReadAsStreamAsync();
                await using var file = File.Create(path);
                var buffer = new byte[81920];
                long done = 0;
                var sinceProgress = Stopwatch.StartNew();
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read));
                    done += read;
                    if (sinceProgress.Elapsed >= ProgressInterval)
                    {
                        sinceProgress.Restart();
                        SetProgress(done, total);
                    }
                }

                SetProgress(done, total);
            }

            Update(s => s with { State = "verifying", StatusMessage = "Verifica dell'integrità del pacchetto (SHA-256)..." });
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }

            // The package stays open without write sharing from the hash check until the installer
            // has started, so what runs is what was checked.
            await using (var check = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var actual = Convert.ToHexString(await SHA256.HashDataAsync(check));
                if (!string.Equals(actual, target.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    await check.DisposeAsync();
                    File.Delete(path);
                    Update(s => s with { State = "error", StatusMessage = "Il pacchetto scaricato non corrisponde all'hash SHA-256 del manifest: installazione annullata." });
                    return;
                }

                // Shell execute lets a Windows installer ask for elevation through its manifest.
                using var installer = Process.Start(new ProcessStartInfo(path)
                {
                    UseShellExecute = OperatingSystem.IsWindows(),
                    WorkingDirectory = directory
                });
            }

            Update(s => s with { State = "installing", DownloadPercent = 100, StatusMessage = $"Installazione della versione {s.LatestVersion} avviata." });
        }
        catch (Exception ex)
        {
            Update(s => s with { State = "error", StatusMessage = $"Aggiornamento non riuscito: {ex.Message}" });
        }
    }

    private void SetProgress(long done, long total)
    {
        var percent = total > 0 ? (int)Math.Min(100, done * 100 / total) : 0;
        Update(s => s with { DownloadedBytes = done, TotalBytes = Math.Max(total, 0), DownloadPercent = percent, StatusMessage = $"Download in corso: {percent}%" });
    }

    /// <summary>Applies a change under the lock (null = none) and raises StatusChanged outside it.</summary>
    private UpdateStatusSnapshot Update(Func<UpdateStatusSnapshot, UpdateStatusSnapshot?> change)
    {
        UpdateStatusSnapshot? next;
        lock (_sync)
        {
            next = change(_snapshot);
            if (next is null || next == _snapshot)
            {
                return _snapshot;
            }

            _snapshot = next;
        }

        StatusChanged?.Invoke();
        return next;
    }

    private static bool IsBusy(string state) => state is "downloading" or "verifying";

    private static string ReadCurrentVersion()
    {
        var assembly = typeof(AppUpdateService).Assembly;
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString()
            ?? "0.0.0";
        var plus = version.IndexOf('+');
        return plus >= 0 ? version[..plus] : version;
    }

    /// <summary>"v1.2", "1.2.3-beta", "1.2.3.4" → Version with missing parts as 0; a pre-release tag is ignored.</summary>
    private static Version? ParseVersion(string? text)
    {
        var value = (text ?? string.Empty).Trim().TrimStart('v', 'V');
        var cut = value.IndexOfAny(['-', '+']);
        if (cut >= 0)
        {
            value = value[..cut];
        }

        if (!value.Contains('.'))
        {
            value += ".0";
        }

        return Version.TryParse(value, out var v)
            ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0))
            : null;
    }
}
