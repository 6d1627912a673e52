/*
 * Six reasons a session can end; the enum's default value is UserDisconnected.
 */
namespace Shared.Contracts.Events;

public enum SessionEndReason
{
    UserDisconnected,
    AdminTerminated,
    BillingEnforced,
    Timeout,
    RadioDisconnected,
    RuntimeCrashed,
}
