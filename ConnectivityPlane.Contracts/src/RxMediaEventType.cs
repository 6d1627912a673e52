using System;

namespace ConnectivityPlane.Contracts;

/// <summary>
/// Type of RX media event.
/// </summary>
public enum RxMediaEventType
{
    /// <summary>RX media stream started.</summary>
    Started,

    /// <summary>RX media stream stopped.</summary>
    Stopped,

    /// <summary>RX media quality degraded.</summary>
    Degraded,

    /// <summary>RX media stream paused by user.</summary>
    Paused,

    /// <summary>RX media stream resumed by user.</summary>
    Resumed
}
