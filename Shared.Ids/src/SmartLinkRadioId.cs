/*
 * Defines two GUID-backed identifiers, one for SmartLink radios and one for registrations with
 * SmartLink, both built on GuidId. New draws a time-ordered version 7 GUID; Parse throws on
 * malformed text or an empty GUID, while TryParse reports either case by returning false.
 */
namespace Shared.Ids;

/// <summary>
/// Internal SmartLink radio identifier (managed by SmartLink service)
/// </summary>
public sealed record SmartLinkRadioId : GuidId
{
    /// <inheritdoc />
    public SmartLinkRadioId(Guid value) : base(value) { }

    /// <inheritdoc />
    public static SmartLinkRadioId New() => new(NewGuid7());

    /// <inheritdoc />
    public static SmartLinkRadioId Parse(string value) => new(Guid.Parse(value));

    /// <inheritdoc />
    public static bool TryParse(string value, out SmartLinkRadioId? result)
    {
        // The empty-GUID check comes before construction because the GuidId constructor throws on
        // Guid.Empty, so without it a well-formed but empty GUID string would throw instead of
        // returning false.
        if (Guid.TryParse(value, out var guid) && guid != Guid.Empty)
        {
            result = new SmartLinkRadioId(guid);
            return true;
        }
        
        result = null;
        return false;
    }
}

/// <summary>
/// Registration identifier for radio registration process with SmartLink
/// </summary>
public sealed record SmartLinkRegistrationId : GuidId
{
    /// <inheritdoc />
    public SmartLinkRegistrationId(Guid value) : base(value) { }

    /// <inheritdoc />
    public static SmartLinkRegistrationId New() => new(NewGuid7());

    /// <inheritdoc />
    public static SmartLinkRegistrationId Parse(string value) => new(Guid.Parse(value));

    /// <inheritdoc />
    public static bool TryParse(string value, out SmartLinkRegistrationId? result)
    {
        // Same guard as above, so this TryParse never throws on empty input.
        if (Guid.TryParse(value, out var guid) && guid != Guid.Empty)
        {
            result = new SmartLinkRegistrationId(guid);
            return true;
        }
        
        result = null;
        return false;
    }
}
