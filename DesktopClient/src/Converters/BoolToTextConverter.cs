using Avalonia.Data.Converters;
using System.Globalization;

namespace DesktopClient.Converters;

/// <summary>
/// Converts a boolean value to text with configurable true/false strings.
/// </summary>
public class BoolToTextConverter : IValueConverter
{
    /// <summary>
    /// Text to display when the value is <c>true</c> (default: "Yes").
    /// </summary>
    public string TrueText { get; set; } = "Yes";

    /// <summary>
    /// Text to display when the value is <c>false</c> (default: "No").
    /// </summary>
    public string FalseText { get; set; } = "No";

    /// <inheritdoc />
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Anything other than boolean true, including null or a non-bool value, shows FalseText.
        if (value is bool boolValue && boolValue)
            return TrueText;

        return FalseText;
    }

    /// <inheritdoc />
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // One-way only; a two-way binding through this converter throws on write-back.
        throw new NotSupportedException();
    }
}
