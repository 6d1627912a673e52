using System.Diagnostics.CodeAnalysis;

namespace ConnectivityPlane.Contracts;

/// <summary>
/// Message telling an Agent whether a session should transmit:
/// stop producing when no one is receiving, resume when someone is.
/// Payload of <see cref="ProtocolMessageTypes.AgentTxState"/>.
/// </summary>
public sealed record AgentTxStateMessage
{
    /// <summary>Session UUID on the target Agent.</summary>
    public required Guid SessionId { get; init; }

    /// <summary>true = produce downstream; false = stop producing.</summary>
    public required bool TxActive { get; init; }

    /// <summary>Per-session sequence number.</summary>
    public required long Sequence { get; init; }

    /// <summary>Timestamp of the message.</summary>
    public required DateTimeOffset AgentTimestamp { get; init; }
}
