namespace Shared.Ids;

/// <summary>
/// Strongly-typed identifier interface
/// </summary>
public interface IStronglyTypedId<out T>
    where T : struct
{
    /// <summary>
    /// Gets the underlying value
    /// </summary>
    T Value { get; }
}
