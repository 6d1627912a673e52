using System.Threading;
using System.Threading.Tasks;

namespace ConnectivityPlane.Contracts;

/// <summary>
/// Hook for emitting transmit billing events.
/// </summary>
public interface ITxBillingHook
{
    /// <summary>
    /// Called when a TX billing event occurs.
    /// Implementation can persist to DB, send to message queue, or other sink.
    /// </summary>
    ValueTask OnTxBillingEventAsync(TxBillingEvent evt, CancellationToken cancellationToken = default);
}
