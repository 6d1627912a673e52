namespace ConnectivityPlane.SmartSdrCompat.Gateway;

/// <summary>
/// Source of the radios a gateway announces.
/// </summary>
public interface IDiscoveredRadioProvider
{
    IReadOnlyList<DiscoveredRadioInfo> GetDiscoveredRadios();
}
