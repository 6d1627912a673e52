/*
 * Periodically announces the gateway's radios over the discovery channel. Start launches
 * AnnounceLoopAsync, which on every pass asks the radio provider for its current radios and skips
 * those that fail RadioSerialFilter. It wraps a Flex discovery packet for each remaining radio in
 * a radio-announcement envelope and sends it. The packet counter is shared by all radios and
 * advances once per packet built. DisposeAsync cancels the loop and waits for it to finish before
 * releasing the token source.
 */
using System.Net;
using ConnectivityPlane.Contracts;
using ConnectivityPlane.SmartSdrCompat.Client;
using Microsoft.Extensions.Logging;

namespace ConnectivityPlane.SmartSdrCompat.Gateway;

/// <summary>
/// Announces the gateway's radios to the operator over the discovery channel, once at start and
/// then every <see cref="AnnounceInterval"/>, as the radio's own discovery packets would.
/// </summary>
public sealed class GatewayDiscoveryBridge : IAsyncDisposable
{
    public static readonly TimeSpan AnnounceInterval = TimeSpan.FromSeconds(1);

    private readonly Guid _sessionId;
    private readonly Guid _leaseId;
    private readonly IDiscoveryChannel _channel;
    private readonly FlexDiscoveryConfig _config;
    private readonly ILogger<GatewayDiscoveryBridge>? _logger;
    private readonly IDiscoveredRadioProvider _radioProvider;
    private readonly CancellationTokenSource _cts = new();
    private Task? _announceTask;
    /// <summary>
    /// Build keeps only the low four bits, so header counts cycle 0–15. The seventeenth packet
    /// built, taking value 16, is sent as 0.
    /// </summary>
    private int _packetCount;
    private bool _disposed;

    public GatewayDiscoveryBridge(
        Guid sessionId,
        Guid leaseId,
        IDiscoveryChannel channel,
        FlexDiscoveryConfig config,
        ILogger<GatewayDiscoveryBridge>? logger,
        IDiscoveredRadioProvider radioProvider)
    {
        _sessionId = sessionId;
        _leaseId = leaseId;
        _channel = channel;
        _config = config;
        _logger = logger;
        _radioProvider = radioProvider;
    }

    /// <summary>When set, only the radio with this serial number is announced.</summary>
    public string? RadioSerialFilter { get; set; }

    public void Start()
    {
        _logger?.LogInformation("Discovery bridge for session {SessionId}, lease {LeaseId}, serial filter {Serial}",
            _sessionId, _leaseId, RadioSerialFilter ?? "(none)");
        _announceTask = AnnounceLoopAsync(_cts.Token);
    }

    private async Task AnnounceLoopAsync(CancellationToken cancellationToken)
    {
        // The do-while sends a first round at once and only then waits for a tick, giving the
        // "once at start, then every second" timing.
        using var timer = new PeriodicTimer(AnnounceInterval);
        try
        {
            do
            {
                foreach (var radio in _radioProvider.GetDiscoveredRadios())
                {
                    // A null filter announces every radio. The serial comparison ignores case, so
                    // a filter "abc123" matches a radio "ABC123".
                    if (RadioSerialFilter is { } serial && !string.Equals(radio.SerialNumber, serial, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // A failure is caught per radio, so one bad send neither skips the remaining
                    // radios nor ends the loop. Cancellation still escapes to the outer catch.
                    try
                    {
                        await AnnounceAsync(radio, cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        _logger?.LogDebug("Announcement of {Serial} failed: {Error}", radio.SerialNumber, ex.Message);
                    }
                }
            }
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// The packet advertises the radio at its advertised address and port, and the envelope is
    /// addressed there too; a client with subnet broadcast on sends it to that address.
    /// </summary>
    private async Task AnnounceAsync(DiscoveredRadioInfo radio, CancellationToken cancellationToken)
    {
        // A radio on a disallowed port gets no packet, and the packet counter does not advance.
        if (!_config.IsPortAllowed(radio.Port))
            return;

        var advertised = radio.AdvertisedIpAddress ?? radio.IpAddress;
        // Active clients are passed as 0, so available_clients equals MaxClients. The null
        // firmware version and nickname take Build's defaults.
        var payload = FlexDiscoveryPacket.Build(radio.Model, radio.SerialNumber, null, null, radio.Status,
            radio.MaxClients, 0, advertised, radio.Port, _packetCount++);
        var envelope = UdpDatagramEnvelope.CreateRadioAnnouncement(
            _sessionId,
            new IPEndPoint(IPAddress.TryParse(radio.IpAddress, out var source) ? source : IPAddress.Any, radio.Port),
            new IPEndPoint(IPAddress.TryParse(advertised, out var destination) ? destination : IPAddress.Broadcast, radio.Port),
            payload);
        await _channel.SendAsync(envelope, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;

        // Cancelling first makes the timer wait throw, and the loop absorbs that, so the await
        // below completes without an exception.
        await _cts.CancelAsync();
        if (_announceTask is not null)
            await _announceTask.ConfigureAwait(false);
        // The source is disposed only after the loop has ended, so the loop never touches a
        // disposed token.
        _cts.Dispose();
    }
}
