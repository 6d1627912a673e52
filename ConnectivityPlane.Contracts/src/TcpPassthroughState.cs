/*
 * Fixed integer codes for TCP passthrough connection lifecycle states.
 */
namespace ConnectivityPlane.Contracts;

public enum TcpPassthroughState
{
    Connecting = 0,
    Connected = 1,
    Closing = 2,
    Closed = 3,
    Rejected = 4
}
