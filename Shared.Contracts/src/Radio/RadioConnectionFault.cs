using System;

namespace Shared.Contracts.Radio;

/// <summary>
/// Structured error information for a failed state transition.
/// </summary>
public sealed record RadioConnectionFault
{
    /// <summary>
    /// The state at the time of failure.
    /// </summary>
    public required RadioConnectionState FromState { get; init; }

    /// <summary>
    /// The trigger that was active when the error occurred.
    /// </summary>
    public required RadioConnectionTrigger Trigger { get; init; }

    /// <summary>
    /// Human-readable description of the error.
    /// </summary>
    public required string Reason { get; init; }

    /// <summary>
    /// When this error occurred.
    /// </summary>
    public required DateTimeOffset OccurredAt { get; init; }

    /// <summary>
    /// The underlying exception, if any.
    /// </summary>
    public Exception? Exception { get; init; }

    /// <summary>
    /// Number of retries attempted for this trigger before failing.
    /// </summary>
    public int RetryCount { get; init; }

    /// <summary>
    /// Indicates if this error is considered recoverable via retry or reset.
    /// </summary>
    public bool IsRetryable { get; init; }
}
