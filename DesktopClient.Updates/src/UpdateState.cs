namespace DesktopClient.Updates;

/// <summary>
/// Where the update lifecycle stands, as <see cref="AppUpdateCoordinator"/> reports it through its
/// State and StateChanged.
/// </summary>
public abstract record UpdateState
{
    /// <summary>
    /// The private constructor closes the hierarchy, so a switch over the four nested records is
    /// complete.
    /// </summary>
    private UpdateState()
    {
    }

    /// <summary>Nothing to offer: no check yet, up to date, or a staged update was dropped.</summary>
    public sealed record Idle : UpdateState;

    /// <summary>The package of <paramref name="Version"/> is being fetched; Fraction runs from 0 to 1.</summary>
    public sealed record Downloading(string Version, double Fraction) : UpdateState;

    /// <summary>The verified package of <paramref name="Version"/> is staged at File and can be installed.</summary>
    public sealed record Ready(string Version, string File, UpdateManifest Manifest) : UpdateState;

    /// <summary>The package of <paramref name="Version"/> could not be fetched, or the feed's manifest was
    /// refused (Version empty); Reason says why.</summary>
    public sealed record Failed(string Version, string Reason) : UpdateState;
}
