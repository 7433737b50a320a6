using System.Globalization;
using MetadataExtractor;

namespace Cyvobex.Core.Imaging;

/// <summary>
/// A validated WGS84 lat/lon pair: always finite and in range, so consumers need not revalidate it.
/// A record, so equality compares the values rather than the instance.
/// </summary>
public sealed record PhotoCoordinate
{
    public double Latitude { get; }

    public double Longitude { get; }

    private PhotoCoordinate(double latitude, double longitude)
    {
        // -0.0 is stored as +0.0 so one coordinate never has two spellings ("-0.000000" vs "0.000000").
        Latitude = latitude == 0 ? 0 : latitude;
        Longitude = longitude == 0 ? 0 : longitude;
    }

    /// <summary>null for any non-finite or out-of-range value; the one place corrupted values are rejected,
    /// so every other code path only ever sees an in-range coordinate or null.</summary>
    public static PhotoCoordinate? Create(double latitude, double longitude)
    {
        // NaN fails every comparison, so the range check below would let it through without this
        // test.
        if (!double.IsFinite(latitude) || !double.IsFinite(longitude))
        {
            return null;
        }
        // The bounds are inclusive, so exactly ±90 and ±180 are accepted.
        if (latitude is < -90 or > 90 || longitude is < -180 or > 180)
        {
            return null;
        }
        return new PhotoCoordinate(latitude, longitude);
    }

    /// <summary>Row-display text: six decimal places (about 11 cm), invariant culture.</summary>
    public string LatitudeText => Format(Latitude);

    public string LongitudeText => Format(Longitude);

    private static string Format(double v) => v.ToString("0.000000", CultureInfo.InvariantCulture);

    /// <summary>Combines EXIF's non-negative decimal magnitudes with their hemisphere refs ("N"/"S", "E"/"W")
    /// — the one place a ref-dependent sign is applied. Null when a value is missing, negative or non-finite,
    /// or a ref is missing or unknown.</summary>
    public static PhotoCoordinate? FromExif(
        double? latitude, string? latitudeRef, double? longitude, string? longitudeRef)
    {
        // The sign comes only from the ref, so a negative magnitude is rejected. Otherwise "S"
        // with -10 would flip to +10.
        if (latitude is not double lat || longitude is not double lon
            || !double.IsFinite(lat) || !double.IsFinite(lon) || lat < 0 || lon < 0)
        {
            return null;
        }
        // Refs are trimmed and case-insensitive, so " s" counts as "S".
        var latOk = latitudeRef?.Trim().ToUpperInvariant() is "N" or "S";
        var lonOk = longitudeRef?.Trim().ToUpperInvariant() is "E" or "W";
        if (!latOk || !lonOk)
        {
            return null;
        }
        return Create(latitudeRef!.Trim().ToUpperInvariant() == "S" ? -lat : lat,
                      longitudeRef!.Trim().ToUpperInvariant() == "W" ? -lon : lon);
    }

    /// <summary>
    /// Pulls a coordinate out of already-parsed metadata directories (DMS rationals + hemisphere ref) — the one
    /// place that reads GpsDirectory's raw layout.
    /// </summary>
    public static PhotoCoordinate? FromDirectories(IEnumerable<MetadataExtractor.Directory> dirs)
    {
        // When several GPS directories exist, only the first is read.
        MetadataExtractor.Formats.Exif.GpsDirectory? gps = dirs.OfType<MetadataExtractor.Formats.Exif.GpsDirectory>().FirstOrDefault();
        if (gps is null)
        {
            return null;
        }
        return FromExif(Degrees(gps, MetadataExtractor.Formats.Exif.GpsDirectory.TagLatitude),
                        gps.GetString(MetadataExtractor.Formats.Exif.GpsDirectory.TagLatitudeRef),
                        Degrees(gps, MetadataExtractor.Formats.Exif.GpsDirectory.TagLongitude),
                        gps.GetString(MetadataExtractor.Formats.Exif.GpsDirectory.TagLongitudeRef));
    }

    private static double? Degrees(MetadataExtractor.Formats.Exif.GpsDirectory gps, int tag)
    {
        MetadataExtractor.Rational[]? dms = gps.GetRationalArray(tag);
        if (dms is null || dms.Length <= 0)
        {
            return null;
        }
        double deg = 0, scale = 1;
        foreach (MetadataExtractor.Rational r in dms.Take(3)) // degrees, minutes, seconds — extra columns, if any, are ignored
        {
            // A zero denominator makes the whole value missing, rather than letting an infinite or
            // NaN value reach the sum.
            if (r.Denominator == 0)
            {
                return null;
            }
            // Each term is divided by 1, 60 and then 3600. For example, 40/1, 26/1 and 46/1 give
            // 40 + 26/60 + 46/3600 = 40.446111.
            deg += r.ToDouble() / scale;
            scale *= 60;
        }
        return deg;
    }
}
