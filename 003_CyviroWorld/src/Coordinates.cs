using System;

namespace Cyviro.World;

/// <summary>Absolute geographic coordinates in degrees of the global WGS-84 datum.</summary>
public readonly struct GeoPoint
{
	public readonly double Latitude;
	public readonly double Longitude;

	public GeoPoint(double latitude, double longitude)
	{
		// Web Mercator tiles stop near ±85° latitude; NaN fails these checks as well.
		if (!(latitude >= -85 && latitude <= 85) || !(longitude >= -180 && longitude <= 180))
			throw new ArgumentOutOfRangeException(nameof(latitude), "Coordinates must be finite and within Web Mercator latitudes.");

		Latitude = latitude;
		Longitude = longitude;
	}
}

/// <summary>Axis-aligned WGS-84 extent, including all four edges.</summary>
public readonly struct GeoBounds
{
	public readonly double South;
	public readonly double West;
	public readonly double North;
	public readonly double East;

	public GeoBounds(double south, double west, double north, double east)
	{
		// The negated comparisons also reject NaN. West must be below East, so a box across the
		// ±180° meridian can't be built.
		if (!(south < north) || !(west < east))
			throw new ArgumentException("Bounds must have positive size.");

		South = south;
		West = west;
		North = north;
		East = east;
	}

	public GeoPoint Center => new((South + North) / 2, (West + East) / 2);

	/// <summary>A metric square/rectangle around a geographic centre; useful for gameplay arenas, not survey areas.</summary>
	public static GeoBounds Around(GeoPoint centre, double widthMetres, double heightMetres)
	{
		if (!(widthMetres > 0 && widthMetres <= 20000 && heightMetres > 0 && heightMetres <= 20000))
			throw new ArgumentOutOfRangeException(nameof(widthMetres), "Arena sizes are between 0 and 20 km.");

		var projection = new GeoProjection(centre);
		var south = projection.ToGeo(-widthMetres / 2, -heightMetres / 2);
		var north = projection.ToGeo(widthMetres / 2, heightMetres / 2);
		// Corners come back through GeoPoint, so an arena reaching past ±85° latitude throws here.
		return new GeoBounds(south.Latitude, south.Longitude, north.Latitude, north.Longitude);
	}
}

/// <summary>
/// Fixed-scale local metres around a WGS-84 origin. Accurate enough for an arena, without a
/// TransverseMercator datum dependency.
/// </summary>
public sealed class GeoProjection
{
	private readonly double metresPerLatitude;
	private readonly double metresPerLongitude;

	public GeoPoint Origin { get; }
	public double Scale { get; }

	public GeoProjection(GeoPoint origin, double scale = 1)
	{
		if (!(scale > 0) || double.IsInfinity(scale))
			throw new ArgumentOutOfRangeException(nameof(scale));

		Origin = origin;
		Scale = scale;
		var latitude = origin.Latitude * Math.PI / 180;
		// Metres per degree at the origin's latitude, times scale; at the equator this gives
		// 110574.3 for latitude and 111319.5 for longitude.
		metresPerLatitude = (111132.954 - 559.822 * Math.Cos(2 * latitude) + 1.175 * Math.Cos(4 * latitude)) * scale;
		metresPerLongitude = (111412.84 * Math.Cos(latitude) - 93.5 * Math.Cos(3 * latitude) + 0.118 * Math.Cos(5 * latitude)) * scale;
	}

	/// <summary>
	/// Float keeps about 1 mm resolution at 10 km from the origin.
	/// </summary>
	public Point2 ToLocal(GeoPoint point) => new((float)((point.Longitude - Origin.Longitude) * metresPerLongitude),
		(float)((point.Latitude - Origin.Latitude) * metresPerLatitude));

	public GeoPoint ToGeo(double x, double z) => new(Origin.Latitude + z / metresPerLatitude, Origin.Longitude + x / metresPerLongitude);
}

/// <summary>
/// Terrarium PNG elevation tiles (the free AWS z/x/y dataset). RGB stores height above an offset datum:
/// <c>(R * 256 + G + B / 256) - 32768</c> metres, so below-datum sea levels are valid. Sampling a point
/// whose tile is not loaded throws <see cref="InvalidOperationException"/>.
/// </summary>
public sealed class TerrariumElevation : IElevationSource
{
	public int Zoom { get; }
	public int TileSize { get; }

	private readonly System.Collections.Generic.Dictionary<(int X, int Y), byte[]> tiles = new();

	public TerrariumElevation(int zoom, int tileSize = 256)
	{
		if (zoom is < 0 or > 20 || tileSize < 1)
			throw new ArgumentOutOfRangeException(nameof(zoom));

		Zoom = zoom;
		TileSize = tileSize;
	}

	public void AddTile(int x, int y, byte[] rgb)
	{
		if (rgb is null || rgb.Length != TileSize * TileSize * 3)
			throw new ArgumentException("Tile must hold RGB bytes for every pixel.", nameof(rgb));

		// Replaces any tile already stored at this index; the array is kept by reference.
		tiles[(x, y)] = rgb;
	}

	public static System.Collections.Generic.IEnumerable<(int X, int Y)> TilesCovering(GeoBounds bounds, int zoom)
	{
		// With tileSize 1 the results are in tile units. The north-west corner gives the smallest
		// indices because y grows southward, and both ends are inclusive.
		var (west, north) = GlobalPixel(new GeoPoint(bounds.North, bounds.West), zoom, 1);
		var (east, south) = GlobalPixel(new GeoPoint(bounds.South, bounds.East), zoom, 1);

		for (var y = (int)Math.Floor(north); y <= (int)Math.Floor(south); y++)
		for (var x = (int)Math.Floor(west); x <= (int)Math.Floor(east); x++)
			yield return (x, y);
	}

	public double ElevationAt(GeoPoint point)
	{
		var (globalX, globalY) = GlobalPixel(point, Zoom, TileSize);
		// Samples sit at pixel centres, so the half-pixel shift finds the upper-left of the four
		// surrounding centres: globalX 10.7 gives x = 10 and tx = 0.2.
		var x = (int)Math.Floor(globalX - 0.5);
		var y = (int)Math.Floor(globalY - 0.5);
		var tx = globalX - 0.5 - x;
		var ty = globalY - 0.5 - y;
		var top = Lerp(Pixel(x, y, globalX, globalY), Pixel(x + 1, y, globalX, globalY), tx);
		var bottom = Lerp(Pixel(x, y + 1, globalX, globalY), Pixel(x + 1, y + 1, globalX, globalY), tx);
		return Lerp(top, bottom, ty);
	}

	private double Pixel(int x, int y, double fallbackX, double fallbackY)
	{
		// Floor rounds negative indices down, so pixel -1 falls in tile -1 rather than tile 0.
		var tile = (Floor(x, TileSize), Floor(y, TileSize));
		if (!tiles.TryGetValue(tile, out var rgb))
		{
			// A neighbour tile that is not loaded falls back to the pixel holding the point itself.
			x = (int)Math.Floor(fallbackX);
			y = (int)Math.Floor(fallbackY);
			tile = (Floor(x, TileSize), Floor(y, TileSize));
			if (!tiles.TryGetValue(tile, out rgb))
				throw new InvalidOperationException($"Elevation tile {Zoom}/{tile.Item1}/{tile.Item2} is not loaded.");
		}

		// Pixels are row-major, three bytes each.
		var local = ((y - tile.Item2 * TileSize) * TileSize + (x - tile.Item1 * TileSize)) * 3;
		return rgb[local] * 256 + rgb[local + 1] + rgb[local + 2] / 256.0 - 32768;
	}

	private static (double X, double Y) GlobalPixel(GeoPoint point, int zoom, int tileSize)
	{
		// The shift gives 2^zoom only for zoom 0 to 30; the constructor limits Zoom to 20, but
		// TilesCovering does not check.
		var tiles = (double)(1 << zoom) * tileSize;
		var latitude = point.Latitude * Math.PI / 180;
		return ((point.Longitude + 180) / 360 * tiles,
			(1 - Math.Log(Math.Tan(latitude) + 1 / Math.Cos(latitude)) / Math.PI) / 2 * tiles);
	}

	private static int Floor(int value, int size) => (int)Math.Floor(value / (double)size);
	private static double Lerp(double a, double b, double t) => a + (b - a) * t;
}

/// <summary>Two-dimensional point in arena coordinates; <c>X</c> east and <c>Z</c> north, in metres.</summary>
public readonly struct Point2
{
	public readonly float X;
	public readonly float Z;

	public Point2(float x, float z)
	{
		X = x;
		Z = z;
	}
}

/// <summary>Three-dimensional point in arena coordinates; <c>Y</c> is metres above the arena base plane.</summary>
public readonly struct Point3
{
	public readonly float X;
	public readonly float Y;
	public readonly float Z;

	public Point3(float x, float y, float z)
	{
		X = x;
		Y = y;
		Z = z;
	}
}
