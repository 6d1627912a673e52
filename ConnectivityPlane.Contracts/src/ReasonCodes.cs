namespace ConnectivityPlane.Contracts;

/// <summary>
/// Status codes for Gateway registration, requests, and operations.
/// Organized by subsystem in ranges of 1000:
/// - 1xxx: Gateway registration
/// - 2xxx: Ticket services
/// - 3xxx: Connection establishment
/// - 4xxx: Tunnel lifecycle
/// - 5xxx: Path negotiation
/// - 6xxx: Protocol handshake
/// </summary>
public static class ReasonCodes
{
    // ========================================
    // 1xxx: Gateway Registration
    // ========================================

    public static class Registration
    {
        /// <summary>Gateway registered successfully.</summary>
        public const int Success = 1000;

        /// <summary>Registration failed: signature verification failed.</summary>
        public const int InvalidSignature = 1001;

        /// <summary>Registration failed: station ID not found.</summary>
        public const int StationNotFound = 1002;

        /// <summary>Registration failed: station already has active gateway.</summary>
        public const int GatewayAlreadyRegistered = 1003;

        /// <summary>Registration failed: timestamp too old or in future.</summary>
        public const int RegistrationExpired = 1004;

        /// <summary>Registration failed: public key validation failed.</summary>
        public const int InvalidPublicKey = 1005;

        /// <summary>Registration failed: station is disabled.</summary>
        public const int StationDisabled = 1006;
    }

    // ========================================
    // 2xxx: Ticket Services (Route Service)
    // ========================================

    public static class Ticket
    {
        /// <summary>Ticket issued successfully.</summary>
        public const int Issued = 2000;

        /// <summary>Client not authorized for this station.</summary>
        public const int Unauthorized = 2001;

        /// <summary>Station is offline.</summary>
        public const int StationOffline = 2002;

        /// <summary>Station at capacity.</summary>
        public const int NoCapacity = 2003;

        /// <summary>Ticket has expired.</summary>
        public const int Expired = 2004;

        /// <summary>Invalid nonce for replay protection.</summary>
        public const int InvalidNonce = 2005;

        /// <summary>Lease not found.</summary>
        public const int LeaseNotFound = 2006;

        /// <summary>Signature verification failed.</summary>
        public const int InvalidSignature = 2007;

        /// <summary>Gateway is not registered for this station.</summary>
        public const int GatewayNotRegistered = 2008;
    }

    // ========================================
    // 3xxx: Connection Establishment (Client)
    // ========================================

    public static class Connection
    {
        /// <summary>Connected directly to Gateway.</summary>
        public const int DirectConnected = 3000;

        /// <summary>Connected via relay server.</summary>
        public const int RelayConnected = 3001;

        /// <summary>Connected via TCP/443 fallback (QUIC blocked).</summary>
        public const int TcpFallback = 3002;

        /// <summary>Direct connection failed (NAT/firewall).</summary>
        public const int DirectFailed = 3010;

        /// <summary>Relay connection failed.</summary>
        public const int RelayFailed = 3011;

        /// <summary>All connection paths failed.</summary>
        public const int AllPathsFailed = 3012;

        /// <summary>Security handshake failed.</summary>
        public const int HandshakeFailed = 3020;

        /// <summary>Connection timed out.</summary>
        public const int HandshakeTimeout = 3021;

        /// <summary>Connection authentication failed.</summary>
        public const int AuthenticationFailed = 3022;
    }

    // ========================================
    // 4xxx: Tunnel Lifecycle
    // ========================================

    public static class Tunnel
    {
        /// <summary>Tunnel established successfully.</summary>
        public const int Established = 4000;

        /// <summary>Tunnel closed (normal).</summary>
        public const int Closed = 4001;

        /// <summary>Tunnel migrated to new network path.</summary>
        public const int Migrated = 4002;

        /// <summary>Tunnel timed out.</summary>
        public const int Timeout = 4010;

        /// <summary>Tunnel error occurred.</summary>
        public const int Error = 4011;

        /// <summary>Session resumed successfully.</summary>
        public const int ReattachSuccess = 4020;

        /// <summary>Session resume failed.</summary>
        public const int ReattachFailed = 4021;

        /// <summary>Session resume failed: lease expired.</summary>
        public const int ReattachLeaseExpired = 4022;
    }

    // ========================================
    // 5xxx: Path Negotiation
    // ========================================

    public static class Path
    {
        /// <summary>Best available path selected.</summary>
        public const int Optimal = 5000;

        /// <summary>Degraded path in use.</summary>
        public const int Degraded = 5001;

        /// <summary>Path migration in progress.</summary>
        public const int Migrating = 5010;

        /// <summary>Path migration failed.</summary>
        public const int MigrationFailed = 5011;
    }

    // ========================================
    // 6xxx: Protocol Handshake
    // ========================================

    public static class Handshake
    {
        /// <summary>Handshake completed successfully.</summary>
        public const int Success = 6000;

        /// <summary>Authorization ticket expired.</summary>
        public const int TicketExpired = 6001;

        /// <summary>Authorization verification failed.</summary>
        public const int TicketInvalidSignature = 6002;

        /// <summary>Connected to wrong station.</summary>
        public const int TicketNotForThisGateway = 6003;

        /// <summary>Client not authorized for requested operation.</summary>
        public const int PermissionDenied = 6004;

        /// <summary>Session does not exist.</summary>
        public const int SessionNotFound = 6005;

        /// <summary>Security violation detected.</summary>
        public const int ReplayDetected = 6006;

        /// <summary>Secure handshake failed.</summary>
        public const int NoiseHandshakeFailed = 6007;

        /// <summary>Incompatible protocol version.</summary>
        public const int ProtocolVersionMismatch = 6008;

        /// <summary>Received invalid message.</summary>
        public const int MalformedMessage = 6009;
    }

    // ========================================
    // 6100s: Transport Errors
    // ========================================

    public static class Transport
    {
        /// <summary>Connection attempt timed out.</summary>
        public const int CandidateTimeout = 6100;

        /// <summary>All connection methods failed.</summary>
        public const int AllCandidatesFailed = 6101;

        /// <summary>Network error occurred.</summary>
        public const int SocketError = 6102;

        /// <summary>Message integrity check failed.</summary>
        public const int TamperingDetected = 6103;

        /// <summary>Message ordering error.</summary>
        public const int SequenceError = 6104;
    }

    // ========================================
    // 6200s: Connection Close
    // ========================================

    public static class Close
    {
        /// <summary>Connection closed normally.</summary>
        public const int NormalClose = 6200;

        /// <summary>Closed due to inactivity.</summary>
        public const int IdleTimeout = 6201;

        /// <summary>Session ended normally.</summary>
        public const int SessionEnded = 6202;

        /// <summary>Gateway shutting down.</summary>
        public const int GatewayShutdown = 6203;

        /// <summary>Client disconnected.</summary>
        public const int ClientDisconnected = 6204;
    }

    // ========================================
    // 6300s: Channel Multiplexing (Mux Layer)
    // ========================================

    public static class Mux
    {
        /// <summary>Channel multiplexing protocol error.</summary>
        public const int ProtocolError = 6300;

        /// <summary>Channel open request rejected by peer.</summary>
        public const int ChannelRejected = 6301;

        /// <summary>Referenced channel ID not found.</summary>
        public const int ChannelNotFound = 6302;

        /// <summary>Sequence number error in channel communication.</summary>
        public const int SequenceError = 6303;

        /// <summary>Flow control window exhausted.</summary>
        public const int WindowExhausted = 6304;

        /// <summary>Channel was closed.</summary>
        public const int ChannelClosed = 6305;

        /// <summary>Maximum concurrent channels exceeded.</summary>
        public const int TooManyChannels = 6306;

        /// <summary>Unsupported channel type requested.</summary>
        public const int InvalidChannelType = 6307;
    }

    // ========================================
    // 6310s: Control and Reattach
    // ========================================

    public static class Control
    {
        /// <summary>Control protocol version mismatch.</summary>
        public const int ProtocolVersionMismatch = 6310;

        /// <summary>Control channel handshake failed.</summary>
        public const int HandshakeFailed = 6311;

        /// <summary>Session not found.</summary>
        public const int SessionNotFound = 6312;

        /// <summary>Reattach lease expired.</summary>
        public const int LeaseExpired = 6313;

        /// <summary>Session reattach not permitted for this client.</summary>
        public const int PermissionDenied = 6314;

        /// <summary>Session reattach failed due to state mismatch.</summary>
        public const int ReattachFailed = 6315;

        /// <summary>Control request timed out.</summary>
        public const int RequestTimeout = 6320;

        /// <summary>Control request invoker failure.</summary>
        public const int RequestFailed = 6321;

        /// <summary>Invalid control request message.</summary>
        public const int InvalidRequest = 6322;

        /// <summary>Control request handler unavailable.</summary>
        public const int ServiceUnavailable = 6323;
    }

    // ========================================
    // 6330s: Backpressure
    // ========================================

    public static class Backpressure
    {
        /// <summary>Channel receive buffer full, backpressure applied.</summary>
        public const int BufferFull = 6330;

        /// <summary>Maximum backpressure wait time exceeded.</summary>
        public const int TimeoutExceeded = 6331;

        /// <summary>Channel send rate limit exceeded.</summary>
        public const int RateLimitExceeded = 6332;
    }

    // ========================================
    // 6400s: Discovery Errors
    // ========================================

    public static class FlexDiscovery
    {
        /// <summary>Discovery port not allowed by policy.</summary>
        public const int UnsupportedPort = 6400;

        /// <summary>Discovery rate limit exceeded.</summary>
        public const int RateLimited = 6401;

        /// <summary>Discovery packet exceeds size limit.</summary>
        public const int PayloadTooLarge = 6402;

        /// <summary>Failed to bind discovery socket.</summary>
        public const int SocketBindFailed = 6403;

        /// <summary>Session lease not active for discovery.</summary>
        public const int LeaseNotActive = 6404;

        /// <summary>Failed to rebroadcast discovery packet.</summary>
        public const int RebroadcastFailed = 6405;

        /// <summary>Invalid discovery envelope format.</summary>
        public const int InvalidEnvelope = 6406;

        /// <summary>Discovery channel closed.</summary>
        public const int ChannelClosed = 6407;

        /// <summary>Discovery bridge not ready.</summary>
        public const int BridgeNotReady = 6408;

        /// <summary>No radio found on network.</summary>
        public const int RadioNotFound = 6409;
    }

    // ========================================
    // 6410s: Runtime UDP Errors
    // ========================================

    public static class FlexRuntime
    {
        /// <summary>Runtime UDP port not allowed by policy.</summary>
        public const int UnsupportedPort = 6410;

        /// <summary>Runtime packet exceeds size limit.</summary>
        public const int PayloadTooLarge = 6411;

        /// <summary>Runtime UDP rate limit exceeded.</summary>
        public const int RateLimited = 6412;

        /// <summary>Transmit not authorized.</summary>
        public const int TxNotAuthorized = 6413;

        /// <summary>Session not ready for runtime traffic.</summary>
        public const int SessionNotReady = 6414;

        /// <summary>Failed to rebroadcast runtime packet.</summary>
        public const int RebroadcastFailed = 6415;
    }

    // ========================================
    // 6420s: Flex Audio RX Errors
    // ========================================

    public static class FlexAudioRx
    {
        /// <summary>Audio RX port not allowed by policy.</summary>
        public const int UnsupportedPort = 6420;

        /// <summary>Audio RX rate limit exceeded.</summary>
        public const int RateLimited = 6421;

        /// <summary>Audio RX buffer overrun.</summary>
        public const int BufferOverrun = 6422;

        /// <summary>Session not ready for audio.</summary>
        public const int SessionNotReady = 6423;

        /// <summary>Audio RX stream not active.</summary>
        public const int StreamNotActive = 6424;
    }

    // ========================================
    // 6430s: Flex Waterfall Errors
    // ========================================

    public static class FlexWaterfall
    {
        /// <summary>Waterfall port not allowed by policy.</summary>
        public const int UnsupportedPort = 6430;

        /// <summary>Waterfall bandwidth limit exceeded.</summary>
        public const int BandwidthExceeded = 6431;

        /// <summary>Waterfall frame dropped.</summary>
        public const int FrameDropped = 6432;

        /// <summary>Session not ready for waterfall.</summary>
        public const int SessionNotReady = 6433;

        /// <summary>Waterfall stream not active.</summary>
        public const int StreamNotActive = 6434;
    }

    // ========================================
    // 6470s: Flex FFT Errors
    // ========================================

    public static class FlexFFT
    {
        /// <summary>FFT port not allowed by policy.</summary>
        public const int UnsupportedPort = 6470;

        /// <summary>FFT bandwidth limit exceeded.</summary>
        public const int BandwidthExceeded = 6471;

        /// <summary>FFT frame dropped.</summary>
        public const int FrameDropped = 6472;

        /// <summary>Session not ready for FFT.</summary>
        public const int SessionNotReady = 6473;

        /// <summary>FFT stream not active.</summary>
        public const int StreamNotActive = 6474;
    }

    // ========================================
    // 6480s: Flex Meter Errors
    // ========================================

    public static class FlexMeter
    {
        /// <summary>Meter port filtered.</summary>
        public const int PortFiltered = 6480;

        /// <summary>Meter telemetry rate limit exceeded.</summary>
        public const int RateLimited = 6481;

        /// <summary>Meter telemetry packet dropped.</summary>
        public const int PacketDropped = 6482;

        /// <summary>Session not ready for meter telemetry.</summary>
        public const int SessionNotReady = 6483;

        /// <summary>Meter telemetry stream not active.</summary>
        public const int StreamNotActive = 6484;
    }

    // ========================================
    // 6450s: Session Migration and Hardening
    // ========================================

    public static class SessionHardening
    {
        /// <summary>Session path migrated to new network.</summary>
        public const int PathMigrated = 6450;

        /// <summary>Session resumed after reattach.</summary>
        public const int ReattachSucceeded = 6451;

        /// <summary>Session resume failed.</summary>
        public const int ReattachFailed = 6452;

        /// <summary>Session resume exceeded configured window.</summary>
        public const int ReattachTtlExceeded = 6453;

        /// <summary>TX degraded but RX still operational.</summary>
        public const int PartialFailureTxDegraded = 6454;

        /// <summary>Emergency stop: all TX halted.</summary>
        public const int EmergencyStop = 6455;

        /// <summary>Media quality degraded.</summary>
        public const int PartialFailureMediaDegraded = 6456;

        /// <summary>Radio unreachable from gateway.</summary>
        public const int PartialFailureRadioUnreachable = 6457;

        /// <summary>Feature downgraded to maintain session.</summary>
        public const int CapabilityDowngraded = 6458;

        /// <summary>Feature restored after downgrade.</summary>
        public const int CapabilityRestored = 6459;
    }

    // ========================================
    // 6460s: TCP Passthrough Errors
    // ========================================

    public static class FlexTcp
    {
        /// <summary>TCP passthrough not allowed by policy.</summary>
        public const int NotAllowed = 6460;

        /// <summary>Requested TCP port not in allowed list.</summary>
        public const int PortNotAllowed = 6461;

        /// <summary>Too many concurrent TCP connections.</summary>
        public const int ConnectionLimitExceeded = 6462;

        /// <summary>Per-connection byte limit exceeded.</summary>
        public const int ByteLimitExceeded = 6463;

        /// <summary>Connection idle timeout exceeded.</summary>
        public const int IdleTimeout = 6464;

        /// <summary>TCP passthrough disabled for session.</summary>
        public const int Disabled = 6465;

        /// <summary>TCP connection rejected by policy.</summary>
        public const int PolicyRejected = 6466;
    }

    // ========================================
    // 6440s: TX-Specific Errors
    // ========================================

    public static class FlexTx
    {
        /// <summary>TX operation not authorized.</summary>
        public const int NotAuthorized = 6440;

        /// <summary>TX authorization has expired.</summary>
        public const int AuthorizationExpired = 6441;

        /// <summary>TX power exceeds authorized limit.</summary>
        public const int PowerExceeded = 6442;

        /// <summary>TX band not authorized for user.</summary>
        public const int BandNotAllowed = 6443;

        /// <summary>TX mode not authorized for user.</summary>
        public const int ModeNotAllowed = 6444;

        /// <summary>TX not available on current plan.</summary>
        public const int BillingNotAllowed = 6445;

        /// <summary>TX authorization was revoked.</summary>
        public const int Revoked = 6446;

        /// <summary>TX blocked due to policy violation.</summary>
        public const int PolicyViolation = 6447;

        /// <summary>TX blocked: RX channels must be active first.</summary>
        public const int RxNotActive = 6448;

        /// <summary>TX audio port not allowed.</summary>
        public const int UnsupportedPort = 6449;
    }

    /// <summary>
    /// Returns a user-facing message for a status code.
    /// </summary>
    public static string GetUserMessage(int code) => code switch
    {
        Registration.Success => "Gateway registered successfully",
        Registration.InvalidSignature => "Gateway authentication failed",
        Registration.StationNotFound => "Station not configured",
        Registration.GatewayAlreadyRegistered => "Gateway already registered",
        Registration.RegistrationExpired => "Please restart gateway",
        Registration.InvalidPublicKey => "Invalid gateway credentials",
        Registration.StationDisabled => "Station is currently disabled",

        Ticket.Issued => "Connection authorized",
        Ticket.Unauthorized => "Not authorized for this station",
        Ticket.StationOffline => "Station is currently offline",
        Ticket.NoCapacity => "Station at maximum capacity",
        Ticket.Expired => "Please reconnect",
        Ticket.InvalidNonce => "Security validation failed",
        Ticket.LeaseNotFound => "Session no longer exists",
        Ticket.InvalidSignature => "Ticket validation failed",
        Ticket.GatewayNotRegistered => "Station gateway is not online",

        Connection.DirectConnected => "Connected directly",
        Connection.RelayConnected => "Connected via relay",
        Connection.TcpFallback => "Connected (reduced performance)",
        Connection.DirectFailed => "Direct connection unavailable",
        Connection.RelayFailed => "Relay connection failed",
        Connection.AllPathsFailed => "Unable to connect",
        Connection.HandshakeFailed => "Security handshake failed",
        Connection.HandshakeTimeout => "Connection timed out",
        Connection.AuthenticationFailed => "Authentication failed",

        Tunnel.Established => "Secure tunnel active",
        Tunnel.Closed => "Connection closed",
        Tunnel.Migrated => "Path changed",
        Tunnel.Timeout => "Connection lost",
        Tunnel.Error => "Connection error",
        Tunnel.ReattachSuccess => "Session resumed",
        Tunnel.ReattachFailed => "Could not resume session",
        Tunnel.ReattachLeaseExpired => "Session expired, please reconnect",

        Path.Optimal => "Best available path",
        Path.Degraded => "Connection quality reduced",
        Path.Migrating => "Switching network path",
        Path.MigrationFailed => "Path switch failed",

        Handshake.Success => "Tunnel established",
        Handshake.TicketExpired => "Connection authorization expired",
        Handshake.TicketInvalidSignature => "Authorization verification failed",
        Handshake.TicketNotForThisGateway => "Connected to wrong station",
        Handshake.PermissionDenied => "Not authorized for requested operation",
        Handshake.SessionNotFound => "Session no longer exists",
        Handshake.ReplayDetected => "Security violation detected",
        Handshake.NoiseHandshakeFailed => "Secure handshake failed",
        Handshake.ProtocolVersionMismatch => "Incompatible protocol version",
        Handshake.MalformedMessage => "Received invalid message",

        Transport.CandidateTimeout => "Connection attempt timed out",
        Transport.AllCandidatesFailed => "Unable to establish connection",
        Transport.SocketError => "Network error occurred",
        Transport.TamperingDetected => "Message integrity check failed",
        Transport.SequenceError => "Message ordering error",

        Close.NormalClose => "Connection closed",
        Close.IdleTimeout => "Connection idle timeout",
        Close.SessionEnded => "Session terminated",
        Close.GatewayShutdown => "Station going offline",
        Close.ClientDisconnected => "Client disconnected",

        Mux.ProtocolError => "Channel protocol error",
        Mux.ChannelRejected => "Channel request rejected",
        Mux.ChannelNotFound => "Channel not found",
        Mux.SequenceError => "Channel sequence error",
        Mux.WindowExhausted => "Flow control window exhausted",
        Mux.ChannelClosed => "Channel was closed",
        Mux.TooManyChannels => "Too many channels open",
        Mux.InvalidChannelType => "Unsupported channel type",

        Control.ProtocolVersionMismatch => "Incompatible control protocol version",
        Control.HandshakeFailed => "Control handshake failed",
        Control.SessionNotFound => "Session not found",
        Control.LeaseExpired => "Session lease expired",
        Control.PermissionDenied => "Permission denied",
        Control.ReattachFailed => "Could not reattach to session",
        Control.RequestTimeout => "Request timed out",
        Control.RequestFailed => "Request failed",
        Control.InvalidRequest => "Invalid request format",
        Control.ServiceUnavailable => "Service temporarily unavailable",

        Backpressure.BufferFull => "Buffer capacity exceeded",
        Backpressure.TimeoutExceeded => "Backpressure timeout exceeded",
        Backpressure.RateLimitExceeded => "Rate limit exceeded",

        FlexDiscovery.UnsupportedPort => "Discovery port not allowed",
        FlexDiscovery.RateLimited => "Discovery rate limit exceeded",
        FlexDiscovery.PayloadTooLarge => "Discovery packet too large",
        FlexDiscovery.SocketBindFailed => "Failed to bind discovery socket",
        FlexDiscovery.LeaseNotActive => "Session lease not active for discovery",
        FlexDiscovery.RebroadcastFailed => "Failed to rebroadcast discovery",
        FlexDiscovery.InvalidEnvelope => "Invalid discovery envelope",
        FlexDiscovery.ChannelClosed => "Discovery channel closed",
        FlexDiscovery.BridgeNotReady => "Discovery bridge not ready",
        FlexDiscovery.RadioNotFound => "No radio found on network",

        FlexRuntime.UnsupportedPort => "Runtime UDP port not allowed",
        FlexRuntime.PayloadTooLarge => "Runtime UDP packet too large",
        FlexRuntime.RateLimited => "Runtime UDP rate limit exceeded",
        FlexRuntime.TxNotAuthorized => "Transmit not authorized",
        FlexRuntime.SessionNotReady => "Session not ready for runtime traffic",
        FlexRuntime.RebroadcastFailed => "Failed to rebroadcast runtime packet",

        FlexAudioRx.UnsupportedPort => "Audio RX port not allowed",
        FlexAudioRx.RateLimited => "Audio RX rate limit exceeded",
        FlexAudioRx.BufferOverrun => "Audio RX buffer overrun",
        FlexAudioRx.SessionNotReady => "Session not ready for audio",
        FlexAudioRx.StreamNotActive => "Audio RX stream not active",

        FlexWaterfall.UnsupportedPort => "Waterfall port not allowed",
        FlexWaterfall.BandwidthExceeded => "Waterfall bandwidth exceeded",
        FlexWaterfall.FrameDropped => "Waterfall frame dropped",
        FlexWaterfall.SessionNotReady => "Session not ready for waterfall",
        FlexWaterfall.StreamNotActive => "Waterfall stream not active",

        FlexFFT.UnsupportedPort => "FFT port not allowed",
        FlexFFT.BandwidthExceeded => "FFT bandwidth exceeded",
        FlexFFT.FrameDropped => "FFT frame dropped",
        FlexFFT.SessionNotReady => "Session not ready for FFT",
        FlexFFT.StreamNotActive => "FFT stream not active",

        FlexMeter.PortFiltered => "Meter port filtered",
        FlexMeter.RateLimited => "Meter telemetry rate limit exceeded",
        FlexMeter.PacketDropped => "Meter telemetry packet dropped",
        FlexMeter.SessionNotReady => "Session not ready for meter telemetry",
        FlexMeter.StreamNotActive => "Meter telemetry stream not active",

        FlexTx.NotAuthorized => "Transmit not authorized",
        FlexTx.AuthorizationExpired => "TX authorization has expired",
        FlexTx.PowerExceeded => "Requested power exceeds authorized limit",
        FlexTx.BandNotAllowed => "Band not authorized for TX",
        FlexTx.ModeNotAllowed => "Mode not authorized for TX",
        FlexTx.BillingNotAllowed => "TX not available on current plan",
        FlexTx.Revoked => "TX authorization revoked",
        FlexTx.PolicyViolation => "TX policy violation",
        FlexTx.RxNotActive => "TX blocked: RX channels not active",
        FlexTx.UnsupportedPort => "TX audio port not allowed",

        SessionHardening.PathMigrated => "Session path migrated to new network",
        SessionHardening.ReattachSucceeded => "Session resumed successfully",
        SessionHardening.ReattachFailed => "Session reattach failed",
        SessionHardening.ReattachTtlExceeded => "Session reattach timeout exceeded",
        SessionHardening.PartialFailureTxDegraded => "TX degraded, RX still operational",
        SessionHardening.EmergencyStop => "Emergency stop: all TX halted",
        SessionHardening.PartialFailureMediaDegraded => "Media quality degraded",
        SessionHardening.PartialFailureRadioUnreachable => "Radio unreachable from gateway",
        SessionHardening.CapabilityDowngraded => "Session capability downgraded",
        SessionHardening.CapabilityRestored => "Session capability restored",

        FlexTcp.NotAllowed => "TCP passthrough not allowed",
        FlexTcp.PortNotAllowed => "TCP port not in allowed list",
        FlexTcp.ConnectionLimitExceeded => "Too many TCP connections",
        FlexTcp.ByteLimitExceeded => "TCP transfer limit exceeded",
        FlexTcp.IdleTimeout => "TCP connection idle timeout",
        FlexTcp.Disabled => "TCP passthrough disabled",
        FlexTcp.PolicyRejected => "TCP connection rejected by policy",

        _ => $"Unknown status ({code})"
    };

    /// <summary>
    /// Whether the status code indicates success.
    /// </summary>
    public static bool IsSuccess(int code) => code switch
    {
        Registration.Success => true,
        Ticket.Issued => true,
        Connection.DirectConnected => true,
        Connection.RelayConnected => true,
        Connection.TcpFallback => true,
        Tunnel.Established => true,
        Tunnel.Migrated => true,
        Tunnel.ReattachSuccess => true,
        Path.Optimal => true,
        Handshake.Success => true,
        _ => false
    };
}
