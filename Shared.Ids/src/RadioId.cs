namespace Shared.Ids;

/// <summary>
/// Strongly-typed radio identifier (internal use)
/// </summary>
public sealed record RadioId : GuidId
{
    public RadioId(Guid value) : base(value) { }

    /// <summary>
    /// Creates a new radio ID
    /// </summary>
    public static RadioId New() => new(NewGuid7());

    /// <summary>
    /// Parses a radio ID from a string
    /// </summary>
    public static RadioId Parse(string value) => new(Guid.Parse(value));

    /// <summary>
    /// Attempts to parse a radio ID from a string
    /// </summary>
    public static bool TryParse(string value, out RadioId? result)
    {
        // Checking Guid.Empty before constructing keeps TryParse from throwing; null, malformed or
        // empty-GUID text all return false with a null result.
        if (Guid.TryParse(value, out var guid) && guid != Guid.Empty)
        {
            result = new RadioId(guid);
            return true;
        }
        
        result = null;
        return false;
    }
}
