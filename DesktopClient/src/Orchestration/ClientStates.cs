/*
 * Declares the lifecycle states for the client's transmit audio listener and its SmartSdr client
 * connection, each with a failure state.
 */
using System.Net.Sockets;

namespace DesktopClient.Orchestration;

public enum ClientTxAudioListenerState
{
    Idle,
    Stopped,
    Starting,
    Running,
    Stopping,
    Failed,
}

public enum SmartSdrClientState
{
    Disconnected,
    Authenticating,
    Authenticated,
    Connecting,
    Connected,
    Disconnecting,
    Failed,
}
