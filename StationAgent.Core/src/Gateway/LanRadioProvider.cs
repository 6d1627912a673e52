using ConnectivityPlane.SmartSdrCompat.Gateway;

namespace StationAgent.Core.Gateway;

/// <summary>
/// Advertises one locally-discovered radio to the operator's SmartSDR installations, in
/// place of what a rendezvous gateway would advertise for a remote radio.
///
/// The same SmartSDR compatibility endpoint serves both cases, so local and remote radios
/// appear in one list.
/// </summary>
public sealed class LanRadioProvider : IDiscoveredRadioProvider
{
    private readonly IReadOnlyList<DiscoveredRadioInfo> _radios;

    /// <param name="serialNumber">The radio's serial number.</param>
    /// <param name="radioIpAddress">The radio's LAN address.</param>
    /// <param name="model">Hardware model, e.g. <c>FLEX-6400</c>.</param>
    public LanRadioProvider(string serialNumber, string radioIpAddress, string model)
    {
        // The list is built once; a change of address needs a new provider.
        _radios = [new DiscoveredRadioInfo
        {
            SerialNumber = serialNumber,
            Model = model,
            IpAddress = radioIpAddress,
            AdvertisedIpAddress = "127.0.0.1",
            // The well-known discovery port.
            Port = LanRadioDiscovery.DiscoveryPort,
            Status = "Available",
            MaxClients = 2,
            IsWanRadio = false,
        }];
    }

    public IReadOnlyList<DiscoveredRadioInfo> GetDiscoveredRadios() => _radios;
}
