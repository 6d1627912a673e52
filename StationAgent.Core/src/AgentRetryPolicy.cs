using Microsoft.AspNetCore.SignalR.Client;

namespace StationAgent.Core;

/// <summary>
/// Faster than the SDK's default (0, 2, 10, 30) because the agent may be the only thing
/// that can revive a session. Still bounded so a dead network does not produce a tight loop.
/// </summary>
public sealed class AgentRetryPolicy : IRetryPolicy
{
    private static readonly TimeSpan[] Sequence =
    [
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10),
    ];

    /// <summary>
    /// Retries 0 to 3 wait 1, 2, 5 and 10 s. Every later retry waits 30 s. It never returns null,
    /// so reconnecting never stops.
    /// </summary>
    public TimeSpan? NextRetryDelay(RetryContext retryContext) =>
        retryContext.PreviousRetryCount < Sequence.Length
            ? Sequence[retryContext.PreviousRetryCount]
            : TimeSpan.FromSeconds(30);
}
