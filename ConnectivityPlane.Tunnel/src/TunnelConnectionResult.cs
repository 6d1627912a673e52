namespace ConnectivityPlane.Tunnel;

/// <summary>
/// Outcome of a <see cref="TunnelClient"/> connection attempt.
/// </summary>
public sealed record TunnelConnectionResult
{
    public required bool Success { get; init; }

    /// <summary>
    /// The established session, owned by the client that made it.
    /// </summary>
    public TunnelSession? Session { get; init; }

    /// <summary>
    /// Reason code of the failure (the gateway's reject code, or a local one); 0 on success.
    /// </summary>
    public int ReasonCode { get; init; }

    public static TunnelConnectionResult Succeeded(TunnelSession session) => new() { Success = true, Session = session };

    public static TunnelConnectionResult Failed(int reasonCode) => new() { Success = false, ReasonCode = reasonCode };
}
