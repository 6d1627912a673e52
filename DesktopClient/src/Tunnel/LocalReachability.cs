using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace DesktopClient.Tunnel;

/// <summary>
/// Judges candidate addresses against this machine's own interfaces, without sending anything.
/// </summary>
internal static class LocalReachability
{
    /// <summary>
    /// Whether the address can carry traffic between two hosts: not unspecified, loopback,
    /// link-local, multicast or broadcast.
    /// </summary>
    public static bool IsRoutable(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address) || address.IsIPv6LinkLocal || address.IsIPv6Multicast
            || address.Equals(IPAddress.IPv6Any))
            return false;
        if (address.AddressFamily != AddressFamily.InterNetwork)
            return true;
        var octets = address.GetAddressBytes();
        // 0.0.0.0/8, 169.254.0.0/16 and everything from 224.0.0.0 (multicast, reserved, broadcast).
        return octets[0] != 0 && !(octets[0] == 169 && octets[1] == 254) && octets[0] < 224;
    }

    /// <summary>
    /// Whether this machine has a plausible route to the address: loopback and public addresses
    /// always, a private or link-local one only when an interface of this machine is on its subnet.
    /// </summary>
    public static bool IsPlausiblyReachable(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address))
            return true;
        if (IsRoutable(address) && !IsPrivate(address))
            return true;
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
            .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
            .Any(unicast => SameSubnet(unicast.Address, address, unicast.PrefixLength));
    }

    private static bool IsPrivate(IPAddress address)
    {
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
            return address.IsIPv6SiteLocal || address.IsIPv6UniqueLocal;
        var octets = address.GetAddressBytes();
        // 10/8, 172.16/12, 192.168/16 and the carrier-grade 100.64/10.
        return octets[0] == 10 || (octets[0] == 172 && (octets[1] & 0xF0) == 16) || (octets[0] == 192 && octets[1] == 168)
            || (octets[0] == 100 && (octets[1] & 0xC0) == 64);
    }

    private static bool SameSubnet(IPAddress local, IPAddress remote, int prefixLength)
    {
        if (local.AddressFamily != remote.AddressFamily)
            return false;
        var a = local.GetAddressBytes();
        var b = remote.GetAddressBytes();
        for (var bit = 0; bit < prefixLength; bit++)
        {
            var mask = 0x80 >> (bit % 8);
            if ((a[bit / 8] & mask) != (b[bit / 8] & mask))
                return false;
        }
        return true;
    }
}
