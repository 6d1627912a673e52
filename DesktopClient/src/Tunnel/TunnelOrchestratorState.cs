/*
 * Declares the connection lifecycle states of the tunnel orchestrator, including a failure state.
 */
namespace DesktopClient.Tunnel;

public enum TunnelOrchestratorState
{
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
    Failed,
}
