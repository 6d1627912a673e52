/*
 * Maps a radio model string to a bitmap from the app's embedded assets by matching substrings of
 * the uppercased name against known series, returning null for blank or non-string input, an
 * unrecognised model, or a failed load.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace DesktopClient.Converters;

public class RadioModelImageConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string model || string.IsNullOrWhiteSpace(model))
            return null;

        var assetPath = GetAssetPath(model);
        if (assetPath is null)
            return null;

        try
        {
            using var stream = AssetLoader.Open(new Uri($"avares://DesktopClient/Assets/{assetPath}"));
            return new Bitmap(stream);
        }
        catch
        {
            // Any exception, such as a missing asset, yields null so the bound image is left
            // empty.
            return null;
        }
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();

    private static string? GetAssetPath(string model)
    {
        // ToUpperInvariant makes matching case-insensitive regardless of the current culture.
        var upper = model.ToUpperInvariant();

        // Order matters: "AU-510M" contains "AU-510", so the M variants are tested first;
        // "au-520m" becomes "AU-520M" and maps to A520M.png rather than A520.png.
        if (upper.Contains("AU-510M") || upper.Contains("AU-520M"))
            return "A520M.png";
        if (upper.Contains("AU-510") || upper.Contains("AU-520") || upper.Contains("AURORA"))
            return "A520.png";

        // 8400/8600 — check M first
        if (upper.Contains("8600M") || upper.Contains("8400M"))
            return "6600M.png";
        // The 8400 and 8600 models reuse the 6600 images.
        if (upper.Contains("8600") || upper.Contains("8400"))
            return "6600.png";

        // 6000 series
        // Check 6600M/6700 BEFORE generic "6600" catch-all
        if (upper.Contains("6600M"))
            return "6600M.png";
        if (upper.Contains("6700"))
            return "6600.png";
        if (upper.Contains("6600") || upper.Contains("6500"))
            return "6600.png";
        if (upper.Contains("6400") || upper.Contains("6300"))
            return "6300-small.png";
        if (upper.Contains("6000"))
            return "6000-Cutout.png";
        // FLEX is tested after every number, so a name such as "FLEX-6400" maps to 6300-small.png.
        if (upper.Contains("FLEX"))
            return "6600.png";

        // No match returns null, which Convert also returns.
        return null;
    }
}
