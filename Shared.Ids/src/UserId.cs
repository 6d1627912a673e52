/*
 * Wraps a non-empty GUID as a user identifier: New makes a time-ordered version 7 value, and Parse
 * throws where TryParse returns false.
 */
namespace Shared.Ids;

/// <summary>
/// Strongly-typed user identifier
/// </summary>
public sealed record UserId : GuidId
{
    /// <inheritdoc />
    public UserId(Guid value) : base(value) { }

    /// <inheritdoc />
    public static UserId New() => new(NewGuid7());

    /// <inheritdoc />
    public static UserId Parse(string value) => new(Guid.Parse(value));

    /// <inheritdoc />
    public static bool TryParse(string value, out UserId? result)
    {
        // Filters out Guid.Empty here, which the base constructor would otherwise reject with an
        // exception.
        if (Guid.TryParse(value, out var guid) && guid != Guid.Empty)
        {
            result = new UserId(guid);
            return true;
        }
        
        result = null;
        return false;
    }
}
