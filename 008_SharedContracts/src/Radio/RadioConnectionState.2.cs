namespace Shared.Contracts.Radio;

/// <summary>
/// Connection lifecycle states; Faulted is separate from Disconnected, so failures stay visible.
/// </summary>
public enum RadioConnectionState
{
    Disconnected,
    Discovering,
    Connecting,
    Authenticated,
    Streaming,
    Faulted,
}
