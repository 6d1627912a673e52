/*
 * Requests router port mappings through a UPnP service and renews them on a timer. InitializeAsync
 * does its work once when UPnP is enabled in the options. It discovers a gateway device, requests
 * every entry in FlexRadioPorts, and then starts a background loop that repeats those requests
 * every lifetime-minus-margin minutes. Status, the public address and status events are forwarded
 * from the service. DisposeAsync unsubscribes, cancels the token shared with the loop, waits
 * briefly for the loop to end and disposes the service.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ConnectivityPlane.UPnP;

namespace DesktopClient.Services;

public sealed class UpnpManager : IAsyncDisposable
{
    private readonly IUpnpService _upnpService;
    private readonly UpnpOptions _options;
    private readonly ILogger<UpnpManager>? _logger;
    /// <summary>
    /// Cancelled only by DisposeAsync; its token stops the renewal loop.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Guards the null check of _renewalTask in StartRenewalTask.
    /// </summary>
    private readonly object _lock = new();

    private Task? _renewalTask;
    private bool _initialized;
    private bool _disposed;

    /// <summary>
    /// Well-known FlexRadio port mappings
    /// </summary>
    public static readonly UpnpPortMappingRequest[] FlexRadioPorts =
    {
        new() { InternalPort = 4991, ExternalPort = 4991, Protocol = ProtocolType.Udp, Description = "FlexRadio TX Audio" },
        new() { InternalPort = 4992, ExternalPort = 4992, Protocol = ProtocolType.Tcp, Description = "FlexRadio Control" },
        new() { InternalPort = 4992, ExternalPort = 4992, Protocol = ProtocolType.Udp, Description = "FlexRadio Discovery" },
    };

    /// <summary>
    /// Current UPnP status
    /// </summary>
    public UpnpStatus Status => _upnpService.GetStatus();

    /// <summary>
    /// Whether UPnP is operational
    /// </summary>
    public bool IsOperational => Status.IsAvailable && Status.HasActiveMappings;

    /// <summary>
    /// External IP address from UPnP
    /// </summary>
    public IPAddress? PublicIpAddress => Status.PublicIpAddress;

    /// <summary>
    /// Raised when UPnP status changes
    /// </summary>
    public event EventHandler<UpnpStatus>? StatusChanged;

    public UpnpManager(
        IUpnpService upnpService,
        IOptions<UpnpOptions> options,
        ILogger<UpnpManager>? logger = null)
    {
        _upnpService = upnpService;
        _options = options.Value;
        _logger = logger;

        // This subscription stays for the manager's lifetime; DisposeAsync removes it.
        _upnpService.StatusChanged += OnUpnpStatusChanged;
    }

    /// <summary>
    /// Initializes UPnP, discovers device, and creates port mappings
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        if (_initialized)
            return;

        if (!_options.Enabled)
        {
            _logger?.LogInformation("UPnP is disabled in configuration");
            return;
        }

        // Set before discovery, so a failed or missing device is not retried by later
        // InitializeAsync calls; a call made while disabled leaves it unset.
        _initialized = true;
        _logger?.LogInformation("Initializing UPnP...");

        try
        {
            // Discover UPnP device
            var result = await _upnpService.DiscoverAsync(ct);

            // Without a device, no mappings are made and no renewal loop starts.
            if (!result.Found)
            {
                _logger?.LogWarning("UPnP device not found: {Error}", result.ErrorMessage);
                return;
            }

            _logger?.LogInformation("UPnP device found. External IP: {ExternalIp}", result.Device?.ExternalAddress);

            // Create port mappings
            await CreatePortMappingsAsync(ct);

            // Start renewal task
            StartRenewalTask();
        }
        catch (OperationCanceledException)
        {
            _logger?.LogDebug("UPnP initialization cancelled");
            // Cancellation is rethrown to the caller, while other failures are only logged.
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "UPnP initialization failed");
        }
    }

    private async Task CreatePortMappingsAsync(CancellationToken ct)
    {
        var successCount = 0;
        var failCount = 0;

        foreach (var port in FlexRadioPorts)
        {
            // Cancellation is checked before each request, and a failed mapping is counted without
            // stopping the remaining entries.
            ct.ThrowIfCancellationRequested();

            var result = await _upnpService.CreateMappingAsync(port, ct);

            if (result.Success)
            {
                successCount++;
                _logger?.LogInformation("UPnP mapping created: {Port}/{Protocol}", port.ExternalPort, port.Protocol);
            }
            else
            {
                failCount++;
                _logger?.LogWarning("Failed to create UPnP mapping for {Port}/{Protocol}: {Error}",
                    port.ExternalPort, port.Protocol, result.ErrorMessage);
            }
        }

        _logger?.LogInformation("UPnP port mapping complete: {Success} succeeded, {Failed} failed",
            successCount, failCount);
    }

    private void StartRenewalTask()
    {
        lock (_lock)
        {
            if (_renewalTask is not null)
                return;
        }

        // With, for example, a 60-minute lifetime and a 5-minute margin, mappings are re-requested
        // every 55 minutes, before they expire.
        var interval = TimeSpan.FromMinutes(_options.MappingLifetimeMinutes - _options.RenewalMarginMinutes);
        // The loop is not awaited; the task is kept so DisposeAsync can wait for it.
        _renewalTask = RenewalLoopAsync(interval, _cts.Token);
    }

    private async Task RenewalLoopAsync(TimeSpan interval, CancellationToken ct)
    {
        _logger?.LogDebug("UPnP renewal task started with interval {Interval}", interval);

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The first renewal comes one full interval after start, since InitializeAsync has
                // just created the mappings.
                await Task.Delay(interval, ct);

                if (ct.IsCancellationRequested)
                    break;

                _logger?.LogDebug("Renewing UPnP port mappings...");
                await CreatePortMappingsAsync(ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Any other error is logged and the loop waits for the next interval.
                _logger?.LogWarning(ex, "UPnP renewal failed, will retry");
            }
        }

        _logger?.LogDebug("UPnP renewal task stopped");
    }

    /// <summary>
    /// Force refresh of port mappings
    /// </summary>
    public async Task RefreshMappingsAsync(CancellationToken ct = default)
    {
        // Skipped when UPnP is disabled or the service reports no device.
        if (!_options.Enabled || !Status.IsAvailable)
            return;

        _logger?.LogInformation("Refreshing UPnP port mappings...");
        await CreatePortMappingsAsync(ct);
    }

    /// <summary>
    /// Gets the external IP address from UPnP
    /// </summary>
    public async Task<IPAddress?> GetPublicIpAsync(CancellationToken ct = default)
    {
        return await _upnpService.GetExternalAddressAsync(ct);
    }

    private void OnUpnpStatusChanged(object? sender, UpnpStatus status)
    {
        StatusChanged?.Invoke(this, status);
    }

    public async ValueTask DisposeAsync()
    {
        // Repeated calls return at once after the first.
        if (_disposed)
            return;

        _disposed = true;

        _upnpService.StatusChanged -= OnUpnpStatusChanged;

        // Cancelling ends the loop's delay, so the loop exits instead of sleeping out its
        // interval.
        await _cts.CancelAsync();

        if (_renewalTask is not null)
        {
            try
            {
                // Waits at most 2 seconds, because the loop may still be in the middle of a
                // mapping request.
                await _renewalTask.WaitAsync(TimeSpan.FromSeconds(2));
            }
            catch (OperationCanceledException)
            {
                // Expected
            }
            catch (TimeoutException)
            {
                _logger?.LogWarning("UPnP renewal task did not stop within timeout");
            }
        }

        // Dispose UPnP service
        if (_upnpService is IAsyncDisposable asyncDisposable)
            await asyncDisposable.DisposeAsync();
        else if (_upnpService is IDisposable syncDisposable)
            syncDisposable.Dispose();

        // Disposed only after the loop has stopped or timed out, since the loop still holds its
        // token.
        _cts.Dispose();
        _logger?.LogInformation("UPnP manager disposed");
    }
}
