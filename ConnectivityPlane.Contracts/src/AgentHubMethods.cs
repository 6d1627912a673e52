/*
 * String constants for the agent hub's method names, its path, the key header and the station
 * query parameter; both ends must match these exact strings.
 */
namespace ConnectivityPlane.Contracts;

public static class AgentHubMethods
{
    public const string Register = "Register";
    public const string Heartbeat = "Heartbeat";
    public const string ReportTxState = "ReportTxState";
    public const string BlockTx = "BlockTx";
    public const string TerminateSession = "TerminateSession";
    public const string PunchToClient = "PunchToClient";
    public const string GetGatewayConfig = "GetGatewayConfig";
}

/// <summary>
/// Changing any value breaks peers that still use the old string.
/// </summary>
public static class AgentHubPaths
{
    public const string Hub = "/ws/agent";
    public const string AgentKeyHeader = "X-Agent-Key";
    public const string StationIdQueryParam = "stationId";
}
