namespace ConnectivityPlane.SmartSdrCompat.Client;

/// <summary>Client-side Audio RX bridge lifecycle state.</summary>
public enum ClientAudioRxBridgeState
{
    /// <summary>Bridge is stopped.</summary>
    Stopped = 0,
    /// <summary>Bridge is starting.</summary>
    Starting = 1,
    /// <summary>Bridge is running.</summary>
    Running = 2,
    /// <summary>Bridge is stopping.</summary>
    Stopping = 3,
    /// <summary>Bridge encountered a failure.</summary>
    Failed = 4
}
