using System.Net;

namespace DesktopClient.Tunnel;

/// <summary>
/// What NAT traversal needs from the control plane for one session: the reflector that tells this
/// machine its public endpoint, and the way to report that endpoint so the station agent punches
/// back towards it.
/// </summary>
/// <param name="ReflectorEndpoint">"host:port" of the reflector.</param>
/// <param name="ReportEndpoint">Hands the discovered public endpoint on to the station agent.</param>
public sealed record NatTraversalContext(
    string ReflectorEndpoint,
    Func<IPEndPoint, CancellationToken, Task> ReportEndpoint)
{
    public Task ReportEndpointAsync(IPEndPoint endpoint, CancellationToken ct) => ReportEndpoint(endpoint, ct);
}
