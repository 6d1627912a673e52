namespace ConnectivityPlane.SmartSdrCompat.Gateway;

/// <summary>
/// Station-control observation recognised by <see cref="StationControlCommandParser"/>.
/// </summary>
public enum StationControlCommand
{
    AmplifierOperate,
    TunerOperate,
    TunerBypass,
    RadioTxAntenna,
    Tune,
    InterlockSetting
}
