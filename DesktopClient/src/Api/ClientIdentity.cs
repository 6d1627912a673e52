using System.Reflection;
using System.Runtime.InteropServices;

namespace DesktopClient.Api;

/// <summary>
/// Builds the <c>X-Client-Version</c> identity string sent on every server
/// request: <c>SyveVo-Connect/&lt;appVersion&gt; (&lt;os&gt;; &lt;arch&gt;)</c>.
/// </summary>
public static class ClientIdentity
{
    /// <summary>Header name the server reads the tag from.</summary>
    public const string HeaderName = "X-Client-Version";

    /// <summary>The client family component of the tag.</summary>
    public const string ClientName = "SyveVo-Connect";

    /// <summary>
    /// The canonical header value for this desktop build, computed once per
    /// process — the version, OS and architecture never change at runtime.
    /// </summary>
    public static string HeaderValue { get; } =
        Format(AppVersion(), OsName(), RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant());

    /// <summary>Assembles a tag from its three components (pure; testable).</summary>
    public static string Format(string version, string os, string architecture) =>
        $"{ClientName}/{version} ({os}; {architecture})";

    /// <summary>
    /// The running build's version, from the assembly's informational
    /// version (any <c>+metadata</c> suffix is stripped here), falling back
    /// to the assembly version.
    /// </summary>
    public static string AppVersion()
    {
        // Reads the assembly containing this type, not the entry assembly.
        var assembly = typeof(ClientIdentity).Assembly;
        var informational = assembly
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        // Falls back to the assembly version, then to "0.0.0", so the tag always has a version.
        var raw = informational ?? assembly.GetName().Version?.ToString() ?? "0.0.0";
        var plus = raw.IndexOf('+');
        // Drops build metadata, for example "1.4.2+build5" becomes "1.4.2". A version without '+'
        // is returned whole.
        return plus < 0 ? raw : raw[..plus];
    }

    private static string OsName()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return "Windows";
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return "macOS";
        }

        // Checked in order Windows, macOS, Linux. Any other platform reports "Other".
        return RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "Linux" : "Other";
    }
}
