/*
 * Avalonia value converter that turns a LogLevel into the brush used to colour log text; it works
 * one way only.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Microsoft.Extensions.Logging;

namespace DesktopClient.Converters;

public sealed class LogLevelToColorConverter : IValueConverter
{
    /// <summary>
    /// Static brushes are parsed once and shared by every conversion and instance.
    /// </summary>
    private static readonly IBrush TraceBrush = new SolidColorBrush(Color.Parse("#666666"));
    private static readonly IBrush DebugBrush = new SolidColorBrush(Color.Parse("#74b9ff"));
    private static readonly IBrush InfoBrush = new SolidColorBrush(Color.Parse("#2ecc71"));
    private static readonly IBrush WarningBrush = new SolidColorBrush(Color.Parse("#ff9f43"));
    private static readonly IBrush ErrorBrush = new SolidColorBrush(Color.Parse("#e74c3c"));
    /// <summary>
    /// Critical uses the same colour as Error.
    /// </summary>
    private static readonly IBrush CriticalBrush = new SolidColorBrush(Color.Parse("#e74c3c"));

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is LogLevel level)
        {
            // LogLevel.None and any undefined enum value fall through to the Trace brush.
            return level switch
            {
                LogLevel.Trace => TraceBrush,
                LogLevel.Debug => DebugBrush,
                LogLevel.Information => InfoBrush,
                LogLevel.Warning => WarningBrush,
                LogLevel.Error => ErrorBrush,
                LogLevel.Critical => CriticalBrush,
                _ => TraceBrush
            };
        }
        // Any non-LogLevel input, including null, also gets the Trace brush, so a binding never
        // receives null.
        return TraceBrush;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Throws, so bindings using this converter must be one-way.
        throw new NotSupportedException();
    }
}
