using System.Runtime.CompilerServices;

using Microsoft.Extensions.Logging;

namespace DesktopClient.Updates.Install;

/// <summary>
/// How far the installation got, the one thing the UI may say ("installs when you quit" vs "will
/// install next start" vs "go finish it here"), so an outcome is never guessed at by its caller.
/// The HandedOver/QuitNow split is what the doc's "two update-applying guards" decision is built on:
/// a run that termination cannot be blocked on (a handed-over Windows installer) must finish while
/// the tray process is still idle, so QuitNow runs from that process, right away (the idle check's
/// answer is irrelevant - the user asked to quit - so even the scheduler's declarative plan hook
/// applies rather than being vetoed bypassed, still one check), by ending it gracefully. A run that
/// does block termination - Velopack's macOS and Linux scripts, which wait for the application
/// instance to exit - must wait until termination is confirmed (the client's InstallAllowed), so it
/// is QuitNow'd there.
/// </summary>
public abstract record InstallStart
{
    /// <summary>
    /// The only constructor is private, so no type outside this record can derive from it; the
    /// outcomes are exactly QuitNow, HandedOver and NotStarted.
    /// </summary>
    private InstallStart()
    {
    }

    /// <summary>
    /// The update is already underway (the installer signalled ready or the script was launched),
    /// so the client should exit for it to proceed.
    /// </summary>
    public sealed record QuitNow : InstallStart;

    /// <summary>
    /// The verified release file has been handed to the operating system's own file manager and the
    /// client can simply remain open - after a Windows installer, with the route to close or install
    /// now.
    /// </summary>
    public sealed record HandedOver(string Reason) : InstallStart;

    /// <summary>
    /// Reason holds either a fixed explanation or the message of the exception that stopped the
    /// start.
    /// </summary>
    public sealed record NotStarted(string Reason) : InstallStart;
}
