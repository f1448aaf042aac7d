using System;
using UnityEngine;

namespace Cyviro.WorldMap
{
    /// <summary>
    /// A double-precision pair the projection math is carried in. Equality is
    /// tolerant to 1e-9 in each component.
    /// </summary>
    public readonly struct Vector2d : IEquatable<Vector2d>
    {
        public readonly double x;
        public readonly double y;

        public Vector2d(double x, double y)
        {
            this.x = x;
            this.y = y;
        }

        /// <summary>
        /// Tolerant equality is not transitive and can disagree with GetHashCode, so values equal
        /// here may hash apart.
        /// </summary>
        public bool Equals(Vector2d other)
            => Math.Abs(x - other.x) < 1e-9 && Math.Abs(y - other.y) < 1e-9;

        public override bool Equals(object obj)
            => obj is Vector2d other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(x, y);

        public override string ToString()
            => string.Format("({0:0.0000}, {1:0.0000})", x, y);
    }

    /// <summary>A pin on the map: a catalog entry (CatalogIndex >= 0, selectable)
    /// or a search result.</summary>
    public sealed class HotspotPin
    {
        public string Title;
        public string City;
        public double Lat;
        public double Lon;
        public int CatalogIndex = -1;
        public bool IsCatalog => CatalogIndex >= 0;

        public HotspotPin(string title, string city, double lat, double lon, int catalogIndex = -1)
        {
            Title = title;
            City = city;
            Lat = lat;
            Lon = lon;
            CatalogIndex = catalogIndex;
        }
    }

    /// <summary>
    /// Web-mercator tile projection math, free of scene state.
    ///
    /// Slippy-map convention: at zoom z the world is 2^z square tiles;
    /// (0, 0) is the north-west corner, y grows southward, and a position's
    /// integer part names the tile.
    /// </summary>
    public static class WorldMapProjection
    {
        /// <summary>Web-mercator's latitude limit, where the world becomes square.</summary>
        public const double MaxLatitude = 85.05112877980659;
        public const double MinLatitude = -85.05112877980659;

        public const int DefaultTileSize = 256;

        /// <summary>Equatorial circumference of the earth, metres.</summary>
        public const double EarthCircumferenceMeters = 4.0075016686e7;

        public static double ClampLat(double lat) => Math.Clamp(lat, MinLatitude, MaxLatitude);

        /// <summary>Wraps a longitude into [-180, 180).</summary>
        public static double WrapLon(double lon)
        {
            // C# % keeps the dividend's sign, hence the fix-up. Example: -190 gives -10 % 360 =
            // -10, then 350 - 180 = 170.
            double wrapped = (lon + 180.0) % 360.0;

            if (wrapped < 0.0)
            {
                wrapped += 360.0;
            }

            return wrapped - 180.0;
        }

        /// <summary>Where lat/lon falls on the tile grid at this zoom, in fractional tiles.</summary>
        public static Vector2d LatLonToTile(double lat, double lon, double zoom)
        {
            lat = ClampLat(lat);
            lon = WrapLon(lon);

            double n = Math.Pow(2.0, zoom);
            double x = (lon + 180.0) / 360.0 * n;

            double radians = lat * Math.PI / 180.0;
            // Standard mercator y, 0 at the north edge and 1 at the south; clamping latitude keeps
            // Tan and Log finite.
            double mercator = (1.0 - Math.Log(Math.Tan(radians) + 1.0 / Math.Cos(radians)) / Math.PI) / 2.0;
            double y = mercator * n;

            return new Vector2d(x, y);
        }

        /// <summary>Inverse of LatLonToTile.</summary>
        public static (double lat, double lon) TileToLatLon(double tileX, double tileY, double zoom)
        {
            double n = Math.Pow(2.0, zoom);

            double lon = tileX / n * 360.0 - 180.0;
            double mercator = Math.Atan(Math.Sinh(Math.PI * (1.0 - 2.0 * tileY / n)));
            double lat = mercator * 180.0 / Math.PI;

            return (ClampLat(lat), WrapLon(lon));
        }

        /// <summary>Ground width of one raster pixel at this latitude and zoom, in metres.</summary>
        public static double MetresPerPixel(double lat, double zoom, int tileSize = DefaultTileSize)
        {
            lat = ClampLat(lat);

            double radians = lat * Math.PI / 180.0;

            // Example: at the equator and zoom 0 with 256-pixel tiles, 40075016.686 / 256 ≈ 156543
            // metres per pixel.
            return EarthCircumferenceMeters * Math.Cos(radians)
                / (Math.Pow(2.0, zoom) * tileSize);
        }

        /// <summary>Raster pixels an arena of realWidthM x realHeightM metres covers at
        /// this zoom and latitude.</summary>
        public static Vector2 ArenaFootprintPixels(double lat, double zoom,
            float realWidthM = 1100f, float realHeightM = 1000f,
            int tileSize = DefaultTileSize)
        {
            double metersPerPixel = MetresPerPixel(lat, zoom, tileSize);

            // Near-zero scale would make the footprint explode, so it is capped at a fixed large
            // size.
            if (metersPerPixel <= 1e-6)
            {
                return new Vector2(10000f, 10000f);
            }

            return new Vector2(
                (float)(realWidthM / metersPerPixel),
                (float)(realHeightM / metersPerPixel));
        }
    }
}
