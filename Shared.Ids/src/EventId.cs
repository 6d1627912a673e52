namespace Shared.Ids;

/// <summary>
/// Strongly-typed event identifier
/// </summary>
public sealed record EventId : GuidId
{
    /// <summary>
    /// Private, so instances come only from New or Parse; there is no TryParse.
    /// </summary>
    private EventId(Guid value) : base(value) { }

    /// <inheritdoc />
    public static EventId New() => new(NewGuid7());

    /// <inheritdoc />
    public static EventId Parse(string value) => new(Guid.Parse(value));
}
