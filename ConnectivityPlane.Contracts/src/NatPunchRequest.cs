using System.Diagnostics.CodeAnalysis;

namespace ConnectivityPlane.Contracts;

/// <summary>
/// Parameters for a NAT punch request for a station.
/// </summary>
public sealed record NatPunchRequest
{
    /// <summary>Which station to punch.</summary>
    public required Guid StationId { get; init; }

    /// <summary>Client's public endpoint in "ip:port" format.</summary>
    public required string ClientEndpoint { get; init; }
}
