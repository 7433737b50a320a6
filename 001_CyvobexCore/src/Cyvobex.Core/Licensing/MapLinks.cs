/*
 * Builds an OpenStreetMap address that marks the photo's coordinates and centers the map on them
 * at zoom 16.
 */
using Cyvobex.Core.Imaging;

namespace Cyvobex.Core.Licensing;

public static class MapLinks
{
    public static Uri OpenStreetMap(PhotoCoordinate c)
    {
        return new Uri(
            $"https://www.openstreetmap.org/?mlat={c.LatitudeText}&mlon={c.LongitudeText}" +
            $"#map=16/{c.LatitudeText}/{c.LongitudeText}");
    }
}
