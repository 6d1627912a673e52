using System.Globalization;

namespace DesktopClient.Updates;

/// <summary>
/// The release naming rule — `MAJOR.MINOR.PATCH` with no pre-release label — applied to every build.
/// A four-component version is rejected, not reduced: a quietly truncated `0.9.20.1` would upgrade
/// the install while advertising a number the product never shipped.
/// </summary>
/// <remarks>
/// Hand-rolled because <see cref="System.Version.Parse(string)"/> accepts two-component and
/// four-component forms; using it would let a feed naming `0.9.20.1` through, which is exactly the
/// drift this rule exists to stop.
/// </remarks>
public static class ReleaseVersion
{
    /// <returns>Whether <paramref name="text"/> is exactly three dot-separated unsigned integers.</returns>
    public static bool TryParse(string? text, out Version version)
    {
        // The out value is always assigned, but 0.0.0 on failure means nothing. Callers must check
        // the result.
        version = new Version(0, 0, 0);
        if (string.IsNullOrEmpty(text))
            return false;

        // Empty parts such as "1..2" fail below. A trailing dot makes four parts and fails here.
        var parts = text.Split('.');
        if (parts.Length != 3)
            return false;

        Span<int> parsed = stackalloc int[3];
        for (var i = 0; i < 3; i++)
        {
            var digits = parts[i];

            // No sign, no "1_000", no whitespace — NumberStyles.None below rejects those anyway, and
            // the length cap keeps every accepted component within an int.
            if (digits.Length == 0 || digits.Length > 9 || !digits.All(char.IsAsciiDigit))
                return false;

            // Leading zeros are accepted, so "01.2.3" parses as 1.2.3. Nine digits at most,
            // 999,999,999, stays below int.MaxValue (2,147,483,647).
            parsed[i] = int.Parse(digits, NumberStyles.None, CultureInfo.InvariantCulture);
        }

        // Every result has three components, so Revision is -1 on both sides. Comparisons then
        // order by major, minor and patch alone.
        version = new Version(parsed[0], parsed[1], parsed[2]);
        return true;
    }

    /// <summary>True when both are valid and <paramref name="candidate"/> is strictly newer.</summary>
    public static bool IsNewer(string? candidate, string? running)
        => TryParse(candidate, out var c) && TryParse(running, out var r) && c > r;
}
