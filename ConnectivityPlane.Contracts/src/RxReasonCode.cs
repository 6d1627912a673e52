namespace ConnectivityPlane.Contracts;

/// <summary>
/// Drop reasons that the RX bridges record in their stream statistics.
/// </summary>
public static class RxReasonCode
{
    /// <summary>FFT frame dropped because the frame rate limit was exceeded.</summary>
    public const int FftFpsExceeded = ReasonCodes.FlexFFT.FrameDropped;
}
