namespace StationAgent.Core;

/// <summary>
/// The agent's connection to its service, from idle to established.
/// </summary>
public enum AgentEngineState
{
    Stopped,
    Connecting,
    Connected,
}

/// <summary>
/// Operator-facing surface for changing a live client session's transmit state or ending it.
/// </summary>
public interface IAgentSessionController
{
    /// <summary>Blocks transmitting for a session.</summary>
    Task BlockTxAsync(Guid sessionId, string reason);

    /// <summary>Terminates a session.</summary>
    Task TerminateSessionAsync(Guid sessionId, string reason);
}
