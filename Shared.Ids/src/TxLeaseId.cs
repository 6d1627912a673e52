namespace Shared.Ids;

/// <summary>
/// Transmit lease identifier (for PTT control)
/// </summary>
public sealed record TxLeaseId : GuidId
{
    public TxLeaseId(Guid value) : base(value) { }

    /// <summary>
    /// Creates a new lease ID
    /// </summary>
    public static TxLeaseId New() => new(NewGuid7());

    /// <summary>
    /// Parses a lease ID from a string
    /// </summary>
    public static TxLeaseId Parse(string value) => new(Guid.Parse(value));

    /// <summary>
    /// Attempts to parse a lease ID from a string
    /// </summary>
    public static bool TryParse(string value, out TxLeaseId? result)
    {
        // Rejecting Guid.Empty first means a false return covers every invalid input and no
        // exception is raised.
        if (Guid.TryParse(value, out var guid) && guid != Guid.Empty)
        {
            result = new TxLeaseId(guid);
            return true;
        }
        
        result = null;
        return false;
    }
}
