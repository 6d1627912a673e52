using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using ConnectivityPlane.Contracts;
using ConnectivityPlane.Tunnel.Multiplexing;
using Microsoft.Extensions.Logging;

namespace ConnectivityPlane.SmartSdrCompat.Gateway;

/// <summary>
/// Discovery channel on the operator's side: each radio announcement read from the tunnel is
/// pointed at this machine (<c>ip=</c> the local network address, <c>port=</c> the advertised TCP
/// port), so the radio-control program connects to the local bridges.
/// </summary>
public class TunnelDiscoveryChannelAdapter : TunnelEnvelopeChannelAdapter
{
    private volatile IPAddress _localNetworkAddress = FindLocalNetworkAddress();
    private volatile int _advertisedPort = FlexDiscoveryConfig.DefaultDiscoveryPort;

    public TunnelDiscoveryChannelAdapter(ITunnelChannel tunnelChannel, ILogger? logger = null)
        : base(tunnelChannel, logger)
    {
    }

    /// <summary>
    /// Address written into announcements; resolved at construction to this machine's first
    /// IPv4 address on an interface that is up (loopback when there is none).
    /// </summary>
    public IPAddress LocalNetworkAddress => _localNetworkAddress;

    public void SetLocalNetworkAddress(IPAddress address) => _localNetworkAddress = address;

    /// <summary>Port written into announcements: the one the local TCP bridge listens on.</summary>
    public void SetAdvertisedPort(int port) => _advertisedPort = port;

    protected override UdpDatagramEnvelope OnReceived(UdpDatagramEnvelope envelope)
    {
        return new UdpDatagramEnvelope
        {
            Version = envelope.Version,
            SessionId = envelope.SessionId,
            Direction = envelope.Direction,
            SourceAddress = envelope.SourceAddress,
            SourcePort = envelope.SourcePort,
            DestinationAddress = envelope.DestinationAddress,
            DestinationPort = envelope.DestinationPort,
            TimestampMs = envelope.TimestampMs,
            Payload = FlexDiscoveryPacket.Rewrite(envelope.Payload, _localNetworkAddress.ToString(), _advertisedPort)
        };
    }

    private static IPAddress FindLocalNetworkAddress()
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(unicast.Address))
                    return unicast.Address;
            }
        }
        return IPAddress.Loopback;
    }
}
