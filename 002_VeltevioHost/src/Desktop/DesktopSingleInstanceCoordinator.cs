namespace Veltevio.Host.Desktop;

/// <summary>
/// One desktop window per user session and scope (e.g. the profile name). The first start creates
/// the named mutex and waits on a named event; a later start signals that event, which makes the
/// first raise <see cref="RestoreRequested"/>, and gets null from <see cref="TryAcquire"/>, so it
/// exits. Both names live in the session's Local\ namespace.
/// </summary>
public sealed class DesktopSingleInstanceCoordinator : IDisposable
{
    private readonly Mutex _mutex;
    private readonly EventWaitHandle _restoreEvent;
    private readonly RegisteredWaitHandle _restoreWait;

    private DesktopSingleInstanceCoordinator(Mutex mutex, EventWaitHandle restoreEvent)
    {
        _mutex = mutex;
        _restoreEvent = restoreEvent;
        _restoreWait = ThreadPool.RegisterWaitForSingleObject(restoreEvent, (_, _) => RestoreRequested?.Invoke(), null, Timeout.Infinite, executeOnlyOnce: false);
    }

    /// <summary>Raised on a thread-pool thread when another start asks for the window.</summary>
    public event Action? RestoreRequested;

    /// <summary>
    /// The coordinator when this is the first desktop start for <paramref name="scope"/>; otherwise
    /// asks the running one to restore its window and returns null.
    /// </summary>
    public static DesktopSingleInstanceCoordinator? TryAcquire(string scope)
    {
        var name = @"Local\Veltevio.Desktop." + scope.Replace('\\', '_');
        // The event exists before the mutex, so a second start that finds the mutex can signal it.
        var restoreEvent = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".Restore");
        // Not owned: only the object's existence counts, which ends with this process's handle.
        var mutex = new Mutex(false, name, out var createdNew);
        if (createdNew)
        {
            return new DesktopSingleInstanceCoordinator(mutex, restoreEvent);
        }

        restoreEvent.Set();
        mutex.Dispose();
        restoreEvent.Dispose();
        return null;
    }

    public void Dispose()
    {
        _restoreWait.Unregister(null);
        _restoreEvent.Dispose();
        _mutex.Dispose();
    }
}
