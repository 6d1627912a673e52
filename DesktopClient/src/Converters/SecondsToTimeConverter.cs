/*
 * Formats an integer count of seconds as an hh:mm:ss string for display, one way only.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace DesktopClient.Converters;

public class SecondsToTimeConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is int seconds)
        {
            // Example: 3725 gives 1 hour, 2 minutes, 5 seconds, "01:02:05"; hours are not wrapped,
            // so 90000 gives "25:00:00".
            var hours = seconds / 3600;
            var minutes = (seconds % 3600) / 60;
            var secs = seconds % 60;
            return $"{hours:D2}:{minutes:D2}:{secs:D2}";
        }
        // Any non-int value, including null, shows as zero time.
        return "00:00:00";
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
