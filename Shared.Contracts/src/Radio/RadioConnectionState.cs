using System.Text.Json.Serialization;

namespace Shared.Contracts.Radio;

/// <summary>
/// Represents the lifecycle state of a FlexRadio SmartSDR connection.
/// Valid transitions follow the state machine:
/// Disconnected → Discovering → Connecting → Authenticated → Streaming.
/// Errors transition to Faulted and can reset back to Disconnected.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RadioConnectionState
{
    /// <summary>
    /// Radio is not connected. This is the initial state and the terminal state
    /// after a clean disconnect. New connections may be initiated from this state.
    /// </summary>
    Disconnected,

    /// <summary>
    /// Actively discovering radios on the network via UDP broadcast (VITA-49 packets)
    /// or using a static IP address. Transitions to Connecting when a target radio is selected.
    /// </summary>
    Discovering,

    /// <summary>
    /// Establishing TCP connection and authenticating with the selected radio.
    /// On success, transitions to Authenticated. On failure, transitions to Faulted.
    /// </summary>
    Connecting,

    /// <summary>
    /// TCP connection is open and authentication succeeded. Remains in this state
    /// while waiting for data streams (panadapter and audio) to be established.
    /// Full duplex communication is ready but streaming has not yet begun.
    /// </summary>
    Authenticated,

    /// <summary>
    /// Both TCP commands and VITA-49 data streams are actively flowing.
    /// Client is receiving spectrum data, audio, and responding to radio status updates.
    /// This is the normal operating state.
    /// </summary>
    Streaming,

    /// <summary>
    /// A communication error, authentication failure, or connection loss occurred.
    /// The <see cref="RadioSessionSnapshot.FailureReason"/> property contains a human-readable
    /// error message. Use <see cref="RadioConnectionTransitions.IsValidTransition"/> to determine
    /// which recovery paths are available (reset to Disconnected, or retry via Connecting).
    /// </summary>
    Faulted,
}

/// <summary>
/// A discovered FlexRadio device from UDP network discovery.
/// Populated by scanning the network for VITA-49 discovery packets.
/// </summary>
/// <param name="Serial">Unique serial number of the discovered radio device.</param>
/// <param name="Nickname">User-assigned device alias (e.g., "Shack-1" or "Basement Radio").</param>
/// <param name="EndpointAddress">IP address or hostname of the discovered radio on the network.</param>
/// <param name="EndpointPort">TCP port number for command connection
/// (typically 4993; UDP discovery uses a separate port).</param>
/// <param name="Model">Identified FlexRadio model variant, null if model could not be determined from discovery packet.</param>
/// <param name="Protocol">Communication protocol version (e.g., "4.4").
/// Should match the client application's expected protocol version for compatibility.</param>
public sealed record RadioDevice(
    string Serial,
    string Nickname,
    string EndpointAddress,
    int EndpointPort,
    RadioModel? Model,
    string Protocol);

/// <summary>
/// Snapshot of a radio session's current state and telemetry counters.
/// Captured at a point in time for display, logging, and lifecycle monitoring.
/// </summary>
/// <param name="State">Current connection state (Disconnected, Discovering, Connecting, Authenticated, Streaming, Faulted).</param>
/// <param name="SelectedRadio">The radio device selected for connection.
/// Null until a radio is discovered and a connection target chosen.</param>
/// <param name="IsConnected">True when TCP connection is established.</param>
/// <param name="IsAuthenticated">True when authentication to the radio succeeded.</param>
/// <param name="IsStreaming">True when VITA-49 data streams (panadapter and audio) are flowing.</param>
/// <param name="ControlSocketStatus">Human-readable status of the TCP control channel
/// (e.g., "Connected", "Timeout", "Lost").</param>
/// <param name="StreamSocketStatus">Human-readable status of the UDP VITA-49 stream channel
/// (e.g., "Bound", "Closed", "Stalled").</param>
/// <param name="LastCommand">The most recent command successfully sent to the radio.
/// Null before first successful send.</param>
/// <param name="LastReply">The most recent response received from the radio.
/// Null before first response received.</param>
/// <param name="FailureReason">If <c>State</c> is Faulted, explains the error
/// (e.g., "TCP connection timeout after 30s", "Authentication failed: invalid password").
/// Null when state is healthy.</param>
/// <param name="ListenPort">UDP port number this client is listening on for VITA-49 data streams.
/// Radio is instructed to send packets to this port.</param>
/// <param name="Telemetry">Counters for packets received/dropped,
/// commands sent/failed, and other operational metrics.</param>
public sealed record RadioSessionSnapshot(
    RadioConnectionState State,
    RadioDevice? SelectedRadio,
    bool IsConnected,
    bool IsAuthenticated,
    bool IsStreaming,
    string ControlSocketStatus,
    string StreamSocketStatus,
    string? LastCommand,
    string? LastReply,
    string? FailureReason,
    int ListenPort,
    RadioTelemetry Telemetry);

/// <summary>
/// Operational metrics collected during a radio session.
/// Used for diagnostics, health monitoring, and performance analysis.
/// </summary>
/// <param name="TcpCommandsSent">Total TCP commands sent to radio since connection (includes retries).</param>
/// <param name="TcpCommandsFailed">TCP commands that timed out or returned an error response.</param>
/// <param name="TcpResponsesReceived">Total TCP responses received from radio, including unsolicited status messages.</param>
/// <param name="TcpStatusMessagesReceived">Unsolicited status messages from radio (e.g., slice updates, temperature changes).</param>
/// <param name="TcpTimeouts">Commands that exceeded timeout without a response (typically 5-10 seconds).</param>
/// <param name="UdpPacketsReceived">UDP VITA-49 data packets successfully received and buffered for processing.</param>
/// <param name="UdpPacketsDropped">UDP packets discarded due to buffer overflow or internal processing queue saturation.
/// High values indicate network congestion or insufficient local bandwidth.</param>
/// <param name="InterestingEventsCaptured">Significant state changes captured (e.g., authentication timeout,
/// stream loss, radio disconnect). Used for debugging and support diagnostics.</param>
public sealed record RadioTelemetry(
    long TcpCommandsSent,
    long TcpCommandsFailed,
    long TcpResponsesReceived,
    long TcpStatusMessagesReceived,
    long TcpTimeouts,
    long UdpPacketsReceived,
    long UdpPacketsDropped,
    long InterestingEventsCaptured);

/// <summary>
/// Instruction from client to establish a radio connection.
/// Specifies which hardware to connect to and connection parameters.
/// </summary>
/// <param name="Serial">Radio serial number to connect to. Must match a previously discovered device.</param>
/// <param name="Nickname">User-assigned device alias
/// (e.g., "Shack-1", "Basement", "Portable").
/// Used for logging and UI display.</param>
/// <param name="Address">IP address or hostname of the target radio on the LAN.
/// Can be obtained from discovery or static configuration.</param>
/// <param name="Port">TCP port for command connection (typically 4993).
/// UDP discovery uses a separate port.</param>
public sealed record RadioConnectionRequest(
    string Serial,
    string Nickname,
    string Address,
    int Port);

/// <summary>
/// Instruction to disconnect from the radio and clean up the session.
/// </summary>
/// <param name="ReasonText">Human-readable description of why the connection is being closed
/// (e.g., "User requested", "Radio reply timeout", "Application shutdown").
/// Used for logging and support diagnostics.</param>
public sealed record RadioDisconnectRequest(string ReasonText);

/// <summary>
/// Command event notifying the client that a radio connection should be established.
/// Published when the desired connection state is set via SetDesiredConnection.
/// </summary>
/// <param name="Request">Connection details (serial, address, port) for the target radio.</param>
public sealed record RequestRadioConnect(RadioConnectionRequest Request);

/// <summary>
/// Command event notifying the client that the radio connection should be shut down.
/// </summary>
/// <param name="Request">Disconnect details including the reason for disconnection.</param>
public sealed record RequestRadioDisconnect(RadioDisconnectRequest? Request);

/// <summary>
/// Event published when a TCP command has been sent to the radio.
/// </summary>
/// <param name="Command">The command string sent (e.g., "subscribe slice all", "set slice 0 mode=CW").</param>
public sealed record CommandSentEvent(string Command);

/// <summary>
/// Event published when any status update is applied to radio state.
/// </summary>
/// <param name="Status">Human-readable description of what changed
/// (e.g., "frequency=14.250 MHz", "temperature=45C", "slice mode=AM").</param>
public sealed record RadioStatusAppliedEvent(string Status);

/// <summary>
/// Event published when a new radio device is discovered on the network.
/// </summary>
/// <param name="Device">Discovered radio device with serial, nickname, address, port, and model.</param>
public sealed record RadioDiscoveryReceivedEvent(RadioDevice Device);

/// <summary>
/// State transition event representing a change in radio connection state.
/// </summary>
/// <param name="From">Previous connection state (e.g., Authenticated).</param>
/// <param name="To">New connection state (e.g., Faulted).</param>
/// <param name="TriggerOrReason">Description of what caused the transition
/// (e.g., "Radio reboot detected", "TCP connection timeout").</param>
public sealed record RadioStateTransitionedEvent(
    RadioConnectionState From,
    RadioConnectionState To,
    string TriggerOrReason);

/// <summary>
/// Event published once when the radio first transitions to <see cref="RadioConnectionState.Streaming"/>.
/// Carries the authenticated <see cref="RadioDevice"/> and the transport context the radio is now
/// sending VITA-49 packets to (remote IP + UDP port). Downstream adapters (audio, DAX) subscribe to
/// this instead of re-deriving transport from slice state.
/// </summary>
/// <param name="Device">The radio device that just entered Streaming (serial, nickname, address, port, model).</param>
/// <param name="RemoteIp">IPv4 address the radio is sending VITA-49 packets to (the client's configured listen address).</param>
/// <param name="RemoteUdpPort">Local UDP port the radio was told to use as its stream destination.</param>
public sealed record RadioStreamingStarted(
    RadioDevice Device,
    string RemoteIp,
    int RemoteUdpPort);

/// <summary>
/// Event published when TCP command response processing detects an error.
/// </summary>
/// <param name="ErrorMessage">Human-readable error description
/// (e.g., "Command timed out", "Authentication failed", "Invalid parameter").</param>
public sealed record CommandResponseErrorEvent(string ErrorMessage);

/// <summary>
/// Event published when authentication to the radio succeeds.
/// Radio accepts the client and allows command processing.
/// </summary>
public sealed record AuthenticationSucceeded;

/// <summary>
/// Event published when authentication to the radio fails.
/// </summary>
/// <param name="FailureReason">Human-readable failure description
/// (e.g., "Invalid password", "TCP connection refused", "Protocol mismatch").</param>
public sealed record AuthenticationFailed(string FailureReason);

/// <summary>
/// Event published when UDP data streams from the radio become established.
/// Both TCP command channel and VITA-49 streams are flowing at this point.
/// </summary>
public sealed record StreamEstablished;

/// <summary>
/// Event published when a critical radio error is detected that cannot be recovered.
/// </summary>
/// <param name="ErrorMessage">Explanation of the critical failure
/// (e.g., "Radio rebooting", "Firmware error", "Catastrophic command failure").</param>
public sealed record CriticalRadioErrorDetected(string ErrorMessage);
