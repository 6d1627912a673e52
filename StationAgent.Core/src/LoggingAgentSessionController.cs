using Microsoft.Extensions.Logging;

namespace StationAgent.Core;

/// <summary>
/// Logs what would have had to happen. Exists so the <see cref="IAgentSessionController"/>
/// contract can be wired ahead of the data plane, and so a deployment that is missing the
/// data plane looks different from one that has silently lost the command.
/// </summary>
/// <remarks>
/// The server must not assume enforcement happened. That is why the name of this class
/// says Logging rather than Noop.
/// </remarks>
public sealed class LoggingAgentSessionController : IAgentSessionController
{
    private readonly ILogger<LoggingAgentSessionController> _logger;

    public LoggingAgentSessionController(ILogger<LoggingAgentSessionController> logger) =>
        _logger = logger;

    /// <summary>
    /// Touches no session and completes at once. Warning level makes every received command visible
    /// in the logs.
    /// </summary>
    public Task BlockTxAsync(Guid sessionId, string reason)
    {
        _logger.LogWarning(
            "Received BlockTx for session {SessionId} ({Reason}) — no data plane on this agent yet",
            sessionId, reason);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Same as BlockTx: the session keeps running, and only the log records that a termination was
    /// requested.
    /// </summary>
    public Task TerminateSessionAsync(Guid sessionId, string reason)
    {
        _logger.LogWarning(
            "Received TerminateSession for session {SessionId} ({Reason}) — no data plane on this agent yet",
            sessionId, reason);
        return Task.CompletedTask;
    }
}
