using System.Runtime.InteropServices;

namespace DesktopClient.Updates;

/// <summary>The platform tags the release manifests are keyed by, so an updater and the server can never
/// disagree on a name.</summary>
public static class UpdatePlatform
{
    public const string WindowsX64 = "windows-x64";
    public const string MacOsArm64 = "macos-arm64";
    public const string LinuxX64 = "linux-x64";

    /// <summary>Every platform there is at all, in release order.</summary>
    public static IReadOnlyList<string> All { get; } =
    [
        WindowsX64,
        MacOsArm64,
        LinuxX64,
    ];

    /// <summary>Whether <paramref name="platform" /> is one we build for.</summary>
    public static bool IsKnown(string? platform) => platform is not null && All.Contains(platform);

    /// <summary>The platform this process is running on, or <see langword="null" /> for a machine we do not
    /// build for - the caller turns that into "cannot update here", never into a guess.</summary>
    public static string? Current() =>
        For(RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? OSPlatform.Windows
          : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? OSPlatform.OSX
          : RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? OSPlatform.Linux
          : null,
            RuntimeInformation.OSArchitecture);

    /// <summary>
    /// Only these three OS and architecture pairs map to a tag. Windows on Arm64 or macOS on x64
    /// give null. Internal so tests can try any pair.
    /// </summary>
    internal static string? For(OSPlatform? os, Architecture architecture) => (os, architecture) switch
    {
        (not null, Architecture.X64) when os == OSPlatform.Windows => WindowsX64,
        ({ } p, Architecture.Arm64) when p == OSPlatform.OSX       => MacOsArm64,
        ({ } p, Architecture.X64) when p == OSPlatform.Linux       => LinuxX64,
        _                                                          => null,
    };
}
