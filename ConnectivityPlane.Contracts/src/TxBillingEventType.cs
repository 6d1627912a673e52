/*
 * Transmit billing event kinds, numbered 0 to 4 in declared order.
 */
namespace ConnectivityPlane.Contracts;

public enum TxBillingEventType
{
    TxEnabled = 0,
    TxStarted,
    TxStopped,
    TxRevoked,
    TxBlocked
}
