using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32;
using Veltevio.Core.Protocol;
#if !WINDOWS
using Veltevio.Host.Platform;
#endif

namespace Veltevio.Host.Service;

/// <summary>
/// The 24/7 service is this program started with --service-worker --profile NAME --profile-dir DIR;
/// the worker publishes its <see cref="ServiceBridgeState"/> (PublishBridgeState at start,
/// ClearBridgeState on exit) so desktop starts and the page can reach its LocalUiServer. On Windows it is a service
/// registered with sc.exe through an elevated process and hosted by
/// <see cref="VeltevioWindowsService"/>; elsewhere ServiceControllerStandIn starts and stops the
/// worker process.
/// </summary>
public static class ServiceInstallationManager
{
    internal const string ServiceName = "VeltevioService";
    private const string ServiceWorkerArgument = "--service-worker";
    private const int ErrorCancelled = 1223;
    private const int ScManagerConnect = 0x0001;
    private const int ServiceQueryStatus = 0x0004;
    private const int ServiceRunning = 4;
    private static readonly TimeSpan BridgeWaitTimeout = TimeSpan.FromSeconds(30);
    private static readonly HttpClient LoopbackHttp = new(new SocketsHttpHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(3) };

    [StructLayout(LayoutKind.Sequential)]
    private struct SERVICE_STATUS
    {
        public int dwServiceType, dwCurrentState, dwControlsAccepted, dwWin32ExitCode, dwServiceSpecificExitCode, dwCheckPoint, dwWaitHint;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)][DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern nint OpenSCManager(string? machineName, string? databaseName, int desiredAccess);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)][DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern nint OpenService(nint scManager, string serviceName, int desiredAccess);
    [DllImport("advapi32.dll", SetLastError = true)][DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern bool QueryServiceStatus(nint service, out SERVICE_STATUS status);
    [DllImport("advapi32.dll")][DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern bool CloseServiceHandle(nint handle);

    public static bool IsCurrentProcessServiceWorker { get; } =
        Environment.GetCommandLineArgs().Skip(1).Contains(ServiceWorkerArgument, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Where the service runs the program from: Program Files\Veltevio on Windows (the install
    /// copies the program there); elsewhere the program's own folder, which the stand-in runs.
    /// </summary>
    public static string InstallDirectory => OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Veltevio")
        : ProgramDirectory;

    /// <summary>
    /// Folder of the bridge state: machine-wide on Windows (the worker runs as LocalSystem, the
    /// desktop as the user), the user's data folder elsewhere.
    /// </summary>
    internal static string StateDirectory => Path.Combine(Environment.GetFolderPath(OperatingSystem.IsWindows()
        ? Environment.SpecialFolder.CommonApplicationData
        : Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Veltevio");

    private static string ProgramDirectory => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

    private static string BridgeStatePath => Path.Combine(StateDirectory, "service-bridge.json");

    public static bool IsRunningAsAdministrator() => Environment.IsPrivilegedProcess;

    public static ServiceStatusSnapshot GetStatus()
    {
#if !WINDOWS
        if (!OperatingSystem.IsWindows())
        {
            return ServiceControllerStandIn.GetStatus(IsCurrentProcessServiceWorker);
        }
#endif
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceName);
        if (key is null)
        {
            return new ServiceStatusSnapshot(false, false, string.Empty, string.Empty, IsCurrentProcessServiceWorker);
        }

        var startupType = key.GetValue("Start") switch
        {
            2 => "automatic",
            3 => "manual",
            4 => "disabled",
            _ => string.Empty
        };
        var imagePath = Environment.ExpandEnvironmentVariables(key.GetValue("ImagePath") as string ?? string.Empty).Trim();
        var installedPath = imagePath.StartsWith('"')
            ? imagePath[1..Math.Max(1, imagePath.IndexOf('"', 1))]
            : imagePath.Split(' ')[0];
        return new ServiceStatusSnapshot(true, IsWindowsServiceRunning(), startupType, installedPath, IsCurrentProcessServiceWorker);
    }

    /// <summary>
    /// Installs and starts the service worker for <paramref name="profileDir"/> (same identity as
    /// this agent), then waits for it to publish a bridge that answers and returns that bridge.
    /// Windows: copies the program to <see cref="InstallDirectory"/>, registers it with sc.exe and
    /// optionally puts a shortcut on the public desktop, all in one elevated step; a refused
    /// elevation gives Cancelled. Elsewhere the stand-in starts the worker (no shortcut).
    /// </summary>
    public static async Task<ServiceOperationResult> TriggerInstallElevatedAsync(string profileDir, bool desktopShortcut)
    {
        if (IsCurrentProcessServiceWorker)
        {
            return new ServiceOperationResult(true, Message: "Il servizio è già in esecuzione.", Bridge: ReadBridgeState());
        }

        var startedAt = DateTimeOffset.UtcNow;
        ServiceOperationResult started;
#if !WINDOWS
        if (!OperatingSystem.IsWindows())
        {
            var (fileName, arguments) = ProgramCommand(ProgramDirectory);
            started = await ServiceControllerStandIn.InstallAndStartAsync(fileName, [.. arguments, .. WorkerArguments(profileDir)]);
        }
        else
#endif
        {
            started = await RunScriptAsync(BuildInstallScript(profileDir, desktopShortcut), elevate: true,
                "Servizio installato.", "Installazione del Servizio Windows non riuscita");
        }

        if (!started.Ok)
        {
            return started;
        }

        var bridge = await WaitForBridgeAsync(startedAt);
        return bridge is null
            ? new ServiceOperationResult(false, Message: "Il servizio è stato installato ma il suo processo non risponde.")
            : new ServiceOperationResult(true, Message: "Servizio installato e avviato.", Bridge: bridge);
    }

    /// <summary>
    /// Stops and removes the service. Called inside the worker itself, the removal is started and
    /// the call returns before the worker is stopped.
    /// </summary>
    public static async Task<ServiceOperationResult> TriggerUninstallElevatedAsync()
    {
        if (!GetStatus().Installed)
        {
            return new ServiceOperationResult(false, Message: "Il servizio non è installato.");
        }

#if !WINDOWS
        if (!OperatingSystem.IsWindows())
        {
            return await ServiceControllerStandIn.StopAndUninstallAsync();
        }
#endif
        var script = $"""
            @echo off
            chcp 65001 >nul
            sc.exe stop {ServiceName} >nul 2>&1
            sc.exe delete {ServiceName}
            if errorlevel 1 exit /b 1
            exit /b 0
            """;
        // The worker already runs as LocalSystem and cannot wait for a script that stops it.
        return await RunScriptAsync(script, elevate: !IsCurrentProcessServiceWorker,
            "Servizio disinstallato.", "Disinstallazione del Servizio Windows non riuscita");
    }

    /// <summary>
    /// The published bridge when its worker answers GET /api/state with the bridge token on
    /// 127.0.0.1; null when there is none or it does not answer.
    /// </summary>
    public static async Task<ServiceBridgeState?> TryProbeRunningServiceWorkerAsync(CancellationToken ct)
    {
        var bridge = ReadBridgeState();
        if (bridge is null)
        {
            return null;
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{bridge.Port}/api/state");
            request.Headers.Add("X-Veltevio-Token", bridge.Token);
            using var response = await LoopbackHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            return response.IsSuccessStatusCode ? bridge : null;
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is OperationCanceledException && !ct.IsCancellationRequested))
        {
            return null;
        }
    }

    /// <summary>
    /// Written by the --service-worker start once its LocalUiServer listens (Pid = this process,
    /// UpdatedAtUtc = now: an install waits for a bridge newer than its own start).
    /// </summary>
    public static void PublishBridgeState(ServiceBridgeState state)
    {
        Directory.CreateDirectory(StateDirectory);
        var temp = $"{BridgeStatePath}.{Environment.ProcessId}.tmp";
        File.WriteAllText(temp, string.Empty);
        if (!OperatingSystem.IsWindows())
        {
            // The token opens the whole agent: readable by this user only.
            File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        File.WriteAllText(temp, VeltevioJson.Serialize(state));
        File.Move(temp, BridgeStatePath, overwrite: true);
    }

    /// <summary>Removes the bridge state on the worker's exit, if it is still this process's.</summary>
    public static void ClearBridgeState() => ClearBridgeState(Environment.ProcessId);

    internal static void ClearBridgeState(int pid)
    {
        if (ReadBridgeState()?.Pid == pid)
        {
            TryDelete(BridgeStatePath);
        }
    }

    internal static ServiceBridgeState? ReadBridgeState()
    {
        try
        {
            return File.Exists(BridgeStatePath) ? VeltevioJson.Deserialize<ServiceBridgeState>(File.ReadAllText(BridgeStatePath)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// How to start this program from <paramref name="directory"/>: its apphost when the build has
    /// one, else the dotnet host with the Host dll.
    /// </summary>
    internal static (string FileName, List<string> Arguments) ProgramCommand(string directory)
    {
        var name = typeof(ServiceInstallationManager).Assembly.GetName().Name!;
        var appHost = OperatingSystem.IsWindows() ? name + ".exe" : name;
        if (File.Exists(Path.Combine(AppContext.BaseDirectory, appHost)))
        {
            return (Path.Combine(directory, appHost), []);
        }

        var dotnet = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH");
        if (string.IsNullOrEmpty(dotnet))
        {
            dotnet = Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet" ? Environment.ProcessPath! : "dotnet";
        }

        return (dotnet, [Path.Combine(directory, name + ".dll")]);
    }

    /// <summary>--profile gives the profile's name, --profile-dir its folder (the worker may run as another user).</summary>
    private static string[] WorkerArguments(string profileDir)
    {
        var directory = Path.GetFullPath(profileDir).TrimEnd(Path.DirectorySeparatorChar);
        return [ServiceWorkerArgument, "--profile", Path.GetFileName(directory), "--profile-dir", directory];
    }

    private static async Task<ServiceBridgeState?> WaitForBridgeAsync(DateTimeOffset startedAt)
    {
        var waited = Stopwatch.StartNew();
        while (waited.Elapsed < BridgeWaitTimeout)
        {
            var bridge = await TryProbeRunningServiceWorkerAsync(CancellationToken.None);
            if (bridge is not null && bridge.UpdatedAtUtc >= startedAt.AddSeconds(-1))
            {
                return bridge;
            }

            // A worker that ended right after its start will not publish: no use waiting.
            if (waited.Elapsed > TimeSpan.FromSeconds(5) && !GetStatus().Running)
            {
                return null;
            }

            await Task.Delay(500);
        }

        return null;
    }

    [SupportedOSPlatform("windows")]
    private static bool IsWindowsServiceRunning()
    {
        var manager = OpenSCManager(null, null, ScManagerConnect);
        if (manager == 0)
        {
            return false;
        }

        var service = OpenService(manager, ServiceName, ServiceQueryStatus);
        try
        {
            return service != 0 && QueryServiceStatus(service, out var status) && status.dwCurrentState == ServiceRunning;
        }
        finally
        {
            if (service != 0)
            {
                CloseServiceHandle(service);
            }

            CloseServiceHandle(manager);
        }
    }

    /// <summary>
    /// One cmd script for the elevated step: stop an earlier service, copy the program to the
    /// install folder (robocopy retries while the old worker's files are still locked), create or
    /// reconfigure the service (automatic start, LocalSystem), shortcut, start.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string BuildInstallScript(string profileDir, bool desktopShortcut)
    {
        var source = ProgramDirectory;
        var target = InstallDirectory;
        var (fileName, arguments) = ProgramCommand(target);
        // sc.exe takes the whole command as one value; each part is quoted inside it as \"...\".
        var binPath = string.Join(' ', new[] { fileName }.Concat(arguments).Concat(WorkerArguments(profileDir)).Select(part => $"\\\"{part}\\\""));
        var script = new StringBuilder();
        script.AppendLine("@echo off");
        script.AppendLine("chcp 65001 >nul");
        script.AppendLine($"sc.exe stop {ServiceName} >nul 2>&1");
        if (!string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
        {
            script.AppendLine($"robocopy \"{source}\" \"{target}\" /E /R:15 /W:1 /NFL /NDL /NJH /NJS /NP >nul");
            script.AppendLine("if errorlevel 8 exit /b 10");
        }

        script.AppendLine($"sc.exe query {ServiceName} >nul 2>&1");
        script.AppendLine("if errorlevel 1 (set op=create) else (set op=config)");
        script.AppendLine($"sc.exe %op% {ServiceName} binPath= \"{binPath}\" start= auto DisplayName= \"Veltevio\"");
        script.AppendLine("if errorlevel 1 exit /b 11");
        script.AppendLine($"sc.exe description {ServiceName} \"Veltevio: accesso remoto 24/7\" >nul");
        if (desktopShortcut && arguments.Count == 0)
        {
            var link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "Veltevio.lnk");
            script.AppendLine("powershell.exe -NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" +
                $"$s=(New-Object -ComObject WScript.Shell).CreateShortcut('{link.Replace("'", "''")}'); " +
                $"$s.TargetPath='{fileName.Replace("'", "''")}'; $s.WorkingDirectory='{target.Replace("'", "''")}'; $s.Save()\" >nul 2>&1");
        }

        script.AppendLine($"sc.exe start {ServiceName} >nul");
        script.AppendLine("if errorlevel 1 exit /b 12");
        script.AppendLine("exit /b 0");
        // In a batch file a single % starts a variable; the %op% above is the only one meant.
        return script.ToString().Replace("%", "%%").Replace("%%op%%", "%op%");
    }

    /// <summary>
    /// Runs a cmd script, elevated through the UAC prompt (Verb runas) and awaited, or, inside the
    /// worker, started and left running.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static async Task<ServiceOperationResult> RunScriptAsync(string script, bool elevate, string okMessage, string failMessage)
    {
        var path = Path.Combine(Path.GetTempPath(), $"veltevio-service-{Guid.NewGuid():N}.cmd");
        await File.WriteAllTextAsync(path, script.ReplaceLineEndings("\r\n"), new UTF8Encoding(false));
        var startInfo = new ProcessStartInfo("cmd.exe", $"/d /c \"\"{path}\"\"")
        {
            UseShellExecute = elevate,
            Verb = elevate ? "runas" : string.Empty,
            WindowStyle = ProcessWindowStyle.Hidden,
            CreateNoWindow = true
        };
        try
        {
            using var process = Process.Start(startInfo);
            if (process is null)
            {
                return new ServiceOperationResult(false, Message: $"{failMessage}: processo non avviato.");
            }

            if (!elevate)
            {
                return new ServiceOperationResult(true, Message: "Disinstallazione avviata: il servizio si sta arrestando.");
            }

            await process.WaitForExitAsync();
            return process.ExitCode == 0
                ? new ServiceOperationResult(true, Message: okMessage)
                : new ServiceOperationResult(false, Message: $"{failMessage} (codice {process.ExitCode}).");
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            return new ServiceOperationResult(false, Cancelled: true, Message: "Operazione annullata: l'autorizzazione di amministratore non è stata concessa.");
        }
        catch (Win32Exception ex)
        {
            return new ServiceOperationResult(false, Message: $"{failMessage}: {ex.Message}");
        }
        finally
        {
            if (elevate)
            {
                TryDelete(path);
            }
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
