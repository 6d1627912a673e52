using System.Diagnostics.CodeAnalysis;
using DesktopClient.Updates.Install;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DesktopClient.Updates;

/// <summary>
/// The app's update lifecycle: check on a timer, download in the background and install from the
/// tray menu. Shows no windows; it owns no platform UI primitive, so the tray item reads and drives
/// it through <see cref="State"/> and <see cref="StateChanged"/>.
/// </summary>
public sealed class AppUpdateCoordinator : IDisposable
{
    private readonly UpdateFeedClient _feed;
    private readonly VerifiedDownload _download;
    private readonly UpdateInstaller _installer;
    private readonly AppUpdateOptions _options;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;
    /// <summary>
    /// Serialises checks against installs. A check takes it with a zero wait and so skips when
    /// busy; InstallAsync waits up to ten seconds for it.
    /// </summary>
    private readonly SemaphoreSlim _checking = new(1, 1);
    private readonly CancellationTokenSource _stopping = new();

    private ITimer? _timer;
    private UpdateState _state = new UpdateState.Idle();

    // Once the installer process exists there is nothing to back out of, so a check that discovers
    // a brand-new update now must not fetch it: a second installer would fight the one already copying.
    private volatile bool _installing;

    public AppUpdateCoordinator(
        UpdateFeedClient feed,
        VerifiedDownload download,
        UpdateInstaller installer,
        AppUpdateOptions options,
        TimeProvider time,
        ILogger<AppUpdateCoordinator>? logger = null)
    {
        _feed = feed;
        _download = download;
        _installer = installer;
        _options = options;
        _time = time;
        _logger = logger ?? NullLogger<AppUpdateCoordinator>.Instance;
    }

    public UpdateState State => _state;

    public event Action<UpdateState>? StateChanged;

    public void Start()
    {
        // Calling Start again keeps the existing timer instead of adding a second schedule.
        if (_timer is not null) return;
        // The task is discarded because CheckNowAsync catches its own failures, so a failing check
        // never leaves an unobserved fault behind.
        _timer = _time.CreateTimer(
            static self => _ = ((AppUpdateCoordinator)self!).CheckNowAsync(),
            this,
            _options.FirstCheckDelay,
            _options.Interval);
    }

    public async Task CheckNowAsync()
    {
        // This is read before taking the semaphore, so a check after a launched install returns
        // without touching the feed.
        if (_installing || !_options.ChecksEnabled())
            return;
        if (!await _checking.WaitAsync(0).ConfigureAwait(false))
            return;   // a tick does not queue behind an install
        try
        {
            var ct = _stopping.Token;
            switch (await _feed.CheckAsync(_options.Platform, _options.RunningVersion, ct)
                               .ConfigureAwait(false))
            {
                case UpdateCheck.Available available:
                    await DownloadAsync(available, ct).ConfigureAwait(false);
                    break;
                case UpdateCheck.UpToDate upToDate:
                    _logger.LogDebug("Up to date: running {Running}, newest {Newest}",
                        _options.RunningVersion, upToDate.Version);
                    // With nothing newer published, no staged package is kept.
                    _download.RemoveOthers(keep: null);
                    // Resets a Ready or Failed state as well, so the tray stops offering an update
                    // the feed no longer lists.
                    Set(new UpdateState.Idle());
                    break;
                // Leaves the state unchanged, so a Ready update can still be installed while the
                // feed cannot be reached. A refused manifest is reported as Failed with no version.
                case UpdateCheck.Unavailable unavailable:
                    _logger.LogInformation("Update check: {Reason}", unavailable.Reason);
                    if (unavailable.Refused)
                        Set(new UpdateState.Failed("", unavailable.Reason));
                    break;
            }
        }
        catch (OperationCanceledException) when (_stopping.IsCancellationRequested)
        {
            // process shutdown
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Update check failed");
        }
        finally
        {
            _checking.Release();
        }
    }

    private async Task DownloadAsync(UpdateCheck.Available available, CancellationToken ct)
    {
        var version = available.Manifest.Version;
        // Skips the download only when the same version is staged and its file still exists. If
        // the file was deleted, it is fetched again.
        if (_state is UpdateState.Ready { Version: var ready, File: var staged } && ready == version && File.Exists(staged))
            return;

        _logger.LogInformation("Update {Version} available; downloading {Url}", version, available.PackageUrl);
        // Reports zero before the first chunk so the tray shows the download at once.
        Set(new UpdateState.Downloading(version, 0));
        var progress = new ThrottledProgress(fraction => Set(new UpdateState.Downloading(version, fraction)));

        try
        {
            var file = await _download
                .FetchAsync(available.Manifest, available.PackageUrl, progress, ct)
                .ConfigureAwait(false);
            _logger.LogInformation("Update {Version} downloaded and verified", version);
            Set(new UpdateState.Ready(version, file, available.Manifest));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Only an UpdateDownloadException message reaches the state. Anything else becomes the
            // manifest's file name plus the exception type, such as "... could not be saved
            // (IOException)."
            var reason = ex is UpdateDownloadException
                ? ex.Message
                : available.Manifest.File + " could not be saved (" + ex.GetType().Name + ").";
            _logger.LogWarning(ex, "Update {Version} could not be downloaded: {Message}", version, reason);
            Set(new UpdateState.Failed(version, reason));
        }
    }

    /// <summary>
    /// Launches the staged update and leaves once the installer process exists. Returns the outcome
    /// instead of throwing so the tray item can say why nothing happened. Stays Ready on failure so
    /// choosing "Quit to update" again retries with no second download.
    /// </summary>
    public async Task<InstallStart> InstallAsync()
    {
        // Waits for a running check rather than failing at once, because the user asked for this.
        if (!await _checking.WaitAsync(TimeSpan.FromSeconds(10))
                .ConfigureAwait(false))
            return new InstallStart.NotStarted("an update check is running; try again in a moment");

        var quitting = false;
        try
        {
            if (_state is not UpdateState.Ready ready || !File.Exists(ready.File))
                return new InstallStart.NotStarted("no verified update is ready");

            // Hold the file from before the re-check to the launch, so a check that passes here and a
            // process start that opens the path later cannot run bytes nothing verified. The reader
            // keeps other code from replacing it while held; it blocks no one reading.
            await using var hold = new FileStream(ready.File, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (!await VerifiedDownload.MatchesAsync(hold, ready.Manifest, CancellationToken.None)
                    .ConfigureAwait(false))
            {
                _logger.LogWarning("Update {Version} no longer matches its manifest; downloading it again", ready.Version);
                // Dropping Ready means the next check's Available result downloads again instead
                // of hitting the staged-file shortcut.
                Set(new UpdateState.Idle());
                return new InstallStart.NotStarted("the downloaded update changed on disk and was discarded");
            }

            var plan = _options.Plan();
            _logger.LogInformation("Installing update {Version} ({Plan})", ready.Version, plan.GetType().Name);
            // Set before the launch. The finally keeps it only when the installer reports QuitNow,
            // so a failed start lets checks resume.
            _installing = true;
            var outcome = await _installer
                .StartAsync(plan, verifiedFile: ready.File, processId: _options.ProcessId)
                .ConfigureAwait(false);
            quitting = outcome is InstallStart.QuitNow;
            if (outcome is InstallStart.NotStarted notStarted)
                _logger.LogWarning("Update {Version} was not installed: {Reason}", ready.Version, notStarted.Reason);
            return outcome;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Update could not be installed");
            return new InstallStart.NotStarted(ex.Message);
        }
        finally
        {
            _installing = quitting;   // only a launched installer keeps the in-flight mark
            _checking.Release();
        }
    }

    /// <summary>
    /// Raised on whatever thread calls Set, including timer and progress callbacks after
    /// ConfigureAwait(false). Subscribers marshal to the UI themselves.
    /// </summary>
    private void Set(UpdateState state)
    {
        _state = state;
        StateChanged?.Invoke(state);
    }

    public void Dispose()
    {
        // Cancel first so an in-flight check or download stops, then stop the timer from starting
        // new ones.
        _stopping.Cancel();
        _timer?.Dispose();
        _stopping.Dispose();
    }

    /// <summary>
    /// Forwards a fraction to <see cref="Set"/> at most once per percentage point, so the download's
    /// chunk reports don't raise a tray event and a menu rebuild per chunk.
    /// </summary>
    private sealed class ThrottledProgress(Action<double> report) : IProgress<double>
    {
        private int _lastPercent = -1;

        public void Report(double value)
        {
            // Truncates rather than rounds: 0.456 reports 0.45. Out-of-range values are clamped to
            // 0 or 1.
            var percent = (int)(Math.Clamp(value, 0, 1) * 100);
            // Starting from -1 lets the first report, even 0, through.
            if (percent == _lastPercent) return;
            _lastPercent = percent;
            report(percent / 100.0);
        }
    }
}
