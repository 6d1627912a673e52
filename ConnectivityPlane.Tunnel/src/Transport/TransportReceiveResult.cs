using System.Net;

namespace ConnectivityPlane.Tunnel.Transport;

/// <summary>
/// Result of receiving one datagram from a transport.
/// </summary>
public readonly record struct TransportReceiveResult(int BytesReceived, EndPoint RemoteEndPoint);
