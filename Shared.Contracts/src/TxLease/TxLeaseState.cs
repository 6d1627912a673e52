/*
 * Four lease states; a default-valued state reads as Requested, the first member.
 */
namespace Shared.Contracts.TxLease;

public enum TxLeaseState
{
    Requested,
    Active,
    Revoked,
    Expired,
}
