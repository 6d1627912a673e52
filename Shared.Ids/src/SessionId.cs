namespace Shared.Ids;

/// <summary>
/// Session identifier
/// </summary>
public sealed record SessionId : GuidId
{
    public SessionId(Guid value) : base(value) { }

    /// <summary>
    /// Creates a new session ID
    /// </summary>
    public static SessionId New() => new(NewGuid7());

    /// <summary>
    /// Parses a session ID from a string
    /// </summary>
    public static SessionId Parse(string value) => new(Guid.Parse(value));

    /// <summary>
    /// Attempts to parse a session ID from a string
    /// </summary>
    public static bool TryParse(string value, out SessionId? result)
    {
        // The empty check mirrors the base constructor, so TryParse returns false where Parse
        // would throw ArgumentException.
        if (Guid.TryParse(value, out var guid) && guid != Guid.Empty)
        {
            result = new SessionId(guid);
            return true;
        }
        
        result = null;
        return false;
    }
}
