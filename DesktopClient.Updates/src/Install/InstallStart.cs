using System.Runtime.CompilerServices;

using Microsoft.Extensions.Logging;

namespace DesktopClient.Updates.Install;

/// <summary>
/// How far the installation got, the one thing the UI may say ("installs when you quit" vs "will
/// install next start" vs "go finish it here"), so an outcome is never guessed at by its caller.
/// QuitNow means the installer or script is already underway and waits for this process to exit;
/// HandedOver leaves the install to the user while the client stays open.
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
