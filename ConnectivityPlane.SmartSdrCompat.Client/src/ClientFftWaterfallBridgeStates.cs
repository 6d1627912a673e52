using ConnectivityPlane.Contracts;
using System.Net.Sockets;

namespace ConnectivityPlane.SmartSdrCompat.Client;

/// <summary>Client-side FFT bridge lifecycle state.</summary>
public enum ClientFFTBridgeState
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

/// <summary>Client-side Waterfall bridge lifecycle state.</summary>
public enum ClientWaterfallBridgeState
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
