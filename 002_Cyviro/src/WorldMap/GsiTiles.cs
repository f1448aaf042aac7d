using System;
using Cyviro.World;

namespace Cyviro.WorldMap
{
    // The Geospatial Information Authority of Japan's elevation tiles (DEM5A): 256 by 256 PNG tiles whose
    // pixels hold a signed 24-bit height in hundredths of a metre, 8388608 where nothing was measured.
    // Covers: whether a point lies in the area the tiles cover.
    // Url: one tile's address.
    // ToTerrarium: one tile's pixels re-encoded as Terrarium heights, its unmeasured pixels filled from the
    // nearest measured one along their row, then their column; null if nothing in it was measured.
    public static class GsiTiles
    {
        public const string Attribution = " Elevation in Japan: Geospatial Information Authority of Japan (GSI) elevation tiles (DEM5A), processed.";

        public static bool Covers(GeoPoint point)
        {
            // A rough box round Japan in degrees, so it also takes in sea and some neighbouring
            // land, where the tiles may hold nothing.
            return point.Latitude >= 24 && point.Latitude <= 46 && point.Longitude >= 122.9 && point.Longitude <= 146;
        }

        public static string Url(int zoom, int x, int y)
        {
            return $"https://cyberjapandata.gsi.go.jp/xyz/dem5a_png/{zoom}/{x}/{y}.png";
        }

        public static byte[] ToTerrarium(byte[] rgb)
        {
            var texels = rgb.Length / 3;
            // The tile is assumed square: 65536 texels give a width of 256.
            var width = (int)Math.Round(Math.Sqrt(texels));
            var metres = new double[texels];
            var known = new bool[texels];
            var any = false;
            for (var i = 0; i < texels; i++)
            {
                var surface = (rgb[i * 3] << 16) | (rgb[i * 3 + 1] << 8) | rgb[i * 3 + 2];
                // Unmeasured pixels stay unknown at 0 m until the fill below.
                if (surface == NoData) continue;
                // 24-bit two's complement: 0xFFFFFF is -1 and becomes -0.01 m.
                metres[i] = (surface < NoData ? surface : surface - 0x1000000) * 0.01; // signed, in hundredths
                known[i] = any = true;
            }
            if (!any) return null;

            // fill the gaps from the nearest measured pixel along each row, then along each column
            for (var y = 0; y < width; y++) Fill(metres, known, y * width, 1, width);
            // Columns run after rows, so a column can copy values the rows filled; every pixel is
            // known once any one was.
            for (var x = 0; x < width; x++) Fill(metres, known, x, width, width);

            var pixels = new byte[texels * 3];
            for (var i = 0; i < texels; i++)
            {
                // Terrarium stores height + 32768 as R·256 + G + B/256: 12.34 m becomes 32780.34,
                // so R 128, G 12, B 87.
                var offset = metres[i] + 32768;
                var whole = (int)Math.Floor(offset);               // whole metres, offset by 32768
                pixels[i * 3] = (byte)(whole >> 8);
                pixels[i * 3 + 1] = (byte)whole;
                pixels[i * 3 + 2] = (byte)((offset - whole) * 256); // the rest of it, by 256
            }
            return pixels;
        }

        static void Fill(double[] metres, bool[] known, int start, int stride, int length)
        {
            // Two passes: forward copies the last measured value down the line, backward fills the
            // leading gap from the first one.
            int before = -1;
            for (var i = 0; i < length; i++)
            {
                var at = start + i * stride;
                if (known[at]) before = at;
                else if (before >= 0) { metres[at] = metres[before]; known[at] = true; }
            }
            before = -1;
            for (var i = length - 1; i >= 0; i--)
            {
                var at = start + i * stride;
                if (known[at]) before = at;
                else if (before >= 0) { metres[at] = metres[before]; known[at] = true; }
            }
        }

        const int NoData = 8388608;      // the tiles' value for a pixel nothing was measured in
    }
}
