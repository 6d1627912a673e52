namespace Shared.Ids;

/// <summary>
/// Strongly-typed license identifier
/// </summary>
public sealed record LicenseId : GuidId
{
    public LicenseId(Guid value) : base(value) { }

    /// <summary>
    /// Creates a new license ID
    /// </summary>
    public static LicenseId New() => new(NewGuid7());

    /// <summary>
    /// Parses a license ID from a string
    /// </summary>
    public static LicenseId Parse(string value) => new(Guid.Parse(value));

    /// <summary>
    /// Attempts to parse a license ID from a string
    /// </summary>
    public static bool TryParse(string value, out LicenseId? result)
    {
        // Guid.Empty is rejected here so the base constructor's ArgumentException never escapes;
        // null or malformed text also returns false.
        if (Guid.TryParse(value, out var guid) && guid != Guid.Empty)
        {
            result = new LicenseId(guid);
            return true;
        }
        
        result = null;
        return false;
    }
}
