namespace ConnectivityPlane.Tunnel;

/// <summary>
/// Validates tunnel tickets. The control plane implements this to authorize tunnel connections.
/// </summary>
/// <param name="ticket">The raw ticket bytes to validate.</param>
/// <returns>Validation result with parsed ticket data, or failure.</returns>
public delegate TicketValidationResult TicketValidator(ReadOnlySpan<byte> ticket);
