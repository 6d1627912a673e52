using DesktopClient.Updates.Install;

namespace DesktopClient.Updates;

/// <summary>
/// What <see cref="AppUpdateCoordinator"/> needs to know about the running build. The delegates are
/// read at each use, so a changed setting or install location takes effect without a restart.
/// </summary>
/// <param name="Platform">The release platform tag of this build (<see cref="UpdatePlatform"/>).</param>
/// <param name="RunningVersion">The release version of this build.</param>
/// <param name="ChecksEnabled">Whether the user lets the app check for updates now.</param>
/// <param name="Plan">How the new build would be put in place from where this process runs.</param>
/// <param name="ProcessId">This process, which the installer waits for to exit.</param>
public sealed record AppUpdateOptions(
    string Platform,
    string RunningVersion,
    Func<bool> ChecksEnabled,
    Func<InstallPlan> Plan,
    int ProcessId)
{
    /// <summary>The wait after start before the first check.</summary>
    public TimeSpan FirstCheckDelay { get; init; } = TimeSpan.FromMinutes(1);

    /// <summary>The wait between checks.</summary>
    public TimeSpan Interval { get; init; } = TimeSpan.FromHours(6);
}
