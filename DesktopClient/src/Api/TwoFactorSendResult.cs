/*
 * Carries success, an optional error message, a session-ended flag and an optional new challenge.
 */
namespace DesktopClient.Api;
public sealed record TwoFactorSendResult
{
    public required bool Success { get; init; }

    public string? ErrorMessage { get; init; }

    public bool SessionEnded { get; init; }

    public TwoFactorChallenge? Challenge { get; init; }
}
