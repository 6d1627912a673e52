namespace DesktopClient.Updates.Install;

/// <summary>
/// What this process's location in the filesystem says about the installed build — everything an
/// <see cref="UpdateInstaller"/> gathers before choosing how to put a new build in place.
/// </summary>
/// <param name="Platform">The target this binary was built for.</param>
/// <param name="ProcessPath">The executing file, or null when the platform cannot say.</param>
/// <param name="AppImage">
/// The AppImage that launched this process (`$APPIMAGE`) — Linux only — else null.
/// </param>
/// <param name="ProgramFolders">Installed copies the platform knows about, else empty.</param>
/// <param name="IsWritableFolder">Whether this account may replace files / swap inside a folder.</param>
public sealed record InstallContext(
    string? Platform,
    string? ProcessPath,
    string? AppImage,
    IReadOnlyList<string> ProgramFolders,
    Func<string, bool> IsWritableFolder);

/// <summary>
/// Chooses an <see cref="InstallPlan"/> from an <see cref="InstallContext"/> — a pure function.
/// </summary>
public static class InstallPlanner
{
    /// <summary>The plan for this process's location; safe-by-default — anything not recognizably its own copy hands over.</summary>
    public static InstallPlan Plan(InstallContext context)
    {
        // A null or unrecognized platform hands over, so no target without its own planner ever
        // reaches an in-place plan.
        return context.Platform switch
        {
            UpdatePlatform.WindowsX64 => PlanWindows(context),
            UpdatePlatform.MacOsArm64 => PlanMac(context),
            UpdatePlatform.LinuxX64 => PlanLinux(context),
            _ => new InstallPlan.HandOver($"no installer for platform '{context.Platform}'"),
        };
    }

    private static InstallPlan PlanWindows(InstallContext context)
    {
        string? folder = Parent(context.ProcessPath, WindowsSeparators);
        if (folder is null) return new InstallPlan.HandOver("the app's location is not known");
        // Empty roots are skipped because Normal would turn one into a lone backslash.
        if (!context.ProgramFolders.Any(root => root.Length > 0 && IsInside(folder, root)))
            // No known install folder contains the running copy.
            return new InstallPlan.HandOver("this copy was not installed by the installer");
        return new InstallPlan.WindowsInstaller();
    }

    private static InstallPlan PlanMac(InstallContext context)
    {
        // …/Name.app/Contents/MacOS/binary — the process path always ends with those segments.
        string? macOs = Parent(context.ProcessPath, UnixSeparator);
        string? contents = Parent(macOs, UnixSeparator);
        string? bundle = Parent(contents, UnixSeparator);
        // The bundle null test comes first: a non-null bundle means both parents below it were
        // found, which the ! operators on macOs and contents rely on.
        if (bundle is null || !bundle.EndsWith(".app", StringComparison.OrdinalIgnoreCase)
                           || macOs!.EndsWith("/MacOS", StringComparison.Ordinal)
                               is false || contents!.EndsWith("/Contents", StringComparison.Ordinal) is false)
            return new InstallPlan.HandOver("the app is not running from an application bundle");
        if (bundle.StartsWith("/Volumes/", StringComparison.Ordinal))
            return new InstallPlan.HandOver("the app is running from the disk image");
        if (bundle.Contains("/AppTranslocation/", StringComparison.Ordinal))
            // A Gatekeeper randomized-path copy: the real location is unknown.
            return new InstallPlan.HandOver("macOS is running the app from a temporary copy");
        string? folder = Parent(bundle, UnixSeparator);
        // The folder holding the bundle must be writable, not only the bundle itself.
        if (folder is null || !context.IsWritableFolder(folder))
            return new InstallPlan.HandOver($"this account cannot change {folder}");
        return new InstallPlan.MacBundleSwap(bundle);
    }

    private static InstallPlan PlanLinux(InstallContext context)
    {
        // `$APPIMAGE`, not `/proc/self/exe`: the latter is the squashfs mount of the AppImage and
        // never changes across updates.
        string? appImage = context.AppImage;
        // Only a non-empty absolute path counts as the launching AppImage.
        if (appImage is null || appImage.Length == 0 || appImage[0] != '/')
            return new InstallPlan.HandOver("the app is not running as an AppImage");
        string? folder = Parent(appImage, UnixSeparator);
        if (folder is null || !context.IsWritableFolder(folder))
            return new InstallPlan.HandOver($"this account cannot change {folder}");
        return new InstallPlan.AppImageReplace(appImage);
    }

    private static string? Parent(string? path, char[] separators)
    {
        // Trailing separators are trimmed first, so "/a/b/" and "/a/b" both give "/a". When the
        // only separator is the leading root (cut 0), the result is "/"; with no separator the
        // result is null.
        int cut = path?.TrimEnd(separators).LastIndexOfAny(separators) ?? -1;
        if (cut <= 0) return cut == 0 ? path![..1] : null;
        return path![..cut];
    }

    private static bool IsInside(string folder, string root)
    {
        // The appended backslash keeps root C:\App from matching C:\App2, while C:\App\bin still
        // matches.
        static string Normal(string p) => p.Replace('/', '\\').TrimEnd('\\') + '\\';
        return Normal(folder).StartsWith(Normal(root), StringComparison.OrdinalIgnoreCase);
    }

    private static readonly char[] WindowsSeparators = ['\\', '/'];
    private static readonly char[] UnixSeparator = ['/'];
}
