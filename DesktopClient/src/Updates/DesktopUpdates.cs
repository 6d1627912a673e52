using System.Net.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using DesktopClient.Api;
using DesktopClient.Services;
using DesktopClient.Updates.Install;

namespace DesktopClient.Updates;

/// <summary>
/// Wires the automatic update system to the client application: where it reads releases, where it
/// stages and runs installers, and the conditions under which it runs at all. Everything here is a
/// read of the running build, the flag or the configured server; the update logic itself is the
/// platform-neutral <see cref="AppUpdateCoordinator"/> it builds.
/// </summary>
internal static class DesktopUpdates
{
    /// <summary>Environment variable that overrides the update feed address.</summary>
    public const string FeedVariable = "SYVEVO_UPDATE_FEED";

    /// <summary>SHA-256 hex of a public key allowed to replace this build while diagnosing.</summary>
    public const string DevKeyVariable = "SYVEVO_UPDATE_DEV_KEY";

    /// <summary>
    /// The feed and the download share this client, so the timeout has to allow a whole installer
    /// transfer on a slow link, not just a feed read.
    /// </summary>
    private static readonly TimeSpan HttpTimeout = TimeSpan.FromMinutes(15);

    /// <summary>
    /// The installer's uninstall registration subkey. InstallerFolders reads its InstallLocation
    /// value under both the machine and user hives.
    /// </summary>
    private const string UninstallKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" +
        "{A7B3C2D4-E5F6-7890-ABCD-EF1234567890}" + "_is1";

    /// <summary>The folder the updater stages installers and receipts in.</summary>
    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SyveVo", "updates");

    /// <summary>
    /// Downloads and installer staging get separate subfolders under Folder.
    /// </summary>
    private static string DownloadFolder => Path.Combine(Folder, "downloads");
    private static string InstallFolder => Path.Combine(Folder, "install");

    /// <summary>
    /// The coordinator for this build, or null when this run must not self-update: a build that is
    /// not a published release, a platform no release is built for, or a run without an https
    /// update server. The caller then runs without one; nothing else changes.
    /// </summary>
    public static AppUpdateCoordinator? Create(
        IConfiguration configuration, IAppSettingsService settings, ILoggerFactory loggers)
    {
        var logger = loggers.CreateLogger(typeof(DesktopUpdates));

        // Each check returns null with a logged reason before anything is built, so a run that
        // won't update never creates an HttpClient.
        var platform = UpdatePlatform.Current();
        if (platform is null)
        {
            logger.LogInformation("Self-update off: no releases are built for this platform");
            return null;
        }

        var running = ClientIdentity.AppVersion();
        // Only whether the version parses matters; a version that isn't a release turns
        // self-update off.
        if (!ReleaseVersion.TryParse(running, out _))
        {
            logger.LogInformation("Self-update off: {Version} is not a release build", running);
            return null;
        }

        var server = Server(configuration);
        if (server is null)
        {
            logger.LogInformation("Self-update off: no https update server");
            return null;
        }

        var http = new HttpClient { Timeout = HttpTimeout };
        // TryAddWithoutValidation sends the value as it is, without a header format check.
        http.DefaultRequestHeaders.TryAddWithoutValidation("X-Client-Version", ClientIdentity.HeaderValue);

        // ChecksEnabled and Plan are delegates, so the setting and the install context are read at
        // each use rather than fixed at startup.
        var options = new AppUpdateOptions(
            Platform: platform,
            RunningVersion: running,
            ChecksEnabled: () => settings.CheckForUpdates,
            Plan: () => InstallPlanner.Plan(Context(platform)),
            ProcessId: Environment.ProcessId);

        logger.LogInformation("Self-update on: {Platform} {Version}, asking {Server}", platform, running, server);

        var feed = new UpdateFeedClient(http, server, TrustedKeys());
        var downloads = new VerifiedDownload(http, DownloadFolder);
        var installer = new UpdateInstaller(new SystemProcessLauncher(), InstallFolder, ReadySignal);
        return new AppUpdateCoordinator(feed, downloads, installer, options, TimeProvider.System,
            loggers.CreateLogger<AppUpdateCoordinator>());
    }

    private static Uri? Server(IConfiguration configuration)
    {
        // FeedVariable, when set, comes before Api:BaseUrl.
        // A missing Api:BaseUrl falls back to the default. A relative address or any scheme but
        // https gives null, and null turns self-update off.
        return Uri.TryCreate(
                Environment.GetEnvironmentVariable(FeedVariable) ??
                configuration["Api:BaseUrl"] ?? "https://syvevo.example", UriKind.Absolute, out var uri) &&
            uri.Scheme == Uri.UriSchemeHttps
                ? uri
                : null;
    }

    private static IReadOnlyList<string> TrustedKeys()
    {
        return TrustedUpdateKeys.Published;
    }

    private static IInstallerReadySignal ReadySignal(int processId)
    {
        // Only Windows gets a named-event ready signal tied to the process id; other platforms get
        // none.
        return OperatingSystem.IsWindows()
            ? new NamedEventReadySignal(processId)
            : new NoReadySignal();
    }

    private static InstallContext Context(string platform)
    {
        // APPIMAGE is null unless the environment sets it.
        return new InstallContext(
            Platform: platform,
            ProcessPath: Environment.ProcessPath,
            AppImage: Environment.GetEnvironmentVariable("APPIMAGE"),
            ProgramFolders: InstallerFolders(),
            IsWritableFolder: IsWritableFolder);
    }

    /// <summary>
    /// The Program Files folders plus the install location recorded by the installer's uninstall
    /// registration, where readable. Outside Windows there are none.
    /// </summary>
    private static IReadOnlyList<string> InstallerFolders()
    {
        if (!OperatingSystem.IsWindows())
        {
            return [];
        }

        // The Program Files folders come first; any registry locations are appended after them.
        var folders = new List<string>
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        };

        // Both hives are checked, and a location found in both is added twice. Duplicates are
        // kept.
        foreach (var root in new[] { Microsoft.Win32.Registry.LocalMachine, Microsoft.Win32.Registry.CurrentUser })
        {
            try
            {
                using var key = root.OpenSubKey(UninstallKey);
                // A missing or empty InstallLocation adds nothing.
                if (key?.GetValue("InstallLocation") is string location && location.Length > 0)
                {
                    folders.Add(location);
                }
            }
            catch (Exception e) when (e is System.Security.SecurityException
                                       or UnauthorizedAccessException
                                       or IOException)
            {
                // No access to that hive is ordinary, not a failure.
            }
        }

        return folders;
    }

    private static bool IsWritableFolder(string folder)
    {
        try
        {
            // The process id in the name stops two running instances from probing the same file.
            var probe = Path.Combine(folder, $".syvevo-write-test-{Environment.ProcessId}");
            // Creating a real file tests actual permission. DeleteOnClose removes it when the
            // stream is disposed.
            using (File.Create(probe, 1, FileOptions.DeleteOnClose))
            {
            }

            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Any I/O or access failure counts as not writable.
            return false;
        }
    }
}
