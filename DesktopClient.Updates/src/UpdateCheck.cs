namespace DesktopClient.Updates;

/// <summary>
/// Outcome of asking the feed what may be installed on the running platform. A value rather than
/// an exception so a quiet channel reads as <see cref="UpToDate"/> instead of being reported as a
/// failure.
/// </summary>
public abstract record UpdateCheck
{
    /// <summary>
    /// The private constructor closes the hierarchy. Only these three nested records exist, so a
    /// switch over them is complete.
    /// </summary>
    private UpdateCheck()
    {
    }

    public sealed record Available(UpdateManifest Manifest, Uri PackageUrl) : UpdateCheck;

    public sealed record UpToDate(string Version) : UpdateCheck;

    /// <param name="Reason">Logged. Never external content.</param>
    /// <param name="Refused">The feed answered with a manifest that no trusted key signed.</param>
    public sealed record Unavailable(string Reason, bool Refused = false) : UpdateCheck;
}
