using System.Text.Json.Serialization;

namespace Shared.Contracts.Sessions;

/// <summary>
/// Represents the lifecycle state of a browser session.
/// Valid transitions: Pending → Ready → Active → Draining → Ended.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SessionState
{
    /// <summary>
    /// Session created and validated but channel not yet active.
    /// This transitional state is brief (typically &lt;1 second).
    /// </summary>
    Pending,

    /// <summary>
    /// Channel exists and is ready to accept commands, waiting for first activity.
    /// This is the "warm connection" state where resources are allocated but not yet in use.
    /// </summary>
    Ready,

    /// <summary>
    /// Session is actively processing commands or receiving telemetry events.
    /// Activity extends the session lease based on the configured lease policy.
    /// </summary>
    Active,

    /// <summary>
    /// Session is gracefully shutting down.
    /// No new commands accepted, flushing buffers, and closing connections.
    /// Transitions to Ended once cleanup completes.
    /// </summary>
    Draining,

    /// <summary>
    /// Session permanently ended. No further activity accepted.
    /// Client should reconnect to obtain a new session.
    /// </summary>
    Ended
}

/// <summary>
/// Provides validation for browser session state transitions.
/// </summary>
public static class SessionStateTransitions
{
    /// <summary>
    /// Validates if transitioning from one state to another is valid.
    /// 
    /// State machine:
    /// - Pending → Ready, Ended
    /// - Ready → Active, Draining, Ended
    /// - Active → Draining, Ended
    /// - Draining → Ended
    /// - Ended → (terminal, no valid transitions)
    /// </summary>
    public static bool IsValidTransition(SessionState from, SessionState to)
    {
        // Ended and any value outside the enum fall through to the discard arm, so Ended is
        // terminal and undefined casts are rejected rather than thrown on. Self-transitions such
        // as Active to Active return false, so callers that refresh a lease must not route it
        // through this check. Ready can skip Active and go straight to Draining.
        return from switch
        {
            SessionState.Pending => to is SessionState.Ready or SessionState.Ended,
            SessionState.Ready => to is SessionState.Active or SessionState.Draining or SessionState.Ended,
            SessionState.Active => to is SessionState.Draining or SessionState.Ended,
            SessionState.Draining => to is SessionState.Ended,
            _ => false,
        };
    }
}
