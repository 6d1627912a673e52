namespace ConnectivityPlane.Contracts;

/// <summary>
/// Request to re-attach to an existing session after a short disconnect.
/// </summary>
public sealed class SessionReattachRequest
{
    /// <summary>
    /// Unique identifier for this reattach request.
    /// </summary>
    public Guid RequestId { get; init; } = Guid.CreateVersion7();

    /// <summary>
    /// Session identifier to re-attach.
    /// </summary>
    public required Guid SessionId { get; init; }

    /// <summary>
    /// Lease identifier that was previously issued.
    /// </summary>
    public required Guid LeaseId { get; init; }

    /// <summary>
    /// Last known packet sequence number received by client.
    /// </summary>
    public required long LastSequence { get; init; }

    /// <summary>
    /// Time since last confirmed activity.
    /// </summary>
    public required TimeSpan TimeSinceDisconnect { get; init; }

    /// <summary>
    /// Nonce for the reattach request (to prevent replay).
    /// </summary>
    public required byte[] ClientNonce { get; init; }
}

/// <summary>
/// Result of a session reattach attempt.
/// </summary>
public sealed class SessionReattachResult
{
    /// <summary>
    /// Indicates if the reattach was successful.
    /// </summary>
    public bool Succeeded { get; init; }

    /// <summary>
    /// Reason code if reattach failed (6450-6499 for session hardening).
    /// </summary>
    public int ReasonCode { get; init; }

    /// <summary>
    /// User-friendly description.
    /// </summary>
    public string UserMessage { get; init; } = string.Empty;

    /// <summary>
    /// Sequence number from which to resume data flow.
    /// </summary>
    public long? ResumeSequence { get; init; }

    /// <summary>
    /// List of channels that need to be re-established.
    /// </summary>
    public IReadOnlyList<ushort> ChannelsToReopen { get; init; }

    /// <summary>
    /// Indicates if capabilities were downgraded during reattach.
    /// </summary>
    public bool CapabilitiesDowngraded { get; init; }

    /// <summary>
    /// Creates a successful result.
    /// </summary>
    public static SessionReattachResult Success(long resumeSequence, IReadOnlyList<ushort> channelsToReopen = null, bool capabilitiesDowngraded = false) =>
        new()
        {
            Succeeded = true,
            ReasonCode = ReasonCodes.SessionHardening.ReattachSucceeded,
            UserMessage = "Session resumed successfully",
            ResumeSequence = resumeSequence,
            ChannelsToReopen = channelsToReopen,
            CapabilitiesDowngraded = capabilitiesDowngraded,
        };

    /// <summary>
    /// Creates a failed result.
    /// </summary>
    public static SessionReattachResult Failed(int reasonCode, string message) =>
        new()
        {
            Succeeded = false,
            ReasonCode = reasonCode,
            UserMessage = message,
        };
}
