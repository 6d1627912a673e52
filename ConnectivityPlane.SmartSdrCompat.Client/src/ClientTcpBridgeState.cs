using ConnectivityPlane.Contracts;

namespace ConnectivityPlane.SmartSdrCompat.Client;

/// <summary>Client-side TCP bridge lifecycle state.</summary>
public enum ClientTcpBridgeState
{
    /// <summary>Bridge is stopped.</summary>
    Stopped = 0,
    /// <summary>Bridge is starting up.</summary>
    Starting = 1,
    /// <summary>Bridge is running and integrated.</summary>
    Running = 2,
    /// <summary>Bridge is stopping.</summary>
    Stopping = 3,
    /// <summary>Bridge encountered a failure.</summary>
    Failed = 4
}
