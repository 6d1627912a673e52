using Avalonia.Data.Converters;
using Avalonia.Media;
using System.Globalization;

namespace DesktopClient.Converters;

/// <summary>
/// Converts a boolean value to a brush color for status indicators.
/// </summary>
public class BoolToColorConverter : IValueConverter
{
    /// <summary>
    /// Brush to apply when the value is <c>true</c> (default: green).
    /// </summary>
    public IBrush TrueBrush { get; set; } = new SolidColorBrush(Color.Parse("#2ecc71"), 1.0);

    /// <summary>
    /// Brush to apply when the value is <c>false</c> (default: red).
    /// </summary>
    public IBrush FalseBrush { get; set; } = new SolidColorBrush(Color.Parse("#e74c3c"), 1.0);

    /// <inheritdoc />
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Anything other than boolean true, including null or a non-bool value, gets FalseBrush.
        if (value is bool boolValue && boolValue)
            return TrueBrush;

        return FalseBrush;
    }

    /// <inheritdoc />
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // One-way only; a two-way binding through this converter throws on write-back.
        throw new NotSupportedException();
    }
}
