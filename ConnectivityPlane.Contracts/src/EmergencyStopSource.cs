/*
 * Fixed integer codes for who or what triggered an emergency stop.
 */
namespace ConnectivityPlane.Contracts;

public enum EmergencyStopSource
{
    StationOwner = 0,
    SystemAdmin = 1,
    AutomaticViolation = 2,
    SafetyInterlock = 3,
    GatewayFault = 4,
    ClientRequest = 5
}
