/*
 * Six reasons for TxOff; the enum's default value is UserReleased, the first member.
 */
namespace Shared.Contracts.Events;

public enum TxOffReason
{
    UserReleased,
    LeaseExpired,
    LeaseRevoked,
    PolicyViolation,
    RadioFault,
    SessionEnding,
}
