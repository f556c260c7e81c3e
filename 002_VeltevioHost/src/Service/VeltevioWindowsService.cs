using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
#if WINDOWS
using System.ServiceProcess;
#endif

namespace Veltevio.Host.Service;

/// <summary>
/// The Windows service host of the --service-worker start (net10.0-windows): the service control
/// manager starts and stops the worker through <see cref="Run"/>. The worker runs in session 0,
/// which has no desktop, so <see cref="RelaunchInteractiveDesktopUi"/> starts the desktop program
/// in the active console session, where it attaches to the worker.
/// </summary>
public sealed class VeltevioWindowsService
#if WINDOWS
    : ServiceBase
#endif
{
    private const uint NoConsoleSession = 0xFFFFFFFF;
    private const uint CreateUnicodeEnvironment = 0x00000400;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public nint hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("kernel32.dll")][DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern uint WTSGetActiveConsoleSessionId();
    [DllImport("wtsapi32.dll", SetLastError = true)][DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern bool WTSQueryUserToken(uint sessionId, out nint token);
    [DllImport("userenv.dll", SetLastError = true)][DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern bool CreateEnvironmentBlock(out nint environment, nint token, bool inherit);
    [DllImport("userenv.dll", SetLastError = true)][DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern bool DestroyEnvironmentBlock(nint environment);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)][DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern bool CreateProcessAsUser(nint token, string? applicationName, StringBuilder commandLine, nint processAttributes, nint threadAttributes,
        bool inheritHandles, uint creationFlags, nint environment, string? currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);
    [DllImport("kernel32.dll", SetLastError = true)][DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern bool CloseHandle(nint handle);

#if WINDOWS
    private readonly Func<CancellationToken, Task> _worker;
    private readonly CancellationTokenSource _stop = new();
    private Task? _running;

    private VeltevioWindowsService(Func<CancellationToken, Task> worker)
    {
        _worker = worker;
        ServiceName = ServiceInstallationManager.ServiceName;
        CanStop = true;
        CanShutdown = true;
    }

    /// <summary>
    /// Runs <paramref name="worker"/> as the service until the service control manager stops it
    /// (the token is then cancelled); blocks until then. For a --service-worker start made by the
    /// service control manager (Environment.UserInteractive is false there).
    /// </summary>
    public static void Run(Func<CancellationToken, Task> worker) => ServiceBase.Run(new VeltevioWindowsService(worker));

    protected override void OnStart(string[] args)
    {
        _running = Task.Run(() => _worker(_stop.Token));
        // A worker that ends on its own (a fault) stops the service, so its state is true.
        _running.ContinueWith(task =>
        {
            if (!_stop.IsCancellationRequested)
            {
                ExitCode = task.IsFaulted ? 1 : 0;
                Stop();
            }
        }, TaskScheduler.Default);
    }

    protected override void OnStop()
    {
        _stop.Cancel();
        try
        {
            _running?.Wait(TimeSpan.FromSeconds(20));
        }
        catch (AggregateException)
        {
            // The worker's fault does not keep the service from stopping.
        }
    }

    protected override void OnShutdown() => OnStop();
#endif

    /// <summary>
    /// Starts the desktop program (no arguments: it attaches to the running worker, or restores a
    /// window already open) in the active console session as its user. When this process cannot
    /// take that user's token (not LocalSystem, e.g. a worker started by hand) it starts the
    /// program in its own session. Outside Windows there is no desktop window to start.
    /// </summary>
    public static void RelaunchInteractiveDesktopUi()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        var (fileName, arguments) = ServiceInstallationManager.ProgramCommand(AppContext.BaseDirectory);
        var sessionId = WTSGetActiveConsoleSessionId();
        if (sessionId == NoConsoleSession)
        {
            return;
        }

        if (!WTSQueryUserToken(sessionId, out var token))
        {
            var startInfo = new ProcessStartInfo(fileName) { UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory };
            arguments.ForEach(startInfo.ArgumentList.Add);
            using var _ = Process.Start(startInfo);
            return;
        }

        var environment = nint.Zero;
        try
        {
            if (!CreateEnvironmentBlock(out environment, token, false))
            {
                throw new Win32Exception();
            }

            var commandLine = new StringBuilder(string.Join(' ', new[] { fileName }.Concat(arguments).Select(part => $"\"{part}\"")));
            var startupInfo = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
            if (!CreateProcessAsUser(token, null, commandLine, 0, 0, false, CreateUnicodeEnvironment, environment, AppContext.BaseDirectory, ref startupInfo, out var process))
            {
                throw new Win32Exception();
            }

            CloseHandle(process.hThread);
            CloseHandle(process.hProcess);
        }
        finally
        {
            if (environment != 0)
            {
                DestroyEnvironmentBlock(environment);
            }

            CloseHandle(token);
        }
    }
}
