namespace ConnectivityPlane.Tunnel;

/// <summary>
/// Result of ticket validation by a <see cref="TicketValidator"/>.
/// </summary>
public readonly record struct TicketValidationResult
{
    public required bool IsValid { get; init; }

    /// <summary>
    /// The private init means only the two factory methods set the code.
    /// </summary>
    public int ReasonCode { get; private init; }

    /// <summary>
    /// Session ID granted by the ticket; the gateway uses it for the new session.
    /// </summary>
    public Guid? SessionId { get; private init; }

    public static TicketValidationResult Valid(Guid sessionId) => new() { IsValid = true, ReasonCode = 0, SessionId = sessionId };

    public static TicketValidationResult Invalid(int reasonCode) => new() { IsValid = false, ReasonCode = reasonCode };
}
