namespace Shared.Ids;

/// <summary>
/// Base class for GUID-based strongly-typed identifiers
/// </summary>
public abstract record GuidId : IStronglyTypedId<Guid>
{
    /// <summary>
    /// The underlying value
    /// </summary>
    public Guid Value { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="GuidId"/> class
    /// </summary>
    /// <param name="value">The GUID value</param>
    /// <exception cref="ArgumentException">Thrown when value is empty GUID</exception>
    protected GuidId(Guid value)
    {
        // Applies to every derived ID, including ones built straight from a Guid, so Parse of
        // Guid.Empty's text throws ArgumentException rather than FormatException.
        if (value == Guid.Empty)
            throw new ArgumentException("ID cannot be empty", nameof(value));
            
        Value = value;
    }

    /// <summary>
    /// Creates a new GUID v7 (time-ordered)
    /// </summary>
    protected static Guid NewGuid7() => Guid.CreateVersion7();

    /// <summary>
    /// Returns the string representation of the ID
    /// </summary>
    public sealed override string ToString() => Value.ToString();
}
