/*
 * Thirteen triggers for radio connection: discovery, connect, authentication, stream setup,
 * disconnect, failures, retry and reset.
 */
namespace Shared.Contracts.Radio;

public enum RadioConnectionTrigger
{
    StartDiscovery,
    RadioDiscovered,
    Connect,
    TcpConnected,
    AuthenticationSucceeded,
    AuthenticationFailed,
    StreamsEstablished,
    Disconnect,
    ConnectionLost,
    Timeout,
    FatalError,
    Retry,
    Reset,
}
