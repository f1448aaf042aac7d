namespace Cyviro.World;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyviro.Core;

/// <summary>What lies under the ground: a grid of distance fields, one per kind of surface,
/// measured from the roads, buildings, areas and paths of the arena, which the image under the
/// ground is printed from.</summary>
public sealed class GroundCover
{
    /// <summary>How far a road reaches before the surface is taken entirely, in metres.</summary>
    public const float StreetReach = 16;

    /// <summary>How far a building reaches before the surface is taken entirely, in metres.</summary>
    public const float BuildingReach = 14;

    /// <summary>How far an area reaches before the surface is taken entirely, in metres.</summary>
    public const float AreaReach = 8;

    /// <summary>How far a path reaches before the surface is taken entirely, in metres.</summary>
    public const float PathReach = 8;

    /// <summary>A fixed budget of grid points; the spacing is the finest that fits it.</summary>
    public const int MaximumPoints = 1_600_000;

    /// <summary>How wide a parking bay is, in metres.</summary>
    public const float BayWidth = 2.7f;

    /// <summary>How deep a parking bay is, in metres.</summary>
    public const float BayDepth = 5.4f;

    /// <summary>How wide the aisle between opposing rows of parking is, in metres.</summary>
    public const float AisleWidth = 7;

    /// <summary>The period along an edge at which the bay layout repeats, in metres.</summary>
    public const float BayPeriod = 17.8f;

    /// <summary>How many rows are worked at once: bands, so that each band is only measured
    /// against the shapes that can reach it.</summary>
    const int BandRows = 48;

    /// <summary>The east coordinate of each column.</summary>
    readonly float[] xs;

    /// <summary>The north coordinate of each row; see <see cref="xs"/>.</summary>
    readonly float[] zs;

    public const float GapSmoothing = 5;

    /// <summary>The east coordinate of the first column.</summary>
    public float OriginX { get; }

    /// <summary>The north coordinate of the first row.</summary>
    public float OriginZ { get; }

    /// <summary>How many metres east and north one point spans, the finest spacing fitting the
    /// budget, and never less than a metre.</summary>
    public float Spacing { get; }

    public int Columns { get; }
    public int Rows { get; }

    /// <summary>Distance to the edge of the nearest street, capped at <see cref="StreetReach"/>.</summary>
    public float[] Street { get; }

    /// <summary>Distance to the nearest building, capped at <see cref="BuildingReach"/>.</summary>
    public float[] Building { get; }

    /// <summary>Distance inside a green area to its edge.</summary>
    public float[] Green { get; }

    /// <summary>Distance inside a paved square to its edge.</summary>
    public float[] Hard { get; }

    /// <summary>Distance inside a parking area to its edge.</summary>
    public float[] Parking { get; }

    /// <summary>Distance inside a water area to its edge.</summary>
    public float[] Water { get; }

    /// <summary>Distance to the edge of the nearest path, capped at <see cref="PathReach"/>.</summary>
    public float[] Path { get; }

    /// <summary>The street and building distances added together and smoothed.</summary>
    public float[] Gap { get; }

    /// <summary>Across a parking area the direction its bays lie along.</summary>
    public float[] BayAngle { get; }

    /// <summary>Where the bay layout begins along its edge.</summary>
    public float[] BayPhase { get; }

    /// <summary>Whether a kind of ground is green: everything but squares, parking and water.</summary>
    public static bool IsGreen(AreaKind kind) =>
        kind != AreaKind.Square && kind != AreaKind.Parking && kind != AreaKind.Water;

    public GroundCover(ArenaData arena, float sidewalk)
    {
        if (arena == null) throw new ArgumentNullException(nameof(arena));

        var width = arena.MaxX - arena.MinX;
        var depth = arena.MaxZ - arena.MinZ;

        // The spacing is chosen so width times depth over its square stays within the budget; a
        // 2000 by 2000 metre arena gives sqrt(4,000,000 / 1,600,000), about 1.58 metres, while a
        // small arena is held at one metre.
        Spacing = Math.Max(1, (float)Math.Sqrt(width * depth / MaximumPoints));
        // The extra column and row put a point on the far edge as well as the near one, so the
        // grid spans the whole arena.
        Columns = (int)Math.Ceiling(width / Spacing) + 1;
        Rows = (int)Math.Ceiling(depth / Spacing) + 1;

        OriginX = arena.MinX;
        OriginZ = arena.MinZ;
        xs = Enumerable.Range(0, Columns).Select(c => OriginX + c * Spacing).ToArray();
        zs = Enumerable.Range(0, Rows).Select(r => OriginZ + r * Spacing).ToArray();

        Street = Filled(StreetReach);
        Building = Filled(BuildingReach);
        // Areas start at minus their reach, so a point outside every area reads as fully outside,
        // and inside values only ever raise it.
        Green = Filled(-AreaReach);
        Hard = Filled(-AreaReach);
        Parking = Filled(-AreaReach);
        Water = Filled(-AreaReach);
        Path = Filled(PathReach);
        BayAngle = new float[Columns * Rows];
        BayPhase = new float[Columns * Rows];

        // Every shape, boxed by how far its distance can reach, so that each band is only
        // measured against the shapes whose box touches it.
        var shapes = new List<Shape>();
        foreach (var road in arena.Roads)
            for (var i = 0; i + 1 < road.Points.Count; i++)
            {
                // Only segments at the surface mark the ground; a tunnel or a bridge does not.
                if (i < road.Segments.Count && road.Segments[i] != RoadStructure.Surface) continue;

                shapes.Add(Boxed(new Shape
                {
                    Points = [new Point2(road.Points[i].X, road.Points[i].Z),
                              new Point2(road.Points[i + 1].X, road.Points[i + 1].Z)],
                    Half = road.Width / 2 + sidewalk,
                    Reach = StreetReach,
                    Field = Street,
                    Line = true,
                }));
            }
        foreach (var building in arena.Buildings)
            shapes.Add(Boxed(new Shape { Points = building.Footprint, Reach = BuildingReach, Field = Building }));
        foreach (var area in arena.Areas)
            shapes.Add(Boxed(new Shape
            {
                Points = area.Outline,
                Reach = AreaReach,
                Inward = true,
                Field = IsGreen(area.Kind) ? Green
                      : area.Kind == AreaKind.Square ? Hard
                      : area.Kind == AreaKind.Water ? Water : Parking,
            }));

        foreach (var path in arena.Paths)
            for (var i = 0; i + 1 < path.Points.Count; i++)
                shapes.Add(Boxed(new Shape
                {
                    Points = [path.Points[i], path.Points[i + 1]],
                    Half = path.Width / 2,
                    Reach = PathReach,
                    Field = Path,
                    Line = true,
                }));

        // Each parking area lays out its bays along its longest side.
        foreach (var area in arena.Areas.Where(area => area.Kind == AreaKind.Parking))
        {
            // The bay shape has no field of its own; it exists only to write the bay angle and
            // phase, after the parking field is filled by its area shape above.
            var shape = Boxed(new Shape { Points = area.Outline, Reach = AreaReach, Bays = true });
            (shape.Angle, shape.Phase) = BayLayout(area.Outline);
            shapes.Add(shape);
        }

        // Where parking areas overlap, the point takes the bay layout of the one it lies
        // deepest inside.
        var claimed = Filled(-AreaReach);

        // Rows are worked in bands, in parallel: each band writes only its own rows.
        var bands = (Rows + BandRows - 1) / BandRows;
        // Shapes are not split between bands; a shape whose box spans several bands is measured
        // once in each, over just that band's rows.
        System.Threading.Tasks.Parallel.For(0, bands, band =>
        {
            var first = band * BandRows;
            var last = Math.Min(Rows - 1, first + BandRows - 1);
            var bottom = zs[first];
            var top = zs[last];

            // The scratch buffer starts empty and grows inside the outline work, so each band
            // keeps one buffer for all its shapes rather than allocating per shape.
            var winding = new float[0];
            var candidates = new List<float>();
            foreach (var shape in shapes)
            {
                // A shape whose reach box misses the band's first and last row is skipped for the
                // whole band.
                if (shape.MaxZ < bottom || shape.MinZ > top) continue;
                if (shape.Line) Segment(shape, first, last);
                else Outline(shape, first, last, ref winding, candidates, claimed);
            }
        });

        // The gap: streets and buildings together, box-blurred twice along rows and columns.
        Gap = new float[Columns * Rows];
        for (var i = 0; i < Gap.Length; i++) Gap[i] = Street[i] + Building[i];
        // The blur radius is about two and a half metres in points; at a spacing of 1.58 metres
        // this rounds to 2, and it never falls below one point.
        var radius = Math.Max(1, (int)Math.Round(2.5f / Spacing));
        for (var pass = 0; pass < 2; pass++)
        {
            Blur(Gap, radius, alongRows: true);
            Blur(Gap, radius, alongRows: false);
        }
    }

    void Blur(float[] field, int radius, bool alongRows)
    {
        var lines = alongRows ? Rows : Columns;
        var length = alongRows ? Columns : Rows;

        System.Threading.Tasks.Parallel.For(0, lines, line =>
        {
            var row = new float[length];
            for (var i = 0; i < length; i++)
                row[i] = field[alongRows ? line * Columns + i : i * Columns + line];

            // The running window is primed with the points from minus radius to plus radius that
            // lie on the line, so the first output averages only real points.
            var sum = 0f;
            var count = 0;
            for (var i = -radius; i <= radius; i++)
                if (i >= 0 && i < length) { sum += row[i]; count++; }

            for (var i = 0; i < length; i++)
            {
                // Dividing by the live count rather than the full window width keeps the ends of a
                // line from being pulled towards zero.
                field[alongRows ? line * Columns + i : i * Columns + line] = sum / count;

                var leaving = i - radius;
                var entering = i + radius + 1;
                if (leaving >= 0) { sum -= row[leaving]; count--; }
                if (entering < length) { sum += row[entering]; count++; }
            }
        });
    }

    public int Index(int column, int row) => row * Columns + column;

    /// <summary>The east coordinate of a column.</summary>
    public float X(int column) => OriginX + column * Spacing;

    /// <summary>The north coordinate of a row.</summary>
    public float Z(int row) => OriginZ + row * Spacing;

    /// <summary>Reads a field at a point, bilinearly between the four grid points around it,
    /// clamped to the grid.</summary>
    public float Sample(float[] field, float x, float z)
    {
        // Clamping just short of the last index keeps the column after the integer part on the
        // grid, so the plus-one reads never overrun.
        var column = Clamp((x - OriginX) / Spacing, 0, Columns - 1.001f);
        var row = Clamp((z - OriginZ) / Spacing, 0, Rows - 1.001f);
        var c = (int)column;
        var r = (int)row;
        var alongX = column - c;
        var alongZ = row - r;
        var near = field[Index(c, r)] + (field[Index(c + 1, r)] - field[Index(c, r)]) * alongX;
        var far = field[Index(c, r + 1)] + (field[Index(c + 1, r + 1)] - field[Index(c, r + 1)]) * alongX;
        return near + (far - near) * alongZ;
    }

    float[] Filled(float value)
    {
        var field = new float[Columns * Rows];
        for (var i = 0; i < field.Length; i++) field[i] = value;
        return field;
    }

    static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

    /// <summary>Boxes a shape by how far its distance can reach, so that each band is measured
    /// against the shapes that can reach it and no others.</summary>
    static Shape Boxed(Shape shape)
    {
        var minX = float.MaxValue;
        var maxX = float.MinValue;
        var minZ = float.MaxValue;
        var maxZ = float.MinValue;
        foreach (var point in shape.Points)
        {
            minX = Math.Min(minX, point.X);
            maxX = Math.Max(maxX, point.X);
            minZ = Math.Min(minZ, point.Z);
            maxZ = Math.Max(maxZ, point.Z);
        }

        // A line's box grows by its half width as well as its reach, since its distance is
        // measured from its edge, not its centre line.
        var reach = shape.Half + shape.Reach;
        shape.MinX = minX - reach;
        shape.MaxX = maxX + reach;
        shape.MinZ = minZ - reach;
        shape.MaxZ = maxZ + reach;
        return shape;
    }

    /// <summary>Folds one segment's distance into the field, over the points where it can be
    /// nearest rather than every point there is.</summary>
    void Segment(Shape line, int band0, int band1)
    {
        var a = line.Points[0];
        var b = line.Points[1];
        Range(line.MinX, line.MaxX, line.MinZ, line.MaxZ, out var c0, out var c1, out var r0, out var r1);
        r0 = Math.Max(r0, band0);
        r1 = Math.Min(r1, band1);

        var dx = b.X - a.X;
        var dz = b.Z - a.Z;
        // The floor on the squared length keeps a segment whose two points coincide from dividing
        // by zero; it then measures distance to that single point.
        var inverse = 1 / Math.Max(dx * dx + dz * dz, 1e-6f);
        var field = line.Field;

        for (var row = r0; row <= r1; row++)
        {
            var pz = zs[row] - a.Z;
            var rowBase = row * Columns;

            for (var column = c0; column <= c1; column++)
            {
                var px = xs[column] - a.X;
                // Clamping the projection to the segment makes points beyond either end measure to
                // the nearest endpoint.
                var along = Clamp((px * dx + pz * dz) * inverse, 0, 1);
                var ex = dx * along - px;
                var ez = dz * along - pz;
                // Subtracting the half width gives distance from the road's edge, which is
                // negative on the road itself.
                var distance = (float)Math.Sqrt(ex * ex + ez * ez) - line.Half;
                if (distance < field[rowBase + column]) field[rowBase + column] = distance;
            }
        }
    }

    /// <summary>Folds one outline into the field: the distance to its nearest edge, then whether
    /// the point lies inside by a scanline test, signed accordingly.</summary>
    void Outline(Shape shape, int band0, int band1, ref float[] near, List<float> crossings, float[] claimed)
    {
        Range(shape.MinX, shape.MaxX, shape.MinZ, shape.MaxZ, out var c0, out var c1, out var r0, out var r1);
        r0 = Math.Max(r0, band0);
        r1 = Math.Min(r1, band1);
        if (c1 < c0 || r1 < r0) return;

        var width = c1 - c0 + 1;
        // The reach doubles as the cap on the nearest-edge distance; squared distances start at
        // reach squared, so a point no edge comes near reads exactly the reach.
        var area = shape.Reach;
        var cells = (r1 - r0 + 1) * width;
        // The buffer at least doubles when it grows, so a band with many shapes of rising size
        // reallocates only a few times.
        if (near.Length < cells) near = new float[Math.Max(cells, near.Length * 2)];
        for (var i = 0; i < cells; i++) near[i] = area * area;

        var points = shape.Points;
        for (var i = 0; i < points.Count; i++)
        {
            var a = points[i];
            var b = points[(i + 1) % points.Count];
            Range(Math.Min(a.X, b.X) - area, Math.Max(a.X, b.X) + area,
                  Math.Min(a.Z, b.Z) - area, Math.Max(a.Z, b.Z) + area,
                  out var e0, out var e1, out var f0, out var f1);
            f0 = Math.Max(f0, r0);
            f1 = Math.Min(f1, r1);

            var dx = b.X - a.X;
            var dz = b.Z - a.Z;
            var inverse = 1 / Math.Max(dx * dx + dz * dz, 1e-6f);
            for (var row = f0; row <= f1; row++)
            {
                var pz = zs[row] - a.Z;
                // The offset already removes the first column, so adding the column gives the slot
                // in the band-local buffer.
                var offset = (row - r0) * width - c0;
                for (var column = e0; column <= e1; column++)
                {
                    var px = xs[column] - a.X;
                    var along = Clamp((px * dx + pz * dz) * inverse, 0, 1);
                    var ex = dx * along - px;
                    var ez = dz * along - pz;
                    var distance = ex * ex + ez * ez;
                    var slot = offset + column;
                    if (distance < near[slot]) near[slot] = distance;
                }
            }
        }

        // Inside or out, by a scanline test.
        for (var row = r0; row <= r1; row++)
        {
            var z = zs[row];
            crossings.Clear();
            for (int k = 0, j = points.Count - 1; k < points.Count; j = k++)
            {
                var a = points[k];
                var b = points[j];
                // Testing each end against the row on the same strict side counts a vertex lying
                // on the row once, not twice, and skips horizontal edges.
                if ((a.Z > z) != (b.Z > z))
                    crossings.Add(a.X + (z - a.Z) / (b.Z - a.Z) * (b.X - a.X));
            }
            crossings.Sort();

            var passed = 0;
            for (var column = c0; column <= c1; column++)
            {
                while (passed < crossings.Count && crossings[passed] <= xs[column]) passed++;

                var cell = (row - r0) * width + column - c0;
                var gap = (float)Math.Sqrt(near[cell]);
                // The value is positive inside and negative outside, by the edge distance.
                var value = passed % 2 == 1 ? gap : -gap;
                var slot = row * Columns + column;
                if (shape.Bays)
                {
                    // A point takes the bay layout of the parking area it lies deepest inside.
                    if (value > claimed[slot])
                    {
                        claimed[slot] = value;
                        BayAngle[slot] = shape.Angle;
                        BayPhase[slot] = shape.Phase;
                    }
                }
                else if (shape.Inward) { if (value > shape.Field[slot]) shape.Field[slot] = value; }
                else if (-value < shape.Field[slot]) shape.Field[slot] = -value;
            }
        }
    }

    /// <summary>The direction a parking area's bays lie in and where they begin, both derived
    /// from the area's own outline: along its longest side, and the offset across it of the
    /// first bay boundary.</summary>
    public static (float Angle, float Phase) BayLayout(IReadOnlyList<Point2> outline)
    {
        var edge = 0;
        for (var i = 1; i < outline.Count; i++)
            if (Length(outline, i) > Length(outline, edge)) edge = i;

        var a = outline[edge];
        var b = outline[(edge + 1) % outline.Count];
        var angle = (float)Math.Atan2(b.Z - a.Z, b.X - a.X);
        // The angle is folded into zero up to pi, since a row of bays along an edge is the same
        // whichever way the edge runs.
        if (angle < 0) angle += (float)Math.PI;
        if (angle >= (float)Math.PI) angle -= (float)Math.PI;

        var acrossX = -(float)Math.Sin(angle);
        var acrossZ = (float)Math.Cos(angle);
        // The phase is the outline's smallest offset across the bay direction plus half a metre,
        // wrapped into one period; a minimum of 40 gives 40.5 minus 35.6, which is 4.9.
        var phase = outline.Min(p => p.X * acrossX + p.Z * acrossZ) + 0.5f;
        return (angle, phase - (float)Math.Floor(phase / BayPeriod) * BayPeriod);
    }

    static float Length(IReadOnlyList<Point2> outline, int i)
    {
        var a = outline[i];
        var b = outline[(i + 1) % outline.Count];
        return (float)Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Z - a.Z) * (b.Z - a.Z));
    }

    /// <summary>The columns and rows under a box, which is how each shape is confined to the
    /// points it can reach.</summary>
    void Range(float minX, float maxX, float minZ, float maxZ, out int c0, out int c1, out int r0, out int r1)
    {
        // Rounding the low edge up and the high edge down keeps only points that lie inside the
        // box.
        c0 = Math.Max(0, (int)Math.Ceiling((minX - OriginX) / Spacing));
        c1 = Math.Min(Columns - 1, (int)Math.Floor((maxX - OriginX) / Spacing));
        r0 = Math.Max(0, (int)Math.Ceiling((minZ - OriginZ) / Spacing));
        r1 = Math.Min(Rows - 1, (int)Math.Floor((maxZ - OriginZ) / Spacing));
    }

    /// <summary>One thing the ground is sensitive to, and how far that reaches.</summary>
    sealed class Shape
    {
        public IReadOnlyList<Point2> Points = null!;

        /// <summary>For a line: half its width, which its distance is measured from.</summary>
        public float Half;

        /// <summary>How far its distance can reach, beyond which no point is told of it.</summary>
        public float Reach;

        /// <summary>The box that reach leaves it, so that a band is only measured against
        /// the shapes that can say something to it.</summary>
        public float MinX, MaxX, MinZ, MaxZ;

        /// <summary>For a parking area: the direction of its bays and where they begin.</summary>
        public float Angle, Phase;

        public float[] Field = null!;
        public bool Line;

        /// <summary>True for an area, whose distance is measured inward from its edge.</summary>
        public bool Inward;

        /// <summary>True for a parking area's bay layout, which writes
        /// <see cref="BayAngle"/> and <see cref="BayPhase"/> rather than a field.</summary>
        public bool Bays;
    }
}
