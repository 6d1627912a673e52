namespace ConnectivityPlane.SmartSdrCompat.Client;

/// <summary>Client-side Meter bridge lifecycle state.</summary>
public enum ClientMeterBridgeState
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

/// <summary>Client-side Runtime bridge lifecycle state.</summary>
public enum ClientRuntimeBridgeState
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
