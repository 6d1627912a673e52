using System.Net.Sockets;

namespace ConnectivityPlane.SmartSdrCompat.Client;

/// <summary>
/// The unbound socket from which an RX bridge forwards to its local clients: dual-mode where the
/// system has IPv6, so ::1 and IPv4 destinations share it.
/// </summary>
internal static class RxSendSocket
{
    public static UdpClient Create() => Socket.OSSupportsIPv6
        ? new UdpClient(AddressFamily.InterNetworkV6) { Client = { DualMode = true } }
        : new UdpClient();
}
