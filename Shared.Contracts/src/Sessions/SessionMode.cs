/*
 * Two session modes; the enum's default value is RxOnly, the first member.
 */
namespace Shared.Contracts.Sessions;

public enum SessionMode
{
    RxOnly,
    TxRx,
}
