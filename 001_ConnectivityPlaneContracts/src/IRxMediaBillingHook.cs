using System.Threading;
using System.Threading.Tasks;

namespace ConnectivityPlane.Contracts;

/// <summary>
/// Hook for tracking and billing RX media streaming events.
/// </summary>
public interface IRxMediaBillingHook
{
    /// <summary>
    /// Called when an RX media event occurs (start, pause, resume, stop, error).
    /// </summary>
    ValueTask OnRxMediaEventAsync(RxMediaEvent evt, CancellationToken cancellationToken = default);
}
