/*
 * Fixed integer codes for TCP billing event kinds, from enabled through disabled.
 */
namespace ConnectivityPlane.Contracts;

public enum TcpBillingEventType
{
    Enabled = 0,
    ConnectionOpened = 1,
    ConnectionClosed = 2,
    ConnectionRejected = 3,
    IdleTimeout = 4,
    ByteLimitExceeded = 5,
    Disabled = 6
}
