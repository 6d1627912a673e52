namespace Shared.Contracts.Radio;

/// <summary>
/// Validates state transitions for the radio connection state machine.
/// Ensures only valid transitions are allowed and provides introspection
/// for determining valid next states and triggers from any point.
/// </summary>
public static class RadioConnectionTransitions
{
    /// <summary>
    /// Determines whether a state transition is valid given the current state and trigger.
    /// </summary>
    /// <param name="from">The current state.</param>
    /// <param name="trigger">The event or condition prompting the transition.</param>
    /// <param name="to">The computed target state if the transition is valid.</param>
    /// <returns>True if the transition is valid; false otherwise.</returns>
    public static bool IsValidTransition(RadioConnectionState from, RadioConnectionTrigger trigger, out RadioConnectionState to)
    {
        (bool valid, RadioConnectionState nextState) = (from, trigger) switch
        {
            (RadioConnectionState.Disconnected, RadioConnectionTrigger.StartDiscovery) =>
                (true, RadioConnectionState.Discovering),
            (RadioConnectionState.Disconnected, RadioConnectionTrigger.Connect) =>
                (true, RadioConnectionState.Connecting),

            (RadioConnectionState.Discovering, RadioConnectionTrigger.RadioDiscovered) =>
                (true, RadioConnectionState.Discovering),
            (RadioConnectionState.Discovering, RadioConnectionTrigger.Connect) =>
                (true, RadioConnectionState.Connecting),
            (RadioConnectionState.Discovering, RadioConnectionTrigger.Timeout) =>
                (true, RadioConnectionState.Disconnected),
            (RadioConnectionState.Discovering, RadioConnectionTrigger.Disconnect) =>
                (true, RadioConnectionState.Disconnected),

            (RadioConnectionState.Connecting, RadioConnectionTrigger.TcpConnected) =>
                (true, RadioConnectionState.Connecting),
            (RadioConnectionState.Connecting, RadioConnectionTrigger.AuthenticationSucceeded) =>
                (true, RadioConnectionState.Authenticated),
            (RadioConnectionState.Connecting, RadioConnectionTrigger.AuthenticationFailed) =>
                (true, RadioConnectionState.Faulted),
            (RadioConnectionState.Connecting, RadioConnectionTrigger.Timeout) =>
                (true, RadioConnectionState.Faulted),
            (RadioConnectionState.Connecting, RadioConnectionTrigger.ConnectionLost) =>
                (true, RadioConnectionState.Faulted),
            (RadioConnectionState.Connecting, RadioConnectionTrigger.Disconnect) =>
                (true, RadioConnectionState.Disconnected),

            (RadioConnectionState.Authenticated, RadioConnectionTrigger.StreamsEstablished) =>
                (true, RadioConnectionState.Streaming),
            (RadioConnectionState.Authenticated, RadioConnectionTrigger.ConnectionLost) =>
                (true, RadioConnectionState.Faulted),
            (RadioConnectionState.Authenticated, RadioConnectionTrigger.Disconnect) =>
                (true, RadioConnectionState.Disconnected),
            (RadioConnectionState.Authenticated, RadioConnectionTrigger.FatalError) =>
                (true, RadioConnectionState.Faulted),

            (RadioConnectionState.Streaming, RadioConnectionTrigger.ConnectionLost) =>
                (true, RadioConnectionState.Faulted),
            (RadioConnectionState.Streaming, RadioConnectionTrigger.Disconnect) =>
                (true, RadioConnectionState.Disconnected),
            (RadioConnectionState.Streaming, RadioConnectionTrigger.FatalError) =>
                (true, RadioConnectionState.Faulted),

            (RadioConnectionState.Faulted, RadioConnectionTrigger.Reset) =>
                (true, RadioConnectionState.Disconnected),
            (RadioConnectionState.Faulted, RadioConnectionTrigger.Retry) =>
                (true, RadioConnectionState.Connecting),

            _ => (false, from),
        };

        // On an invalid pair the discard arm yields the unchanged state, so the out value is
        // always assigned and equals from when false is returned; callers must test the return
        // value, not compare to with from. Some valid pairs also leave the state unchanged:
        // RadioDiscovered keeps Discovering and TcpConnected keeps Connecting, so a true result
        // does not imply a state change. Faulted is reachable only from Connecting, Authenticated
        // or Streaming; Discovering on Timeout returns to Disconnected instead.
        to = nextState;
        return valid;
    }

    /// <summary>
    /// Returns all valid triggers available from the given state.
    /// </summary>
    /// <param name="state">The current state to query.</param>
    /// <returns>An enumerable of all valid triggers from that state.</returns>
    public static IEnumerable<RadioConnectionTrigger> GetValidTriggers(RadioConnectionState state)
    {
        // Validity is probed by running every declared trigger through IsValidTransition, so the
        // result follows the switch automatically and needs no separate table. Order follows the
        // enum's declared values. For Discovering this yields RadioDiscovered, Connect, Timeout
        // and Disconnect if declared in that order. A state with no matching arm, or an undefined
        // value, yields an empty sequence rather than an error.
        foreach (RadioConnectionTrigger trigger in Enum.GetValues<RadioConnectionTrigger>())
        {
            // The sequence is lazy: each enumeration reruns the loop, and enum values sharing a
            // number are all reported.
            if (IsValidTransition(state, trigger, out _))
                yield return trigger;
        }
    }

    /// <summary>
    /// Determines if a state represents an established, authenticated connection.
    /// </summary>
    /// <param name="state">The state to evaluate.</param>
    /// <returns>True if the radio is in an active state (Authenticated or Streaming).</returns>
    public static bool IsConnected(RadioConnectionState state) =>
        state is RadioConnectionState.Authenticated or RadioConnectionState.Streaming;

    /// <summary>
    /// Determines if a state is terminal (Faulted).
    /// </summary>
    /// <param name="state">The state to evaluate.</param>
    /// <returns>True if the state represents a failure condition.</returns>
    public static bool IsTerminal(RadioConnectionState state) =>
        state is RadioConnectionState.Faulted;

    /// <summary>
    /// Determines if a state is transitional (Discovering or Connecting).
    /// </summary>
    /// <param name="state">The state to evaluate.</param>
    /// <returns>True if the state represents an in-progress connection handshake.</returns>
    public static bool IsTransitional(RadioConnectionState state) =>
        state is RadioConnectionState.Discovering or RadioConnectionState.Connecting;
}
