namespace DesktopClient.Updates;

/// <summary>
/// The client components of the automatic update system as one owned object, so that application
/// shutdown disposes them: it holds the coordinator and disposes it. A build that cannot or must
/// not self-update holds a null coordinator (there is nothing to dispose).
/// </summary>
public sealed record AppUpdates(AppUpdateCoordinator? Coordinator) : IDisposable
{
    /// <summary>
    /// The null-conditional call makes Dispose a no-op when there is no coordinator.
    /// </summary>
    public void Dispose() => Coordinator?.Dispose();
}
