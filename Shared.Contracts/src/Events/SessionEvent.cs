/*
 * Abstract base for session event records: creators must set the id, session and timestamp, and
 * each concrete subclass supplies its type string.
 */
using Shared.Ids;

namespace Shared.Contracts.Events;

/// <summary>
/// Observability record.
/// </summary>
public abstract record SessionEvent
{
    public required EventId Id { get; init; }
    public required SessionId SessionId { get; init; }
    public required DateTimeOffset Timestamp { get; init; }
    public abstract string EventType { get; }
}
