/*
 * Builds Unity meshes from collected vertex data and answers spatial questions about the arena's
 * roads: whether a ground point is on sidewalk or asphalt, how high a junction plate is under a
 * point, whether another roadway covers a point, and where a sidewalk's paved tops lie. Every
 * query class files its triangles or quads under grid cells (2-unit cells per 32-unit chunk,
 * 8-unit world cells, or 96 angular bins around a junction centre), so each query only tests the
 * shapes filed under its own cell or bin. RoadwayCover and SidewalkSet fill their cells as
 * geometry is added, while ModelWalks and JunctionPlate fill theirs on the first query and then
 * keep them. RoadwayCover depends on JunctionPlate.LevelAt for the junction parts of its checks.
 * The remaining classes here are plain records of walls, roofs and arms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyviro.World;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cyviro
{
    public static partial class ArenaWorld
    {
        private sealed partial class MeshData
        {
            /// <summary>
            /// Produces either a smooth mesh that keeps shared vertices or, by default, a faceted
            /// one where every triangle corner gets its own vertex copy. UInt32 indices lift the
            /// 65535-vertex limit of 16-bit indices, which the faceted path reaches quickly because
            /// it makes three vertices per triangle.
            /// </summary>
            public Mesh Build(string name, bool smooth = false)
            {
                var mesh = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
                if (smooth)
                {
                    // Vertices and UVs go in as stored, so the submesh index lists refer to them
                    // directly.
                    mesh.SetVertices(Vertices);
                    // Supplied normals are used only when there is exactly one per vertex;
                    // otherwise they are recalculated below.
                    if (Normals.Count == Vertices.Count) mesh.SetNormals(Normals);
                    // Channel 1 is written whenever channel 0 is, while channels 2 and 3 are each
                    // optional.
                    if (uv0 != null)
                    {
                        mesh.SetUVs(0, uv0);
                        mesh.SetUVs(1, uv1);
                        if (uv2 != null) mesh.SetUVs(2, uv2);
                        if (uv3 != null) mesh.SetUVs(3, uv3);
                    }
                    mesh.subMeshCount = submeshes.Length;
                    // Passing false skips the per-submesh bounds calculation; bounds are
                    // recalculated once after all submeshes are set.
                    for (var m = 0; m < submeshes.Length; m++) mesh.SetTriangles(submeshes[m], m, false);
                    if (Normals.Count != Vertices.Count)
                    {
                        mesh.RecalculateNormals();
                        // With ShareNormals set, the recalculated normals are passed through
                        // Shared and written back.
                        if (ShareNormals) mesh.SetNormals(Shared(mesh.normals));
                    }
                    mesh.RecalculateBounds();
                    return mesh;
                }
                // Each index in each submesh becomes a fresh vertex copied with its UVs, so a
                // submesh of 6 indices adds 6 new vertices and no two triangles share one.
                var vertices = new List<Vector3>();
                var topCoat = uv0 != null ? new List<Vector4>() : null;
                var seam = uv1 != null ? new List<Vector4>() : null;
                var grit = uv2 != null ? new List<Vector4>() : null;
                var glue = uv3 != null ? new List<Vector4>() : null;
                var triangles = new List<int>[submeshes.Length];
                for (var m = 0; m < submeshes.Length; m++)
                {
                    triangles[m] = new List<int>(submeshes[m].Count);
                    foreach (var source in submeshes[m])
                    {
                        // The new index is the slot the copy is about to take, which keeps the
                        // triangle list and the vertex lists aligned.
                        triangles[m].Add(vertices.Count);
                        vertices.Add(Vertices[source]);
                        topCoat?.Add(uv0[source]);
                        seam?.Add(uv1[source]);
                        grit?.Add(uv2[source]);
                        glue?.Add(uv3[source]);
                    }
                }
                mesh.SetVertices(vertices);
                if (topCoat != null)
                {
                    mesh.SetUVs(0, topCoat);
                    mesh.SetUVs(1, seam);
                    if (grit != null) mesh.SetUVs(2, grit);
                    if (glue != null) mesh.SetUVs(3, glue);
                }
                mesh.subMeshCount = submeshes.Length;
                for (var m = 0; m < submeshes.Length; m++) mesh.SetTriangles(triangles[m], m, false);
                // Normals is ignored on this path; because no vertex is shared, each face gets one
                // flat normal.
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                return mesh;
            }
        }

        /// <summary>
        /// Answers whether a ground point lies on the sidewalk or asphalt triangles of the road
        /// chunks, using a per-chunk grid of triangle lists that is filled on demand.
        /// </summary>
        public sealed class ModelWalks
        {
            /// <summary>
            /// A 32-unit chunk is split into 16 by 16 cells of 2 units; Covers and Index both
            /// depend on these sizes agreeing.
            /// </summary>
            private const int Cells = 16;
            private readonly Dictionary<(int, int), RoadMesh.ChunkMesh> chunks = new Dictionary<(int, int), RoadMesh.ChunkMesh>();
            /// <summary>
            /// Keyed by chunk X, chunk Z and whether the sidewalk (true) or the asphalt (false)
            /// piece is filed; each entry is built on its first query and then kept.
            /// </summary>
            private readonly Dictionary<(int, int, bool), List<int>[]> buckets = new Dictionary<(int, int, bool), List<int>[]>();
            public ModelWalks(RoadMesh roads)
            {
                // A later chunk with the same X and Z replaces an earlier one.
                foreach (var chunk in roads.Chunks) chunks[(chunk.X, chunk.Z)] = chunk;
            }

            public bool OnSidewalk(float x, float z) => Covers(x, z, true);
            public bool OnAsphalt(float x, float z) => Covers(x, z, false);

            public bool Stands(Vector3 foot, float reach)
            {
                // A foot stands only if it is on sidewalk and none of eight probes, set 45 degrees
                // apart on a circle of radius reach, lands on asphalt; with reach 0.5 at (10, 10)
                // the probes include (10.5, 10) and about (10.35, 10.35).
                if (!OnSidewalk(foot.x, foot.z)) return false;
                for (var k = 0; k < 8; k++)
                {
                    var heading = k * Mathf.PI / 4f;
                    if (OnAsphalt(foot.x + reach * Mathf.Cos(heading), foot.z + reach * Mathf.Sin(heading))) return false;
                }
                return true;
            }

            private bool Covers(float x, float z, bool walk)
            {
                // Flooring rounds toward negative infinity, so x = -0.1 falls in chunk -1, not 0.
                var cx = Mathf.FloorToInt(x / 32f);
                var cz = Mathf.FloorToInt(z / 32f);
                // Points over no chunk count as uncovered.
                if (!chunks.TryGetValue((cx, cz), out var chunk)) return false;
                var piece = walk ? chunk.Sidewalk : chunk.Asphalt;
                if (!buckets.TryGetValue((cx, cz, walk), out var bins)) buckets[(cx, cz, walk)] = bins = Bucket(piece, cx, cz);
                var cell = bins[Index(x, cx) * Cells + Index(z, cz)];
                // A null cell means no triangle's bounds reached it.
                if (cell == null) return false;
                foreach (var first in cell) if (Inside(piece, first, x, z)) return true;
                return false;
            }

            /// <summary>
            /// Maps a coordinate to its 2-unit cell in the chunk, clamped to 0..15; for chunk 1, x
            /// = 37.5 gives floor(5.5 / 2) = 2. The clamp sends corners lying outside the chunk's
            /// square into its border cells.
            /// </summary>
            private static int Index(float at, int chunk) => Mathf.Clamp(Mathf.FloorToInt((at - chunk * 32f) / 2f), 0, Cells - 1);

            /// Every triangle the cells it covers -- so a question is never measured against the
            /// whole chunk.
            private static List<int>[] Bucket(RoadMesh.Piece piece, int cx, int cz)
            {
                // Triangles are stored by the offset of their first index in piece.Triangles and
                // filed in every cell their bounding box overlaps; corner X values 3, 7 and 5 in
                // chunk 0 give columns 1 to 3. Cells no triangle reaches stay null.
                var bins = new List<int>[Cells * Cells];
                var points = piece.Vertices;
                // The bound t + 2 leaves out any trailing partial triangle.
                for (var t = 0; t + 2 < piece.Triangles.Count; t += 3)
                {
                    var a = points[piece.Triangles[t]];
                    var b = points[piece.Triangles[t + 1]];
                    var c = points[piece.Triangles[t + 2]];
                    for (var i = Index(Mathf.Min(a.X, Mathf.Min(b.X, c.X)), cx); i <= Index(Mathf.Max(a.X, Mathf.Max(b.X, c.X)), cx); i++)
                    for (var j = Index(Mathf.Min(a.Z, Mathf.Min(b.Z, c.Z)), cz); j <= Index(Mathf.Max(a.Z, Mathf.Max(b.Z, c.Z)), cz); j++)
                    {
                        var cell = bins[i * Cells + j];
                        if (cell == null) bins[i * Cells + j] = cell = new List<int>();
                        cell.Add(t);
                    }
                }
                return bins;
            }

            private static bool Inside(RoadMesh.Piece piece, int first, float x, float z)
            {
                var points = piece.Vertices;
                var a = points[piece.Triangles[first]];
                var b = points[piece.Triangles[first + 1]];
                var c = points[piece.Triangles[first + 2]];
                // Edge functions of the point against each edge in the XZ plane. The point is
                // inside when all three share a sign, which accepts either winding, and the 1e-6
                // slack lets points on an edge count as inside.
                var d1 = (b.X - a.X) * (z - a.Z) - (b.Z - a.Z) * (x - a.X);
                var d2 = (c.X - b.X) * (z - b.Z) - (c.Z - b.Z) * (x - b.X);
                var d3 = (a.X - c.X) * (z - c.Z) - (a.Z - c.Z) * (x - c.X);
                return (d1 >= -1e-6f && d2 >= -1e-6f && d3 >= -1e-6f) || (d1 <= 1e-6f && d2 <= 1e-6f && d3 <= 1e-6f);
            }
        }

        /// <summary>
        /// Holds a junction's triangulated surface, whose indices address the outline points first
        /// and the inner points after them, and finds heights over it through angular bins around
        /// the centre.
        /// </summary>
        public sealed class JunctionPlate
        {
            public Vector3 Centre;
            public int[] Triangles;
            public int Rings;
            /// <summary>
            /// RoadwayCover pairs Roads[k] with Outline[k], taking that outline point as where the
            /// road meets this plate.
            /// </summary>
            public readonly List<Vector3> Outline = new List<Vector3>();
            public readonly List<Vector3> Feet = new List<Vector3>();
            public readonly List<bool> Aproned = new List<bool>();
            public readonly List<ArenaRoad> Roads = new List<ArenaRoad>();
            public readonly List<Vector3> Inside = new List<Vector3>();
            /// <summary>
            /// Built on the first LevelAt and never rebuilt, so Triangles, Outline and Inside must
            /// be complete before any height is asked.
            /// </summary>
            private List<int>[] bins;
            /// <summary>
            /// Each bin spans 2π/96 radians, or 3.75 degrees.
            /// </summary>
            private const int Bins = 96;

            /// <summary>
            /// An index equal to Outline.Count addresses Inside[0].
            /// </summary>
            public Vector3 Point(int index) => index < Outline.Count ? Outline[index] : Inside[index - Outline.Count];

            /// <summary>The plate's own level, at its centre.</summary>
            public float Y => Centre.y;

            /// <summary>The bearing of a point, from <see cref="Outline"/>[0]'s.</summary>
            public float Bearing(Vector3 point)
            {
                // The angle is measured in the XZ plane from the Outline[0] direction around
                // Centre, as atan2 of cross and dot, then shifted from (-π, π] into [0, 2π); a
                // point on the Outline[0] ray, or at Centre itself, gets 0.
                var along = Outline[0] - Centre;
                var across = point - Centre;
                var angle = Mathf.Atan2(along.x * across.z - along.z * across.x, along.x * across.x + along.z * across.z);
                return angle < 0f ? angle + Mathf.PI * 2f : angle;
            }

            public float? LevelAt(float x, float z)
            {
                if (bins == null) Index();
                // A query bearing of π gives bin 48, and the loop then tries bins 47, 48 and 49;
                // the modulo turns bin -1 into 95, and the neighbouring bins catch points near a
                // bin edge.
                var bin = Mathf.Clamp((int)(Bearing(new Vector3(x, 0f, z)) / (Mathf.PI * 2f) * Bins), 0, Bins - 1);
                for (var k = -1; k <= 1; k++)
                foreach (var first in bins[(bin + k + Bins) % Bins])
                {
                    var a = Point(Triangles[first]); var b = Point(Triangles[first + 1]); var c = Point(Triangles[first + 2]);
                    // Barycentric weights in XZ; near-degenerate triangles are skipped so the
                    // division below never uses an almost-zero determinant.
                    var det = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
                    if (Mathf.Abs(det) < 1e-6f) continue;
                    var u = ((b.z - c.z) * (x - c.x) + (c.x - b.x) * (z - c.z)) / det;
                    var v = ((c.z - a.z) * (x - c.x) + (a.x - c.x) * (z - c.z)) / det;
                    var w = 1f - u - v;
                    // The first triangle that holds the point within 1e-4 slack wins, and its
                    // height is blended from the three corners' y values.
                    if (u >= -1e-4f && v >= -1e-4f && w >= -1e-4f) return u * a.y + v * b.y + w * c.y;
                }
                // Null means no triangle filed near this bearing holds the point, for example when
                // the point lies beyond the plate.
                return null;
            }

            /// <summary>
            /// The level cut for lookup, each triangle cut to the arc of the plate it stands over.
            /// </summary>
            private void Index()
            {
                // Each triangle is listed in every bin from the smallest to the largest bearing of
                // its corners.
                bins = new List<int>[Bins];
                for (var k = 0; k < Bins; k++) bins[k] = new List<int>();
                for (var t = 0; t + 2 < Triangles.Length; t += 3)
                {
                    var lo = float.MaxValue;
                    var hi = float.MinValue;
                    var bearings = new List<float>(3);
                    for (var c = 0; c < 3; c++)
                    {
                        var point = Point(Triangles[t + c]);
                        // Corners whose Flat offset from Centre is near zero have no usable
                        // bearing and are left out, so a fan triangle is filed by its rim corners
                        // alone, and a triangle with no other corner is never filed.
                        if (Flat(point - Centre).sqrMagnitude > 1e-6f) bearings.Add(Bearing(point));
                    }
                    foreach (var b in bearings) { lo = Mathf.Min(lo, b); hi = Mathf.Max(hi, b); }
                    if (bearings.Count == 0) continue;
                    var wraps = hi - lo > Mathf.PI;   // a triangle the seam cuts: bin it over the wrap
                    // Bearings 0.1 and 6.2 span more than π, so with low 1 and high 94 the
                    // triangle goes into bins 94 to 95 and 0 to 1 rather than 1 to 94; bearings
                    // 1.0 and 1.5 give bins 15 to 22.
                    var low = (int)(lo / (Mathf.PI * 2f) * Bins);
                    var high = (int)(hi / (Mathf.PI * 2f) * Bins);
                    if (wraps) for (var b = high; b < Bins; b++) bins[b].Add(t);
                    // The clamp covers a bearing that scales to exactly 96.
                    for (var b = wraps ? 0 : low; b <= (wraps ? low : high); b++) bins[Mathf.Clamp(b, 0, Bins - 1)].Add(t);
                }
            }
        }

        private sealed class Arm
        {
            public int Surface;
            public int Section;
            public int Way;
            public float Along, Most, Half, Cut;
            public Vector3 Out;
            public Vector3 Left;
            public Vector3 Right;
            public Vector3 LeftFoot;
            public Vector3 RightFoot;
            public List<Vector3> Across;
            public float Angle;
            public float Fade;
            public int First;
            public int Last;
        }

        /// <summary>
        /// Records which rows and bays of one wall of one building a projection occupies.
        /// </summary>
        public sealed class WallProjection
        {
            public readonly int Building;
            public readonly int Wall;
            public readonly Projection Kind;
            public readonly int FirstRow;
            public readonly int LastRow;
            /// <summary>
            /// Each run covers bays First to First + Length - 1 on every row from FirstRow to
            /// LastRow inclusive.
            /// </summary>
            public readonly List<(int First, int Length)> Runs = new List<(int, int)>();

            public readonly List<int> Balconies = new List<int>();
            public readonly List<int> Guards = new List<int>();

            public WallProjection(int building, int wall, Projection kind, int firstRow, int lastRow)
            {
                Building = building;
                Wall = wall;
                Kind = kind;
                FirstRow = firstRow;
                LastRow = lastRow;
            }

            /// <summary>
            /// Whether this part covers a bay of a row.
            /// </summary>
            public bool Covers(int row, int bay)
            {
                // For balcony and slab kinds only the row matters: it must appear in Balconies or
                // Guards, and both the bay and the row range are ignored.
                if (Kind == Projection.Balconies || Kind == Projection.Slabs) return Balconies.Contains(row) || Guards.Contains(row);
                if (row < FirstRow || row > LastRow) return false;
                // A run (2, 3) covers bays 2, 3 and 4; with no runs nothing is covered.
                foreach (var run in Runs) if (bay >= run.First && bay < run.First + run.Length) return true;
                return false;
            }
        }

        public sealed class RoofPlan
        {
            public RoofStyle Style;
            public float Surface;
            public float Pitch, EavesHeight, BreakHeight, PeakHeight;
            public List<Point2> Eaves, Break, Peak;
            public float[] Slopes;
        }

        /// <summary>
        /// Files a sidewalk's paved top quads under the same 8-unit cells RoadwayCover uses, next
        /// to public lists it holds without reading them itself.
        /// </summary>
        private sealed class SidewalkSet
        {
            public float Width;
            public List<Curb> Curbs;
            public RoadwayCover Cover;

            /// Every top paved here, bucketed over the cells it covers.
            private readonly Dictionary<(int, int), List<(Vector3 A, Vector3 B, Vector3 C, Vector3 D)>> tops
                = new Dictionary<(int, int), List<(Vector3, Vector3, Vector3, Vector3)>>();

            public void AddTop(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
            {
                // A quad is filed in every cell its XZ bounding box touches, so a lookup needs
                // only the point's own cell.
                var minX = Mathf.Min(Mathf.Min(a.x, b.x), Mathf.Min(c.x, d.x));
                var maxX = Mathf.Max(Mathf.Max(a.x, b.x), Mathf.Max(c.x, d.x));
                var minZ = Mathf.Min(Mathf.Min(a.z, b.z), Mathf.Min(c.z, d.z));
                var maxZ = Mathf.Max(Mathf.Max(a.z, b.z), Mathf.Max(c.z, d.z));
                foreach (var cell in RoadwayCover.Cells(minX, maxX, minZ, maxZ))
                {
                    if (!tops.TryGetValue(cell, out var list)) tops[cell] = list = new List<(Vector3, Vector3, Vector3, Vector3)>();
                    list.Add((a, b, c, d));
                }
            }

            /// <summary>
            /// The lowest top this sidewalk paved under a point, where one was paved there.
            /// </summary>
            public float? TopAt(Vector3 point)
            {
                float? best = null;
                // Only the point's cell is searched; since AddTop filed each quad under every cell
                // of its bounds, that cell holds every candidate.
                if (!tops.TryGetValue(RoadwayCover.CellOf(point), out var list)) return null;
                foreach (var top in list)
                {
                    // Each quad is tried as triangles ABC and ACD, so A and C must be opposite
                    // corners; ACD is consulted only when ABC gives no height.
                    var dXZ = RoadwayCover.Height(point, top.A, top.B, top.C);
                    var height = dXZ ?? RoadwayCover.Height(point, top.A, top.C, top.D);
                    // Where quads overlap, the lowest height wins.
                    if (height.HasValue && (!best.HasValue || height.Value < best.Value)) best = height;
                }
                return best;
            }

            /// <summary>
            /// Whether this sidewalk paved a top anywhere near the point.
            /// </summary>
            public bool NearTop(Vector3 point) => tops.ContainsKey(RoadwayCover.CellOf(point));

            /// <summary>Whether the point is over one of this sidewalk's own tops.</summary>
            public bool Walks(Vector3 point)
            {
                // Unlike TopAt this ignores height: any quad holding the point in plan counts.
                if (!tops.TryGetValue(RoadwayCover.CellOf(point), out var list)) return false;
                foreach (var top in list)
                    if (RoadwayCover.Inside(point, top.A, top.B, top.C) || RoadwayCover.Inside(point, top.A, top.C, top.D)) return true;
                return false;
            }

            public readonly List<List<(Vector3 End, Vector3 Side, Vector3 Top, Vector3 ArmEnd, float Yaw)>> Strips
                = new List<List<(Vector3, Vector3, Vector3, Vector3, float)>>();

            public readonly List<List<(Vector3 A, Vector3 B)>> Normals
                = new List<List<(Vector3, Vector3)>>();

            public readonly Dictionary<StreetSurface, (bool[] First, bool[] Last)> Walked
                = new Dictionary<StreetSurface, (bool[], bool[])>();

            public readonly HashSet<(JunctionPlate Plate, int Index)> Corners
                = new HashSet<(JunctionPlate, int)>();

            public readonly List<List<Vector3>> Bounds = new List<List<Vector3>>();
        }

        private sealed partial class RoadwayCover
        {
            /// <summary>
            /// World cells are 8 units square; SidewalkSet shares them through Cells and CellOf.
            /// </summary>
            private const float Cell = 8f;

            /// <summary>How far apart two roadway surfaces' own heights can be before neither is
            /// beside the point.</summary>
            private const float Apart = 2.5f;

            /// <summary>
            /// Horizontal radius around an outline point inside which a road counts as ending
            /// there; Joined and EndsOn compare squared distances against it.
            /// </summary>
            private const float ArmReach = 6f;

            /// <summary>
            /// Maps each road to every plate outline point where it ends.
            /// </summary>
            private readonly Dictionary<ArenaRoad, List<(JunctionPlate Plate, Vector3 End)>> ends
                = new Dictionary<ArenaRoad, List<(JunctionPlate, Vector3)>>();

            /// <summary>
            /// Grounded quads of each road surface, filed under every cell their XZ bounds touch
            /// and tagged with their road.
            /// </summary>
            private readonly Dictionary<(int, int), List<(Vector3 A, Vector3 B, Vector3 C, Vector3 D, ArenaRoad Road)>> stretches
                = new Dictionary<(int, int), List<(Vector3, Vector3, Vector3, Vector3, ArenaRoad)>>();

            private readonly Dictionary<(int, int), List<JunctionPlate>> plates = new Dictionary<(int, int), List<JunctionPlate>>();

            public RoadwayCover(List<StreetSurface> surfaces, List<JunctionPlate> junctions)
            {
                foreach (var surface in surfaces)
                {
                    // A row pair is skipped unless both rows are on the ground, so stretches off
                    // the ground are never filed.
                    var columns = surface.Columns;
                    for (var row = 0; row + 1 < surface.Path.Count; row++)
                    {
                        if (!surface.OnGround[row] || !surface.OnGround[row + 1]) continue;
                        // Columns 1 and columns - 2 are used instead of the outermost columns; the
                        // corners run a to b along one row and c to d back along the next, so
                        // splitting along a to c gives two triangles.
                        var a = surface.At(row, 1);
                        var b = surface.At(row, columns - 2);
                        var c = surface.At(row + 1, columns - 2);
                        var d = surface.At(row + 1, 1);
                        foreach (var cell in Cells(
                            Mathf.Min(Mathf.Min(a.x, b.x), Mathf.Min(c.x, d.x)),
                            Mathf.Max(Mathf.Max(a.x, b.x), Mathf.Max(c.x, d.x)),
                            Mathf.Min(Mathf.Min(a.z, b.z), Mathf.Min(c.z, d.z)),
                            Mathf.Max(Mathf.Max(a.z, b.z), Mathf.Max(c.z, d.z))))
                        {
                            if (!stretches.TryGetValue(cell, out var list)) stretches[cell] = list = new List<(Vector3, Vector3, Vector3, Vector3, ArenaRoad)>();
                            list.Add((a, b, c, d, surface.Road));
                        }
                    }
                }
                foreach (var plate in junctions)
                {
                    // Roads and Outline are walked together, stopping at the shorter list; null
                    // road slots are skipped.
                    for (var k = 0; k < plate.Roads.Count && k < plate.Outline.Count; k++)
                    {
                        var road = plate.Roads[k];
                        if (road == null) continue;
                        if (!ends.TryGetValue(road, out var list)) ends[road] = list = new List<(JunctionPlate, Vector3)>();
                        list.Add((plate, plate.Outline[k]));
                    }
                    // The outline's own bounds.
                    var minX = float.MaxValue; var maxX = float.MinValue; var minZ = float.MaxValue; var maxZ = float.MinValue;
                    // Only outline points set a plate's bounds.
                    foreach (var point in plate.Outline) { minX = Mathf.Min(minX, point.x); maxX = Mathf.Max(maxX, point.x); minZ = Mathf.Min(minZ, point.z); maxZ = Mathf.Max(maxZ, point.z); }
                    foreach (var cell in Cells(minX, maxX, minZ, maxZ))
                    {
                        if (!plates.TryGetValue(cell, out var list)) plates[cell] = list = new List<JunctionPlate>();
                        list.Add(plate);
                    }
                }
            }

            public static IEnumerable<(int, int)> Cells(float minX, float maxX, float minZ, float maxZ)
            {
                // Yields every cell from the floor of the minimum to the floor of the maximum
                // inclusive; x from -1 to 9 gives cells -1, 0 and 1.
                for (var x = Mathf.FloorToInt(minX / Cell); x <= Mathf.FloorToInt(maxX / Cell); x++)
                for (var z = Mathf.FloorToInt(minZ / Cell); z <= Mathf.FloorToInt(maxZ / Cell); z++) yield return (x, z);
            }

            public static (int, int) CellOf(Vector3 point) => (Mathf.FloorToInt(point.x / Cell), Mathf.FloorToInt(point.z / Cell));

            /// <summary>
            /// Whether some other roadway's own surface covers this point at about the same height
            /// this one does.
            /// </summary>
            public bool Covers(Vector3 point, ArenaRoad road, JunctionPlate own)
            {
                // Only the point's cell is searched, and it holds every stretch or plate whose
                // bounds reach it.
                var cell = CellOf(point);
                if (stretches.TryGetValue(cell, out var list))
                    foreach (var stretch in list)
                    {
                        var other = stretch.Road;
                        // The road's own stretches, and those of roads meeting it at a shared
                        // junction near the point, are ignored so that meeting surfaces are not
                        // reported as covering each other.
                        if (other == road || Joined(other, road, own, point)) continue;
                        var dXZ = Height(point, stretch.A, stretch.B, stretch.C);
                        float? height = dXZ ?? Height(point, stretch.A, stretch.C, stretch.D);
                        // A stretch counts only within 2.5 units of the point's height, so a
                        // surface passing well above or below does not cover it.
                        if (height.HasValue && Mathf.Abs(height.Value - point.y) < Apart) return true;
                    }
                if (plates.TryGetValue(cell, out var fans))
                    foreach (var plate in fans)
                    {
                        // The caller's own plate, and any plate this road ends on within ArmReach
                        // of the point, are skipped.
                        if (plate == own || EndsOn(road, plate, point)) continue;
                        var level = plate.LevelAt(point.x, point.z);
                        if (level.HasValue && Mathf.Abs(level.Value - point.y) < Apart) return true;
                    }
                return false;
            }

            private bool Joined(ArenaRoad other, ArenaRoad road, JunctionPlate own, Vector3 point)
            {
                // Other counts as joined when one of its ends lies within 6 units of the point
                // horizontally, on a plate that is either own or one where road itself ends near
                // the point.
                if (!ends.TryGetValue(other, out var list)) return false;
                foreach (var candidate in list)
                {
                    if (Flat(candidate.End - point).sqrMagnitude >= ArmReach * ArmReach) continue;
                    if (candidate.Plate == own || EndsOn(road, candidate.Plate, point)) return true;
                }
                return false;
            }

            private bool EndsOn(ArenaRoad road, JunctionPlate plate, Vector3 point)
            {
                // The null check comes first because Dictionary throws on a null key; a null road
                // never ends on a plate.
                if (road == null || !ends.TryGetValue(road, out var list)) return false;
                foreach (var entry in list)
                {
                    if (entry.Plate != plate) continue;
                    if (Flat(entry.End - point).sqrMagnitude < ArmReach * ArmReach) return true;
                }
                return false;
            }

            /// <returns>Whether any stretch or junction is bucketed in the point's cell.</returns>
            public bool Near(Vector3 point)
            {
                var cell = CellOf(point);
                // Only bucket presence is checked, with no geometry, so a point in a cell merely
                // touched by some bounds still counts as near.
                return stretches.ContainsKey(cell) || plates.ContainsKey(cell);
            }

            /// <returns>Whether any road's own asphalt covers this point.</returns>
            public bool Paved(Vector3 point)
            {
                var cell = CellOf(point);
                if (stretches.TryGetValue(cell, out var list))
                    foreach (var stretch in list)
                    {
                        // Height is ignored here: a stretch holding the point in plan at any
                        // level, or a plate with any level under it, makes the point paved.
                        if (Inside(point, stretch.A, stretch.B, stretch.C) || Inside(point, stretch.A, stretch.C, stretch.D)) return true;
                    }
                if (plates.TryGetValue(cell, out var fans))
                    foreach (var plate in fans)
                    {
                        var level = plate.LevelAt(point.x, point.z);
                        if (level.HasValue) return true;
                    }
                return false;
            }
        }
    }
}
