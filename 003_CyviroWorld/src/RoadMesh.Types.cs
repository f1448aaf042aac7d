/*
 * Holds the helper types behind road meshing: a bounds-filtered polygon subtraction, a bucketed
 * nearest-segment search, per-chunk record holders, and the Piece vertex store that merges
 * repeated points. SubtractCuttings works on Clipper integer polygons, each paired with its
 * bounding box so only overlapping cutters reach the boolean step. Piece converts those integer
 * points back to metres when it stores a vertex. ChunkMesh groups six Piece buffers for one chunk.
 */
namespace Cyviro.World;

using Clipper2Lib;
using Cyviro.Core;

/// <summary>
/// Turns a <see cref="RoadNetwork" /> into drawable geometry, emitted into fixed grid cells so the world
/// streams it in and out like its terrain. Units of metres in a Y-up frame.
/// </summary>
public sealed partial class RoadMesh
{
    /// <summary>
    /// Twice the signed area of triangle o, a, b in the ground plane, reading a's second component
    /// as its Z. It is zero when the points are collinear, and the sign tells which side of o→a the
    /// point b lies on. Example: o (0,0), a (1,0), b (0,1) gives 1·1 − 0·0 = 1.
    /// </summary>
    internal static double Cross((double X, double Z) o, (double X, double Y) a, (double X, double Z) b) => ((a.X - o.X) * (b.Z - o.Z)) - ((a.Y - o.Z) * (b.X - o.X));
    private void SubtractCuttings(
        List<(Path64 Polygon, Rect64 Box)> pieces,
        List<int>? owned)
    {
        // Walking backwards means a removal never shifts pieces still to visit, and fragments
        // appended at the end are never cut again.
        for (int index = pieces.Count - 1; index >= 0; index--)
        {
            Paths64 cutters = [];
            foreach ((Path64 item, Rect64 box) in cuttings)
            {
                // The box test comes first so Clipper only sees cuttings whose bounds meet this
                // piece.
                if (Touch(pieces[index].Box, box))
                {
                    cutters.Add(item);
                }
            }

            if (cutters.Count != 0)
            {
                Paths64 subject = [pieces[index].Polygon];
                Paths64 remains = Clipper.Difference(subject, cutters, FillRule.NonZero);
                // The owner is read before removal so each surviving fragment inherits it; -1 is
                // used when no owner list is kept.
                int owner = owned?[index] ?? -1;
                // The piece and its owner entry are removed together to keep both lists aligned
                // index for index. If the difference leaves nothing, the piece disappears.
                pieces.RemoveAt(index);
                owned?.RemoveAt(index);
                foreach (Path64 outline in Outlines(remains))
                {
                    // Outlines with fewer than three points enclose no area and are dropped.
                    if (outline.Count >= 3)
                    {
                        pieces.Add((outline, Clipper.GetBounds(outline)));
                        owned?.Add(owner);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Nearest segment within a radius, found block by block outwards from the point and stopping as soon as
    /// the next ring can't hold a closer one.
    /// </summary>
    private sealed class EdgeGrid
    {
        private const double EdgeCell = 8.0;

        private readonly List<(double X1, double Z1, double X2, double Z2)> edges;
        /// <summary>
        /// Maps a cell pair to the indices of edges whose bounding box covers that cell, so one
        /// long or diagonal edge is listed in many cells.
        /// </summary>
        private readonly Dictionary<(int, int), List<int>> cells = [];

        public EdgeGrid(List<(double X1, double Z1, double X2, double Z2)> edges)
        {
            this.edges = edges;
            for (int index = 0; index < edges.Count; index++)
            {
                (double x1, double z1, double x2, double z2) = edges[index];
                for (int cx = Cell(Math.Min(x1, x2)); cx <= Cell(Math.Max(x1, x2)); cx++)
                {
                    for (int cz = Cell(Math.Min(z1, z2)); cz <= Cell(Math.Max(z1, z2)); cz++)
                    {
                        if (!cells.TryGetValue((cx, cz), out List<int>? list))
                        {
                            cells[(cx, cz)] = list = [];
                        }

                        list.Add(index);
                    }
                }
            }
        }

        /// <summary>
        /// Floor rather than truncation keeps negative coordinates in the right cell: −0.5 maps to
        /// cell −1, not 0.
        /// </summary>
        private static int Cell(double v) => (int)Math.Floor(v / EdgeCell);

        public double Nearest(double x, double z, double reach, out double fx, out double fz)
        {
            int cx = Cell(x);
            int cz = Cell(z);
            // Scans one ring beyond the reach in cells: a reach of 10 gives ceil(1.25) + 1 = 3, so
            // rings 0 to 3.
            int rings = (int)Math.Ceiling(reach / EdgeCell) + 1;
            double best = double.MaxValue;
            // If no edge is found, the out point stays at the query point.
            fx = x;
            fz = z;
            for (int ring = 0; ring <= rings; ring++)
            {
                // Every cell in ring r lies at least (r−1)·8 m from the query along one axis, so
                // once the best distance is within that, no further ring can beat it. Example: a
                // best of 5 m stops before ring 2, whose bound is 8 m.
                if (best <= ((ring - 1) * EdgeCell))
                {
                    break;
                }

                for (int gx = cx - ring; gx <= (cx + ring); gx++)
                {
                    for (int gz = cz - ring; gz <= (cz + ring); gz++)
                    {
                        // Only cells on the ring's border are visited because inner cells were
                        // covered by earlier rings. An edge listed in several cells may be
                        // measured twice, but only a strictly smaller distance replaces the best.
                        if (Math.Max(Math.Abs(gx - cx), Math.Abs(gz - cz)) == ring && this.cells.TryGetValue((gx, gz), out List<int>? list))
                        {
                            foreach (int item in list)
                            {
                                (double ax, double az, double bx, double bz) = edges[item];
                                double distance = RoadNetwork.Distance(x, z, ax, az, bx, bz, out double t);
                                if (!(distance >= best))
                                {
                                    best = distance;
                                    // The t from RoadNetwork.Distance places the closest point
                                    // along the segment, interpolated from a towards b.
                                    fx = ax + ((bx - ax) * t);
                                    fz = az + ((bz - az) * t);
                                }
                            }
                        }
                    }
                }
            }

            // A hit beyond reach reports double.MaxValue, though fx and fz still hold the nearest
            // point found.
            return best <= reach ? best : double.MaxValue;
        }
    }

    /// <summary>
    /// Plain holder: SliverAt and Unlevelled are created with the object, while Here, Road and Walk
    /// stay null until assigned.
    /// </summary>
    private sealed class ChunkTally
    {
        public List<(Paths64, int)> Here;
        public int Slivers;
        public int Failed;
        public int Dropped;
        public double Filled;
        public double Walled;
        public double Kerb;
        public double UnderPlan;
        public double CuttingWalls;
        public bool Paved;
        public Paths64 Road;
        public Paths64 Walk;
        public readonly List<Point2> SliverAt = [];
        public readonly List<Point2> Unlevelled = [];
    }

    private sealed class PlateResult
    {
        public int[] Index;
        public double[] Change;
        public int Count;

        public int Rounds;
        public Func<int, int, bool> Joined;
    }

    private sealed class Field
    {
        public double Ox;
        public double Oz;
        public int Nx;
        public int Nz;
        public float[] Level;
        public int[] Region;
    }

    public sealed class Piece
    {
        public readonly List<Point3> Vertices = [];

        public readonly List<int> Triangles = [];

        public readonly List<Point3> Normals = [];

        /// <summary>
        /// One entry per narrow quad, `(x, z, halfAlong, halfAcross)` in metres on the same grid as
        /// <see cref="Vertices" />.
        /// </summary>
        public readonly List<(float X, float Z, float Along, float Across)> Paint = [];

        public readonly List<(float X, float Z, float Along, float Across)> Marks = [];

        /// <summary>
        /// Keys are integer X, Y and a level, so points shared between polygons reuse one vertex.
        /// </summary>
        private readonly Dictionary<(long, long, int), int> index = [];
        internal void Replace(List<Point3> vertices, List<Point3> normals, List<int> triangles)
        {
            Vertices.Clear();
            Vertices.AddRange(vertices);
            Normals.Clear();
            Normals.AddRange(normals);
            Triangles.Clear();
            Triangles.AddRange(triangles);
            // Clearing the lookup stops later Vertex calls from returning indices into the
            // replaced list.
            index.Clear();
        }

        /// <summary>
        /// Returns the existing vertex for the same point and level, ignoring height, so a later
        /// call with a different height gets the first vertex back. Distinct levels give one point
        /// separate vertices. Integer coordinates are divided by Scale when stored, and Y becomes
        /// the Z axis.
        /// </summary>
        internal int Vertex(Point64 p, float height, int level = 0)
        {
            if (index.TryGetValue((p.X, p.Y, level), out int value))
            {
                return value;
            }

            value = Vertices.Count;
            Vertices.Add(new Point3((float)(p.X / Scale), height, (float)(p.Y / Scale)));
            index[(p.X, p.Y, level)] = value;
            return value;
        }
    }

    /// <summary>
    /// Each surface kind has its own Piece and vertex lookup, so vertices are never shared between
    /// them.
    /// </summary>
    public sealed class ChunkMesh
    {
        public int X;
        public int Z;
        public readonly Piece Asphalt = new();
        public readonly Piece Sidewalk = new();
        public readonly Piece Kerb = new();
        public readonly Piece Wall = new();
        public readonly Piece Under = new();
        public readonly Piece Ground = new();
    }
}
