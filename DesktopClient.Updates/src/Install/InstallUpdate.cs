using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

namespace DesktopClient.Updates.Install;

/// <summary>
/// The real IProcessLauncher - a .NET process signals exit on its own in .NET 10, so
/// IStartedProcess.Exited is the process' own task; with UseShellExecute true the start is what
/// raises the Windows installer's elevation prompt.
/// </summary>
public sealed class SystemProcessLauncher : IProcessLauncher
{
    /// <summary>
    /// Process.Start returns null when no new process is started; this becomes an
    /// InvalidOperationException, which StartAsync reports as NotStarted.
    /// </summary>
    public IStartedProcess Start(ProcessStartInfo startInfo)
        => new Started(Process.Start(startInfo) ??
            throw new InvalidOperationException(startInfo.FileName + " did not start."));

    private sealed class Started : IStartedProcess
    {
        private readonly Process _process;

        public Started(Process process)
        {
            _process = process;
            // The exit task is created once and stored, so every read of Exited returns the same
            // instance and a reference comparison against Task.WhenAny's result works.
            Exited = _process.WaitForExitAsync();
        }

        public Task Exited { get; }

        /// <summary>
        /// This releases only the process handle and does not terminate the process, so the
        /// launched installer, script or file manager keeps running.
        /// </summary>
        public void Dispose() => _process.Dispose();
    }
}

/// <summary>
/// Starts the downloaded installer and delivers what the plan decides on: for the scripted runs
/// (the embedded macOS bundle swap and Linux AppImage replace scripts) that is
/// starting the detached script, for a Windows installer the hand-over that was settled - the
/// verified installer started once (silent, unelevated, a visible window) - and for an install on the
/// way out, told that it gets a defined, never indefinite, wait (a declined elevation prompt must
/// not hang the client open).
///
/// The extra command-line argument every scripted run gets is the client's own process ID, which
/// the scripts then wait for to exit - the file already verified, nothing else about what is
/// installed is claimed - so a script that ignores its arguments (someone's own) only loses the
/// waiting, nothing else.
/// </summary>
public sealed class UpdateInstaller
{
    /// <summary>
    /// The exit test a Windows installer run gets for its elevation delay: long enough for a user to
    /// sit at the UAC prompt, short of treating a slow machine's start as a failure.
    /// </summary>
    public static readonly TimeSpan ElevationTimeout = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Silent, no message boxes, no reboot, closing running applications; APPPID, the running
    /// client's process ID, is appended at start so the new client is not started until this one is
    /// gone: the uninstall of the old one has to happen only after this process released the install
    /// directory, which is not guaranteed at the moment our tray process has already exited only
    /// because the user asked.
    /// </summary>
    public const string WindowsInstallerArguments =
        "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS";

    /// <summary>
    /// The name of the named event the installer's ready shim signals (a shim is only spawned when it
    /// matches - an arbitrary name cannot be passed to Inno Setup, so the running process' ID is the
    /// rendezvous point instead; collisions are process-ID collisions, which within a user and an
    /// event scope are the same process).
    /// </summary>
    public static string ReadyEventName(int processId)
        => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"SyveVo-Update-{processId}");

    /// <param name="elevationTimeout">
    /// The Windows-installer run's exit test, replaceable so a test need not wait ten minutes.
    /// </param>
    public UpdateInstaller(
        IProcessLauncher launcher,
        string workFolder,
        Func<int, IInstallerReadySignal> readySignal,
        TimeSpan? elevationTimeout = null)
    {
        _launcher = launcher;
        _workFolder = workFolder;
        _readySignal = readySignal;
        // A null timeout falls back to the ten-minute ElevationTimeout.
        _elevationTimeout = elevationTimeout ?? ElevationTimeout;
    }

    private readonly IProcessLauncher _launcher;
    private readonly string _workFolder;
    private readonly Func<int, IInstallerReadySignal> _readySignal;
    private readonly TimeSpan _elevationTimeout;

    /// <summary>
    /// The scripts receive this path as their last argument.
    /// </summary>
    public string LogPath => Path.Combine(_workFolder, "install.log");

    public async Task<InstallStart> StartAsync(InstallPlan plan, string verifiedFile, int processId)
    {
        try
        {
            switch (plan)
            {
            case InstallPlan.WindowsInstaller:
                return await StartWindowsInstallerAsync(verifiedFile, processId).ConfigureAwait(false);
            case InstallPlan.MacBundleSwap macBundleSwap:
                return StartScript("apply-macos-update.sh", processId, verifiedFile, macBundleSwap.BundlePath);
            case InstallPlan.AppImageReplace appImageReplace:
                return StartScript(
                    "apply-linux-update.sh", processId, verifiedFile, appImageReplace.AppImagePath);
            case InstallPlan.HandOver handOver:
                return HandOver(verifiedFile, handOver.Reason);
            default:
                // This also catches a null plan, because type patterns never match null, so an
                // unrecognised plan never throws.
                return new InstallStart.NotStarted("unknown install plan");
            }
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or IOException
            or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            return new InstallStart.NotStarted(e.Message);
        }
    }

    /// <summary>
    /// Starts the fully silent installer without waiting for it to finish: reports QuitNow the
    /// moment the installer's ready shim signals, and NotStarted when the installer process ends
    /// first (a declined elevation prompt) or the ElevationTimeout passes first (a stuck start),
    /// rather than a wait forever. No /WAIT by design: the installer's real end time is unknown to
    /// this process, and the elevation prompt itself is exactly when the user needs to go and do
    /// their part.
    /// </summary>
    private async Task<InstallStart> StartWindowsInstallerAsync(string installer, int processId)
    {
        // The shim's event first: if the rendezvous surface itself cannot be set up the installer is
        // never started, and the unstartable-install outcome falls out unchanged.
        using var ready = _readySignal(processId);

        // For process 4321 this gives "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS
        // /APPPID=4321". The invariant culture keeps the digits plain.
        var arguments =
            WindowsInstallerArguments + $" /APPPID={processId.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        using var process = _launcher.Start(new ProcessStartInfo(installer, arguments) { UseShellExecute = true });
        // Whichever of ready, installer exit or timeout completes first decides the outcome; the
        // other two are not awaited further.
        var finished = await Task.WhenAny(
                ready.Ready, process.Exited, Task.Delay(_elevationTimeout))
            .ConfigureAwait(false);
        if (finished == ready.Ready)
            return new InstallStart.QuitNow();
        // Anything other than the ready signal is a failure, and the message tells an early
        // installer exit apart from a timeout.
        return new InstallStart.NotStarted(finished == process.Exited
            ? "the installer ended before installing (elevation declined?)"
            : "the installer did not start in time");
    }

    private InstallStart StartScript(string scriptName, int processId, string verifiedFile, string target)
    {
        // This does nothing if the folder already exists.
        Directory.CreateDirectory(_workFolder);
        var script = Path.Combine(_workFolder, scriptName);
        // The script is rewritten on every run, so an older copy in the work folder is always
        // replaced. It is run through bash, so it needs no execute permission.
        File.WriteAllText(script, ReadScript(scriptName));
        // FileName only begins pass-through, the arguments have to be in ArgumentList (and the
        // launch uses CreateProcess rather than an intermediate shell), because a verified install
        // root is not certain to be free of spaces, quotes or shell metacharacters.
        var startInfo = new ProcessStartInfo("/bin/bash")
        {
            UseShellExecute = false,
        };
        // The order is positional: inside the script $1 is the process ID, $2 the verified file,
        // $3 the target and $4 the log path.
        foreach (var argument in new[]
        {
            script,
            processId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            verifiedFile,
            target,
            LogPath,
        })
        {
            startInfo.ArgumentList.Add(argument);
        }

        // The script outlives this process by exactly this much, it waits for the PID just
        // recorded before it replaces anything, so that the quit StartAsync reports immediately
        // after is a confirmation of already-underway work, not the work itself, and so that a
        // start-but-script-still-fails shows in its own log rather than in the gap where this
        // started watching.
        using var bash = _launcher.Start(startInfo);
        // QuitNow is returned without waiting on bash; the handle disposed above does not stop the
        // script.
        return new InstallStart.QuitNow();
    }

    /// <summary>
    /// Hands over to the right file-manager entry point (Windows: Explorer's select-this-file
    /// window; macOS: Finder's reveal; Linux: the directory into the desktop's file manager) so the
    /// user runs the installer from its own window - the proven non-elevated path, because neither
    /// the detection nor our start runs it. The process may settle down into background-only work
    /// and terminate when the user quits the window (the backgrounded-path decision).
    /// </summary>
    private InstallStart HandOver(string verifiedFile, string reason)
    {
        // The file manager is only started, never waited on.
        using var revealer = _launcher.Start(RevealInFileManager(verifiedFile));
        return new InstallStart.HandedOver(reason);
    }

    /// <summary>
    /// The OS-specific reveal command - PowerShell would not honor "explorer.exe" resolution paths
    /// the way cmd does, so the explorer invocation's own /select,"path" syntax is used. An argument
    /// list (in place of the one quoted command line), so a verified file under a path with spaces is
    /// passed through exactly as one argument.
    /// </summary>
    internal static ProcessStartInfo RevealInFileManager(string file)
    {
        if (OperatingSystem.IsWindows())
            return new ProcessStartInfo("explorer.exe", $"/select,\"{file}\"") { UseShellExecute = false };

        // Anything other than Windows or macOS is treated as having xdg-open.
        var startInfo = new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open")
        {
            UseShellExecute = false,
        };
        if (OperatingSystem.IsMacOS())
            startInfo.ArgumentList.Add("-R");
        // On Linux the folder is opened, for example "/home/u/Downloads" for
        // "/home/u/Downloads/x.AppImage". If GetDirectoryName returns null for a root path, the
        // file itself is passed.
        startInfo.ArgumentList.Add(
            OperatingSystem.IsMacOS() ? file : Path.GetDirectoryName(file) ?? file);
        return startInfo;
    }

    /// <summary>
    /// The scripts are embedded rather than left as loose files that must match the binary (and be
    /// the correct content on every OS runtime identifier): one flow, nothing outside it to be
    /// stale or identical.
    /// </summary>
    internal static string ReadScript(string name)
    {
        // The lookup uses the bare script name, so the embedded resource must carry exactly that
        // name. A missing resource ends as NotStarted through StartAsync.
        using var stream = (typeof(UpdateInstaller).Assembly.GetManifestResourceStream(name))
            ?? throw new InvalidOperationException("The update script " + name + " is missing from the build.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}

/// <summary>
/// The installer's ready shim: Ready completes once the installer signals that it is underway.
/// </summary>
public interface IInstallerReadySignal : IDisposable
{
    /// <summary>
    /// This should return the same task on every read, because StartWindowsInstallerAsync compares
    /// it by reference.
    /// </summary>
    Task Ready { get; }
}

/// <summary>
/// The seam over System.Diagnostics.Process (.NET 10 has WaitForExitAsync here, so the result is
/// the process' own exit, not a callback's).
/// </summary>
public interface IProcessLauncher
{
    IStartedProcess Start(ProcessStartInfo startInfo);
}

public interface IStartedProcess : IDisposable
{
    /// <summary>
    /// This must return the same task on every read, because StartWindowsInstallerAsync compares it
    /// by reference to the result of Task.WhenAny.
    /// </summary>
    Task Exited { get; }
}
