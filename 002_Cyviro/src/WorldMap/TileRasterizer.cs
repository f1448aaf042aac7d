/*
 * Paints one 512x512 map tile from decoded vector geometry in a fixed painter's order. It starts
 * with a sea background. Land, park, water and, at high zoom, building polygons are then written
 * straight into the pixel array, followed by a coastline glow at low zoom and finally country
 * borders and roads. Draw works out where the requested tile sits inside a source tile of the same
 * or lower zoom, and stores that mapping in a Frame that every helper reads. Lines are never drawn
 * directly: StrokeLine and Coastline raise per-pixel weights in a shared coverage buffer, then
 * Composite blends the colour in and zeroes those weights, so the buffer is back to zero before
 * the next stroke.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cyviro.WorldMap
{
    /// <summary>
    /// Software renderer that turns one decoded VectorTile (2D polygon/line geometry)
    /// into a 512x512 colour raster.
    /// </summary>
    public static class TileRasterizer
    {
        /// <summary>
        /// Edge length of the square output in pixels, and the row length and row count of every
        /// scratch buffer below.
        /// </summary>
        public const int Size = 512;

        /// <summary>Landuse kinds that are filled as parks.</summary>
        private static readonly HashSet<string> ParkKinds = new HashSet<string>
        {
            "park", "forest", "wood", "national_park", "nature_reserve",
            "garden", "grass", "golf_course", "cemetery", "meadow", "recreation_ground",
        };

        /// <summary>
        /// Per-thread line coverage, one float per pixel, allocated on first use in Draw. Every
        /// Composite call zeroes each cell it blends, and all stroke alphas here are positive,
        /// which keeps the buffer at zero between strokes and between tiles on the same thread.
        /// </summary>
        [ThreadStatic]
        private static float[] threadCoverage;

        /// <summary>
        /// Per-row lists of edge crossings for FillPolygon, one list per pixel row, each created
        /// the first time its row is reached.
        /// </summary>
        [ThreadStatic]
        private static List<float>[] threadRows;

        /// <summary>
        /// Marks which rows of threadRows hold crossings of the polygon now being filled.
        /// FillPolygon clears a row's list on first touch and resets the flag once the row is
        /// painted, so crossings left over from an earlier polygon are never read.
        /// </summary>
        [ThreadStatic]
        private static bool[] threadRowUsed;

        /// <summary>One pass's shared inputs, gathered once instead of threaded through
        /// every helper's signature.</summary>
        private struct Frame
        {
            public VectorTile source;
            /// <summary>
            /// Equals 2^(z - sourceZ), the number of target tiles that span the source tile along
            /// each axis.
            /// </summary>
            public int factor;
            public Color32[] pixels;
            /// <summary>
            /// Column of the target tile within the source tile, from 0 to factor - 1. Multiplied
            /// by Size, it becomes the pixel shift subtracted from scaled coordinates.
            /// </summary>
            public int offsetX;
            public int offsetY;
            /// <summary>
            /// This thread's coverage buffer, shared by every stroke in the pass.
            /// </summary>
            public float[] coverage;
        }

        /// <summary>Colours the cartography is painted with.</summary>
        public sealed class Palette
        {
            public Color32 Sea;
            public Color32 Land;
            public Color32 Water;
            public Color32 Park;
            public Color32 Building;
            public Color Streets;
            public Color MainRoads;
            public Color Borders;
            /// <summary>
            /// Only this colour has a field default. Neither Default nor From sets it, so both
            /// palettes draw coasts in this cyan.
            /// </summary>
            public Color Coasts = new Color(0f, 0.94f, 1f);

            /// <summary>The palette used when none is given.</summary>
            public static readonly Palette Default = new Palette
            {
                Sea = Hex(0x03, 0x05, 0x10),
                Land = Hex(0x15, 0x0f, 0x2c),
                Water = Hex(0x06, 0x0b, 0x1e),
                Park = Hex(0x0c, 0x16, 0x22),
                Building = Hex(0x1a, 0x13, 0x30),
                Streets = new Color(0f, 0.94f, 1f),
                MainRoads = new Color(1f, 0.72f, 0f),
                Borders = new Color(1f, 0.165f, 0.52f),
            };

            /// <summary>Derives the cartography from the game's own minimap palette, so the
            /// world map and the minimap read alike.</summary>
            public static Palette From(MinimapColours minimap)
            {
                // Every ground colour is a brightened copy of the minimap's panel colour, so a
                // darker panel darkens the whole map.
                Color panel = minimap.Panel;

                // Scales the panel colour by lift and adds a small floor, so even a black panel
                // gives faintly visible ground. Channels above 1 are clamped by the Color to
                // Color32 conversion. For example, lift 1.6 on a panel red of 0.1 gives 0.175.
                Color32 Ground(float lift)
                {
                    return new Color(
                        panel.r * lift + 0.015f,
                        panel.g * lift + 0.015f,
                        panel.b * lift + 0.02f,
                        1f);
                }

                Color frame = minimap.Frame;
                frame.a = 1f;
                Color streets = minimap.Streets;
                streets.a = 1f;

                // Sea, water, land and buildings differ only by lift (0.45, 0.75, 1.6, 2.1), which
                // orders them from dark to light. Parks are land pushed 35% toward a dark green,
                // and borders and main roads share the minimap frame colour.
                return new Palette
                {
                    Sea = Ground(0.45f),
                    Land = Ground(1.6f),
                    Water = Ground(0.75f),
                    Park = Color.Lerp(Ground(1.6f), new Color(0.1f, 0.2f, 0.14f), 0.35f),
                    Building = Ground(2.1f),
                    Streets = streets,
                    MainRoads = frame,
                    Borders = frame,
                };
            }
        }

        private static Color32 Hex(byte r, byte g, byte b)
        {
            return new Color32(r, g, b, 255);
        }

        /// <summary>
        /// Renders tile (z, x, y) from a source tile fetched at zoom sourceZ that contains it,
        /// scaling each geometry's extent-unit coordinates into that tile's window.
        /// </summary>
        public static Color32[] Draw(
            VectorTile source, int sourceZ, int z, int x, int y, Palette palette = null)
        {
            if (palette == null)
            {
                palette = Palette.Default;
            }

            Frame frame = new Frame
            {
                source = source,
                pixels = new Color32[Size * Size],
            };

            // Sea is the background: any pixel that no polygon covers stays sea, and Coastline
            // later counts it as wet.
            Array.Fill(frame.pixels, palette.Sea);

            // The target tile lies delta zoom levels below the source, so it is one of factor x
            // factor sub-tiles. Example: sourceZ 12, z 14 and x 9731 give factor 4 and offsetX =
            // 9731 - 9728 = 3, the rightmost quarter.
            int delta = z - sourceZ;
            frame.factor = 1 << delta;
            frame.offsetX = x - ((x >> delta) << delta);
            frame.offsetY = y - ((y >> delta) << delta);
            // Allocated once per thread. It holds zeros on entry as long as the previous pass on
            // this thread composited everything it stroked.
            frame.coverage = threadCoverage ?? (threadCoverage = new float[Size * Size]);

            // Fills overwrite pixels outright, so their order acts as a z-order: parks go over
            // land, water over both, and buildings on top.
            Fill("earth", _ => true, palette.Land, ref frame);
            Fill("landuse", f => ParkKinds.Contains(f.Kind), palette.Park, ref frame);
            Fill("water", _ => true, palette.Water, ref frame);

            if (z >= 14)
            {
                Fill("buildings", _ => true, palette.Building, ref frame);
            }

            // Must run after the fills and before any stroke, because Wet recognises sea and water
            // only by their exact palette colours, which blending would change.
            if (z <= 7)
            {
                Coastline(frame.pixels, frame.coverage, palette);
            }

            // Each width is 0 below its starting zoom, which makes Stroke skip that class: minor
            // streets appear from zoom 12, major roads from 7 and highways from 4.
            float minor = Width(z, from: 12, widthAtFrom: 0.6f, to: 16, widthAtTo: 4f);
            float major = Width(z, from: 7, widthAtFrom: 0.7f, to: 16, widthAtTo: 7f);
            float highway = Width(z, from: 4, widthAtFrom: 0.9f, to: 16, widthAtTo: 9f);

            // Borders use a fixed width that becomes thicker from zoom 10 on.
            Stroke("boundaries", f => f.Kind == "country", z < 10 ? 1.8f : 2.4f,
                palette.Borders, 0.55f, ref frame);

            Stroke("roads", f => f.Kind == "minor_road", minor,
                palette.Streets, 0.34f, ref frame);

            // Major roads and highways are stroked twice: first a faint wide halo, then the core
            // on top. Each Stroke composites and clears coverage before the next begins, so the
            // two passes blend as separate layers instead of merging by maximum.
            Stroke("roads", f => f.Kind == "major_road", major * 3f,
                palette.Streets, 0.10f, ref frame);
            Stroke("roads", f => f.Kind == "major_road", major,
                palette.Streets, 0.72f, ref frame);

            Stroke("roads", f => f.Kind == "highway", highway * 3.2f,
                palette.MainRoads, 0.12f, ref frame);
            Stroke("roads", f => f.Kind == "highway", highway,
                palette.MainRoads, 0.85f, ref frame);

            return frame.pixels;
        }

        /// <summary>
        /// Fills every polygon feature of one layer that the predicate accepts. A layer missing
        /// from the tile draws nothing.
        /// </summary>
        private static void Fill(string layer, Func<VectorTile.Feature, bool> which, Color32 colour, ref Frame frame)
        {
            VectorTile.Layer source;

            if (!frame.source.Layers.TryGetValue(layer, out source))
            {
                return;
            }

            // Maps layer extent units onto the target tile's pixels. Example: extent 4096 with
            // factor 4 gives 0.5 px per unit, so the source tile spans 2048 px, and subtracting
            // offsetX x 512 selects this tile's 512 px window.
            float scale = Size * frame.factor / (float)source.Extent;

            foreach (VectorTile.Feature feature in source.Features)
            {
                if (feature.Type == VectorTile.GeometryType.Polygon && which(feature))
                {
                    FillPolygon(frame.pixels, feature.Parts, scale,
                        frame.offsetX * Size, frame.offsetY * Size, colour);
                }
            }
        }

        /// <summary>
        /// Traces the coastline: land pixels that border sea or inland water get a soft
        /// halo fading out over three pixels, then a solid line in the palette's Coasts colour.
        /// </summary>
        private static void Coastline(Color32[] pixels, float[] coverage, Palette palette)
        {
            // Compares RGB only, against the sea and water colours, so parks, buildings and land
            // all count as dry.
            bool Wet(Color32 s)
            {
                return (s.r == palette.Sea.r && s.g == palette.Sea.g && s.b == palette.Sea.b)
                    || (s.r == palette.Water.r && s.g == palette.Water.g && s.b == palette.Water.b);
            }

            // Marks dry pixels that have a wet 4-neighbour, which is the one-pixel edge of the
            // land. The outermost ring of pixels is never tested, which keeps the neighbour reads
            // inside the array.
            bool[] land = new bool[Size * Size];
            bool any = false;

            for (int py = 1; py < Size - 1; py++)
            {
                for (int px = 1; px < Size - 1; px++)
                {
                    int i = py * Size + px;

                    if (Wet(pixels[i]))
                    {
                        continue;
                    }

                    if (Wet(pixels[i - 1]) || Wet(pixels[i + 1])
                        || Wet(pixels[i - Size]) || Wet(pixels[i + Size]))
                    {
                        land[i] = true;
                        any = true;
                    }
                }
            }

            if (!any)
            {
                return;
            }

            for (int py = 0; py < Size; py++)
            {
                for (int px = 0; px < Size; px++)
                {
                    if (!land[py * Size + px])
                    {
                        continue;
                    }

                    // Spreads a radial falloff of 1 - d/4 around each edge pixel, keeping the
                    // maximum: 1 on the edge, 0.75 one pixel away and 0.25 three away. Corner
                    // cells such as (3,3) come out negative and leave coverage untouched.
                    for (int dy = -3; dy <= 3; dy++)
                    {
                        for (int dx = -3; dx <= 3; dx++)
                        {
                            int nx = px + dx;
                            int ny = py + dy;

                            if (nx < 0 || ny < 0 || nx >= Size || ny >= Size)
                            {
                                continue;
                            }

                            float weight = 1f - Mathf.Sqrt((dx * dx) + (dy * dy)) / 4f;
                            int n = ny * Size + nx;

                            if (weight > coverage[n])
                            {
                                coverage[n] = weight;
                            }
                        }
                    }
                }
            }

            RectInt whole = new RectInt(0, 0, Size, Size);

            // This is the faint halo pass. Composite also zeroes every cell it blends, so coverage
            // is clean before the edge pixels are set to 1 for the solid line.
            Composite(pixels, coverage, palette.Coasts, 0.22f, whole);

            for (int i = 0; i < land.Length; i++)
            {
                if (land[i])
                {
                    coverage[i] = 1f;
                }
            }

            // The solid pass lands on edge pixels already tinted by the halo, and it leaves
            // coverage zeroed again.
            Composite(pixels, coverage, palette.Coasts, 0.8f, whole);
        }

        /// <summary>
        /// Accumulates every accepted line feature of a layer into coverage, then blends the whole
        /// layer in a single Composite call limited to the touched rectangle.
        /// </summary>
        private static void Stroke(string layer, Func<VectorTile.Feature, bool> which,
            float width, Color colour, float alpha, ref Frame frame)
        {
            VectorTile.Layer source;

            if (width <= 0f || !frame.source.Layers.TryGetValue(layer, out source))
            {
                return;
            }

            float scale = Size * frame.factor / (float)source.Extent;
            // Starts empty, with its right and top edges (x + width - 1 = -1) lying left of and
            // below every pixel, so the first union in StrokeLine yields exactly that segment's
            // box.
            RectInt dirty = new RectInt(Size, Size, -Size, -Size);

            foreach (VectorTile.Feature feature in source.Features)
            {
                if (feature.Type != VectorTile.GeometryType.Line || !which(feature))
                {
                    continue;
                }

                foreach (float[] part in feature.Parts)
                {
                    StrokeLine(frame.coverage, part, scale,
                        frame.offsetX * Size, frame.offsetY * Size, width * 0.5f, ref dirty);
                }
            }

            // Still empty when no segment reached the tile.
            if (dirty.width <= 0)
            {
                return;
            }

            Composite(frame.pixels, frame.coverage, colour, alpha, dirty);
        }

        /// <summary>A line width that grows geometrically from widthAtFrom at zoom from to
        /// widthAtTo at zoom to; below zoom from the line is not drawn.</summary>
        private static float Width(int z, int from, float widthAtFrom, int to, float widthAtTo)
        {
            if (z < from)
            {
                return 0f;
            }

            // Fraction of the way from from to to, clamped so widths stop growing past to.
            // Example: major roads at zoom 10 give a = 3/9 and width = 0.7 x 10^(1/3), about 1.51.
            float a = Mathf.Clamp01((z - from) / (float)(to - from));

            return widthAtFrom * Mathf.Pow(widthAtTo / widthAtFrom, a);
        }

        /// <summary>Even-odd fill across every ring of a feature, sampling row centres.
        /// Crossings are collected per row and sorted before any colour is written.</summary>
        private static void FillPolygon(Color32[] pixels, List<float[]> rings, float scale,
            float ox, float oy, Color32 colour)
        {
            // Scratch is per thread, so tiles can be drawn on several threads at once.
            List<float>[] rows = threadRows ?? (threadRows = new List<float>[Size]);
            bool[] used = threadRowUsed ?? (threadRowUsed = new bool[Size]);
            bool any = false;

            // Each pair of consecutive points is an edge, so a ring only closes if its last point
            // repeats the first, as VectorTile's ClosePath provides. Crossings from all rings
            // share the same buckets, so holes come out as gaps under the even-odd rule.
            foreach (float[] ring in rings)
            {
                for (int i = 0; i + 3 < ring.Length; i += 2)
                {
                    float x0 = (ring[i] * scale) - ox;
                    float y0 = (ring[i + 1] * scale) - oy;
                    float x1 = (ring[i + 2] * scale) - ox;
                    float y1 = (ring[i + 3] * scale) - oy;

                    // A horizontal edge never crosses a row centre and would divide by zero below.
                    if (y0 == y1)
                    {
                        continue;
                    }

                    // Selects the rows whose centre row + 0.5 lies in [min y, max y). The range is
                    // half-open so that a vertex shared by two edges counts once. Example: y
                    // running from 2.3 to 5.5 gives rows 2 to 4, because row 5's centre of 5.5 is
                    // excluded.
                    int from = Mathf.Max(0, Mathf.CeilToInt(Mathf.Min(y0, y1) - 0.5f));
                    int to = Mathf.Min(Size - 1,
                        Mathf.CeilToInt(Mathf.Max(y0, y1) - 0.5f) - 1);

                    for (int row = from; row <= to; row++)
                    {
                        float sample = row + 0.5f;
                        float x = x0 + ((sample - y0) * (x1 - x0) / (y1 - y0));

                        List<float> bucket = rows[row] ?? (rows[row] = new List<float>(16));

                        if (!used[row])
                        {
                            bucket.Clear();
                            used[row] = true;
                        }

                        bucket.Add(x);
                        any = true;
                    }
                }
            }

            if (!any)
            {
                return;
            }

            for (int row = 0; row < Size; row++)
            {
                if (!used[row])
                {
                    continue;
                }

                // Resetting the flag here leaves every flag false on return, ready for the next
                // polygon.
                used[row] = false;

                List<float> spans = rows[row];
                spans.Sort();

                // Sorted crossings pair up as enter and leave, and an unpaired last crossing is
                // ignored. Pixels whose centre lies in [left, right) are painted, clamped to the
                // tile, so a span wholly off the tile paints nothing.
                for (int pair = 0; pair + 1 < spans.Count; pair += 2)
                {
                    int left = Mathf.Max(0, Mathf.CeilToInt(spans[pair] - 0.5f));
                    int right = Mathf.Min(Size - 1,
                        Mathf.CeilToInt(spans[pair + 1] - 0.5f) - 1);

                    for (int px = left; px <= right; px++)
                    {
                        pixels[(row * Size) + px] = colour;
                    }
                }
            }
        }

        /// <summary>Capsule stroke accumulated as coverage by maximum, so overlapping
        /// segments of one stroke do not darken it.</summary>
        private static void StrokeLine(float[] coverage, float[] points, float scale,
            float ox, float oy, float half, ref RectInt dirty)
        {
            // A pixel farther than half + 1 from the segment can't receive weight, so each segment
            // only scans its bounding box grown by that reach.
            float reach = half + 1f;
            // Inside core a pixel is fully covered. From core out to half + 0.5 the weight falls
            // linearly to zero, giving a one-pixel antialiased edge. Example: half 2 gives core
            // 1.5, weight 0.5 at distance 2 and weight 0 at distance 2.5.
            float core = Mathf.Max(0f, half - 0.5f);
            float coreSquared = core * core;

            // Lines thinner than one pixel fade instead of thinning further.
            float alpha = Mathf.Min(1f, half * 2f);

            for (int i = 0; i + 3 < points.Length; i += 2)
            {
                float x0 = (points[i] * scale) - ox;
                float y0 = (points[i + 1] * scale) - oy;
                float x1 = (points[i + 2] * scale) - ox;
                float y1 = (points[i + 3] * scale) - oy;

                int minPX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(x0, x1) - reach));
                int maxPX = Mathf.Min(Size - 1, Mathf.CeilToInt(Mathf.Max(x0, x1) + reach));
                int minPY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(y0, y1) - reach));
                int maxPY = Mathf.Min(Size - 1, Mathf.CeilToInt(Mathf.Max(y0, y1) + reach));

                // The segment's box lies wholly off the tile.
                if (minPX > maxPX || minPY > maxPY)
                {
                    continue;
                }

                // Grows the caller's dirty rectangle to include this segment's box, so Composite
                // later scans only pixels that were touched.
                int dirtyLeft = Mathf.Min(dirty.x, minPX);
                int dirtyBottom = Mathf.Min(dirty.y, minPY);
                int dirtyRight = Mathf.Max(dirty.x + dirty.width - 1, maxPX);
                int dirtyTop = Mathf.Max(dirty.y + dirty.height - 1, maxPY);

                dirty = new RectInt(dirtyLeft, dirtyBottom,
                    dirtyRight - dirtyLeft + 1, dirtyTop - dirtyBottom + 1);

                float dx = x1 - x0;
                float dy = y1 - y0;
                float lengthSquared = (dx * dx) + (dy * dy);

                for (int row = minPY; row <= maxPY; row++)
                {
                    float sampleY = row + 0.5f;

                    for (int column = minPX; column <= maxPX; column++)
                    {
                        float sampleX = column + 0.5f;

                        // t is the clamped projection of the pixel centre onto the segment and
                        // gives the nearest point on it. Clamping rounds the segment ends into
                        // caps, and a zero-length segment uses its start point, which draws a dot.
                        float t = lengthSquared > 0f
                            ? Mathf.Clamp01((((sampleX - x0) * dx) + ((sampleY - y0) * dy))
                                / lengthSquared)
                            : 0f;

                        float deltaX = sampleX - (x0 + (t * dx));
                        float deltaY = sampleY - (y0 + (t * dy));
                        // This is the squared distance; the square root is taken only outside the
                        // core.
                        float distance = (deltaX * deltaX) + (deltaY * deltaY);

                        float weight;

                        if (distance <= coreSquared)
                        {
                            weight = 1f;
                        }
                        else
                        {
                            weight = half + 0.5f - Mathf.Sqrt(distance);

                            if (weight <= 0f)
                            {
                                continue;
                            }

                            weight = Mathf.Min(weight, 1f);
                        }

                        // Sub-pixel widths are scaled down here. Example: width 0.6 gives half
                        // 0.3, core 0 and alpha 0.6, so the centre pixel gets 0.6.
                        weight *= alpha;

                        int cell = (row * Size) + column;

                        if (weight > coverage[cell])
                        {
                            coverage[cell] = weight;
                        }
                    }
                }
            }
        }

        /// <summary>The one place ink is written: linear mix of the line colour over
        /// each covered pixel, after which that pixel's coverage is reset to zero.</summary>
        private static void Composite(Color32[] pixels, float[] coverage, Color colour,
            float alpha, RectInt dirty)
        {
            // Colour components are scaled to 0..255 so the mix happens in byte space; the
            // colour's own alpha is not read.
            float red = colour.r * 255f;
            float green = colour.g * 255f;
            float blue = colour.b * 255f;

            for (int py = dirty.y; py < dirty.y + dirty.height; py++)
            {
                int row = py * Size;

                for (int px = dirty.x; px < dirty.x + dirty.width; px++)
                {
                    int i = row + px;
                    // a is the final opacity. Cells where it is zero are left unchanged, coverage
                    // included.
                    float a = coverage[i] * alpha;

                    if (a <= 0f)
                    {
                        continue;
                    }

                    // Zeroing each cell as it is consumed restores the all-zero coverage that the
                    // next stroke relies on.
                    coverage[i] = 0f;

                    Color32 backing = pixels[i];

                    // A linear mix, truncated toward zero by the byte cast. Example: backing red
                    // 20, target 255 and a 0.5 give 137.
                    pixels[i] = new Color32(
                        (byte)(backing.r + ((red - backing.r) * a)),
                        (byte)(backing.g + ((green - backing.g) * a)),
                        (byte)(backing.b + ((blue - backing.b) * a)),
                        255);
                }
            }
        }
    }
}
