namespace Shared.Ids;

/// <summary>
/// Radio serial number - the primary external identifier for radios.
/// </summary>
public sealed record RadioSerial
{
    /// <summary>
    /// The radio serial number value
    /// </summary>
    public string Value { get; }

    /// <summary>
    /// Creates a new radio serial
    /// </summary>
    /// <param name="value">The serial number</param>
    /// <exception cref="ArgumentException">Thrown when value is null, empty, or whitespace</exception>
    public RadioSerial(string value)
    {
        // Null, empty and whitespace-only text all throw here. Parse has no other check, so these
        // inputs reach this throw.
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("Radio serial cannot be empty", nameof(value));
            
        // Normalised so " ab12 " and "AB12" give the same Value and compare equal as records.
        // Invariant casing gives the same result whatever the current culture.
        Value = value.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Creates a radio serial from a string
    /// </summary>
    /// <param name="value">The serial number string</param>
    /// <returns>A new RadioSerial instance</returns>
    public static RadioSerial Parse(string value) => new(value);

    /// <summary>
    /// Attempts to parse a radio serial from a string
    /// </summary>
    /// <param name="value">The serial number string to parse</param>
    /// <param name="result">When successful, contains the parsed RadioSerial; otherwise, null</param>
    /// <returns>True if parsing succeeded; otherwise, false</returns>
    public static bool TryParse(string value, out RadioSerial? result)
    {
        // Tested before constructing so the constructor never throws from TryParse;
        // whitespace-only input returns false.
        if (!string.IsNullOrWhiteSpace(value))
        {
            result = new RadioSerial(value);
            return true;
        }
        
        result = null;
        return false;
    }

    /// <summary>
    /// Returns the serial number value
    /// </summary>
    public override string ToString() => Value;
}
