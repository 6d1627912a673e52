/*
 * Three fault severity levels, numbered 0 to 2 from Warning up to Critical.
 */
namespace Shared.Contracts.Events;

public enum FaultSeverity
{
    Warning,
    Error,
    Critical,
}
