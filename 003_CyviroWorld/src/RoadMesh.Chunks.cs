/*
 * Builds one mesh per square chunk of the road layer. Road-surface and sidewalk polygons are
 * stored as Clipper2 integer paths multiplied by Scale, and each is paired with its bounding
 * rectangle. Make clips these polygons to the chunk, cuts the sidewalk back, and fills a 2-unit
 * cell grid with triangles whose vertex heights are sampled per point. Before any sampling, Make
 * assigns the shared field here, which Raw reads first. Raw then tries the network surface, then a
 * widening probe around the point, and finally records the point as unlevelled. Add keeps winding
 * consistent and drops degenerate triangles; Short, Holed and Clipped check or redo a
 * triangulation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
namespace Cyviro.World;

public sealed partial class RoadMesh
{
    private readonly List<(Path64, Rect64)> plateAreas = new List<(Path64, Rect64)>();
    private readonly List<(Path64, Rect64)> nearPlates = new List<(Path64, Rect64)>();
    private readonly List<(RoadNetwork.Link, double, double, double, double)> decks = new List<(RoadNetwork.Link, double, double, double, double)>();
    private readonly List<(Path64, Rect64)> deckEnds = new List<(Path64, Rect64)>();
    private readonly List<(Path64, Rect64, int, RoadNetwork.Node, float)> deckJoins = new List<(Path64, Rect64, int, RoadNetwork.Node, float)>();
    public float[] BuildingFeet = Array.Empty<float>();
    private readonly List<Path64> forkIslands = new List<Path64>();
    private readonly HashSet<Path64> ringPieces = new HashSet<Path64>();
    private readonly List<(Path64, Rect64)> gapsAll = new List<(Path64, Rect64)>();
    private readonly ConcurrentDictionary<Path64, bool> between = new ConcurrentDictionary<Path64, bool>();
    public readonly List<ChunkMesh> Grounds = new List<ChunkMesh>();
    private readonly List<(Path64, Rect64, double, double, double, double, double)> islandPlanes = new List<(Path64, Rect64, double, double, double, double, double)>();
    private readonly List<(Path64, Rect64, double, double, double, double[])> goreTops = new List<(Path64, Rect64, double, double, double, double[])>();
    public readonly Piece CentreLines = new Piece();
    public readonly Piece EdgeLines = new Piece();
    private readonly ConcurrentDictionary<RoadNetwork.Link, bool> connectors = new ConcurrentDictionary<RoadNetwork.Link, bool>();
    private readonly Dictionary<RoadNetwork.Link, (bool, bool)> stops = new Dictionary<RoadNetwork.Link, (bool, bool)>();
    public readonly List<Point2> Slivers = new List<Point2>();
    private readonly Dictionary<(int, int), Paths64> roads = new Dictionary<(int, int), Paths64>();
    private readonly Dictionary<(int, int), Paths64> walks = new Dictionary<(int, int), Paths64>();
    private readonly Paths64 rings = new Paths64();
    public readonly List<Point2> Rounded = new List<Point2>();
    public readonly List<Point2> Uncovered = new List<Point2>();
    public readonly List<(Point2, float, bool)> Outline = new List<(Point2, float, bool)>();
    private readonly List<(Path64, Rect64)> gores = new List<(Path64, Rect64)>();
    private readonly List<(Path64, int, bool)> ringOf = new List<(Path64, int, bool)>();
    public readonly List<(Point2, float)> Folds = new List<(Point2, float)>();
    private readonly Dictionary<(int, int), ChunkMesh> groundChunks = new Dictionary<(int, int), ChunkMesh>();
    private readonly Dictionary<(int, int), List<(Piece, int)>[]> surfaceIndex = new Dictionary<(int, int), List<(Piece, int)>[]>();
    private readonly Dictionary<(int, int), List<(Piece, int)>[]> levelIndex = new Dictionary<(int, int), List<(Piece, int)>[]>();
    private readonly List<(Path64 Poly, Rect64 Sq, int)> under = new List<(Path64 Poly, Rect64 Sq, int)>();
    private readonly List<(Path64, Rect64)> cuttings = new List<(Path64, Rect64)>();
    private readonly List<(Path64, Rect64)> openUnder = new List<(Path64, Rect64)>();
    private readonly List<(Path64, Rect64, int)> rampTops = new List<(Path64, Rect64, int)>();
    private readonly List<(Path64, Rect64, int)> tunnelRoofs = new List<(Path64, Rect64, int)>();
    private readonly List<(int, List<(double, double, double, double)>)> cuttingEdges = new List<(int, List<(double, double, double, double)>)>();
    public readonly List<(Point2, float, bool)> Pockets = new List<(Point2, float, bool)>();
    private readonly Dictionary<RoadNetwork.Node, List<(double, double, double, double, int, bool)>> ends = new Dictionary<RoadNetwork.Node, List<(double, double, double, double, int, bool)>>();
    private readonly Dictionary<RoadNetwork.Link, (double, double)?> rampOf = new Dictionary<RoadNetwork.Link, (double, double)?>();
    private readonly List<(Path64, Rect64)> unmarked = new List<(Path64, Rect64)>();
    private readonly List<(Path64, Rect64)> junctionPaving = new List<(Path64, Rect64)>();
    private List<(Path64, Rect64)> shownWalks = new List<(Path64, Rect64)>();
    private readonly List<(double, double, double, double, float, float, double, double)> walkWalls = new List<(double, double, double, double, float, float, double, double)>();
    private readonly List<(Path64, Rect64)> walkSlits = new List<(Path64, Rect64)>();
    private readonly List<int> owners = new List<int>();
    private readonly HashSet<int> apart = new HashSet<int>();
    private readonly List<(Path64, Rect64)> cutAway = new List<(Path64, Rect64)>();
    public readonly List<ChunkMesh> Chunks = new List<ChunkMesh>();
    /// <summary>
    /// The ordinal comparer makes enumeration order depend only on the key characters, not on the
    /// current culture.
    /// </summary>
    public readonly SortedDictionary<string, float> Gates = new SortedDictionary<string, float>(StringComparer.Ordinal);
    /// <summary>
    /// Each entry pairs a polygon in scaled integer coordinates with its bounds, so Within can skip
    /// pieces whose rectangle does not touch a chunk before doing any clipping.
    /// </summary>
    private readonly List<(Path64 Poly, Rect64 Sq)> asphalt = new List<(Path64 Poly, Rect64 Sq)>();
    private readonly List<(Path64 Poly, Rect64 Sq)> sidewalk = new List<(Path64 Poly, Rect64 Sq)>();
    public readonly List<Point2> Unlevelled = new List<Point2>();

    private RoadMesh(RoadNetwork network)
    {
        // Every collection field starts empty through its initialiser, so the network is the only
        // state this constructor sets.
        this.network = network;
    }

    /// <summary>
    /// Takes the world-unit bounds of every asphalt and under piece, using their stored rectangles
    /// rather than the polygons, and pads them by 6 units on each side. With both lists empty the
    /// minimums stay at double.MaxValue and the maximums at double.MinValue, so the returned box is
    /// inverted.
    /// </summary>
    private (double X0, double Z0, double X1, double Z1) Extent()
    {
        double x0 = double.MaxValue;
        double z0 = double.MaxValue;
        double x1 = double.MinValue;
        double z1 = double.MinValue;
        foreach (Rect64 rect in asphalt.ConvertAll((piece) => piece.Sq).Concat(under.ConvertAll((piece) => piece.Sq)))
        {
            x0 = System.Math.Min(x0, rect.left / Scale);
            z0 = System.Math.Min(z0, rect.top / Scale);
            x1 = System.Math.Max(x1, rect.right / Scale);
            z1 = System.Math.Max(z1, rect.bottom / Scale);
        }
        return (x0 - 6.0, z0 - 6.0, x1 + 6.0, z1 + 6.0);
    }

    private static Rect64 Square(double x0, double z0, double x1, double z1)
    {
        // Each world coordinate is multiplied by Scale and rounded to the nearest integer, so
        // squares built from the same world values always line up on the same integer edges.
        return new Rect64((long)System.Math.Round(x0 * Scale), (long)System.Math.Round(z0 * Scale), (long)System.Math.Round(x1 * Scale), (long)System.Math.Round(z1 * Scale));
    }

    private static bool Touch(Rect64 a, Rect64 b)
    {
        // The test uses closed intervals. Rectangles that only share an edge or a corner count as
        // touching, so a piece lying exactly on a chunk border is still clipped into both
        // neighbours.
        return a.left <= b.right && b.left <= a.right && a.top <= b.bottom && !(b.top > a.bottom);
    }

    private static Paths64 Within(List<(Path64 Poly, Rect64 Sq)> pieces, Rect64 square)
    {
        Paths64 paths = new Paths64();
        foreach ((Path64 poly, Rect64 sq) in pieces)
        {
            if (!Touch(sq, square))
            {
                continue;
            }
            // RectClip can return several paths for one piece, so everything is collected first
            // and merged afterwards.
            paths.AddRange(Clipper.RectClip(square, poly));
        }
        if (paths.Count == 0)
        {
            return paths;
        }
        // The NonZero union merges clips from overlapping pieces into one non-overlapping set, so
        // a shared area is not triangulated twice. An empty set returns early without a union.
        return Clipper.Union(paths, FillRule.NonZero);
    }

    private ChunkMesh Make(int cx, int cz)
    {
        double x = (double)cx * Chunk;
        double z = (double)cz * Chunk;
        Rect64 square = Square(x, z, x + Chunk, z + Chunk);
        Paths64 road = Within(asphalt, square);
        Paths64 walk = Within(sidewalk, square);
        if (walk.Count > 0 && road.Count > 0)
        {
            // Removing the asphalt first means sidewalk triangles never lie over road triangles in
            // the same chunk.
            walk = Clipper.Difference(walk, road, FillRule.NonZero);
        }
        if (walk.Count > 0 && cutAway.Count > 0)
        {
            Paths64 cut = Within(cutAway, square);
            if (cut.Count > 0)
            {
                walk = Clipper.Difference(walk, cut, FillRule.NonZero);
            }
        }
        if (walk.Count > 0 && walkSlits.Count > 0)
        {
            Paths64 slits = Within(walkSlits, square);
            if (slits.Count > 0)
            {
                walk = Clipper.Difference(walk, slits, FillRule.NonZero);
            }
        }
        // This reference holds the sidewalk before houses are removed, because Gaps is given that
        // shape rather than the final one.
        Paths64 walkBeforeHouses = walk;
        if (walk.Count > 0 && cutForHouses)
        {
            List<(Path64, Rect64)> houseList = Houses();
            if (houseList.Count > 0)
            {
                Paths64 houses = Within(houseList, square);
                if (houses.Count > 0)
                {
                    walk = Clipper.Difference(walk, houses, FillRule.NonZero);
                }
            }
        }
        // A chunk with no road, no walk and no under piece whose bounds touch it produces no mesh
        // at all.
        if (road.Count == 0 && walk.Count == 0 && !under.Exists((piece) => Touch(piece.Sq, square)))
        {
            return null;
        }
        Paved(cx, cz, road, walk);
        foreach (Path64 path64 in walk)
        {
            if (Thin(path64))
            {
                Rect64 bounds = Clipper.GetBounds(path64);
                // A thin walk ring is reported at the centre of its bounding box, converted back
                // to world units.
                NoteSliver(new Point2((float)((bounds.left + bounds.right) / 2.0 / Scale), (float)((bounds.top + bounds.bottom) / 2.0 / Scale)));
            }
        }
        // The asphalt is clipped to the chunk padded by 6 units on every side, so edges just
        // across the border still reach Kerbs and WalkOn.
        List<(double X0, double Z0, double X1, double Z1)> near = Edges(Within(asphalt, Square(x - 6.0, z - 6.0, x + Chunk + 6.0, z + Chunk + 6.0)), x - 6.0, z - 6.0, x + Chunk + 6.0, z + Chunk + 6.0);
        // here must be set before the cell loop, because Raw consults it whenever it is non-null.
        here = Owned(Square(x - 6.0, z - 6.0, x + Chunk + 6.0, z + Chunk + 6.0));
        ChunkMesh chunkMesh = new ChunkMesh
        {
            X = cx,
            Z = cz
        };
        // When SplitPaving returns null, the whole road in a cell is filled as one shape;
        // otherwise each split set is clipped and filled on its own.
        List<Paths64> split = SplitPaving(road, square);
        // Round(32 / 2) gives 16 cells of 2 units each way, so the grid spans 32 world units from
        // the chunk origin.
        int cells = (int)System.Math.Round(32.0 / 2.0);
        for (int i = 0; i < cells; i++)
        {
            for (int j = 0; j < cells; j++)
            {
                Rect64 cell = Square(x + (double)i * 2.0, z + (double)j * 2.0, x + (double)(i + 1) * 2.0, z + (double)(j + 1) * 2.0);
                if (road.Count > 0)
                {
                    Paths64 part = Clip(cell, road);
                    if (split != null)
                    {
                        foreach (Paths64 item in split)
                        {
                            Fill(chunkMesh.Asphalt, Clip(cell, item), (Point64 p) => Asphalt(p), cell);
                        }
                    }
                    else
                    {
                        Fill(chunkMesh.Asphalt, part, (Point64 p) => Asphalt(p), cell);
                    }
                    // Kerbs always receives the unsplit cell part, together with the whole chunk
                    // road and walk, whichever branch filled the asphalt.
                    Kerbs(chunkMesh.Kerb, chunkMesh.Wall, part, cell, road, walk, near);
                }
                if (walk.Count > 0)
                {
                    Fill(chunkMesh.Sidewalk, Clip(cell, walk), (Point64 p) => WalkOn(p, near), cell);
                }
            }
        }
        Gaps(chunkMesh, square, road, walkBeforeHouses, near);
        MakeWalkWalls(chunkMesh, x, z);
        MakeUnder(chunkMesh, x, z);
        MakeCuttingWalls(chunkMesh, x, z);
        // Normals run only after every fill and the wall and under passes, with the same height
        // functions that placed the vertices.
        Normals(chunkMesh.Asphalt, (Point64 p) => Asphalt(p));
        Normals(chunkMesh.Sidewalk, (Point64 p) => WalkOn(p, near));
        // Only Asphalt, Sidewalk and Under triangles count here, so a chunk holding nothing but
        // kerbs or walls is discarded.
        if (chunkMesh.Asphalt.Triangles.Count + chunkMesh.Sidewalk.Triangles.Count + chunkMesh.Under.Triangles.Count <= 0)
        {
            return null;
        }
        return chunkMesh;
    }

    /// <summary>
    /// Triangulates one clipped cell part and adds every resulting triangle to the piece. An empty
    /// part adds nothing; the triangle lists are taken from the second element of each item
    /// Triangles yields.
    /// </summary>
    private void Fill(Piece piece, Paths64 part, Func<Point64, float> height, Rect64 cell)
    {
        if (part.Count == 0)
        {
            return;
        }
        foreach (var item in Triangles(part, cell, 0))
        {
            Paths64 triangles = item.Item2;
            Add(piece, triangles, height);
        }
    }

    private static Paths64 Clip(Rect64 cell, Paths64 paths)
    {
        Paths64 clipped = Clipper.RectClip(cell, paths);
        foreach (Path64 item in clipped)
        {
            // If any clipped ring has non-positive orientation, the whole set is reunited under
            // NonZero before it is returned. Otherwise the RectClip output is returned unchanged.
            if (!Clipper.IsPositive(item))
            {
                return Clipper.Union(clipped, FillRule.NonZero);
            }
        }
        return clipped;
    }

    /// <summary>
    /// Sums signed ring areas, so rings of opposite orientation subtract from one another.
    /// </summary>
    private static double Net(Paths64 part)
    {
        double sum = 0.0;
        foreach (Path64 item in part)
        {
            sum += Clipper.Area(item);
        }
        return sum;
    }

    private void Add(Piece piece, Paths64 triangles, Func<Point64, float> height)
    {
        foreach (Path64 item in triangles)
        {
            // Anything that is not exactly three points is counted in dropped and skipped.
            if (item.Count != 3)
            {
                dropped++;
                continue;
            }
            Point64 point = item[0];
            Point64 point2 = item[1];
            Point64 point3 = item[2];
            // cross is twice the signed triangle area in scaled units. For (0,0), (20,0), (0,10)
            // it is 20·10 − 0·0 = 200, which is just large enough to keep; any smaller magnitude
            // is dropped as degenerate.
            double cross = (double)(point2.X - point.X) * (double)(point3.Y - point.Y) - (double)(point2.Y - point.Y) * (double)(point3.X - point.X);
            if (System.Math.Abs(cross) < 200.0)
            {
                dropped++;
                continue;
            }
            // A positive cross swaps the last two vertices, so every stored triangle has the same
            // winding. The example above becomes (0,0), (0,10), (20,0).
            if (cross > 0.0)
            {
                Point64 swap = point3;
                point3 = point2;
                point2 = swap;
            }
            int first = piece.Vertex(point, height(point));
            int second = piece.Vertex(point2, height(point2));
            int third = piece.Vertex(point3, height(point3));
            piece.Triangles.Add(first);
            piece.Triangles.Add(second);
            piece.Triangles.Add(third);
        }
    }

    /// <summary>
    /// Returns true when a triangulation does not cover its part. That happens if any entry is not
    /// a triangle, if the same triangle appears twice, or if the total areas differ by more than
    /// 100 squared scaled units.
    /// </summary>
    private static bool Short(Paths64 part, Paths64 triangles)
    {
        double partArea = 0.0;
        double triangleArea = 0.0;
        HashSet<(long, long, long, long, long, long)> seen = new HashSet<(long, long, long, long, long, long)>();
        bool holed = Holed(part);
        foreach (Path64 ring in part)
        {
            // For a holed part the signed areas are summed so holes subtract; otherwise absolute
            // areas are summed, which treats every ring as solid.
            partArea += (holed ? Clipper.Area(ring) : System.Math.Abs(Clipper.Area(ring)));
        }
        foreach (Path64 triangle in triangles)
        {
            triangleArea += System.Math.Abs(Clipper.Area(triangle));
            if (triangle.Count != 3)
            {
                return true;
            }
            // Sorting the vertices by X and then Y gives a key that is the same for any order of
            // one triangle's corners, so duplicates are caught however they are wound.
            List<Point64> sorted = new List<Point64>(triangle);
            sorted.Sort((p, q) => (p.X != q.X) ? p.X.CompareTo(q.X) : p.Y.CompareTo(q.Y));
            if (!seen.Add((sorted[0].X, sorted[0].Y, sorted[1].X, sorted[1].Y, sorted[2].X, sorted[2].Y)))
            {
                return true;
            }
        }
        // For example, a 100×100 part has area 10000; triangles totalling 9850 differ by 150, more
        // than 100, so the result is short.
        return System.Math.Abs(System.Math.Abs(partArea) - triangleArea) > 100.0;
    }

    /// <summary>
    /// Reports a hole when the first vertex of any ring lies strictly inside another ring. Only
    /// that one vertex is tested, a vertex on a boundary does not count, and fewer than two rings
    /// never qualify.
    /// </summary>
    private static bool Holed(Paths64 part)
    {
        if (part.Count < 2)
        {
            return false;
        }
        for (int i = 0; i < part.Count; i++)
        {
            for (int j = 0; j < part.Count; j++)
            {
                if (i != j && part[i].Count > 0 && Clipper.PointInPolygon(part[i][0], part[j]) == PointInPolygonResult.IsInside)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Triangulates each ring on its own with Polygon.Triangulate in world units, then rounds the
    /// corners back to scaled integers.
    /// </summary>
    private static Paths64 Clipped(Paths64 part)
    {
        Paths64 result = new Paths64();
        foreach (Path64 ring in part)
        {
            double area = Clipper.Area(ring);
            // Rings with less than 1 squared scaled unit of area are skipped.
            if (System.Math.Abs(area) < 1.0)
            {
                continue;
            }
            List<Point2> points = new List<Point2>(ring.Count);
            foreach (Point64 point in ring)
            {
                points.Add(new Point2((float)(point.X / Scale), (float)(point.Y / Scale)));
            }
            // Negative rings are reversed, so every ring reaches the triangulator with positive
            // orientation.
            if (area < 0.0)
            {
                points.Reverse();
            }
            int[] indices = Polygon.Triangulate(points);
            // Indices are read in threes, and any trailing one or two are ignored.
            for (int i = 0; i + 2 < indices.Length; i += 3)
            {
                Path64 path = new Path64(3);
                for (int j = 0; j < 3; j++)
                {
                    path.Add(new Point64((long)System.Math.Round(points[indices[i + j]].X * Scale), (long)System.Math.Round(points[indices[i + j]].Z * Scale)));
                }
                result.Add(path);
            }
        }
        return result;
    }

    private float Asphalt(Point64 p)
    {
        return Solved(p);
    }

    private float Raw(Point64 p)
    {
        float height;
        // A height taken from the owned area set up in Make wins over the network surface.
        if (here != null && OwnedHeight(p, out height))
        {
            return height;
        }
        if (network.Surface(p.X / Scale, p.Y / Scale, out height) || Nearest(p, out height))
        {
            return height;
        }
        // When no height can be found, the point is recorded and 0 is used, so the mesh is still
        // built.
        Unlevel(new Point2((float)(p.X / Scale), (float)(p.Y / Scale)));
        return 0f;
    }

    private bool Nearest(Point64 p, out float height)
    {
        height = 0f;
        // The probe distance doubles through 0.1, 0.2 … 25.6, which is nine rings of four axis
        // probes (36 in all). They are tried in the order +x, −x, +z, −z, and the first hit
        // returns; 51.2 exceeds the 40-unit limit.
        for (double step = 0.1; step <= 40.0; step *= 2.0)
        {
            (double, double)[] offsets = new (double, double)[4]
            {
                (step, 0.0),
                (0.0 - step, 0.0),
                (0.0, step),
                (0.0, 0.0 - step)
            };
            foreach ((double dx, double dz) in offsets)
            {
                if (network.Surface(p.X / Scale + dx, p.Y / Scale + dz, out height))
                {
                    return true;
                }
            }
        }
        return false;
    }

    public static bool PlainStreets = true;

    /// <summary>
    /// Leaves one processor free, but never drops below one thread on a single-core machine.
    /// </summary>
    public static int Threads = System.Math.Max(1, Environment.ProcessorCount - 1);

    /// <summary>
    /// Thirteen integer offsets: the centre, the four axis neighbours at distance 1 and at distance
    /// 2, and the four diagonals.
    /// </summary>
    private static readonly (int, int)[] Stencil = new (int, int)[]
    {
        (0, 0),
        (1, 0),
        (-1, 0),
        (0, 1),
        (0, -1),
        (2, 0),
        (-2, 0),
        (0, 2),
        (0, -2),
        (1, 1),
        (1, -1),
        (-1, 1),
        (-1, -1)
    };

    private static readonly float[] Shares = new float[] { 0.02f, 0.33f, 0.67f, 0.86f };
}
