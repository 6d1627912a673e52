/*
 * Defines the settings the desktop client can read and change: local SmartSdr mode, station agent
 * identity and radio details, and update checks.
 */
namespace DesktopClient.Services;

public interface IAppSettingsService
{
    bool LocalSmartSdrMode { get; set; }
    bool StationAgentEnabled { get; set; }
    string? StationAgentStationId { get; set; }
    string? StationAgentStationName { get; set; }
    string? StationAgentRadioSerial { get; set; }
    string? StationAgentRadioIp { get; set; }
    bool CheckForUpdates { get; set; }
}
