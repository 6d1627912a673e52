using System.Runtime.Versioning;

namespace DesktopClient.Updates.Install;

/// <summary>
/// A ready signal backed by the named event for <c>{processId}</c>: <see cref="Ready"/> completes
/// once the event is set.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class NamedEventReadySignal : IInstallerReadySignal
{
    private readonly EventWaitHandle _event;
    private readonly RegisteredWaitHandle _registration;
    /// <summary>
    /// Continuations then run outside the thread-pool wait callback that completes the task.
    /// </summary>
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Creates and resets the event, then waits on the thread pool for its signal.</summary>
    public NamedEventReadySignal(int processId)
    {
        _event = new EventWaitHandle(
            false, EventResetMode.ManualReset, UpdateInstaller.ReadyEventName(processId));
        // A same-named event may already exist and still be set; resetting it means only a new Set
        // completes Ready.
        _event.Reset();
        _registration = ThreadPool.RegisterWaitForSingleObject(
            _event, (_, _) => _ready.TrySetResult(), null, Timeout.Infinite, executeOnlyOnce: true);
    }

    public Task Ready => _ready.Task;

    public void Dispose()
    {
        // Stop the pool's wait before closing the handle it waits on.
        _registration.Unregister(null);
        _event.Dispose();
    }
}

/// <summary>
/// The null signal: its <see cref="Ready"/> never completes.
/// </summary>
public sealed class NoReadySignal : IInstallerReadySignal
{
    public Task Ready { get; } = new TaskCompletionSource().Task; // never completes
    public void Dispose()
    {
    }
}
