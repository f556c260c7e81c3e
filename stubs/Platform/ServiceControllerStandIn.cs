// Stands in for the Windows service control manager (sc.exe create/config/start/stop/delete and the
// service status query) where there is none: "installing" records this program's --service-worker
// command in service-standin.json beside the bridge state and starts it as a process of its own
// (stdin from /dev/null, output appended to service-worker.log); "uninstalling" stops that process
// with SIGTERM, so it removes its bridge state itself, and deletes the record. Nothing starts it at boot.
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Veltevio.Core.Protocol;
using Veltevio.Host.Service;

namespace Veltevio.Host.Platform;

internal static class ServiceControllerStandIn
{
    private const int SigTerm = 15;
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(10);

    private sealed record Registration(string FileName, string[] Arguments, int Pid, DateTime StartedUtc);

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);

    private static string RegistrationPath => Path.Combine(ServiceInstallationManager.StateDirectory, "service-standin.json");

    public static ServiceStatusSnapshot GetStatus(bool isServiceBacked)
    {
        var registration = Read();
        if (registration is null)
        {
            return new ServiceStatusSnapshot(false, false, string.Empty, string.Empty, isServiceBacked);
        }

        using var worker = FindWorker(registration);
        // Started through the dotnet host, the program is the dll that follows it.
        var program = registration.Arguments.FirstOrDefault(a => a.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) ?? registration.FileName;
        return new ServiceStatusSnapshot(true, worker is not null, "manual", program, isServiceBacked);
    }

    /// <summary>Replaces a worker recorded earlier, then starts and records the new one.</summary>
    public static async Task<ServiceOperationResult> InstallAndStartAsync(string fileName, IReadOnlyList<string> arguments)
    {
        await StopAsync(Read());
        Directory.CreateDirectory(ServiceInstallationManager.StateDirectory);
        var log = Path.Combine(ServiceInstallationManager.StateDirectory, "service-worker.log");
        // sh gives the worker stdio of its own and, through setsid, a session of its own (a Ctrl+C
        // meant for the desktop start does not stop the service), then execs it, so the pid
        // started is the worker's.
        var startInfo = new ProcessStartInfo("/bin/sh") { UseShellExecute = false };
        foreach (var part in (string[])["-c", "log=$1; shift; exec setsid \"$@\" </dev/null >>\"$log\" 2>&1", "sh", log, fileName, .. arguments])
        {
            startInfo.ArgumentList.Add(part);
        }

        try
        {
            using var process = Process.Start(startInfo)!;
            var registration = new Registration(fileName, [.. arguments], process.Id, process.StartTime.ToUniversalTime());
            await File.WriteAllTextAsync(RegistrationPath, VeltevioJson.Serialize(registration));
            return new ServiceOperationResult(true, Message: "Servizio installato.");
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or UnauthorizedAccessException)
        {
            return new ServiceOperationResult(false, Message: $"Avvio del servizio non riuscito: {ex.Message}");
        }
    }

    /// <summary>
    /// Deletes the record and stops the worker. Inside the worker itself the stop comes half a
    /// second later, so the answer to the request still goes out.
    /// </summary>
    public static async Task<ServiceOperationResult> StopAndUninstallAsync()
    {
        var registration = Read();
        File.Delete(RegistrationPath);
        if (registration?.Pid == Environment.ProcessId)
        {
            _ = Task.Run(async () =>
            {
                await Task.Delay(500);
                kill(Environment.ProcessId, SigTerm);
            });
            return new ServiceOperationResult(true, Message: "Servizio disinstallato: il processo del servizio si sta arrestando.");
        }

        await StopAsync(registration);
        return new ServiceOperationResult(true, Message: "Servizio arrestato e disinstallato.");
    }

    private static async Task StopAsync(Registration? registration)
    {
        using var worker = registration is null ? null : FindWorker(registration);
        if (worker is null)
        {
            return;
        }

        kill(worker.Id, SigTerm);
        using var timeout = new CancellationTokenSource(StopTimeout);
        try
        {
            await worker.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            worker.Kill(entireProcessTree: true);
        }

        // A worker killed without its own cleanup leaves its bridge state behind.
        ServiceInstallationManager.ClearBridgeState(worker.Id);
    }

    /// <summary>The recorded worker while it runs; the start time guards against a reused pid.</summary>
    private static Process? FindWorker(Registration registration)
    {
        try
        {
            var process = Process.GetProcessById(registration.Pid);
            if (!process.HasExited && (process.StartTime.ToUniversalTime() - registration.StartedUtc).Duration() < TimeSpan.FromSeconds(2))
            {
                return process;
            }

            process.Dispose();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
        }

        return null;
    }

    private static Registration? Read()
    {
        try
        {
            return File.Exists(RegistrationPath) ? VeltevioJson.Deserialize<Registration>(File.ReadAllText(RegistrationPath)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return null;
        }
    }
}
