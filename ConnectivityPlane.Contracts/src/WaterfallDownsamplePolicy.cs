namespace ConnectivityPlane.Contracts;

/// <summary>
/// Policy for reducing waterfall data volume.
/// </summary>
public enum WaterfallDownsamplePolicy
{
    /// <summary>
    /// No downsampling.
    /// </summary>
    None = 0,

    /// <summary>
    /// Drop whole frames.
    /// </summary>
    DropFrames,

    /// <summary>
    /// Reduce per-frame resolution.
    /// </summary>
    ReduceResolution
}
