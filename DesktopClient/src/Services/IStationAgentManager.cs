/*
 * Describes a manager that turns a station agent on for a chosen LAN radio, turns it off or starts
 * it automatically, and reports engine state and active sessions.
 */
using StationAgent.Core;
using StationAgent.Core.Gateway;

namespace DesktopClient.Services;

public interface IStationAgentManager
{
    bool IsEnabled { get; }
    Guid? StationId { get; }
    string? StationName { get; }
    AgentEngineState EngineState { get; }
    int ActiveSessionCount { get; }

    /// <summary>
    /// Carries no arguments, so subscribers read the properties above to learn the new status.
    /// </summary>
    event Action? StatusChanged;

    IReadOnlyList<LanRadio> GetLocalRadios();
    Task EnableAsync(Guid stationId, string stationName, LanRadio radio, CancellationToken ct = default);
    Task DisableAsync();
    Task AutoStartAsync();
}
