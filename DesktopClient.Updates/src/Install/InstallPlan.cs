namespace DesktopClient.Updates.Install;

/// <summary>What the update should do to put the new build in place.</summary>
/// <remarks>
/// Pure decision data the platform-thin <see cref="UpdateInstaller"/> executes. <c>HandOver</c> is the
/// one outcome every platform needs: when the running program's location is not one this process
/// can safely rewrite, the update is left to the user and the reason is shown.
/// </remarks>
public abstract record InstallPlan
{
    /// <summary>
    /// With the only constructor private, only the nested records can derive from InstallPlan, so
    /// these four cases are the complete set of plans.
    /// </summary>
    private InstallPlan()
    {
    }

    /// <summary>The asset is a signed installer.</summary>
    public sealed record WindowsInstaller : InstallPlan;

    /// <summary>The running bundle is replaced by the new one.</summary>
    public sealed record MacBundleSwap(string BundlePath) : InstallPlan;

    /// <summary>The running AppImage path is replaced in place.</summary>
    public sealed record AppImageReplace(string AppImagePath) : InstallPlan;

    /// <summary>The update cannot be installed in place; the reason is shown to the user.</summary>
    public sealed record HandOver(string Reason) : InstallPlan;
}
