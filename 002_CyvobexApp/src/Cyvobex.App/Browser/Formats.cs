using System.Globalization;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Browser;

/// <summary>Sizes and times as the UI shows them, in the culture of the UI language.</summary>
public static class Formats
{
    public static CultureInfo Culture => Loc.Culture;

    private static readonly string[] Units = ["KB", "MB", "GB", "TB"];

    /// <summary>Bytes in the largest unit that keeps the number at 1 or more ("1.5 MB").</summary>
    public static string Size(long bytes)
    {
        // Below 1024 the count stays in bytes, so the loop below always runs at least once and
        // unit is never -1.
        if (bytes < 1024) return Loc.Lf("{0} 字节", bytes);
        double value = bytes;
        int unit = -1;
        // Stops at TB, so larger values keep growing in TB. Example: 1,572,864 bytes gives 1.5 MB,
        // and 5,000,000,000,000 bytes gives 4.5 TB.
        while (value >= 1024 && unit < Units.Length - 1) { value /= 1024; unit++; }
        // One decimal below 10 and none above: 1.46 MB shows as "1.5 MB", but 15.6 MB shows as "16
        // MB".
        return value.ToString(value < 10 ? "0.#" : "0", Culture) + " " + Units[unit];
    }

    /// <summary>A UTC time as local date and short time.</summary>
    public static string DateTime(System.DateTime utc) => utc.ToLocalTime().ToString("g", Culture);
}
