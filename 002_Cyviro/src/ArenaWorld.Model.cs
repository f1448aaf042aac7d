/*
 * Builds an arena's scene objects from a prepared road model and adds a few extras on top.
 * BuildFromModel walks the road model's chunks, copies each piece into MeshData through Add, and
 * spawns static objects through Spawn. It then adds lines, ground, buildings, structures, islands
 * and the boundary, depending on the palette's materials and build stage. Screens lays one mesh of
 * quads on building walls that face a fixed spot, in two named arenas only. Resample, WallParts
 * and Side space and offset points along paths. LayGround, Drape, SetFeet and PushUnder fit the
 * height field and a junction plate's feet to each other.
 */
using System;
using System.Collections.Generic;
using Cyviro.World;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cyviro
{
    public static partial class ArenaWorld
    {
        /// <summary>
        /// Only the Shibuya and Times Square arenas get screens. Candidate walls are collected,
        /// sorted by distance to the spot, and the nearest few become quads in a single mesh.
        /// </summary>
        static void Screens(ArenaData arena, Transform parent)
        {
            bool shibuya = arena.Name == Shibuya;
            if (!shibuya && arena.Name != TimesSquare) return;
            var shader = Resources.Load<Shader>("Shaders/StreetScreen");
            // With no shader nothing is built, so the shared material is never made without it.
            if (shader == null) return;
            var projection = new GeoProjection(arena.Origin, arena.WorldScale);
            Point2 spot = projection.ToLocal(shibuya ? ShibuyaSpot : TimesSquareSpot);
            const float giant = 160f, single = 30f;
            // Shibuya searches 160 m for buildings at least 30 m tall and keeps up to 9 screens;
            // Times Square searches 260 m for buildings at least 20 m tall and keeps up to 14.
            float range = shibuya ? giant : 260f, minRise = shibuya ? single : 20f;
            int limit = shibuya ? 9 : 14;
            // The buildings with a wall facing the spot, nearest first,
            // so taking the first `limit` keeps the nearest screens.
            var facing = new List<(float, Vector3, Vector3, float, float)>();
            foreach (ArenaBuilding building in arena.Buildings)
            {
                float rise = building.Top - building.Base;
                if (building.Kind == BuildingKind.Infill || rise < minRise) continue;
                IReadOnlyList<Point2> footprint = building.Footprint;
                // The wall most nearly facing the spot, weighted by its
                // length and its nearness.
                float best = 0f;
                Vector3 wallA = default, wallB = default;
                // Each footprint edge runs from point i to point i+1; the modulo closes the ring
                // back to the first point.
                for (int i = 0; i < footprint.Count; i++)
                {
                    Point2 p = footprint[i], q = footprint[(i + 1) % footprint.Count];
                    var a = new Vector3(p.X, 0f, p.Z);
                    var b = new Vector3(q.X, 0f, q.Z);
                    Vector3 edge = b - a;
                    float length = edge.magnitude;
                    if (length < ShoreRail) continue;
                    // The edge (dx, dz) is rotated to (dz, 0, -dx) and normalised; an edge along
                    // +X gives (0, 0, -1).
                    var across = new Vector3(q.Z - p.Z, 0f, p.X - q.X).normalized;
                    Vector3 centre = (a + b) / 2f, bearing = spot.X * Vector3.right + spot.Z * Vector3.forward - centre;
                    float range2 = bearing.magnitude;
                    if (range2 > range) continue;
                    // Look is the cosine between the wall's normal and the direction to the spot.
                    // MeetSlack keeps the divisor above zero when the wall centre sits on the
                    // spot.
                    float look = Vector3.Dot(across, bearing / Mathf.Max(range2, MeetSlack));
                    // A cosine of 0.55 is about 57 degrees, so walls turned further away than that
                    // are dropped.
                    if (look < 0.55f) continue;
                    // For example, look 0.8, length 30 and distance 60 give 0.8 * 30 / 2 = 12.
                    float worth = look * length / (1f + range2 / 60f);
                    if (worth > best) { best = worth; wallA = a; wallB = b; }
                }
                // Best stays 0 when no edge passed the tests, and then the building gives no wall.
                if (best <= 0f) continue;
                // Each entry holds the distance from the spot to the wall centre, the wall's ends,
                // and the building's base and top.
                facing.Add((
                    (new Vector3(spot.X, 0f, spot.Z) - (wallA + wallB) / 2f).magnitude, wallA, wallB, building.Base, building.Top));
            }
            facing.Sort((x, y) => x.Item1.CompareTo(y.Item1));
            var verts = new List<Vector3>();
            var phase = new List<Vector2>();
            var scale = new List<Vector2>();
            var tri = new List<int>();
            // Because the list is sorted by distance, the cap keeps the nearest walls.
            int count = Mathf.Min(facing.Count, limit);
            for (int slot = 0; slot < count; slot++)
            {
                var (_, a, b, baseY, topY) = facing[slot];
                var across = (b - a).normalized;
                float span = (b - a).magnitude;
                // The width is 70% of the wall, capped at 160 m. The height follows 16:9 but is
                // capped at 45% of the building's rise, and then the width is cut back to keep
                // 16:9. Span 100 and rise 40 give width 70, height min(39.4, 18) = 18, then width
                // 32.
                float width = Mathf.Min(span * 0.7f, giant), high = Mathf.Min(width * 0.5625f, (topY - baseY) * 0.45f);
                width = Mathf.Min(width, high / 0.5625f);
                // Inset is the screen's bottom edge. Shibuya screens start at the base. Elsewhere
                // they start 9 m or 30% of the rise above the base, whichever is more, and are
                // lowered if needed so their top stays 2 m under the roof.
                float inset = shibuya ? baseY : baseY + Mathf.Max(9f, (topY - baseY) * 0.3f);
                if (!shibuya && inset + high > topY - 2f) inset = topY - 2f - high;
                // The screen stands a little off the wall, toward the spot.
                var sight = new Vector3(across.z, 0f, -across.x);
                var centre = (a + b) / 2f + sight * 0.25f;
                float ledge = high * 0.05f;
                (float lean, float jut, float strip)[] boxes = shibuya
                    ? new[] { (0f, 0f, (float)slot) }
                    : new[] { (ledge, -(inset - baseY - 2f), -1f), (0f, 0f, (float)slot) };
                foreach (var (reach, jut, face) in boxes)
                {
                    int at = verts.Count;
                    foreach (var (alongT, highT) in new[] { (0f, 0f), (1f, 0f), (1f, 1f), (0f, 1f) })
                    {
                        // The corner goes from half a width left to half a width right of the
                        // centre, widened by reach, and rises from inset minus reach to inset plus
                        // height plus reach.
                        verts.Add(centre + sight * jut + across * ((alongT - 0.5f) * (width + reach * 2f)) +
                                  Vector3.up * ((inset - reach + highT * (high + reach * 2f))));
                        // UV0 holds the corner's 0..1 place on the quad. UV1 holds the face value
                        // and the width-to-height ratio.
                        phase.Add(new Vector2(alongT, highT));
                        scale.Add(new Vector2(face, width / high));
                    }
                    // The two triangles share the diagonal from corner 0 to corner 2.
                    tri.AddRange(new[] { at, at + 2, at + 1, at, at + 3, at + 2 });
                }
            }
            // When no wall qualified, no object is made.
            if (verts.Count == 0) return;
            var mesh = new Mesh { name = "Street screens" };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, phase);
            mesh.SetUVs(1, scale);
            mesh.SetTriangles(tri, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var node = new GameObject("Street screens");
            node.transform.SetParent(parent, false);
            node.AddComponent<MeshFilter>().sharedMesh = mesh;
            node.AddComponent<OwnedMesh>().Mesh = mesh;
            var surface = node.AddComponent<MeshRenderer>();
            // The material is a static field, so it is built once with the words texture and
            // shared by later arenas.
            if (screenMaterial == null)
            {
                screenMaterial = new Material(shader) { name = "Street screens" };
                screenMaterial.SetTexture(
                        "_Words", Resources.Load<Texture2D>("Art/ScreenWords"));
            }
            surface.sharedMaterial = screenMaterial;
            surface.shadowCastingMode = ShadowCastingMode.Off;
        }

        static Vector3 Flat(Vector3 value) { value.y = 0f; return value; }

        /// <summary>
        /// The path needs at least one point. Each segment is split into ceil(flat length /
        /// spacing) steps, at least one, and heights are interpolated along it. A 10 m segment at
        /// spacing 3 gives 4 steps of 2.5 m.
        /// </summary>
        static List<Vector3> Resample(List<Vector3> path, float spacing)
        {
            var samples = new List<Vector3>(); samples.Add(path[0]);
            for (int i = 1; i < path.Count; i++)
            {
                int parts = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(Flat(path[i - 1]), Flat(path[i])) / spacing));
                for (int j = 1; j <= parts; j++) samples.Add(Vector3.Lerp(path[i - 1], path[i], (float)j / parts));
            }
            return samples;
        }

        /// <summary>
        /// Splits the samples into runs whose sideways-offset points are not crossed; runs with
        /// fewer than two samples are dropped.
        /// </summary>
        static List<List<Vector3>> WallParts(
                List<Vector3> samples, float offset, Func<Vector3, bool> crossed)
        {
            var parts = new List<List<Vector3>>(); List<Vector3> run = null;
            for (int i = 0; i < samples.Count; i++)
            {
                // A crossed sample ends the current run and is left out of both neighbouring runs.
                if (crossed(samples[i] + Side(samples, i) * offset)) { if (run != null && run.Count >= 2) parts.Add(run); run = null; continue; }
                if (run == null) run = new List<Vector3>();
                run.Add(samples[i]);
            }
            if (run != null && run.Count >= 2) parts.Add(run);
            return parts;
        }

        /// <summary>
        /// Copies a window of up to three points around i and passes i's place in that window: 0 at
        /// the start, otherwise 1.
        /// </summary>
        static Vector3 Side(IReadOnlyList<Point3> points, int i)
        {
            var path = new List<Vector3>(3);
            for (int j = Math.Max(0, i - 1); j <= Math.Min(points.Count - 1, i + 1); j++)
                path.Add(Position(points[j]));
            return Side(path, Math.Min(i, 1));
        }

        /// <summary>
        /// Needs at least two points. The horizontal directions in and out of point i are added to
        /// get the corner bisector, with the outgoing direction used when the two cancel at a
        /// U-turn. Scale divides by the cosine of half the turn, capped at 2, so the offset stays a
        /// set distance from both segments; a 90 degree turn gives about 1.41. The result is the
        /// bisector turned a quarter turn in the ground plane.
        /// </summary>
        static Vector3 Side(List<Vector3> path, int i)
        {
            Vector3 before = i > 0 ? path[i] - path[i - 1] : path[i + 1] - path[i];
            Vector3 after = i < path.Count - 1 ? path[i + 1] - path[i] : path[i] - path[i - 1];
            before.y = after.y = 0f;
            Vector3 normal = before.normalized + after.normalized;
            if (normal.sqrMagnitude < 1e-4f) normal = after;
            normal.Normalize();
            float scale = Mathf.Min(2f, 1f / Mathf.Max(0.5f, Vector3.Dot(normal, after.normalized)));
            return new Vector3(normal.z, 0f, -normal.x) * scale;
        }

        /// <summary>
        /// The object is marked static. When collide is set, the collider uses the separate shape
        /// if one is given, an unsmoothed build when the render mesh is smoothed, or else the
        /// render mesh itself.
        /// </summary>
        static void Spawn(string name, Transform parent, MeshData data,
                          Material[] materials, bool collide,
                          bool smooth = false, MeshData shape = null)
        {
            Mesh mesh = data.Build(name, smooth);
            var node = new GameObject(name);
            node.transform.SetParent(parent, false); node.isStatic = true;
            node.AddComponent<MeshFilter>().sharedMesh = mesh;
            node.AddComponent<MeshRenderer>().sharedMaterials = materials;
            node.AddComponent<OwnedMesh>().Mesh = mesh;
            if (!collide) return;
            Mesh solid = shape != null ? shape.Build(name, false)
                    : smooth ? data.Build(name, false) : mesh;
            node.AddComponent<MeshCollider>().sharedMesh = solid;
            // A collider mesh built separately gets its own OwnedMesh, so each created mesh is
            // attached once.
            if (solid != mesh) node.AddComponent<OwnedMesh>().Mesh = solid;
        }

        /// <summary>
        /// Spawn from the model's ready meshes: the road pieces land as
        /// roadbed, kerb and walls, and the ground pieces as the apron.
        /// </summary>
        public static void BuildFromModel(ArenaData arena, RoadMesh roads, Transform parent,
                                          Palette palette, List<UnityEngine.Object> owned)
        {
            // With a Streets material, each road uses one painted submesh; without it, asphalt and
            // sidewalk go to the asphalt and structures submeshes.
            bool streets = palette.Streets != null;
            // Dash is 0 when the Signals layer is off, -1 for London, and 1 otherwise. Add uses it
            // to scale the marks' fourth value wherever the marks' first value is under 0.5.
            int dash = !GraphicsLayers.On(GraphicsLayers.Layer.Signals)
                ? 0 : (CityOf(arena) == City.London ? -1 : 1);
            foreach (RoadMesh.ChunkMesh chunk in roads.Chunks)
            {
                var road = new MeshData(streets ? 1 : 2, streets, false);
                Add(road, 0, chunk.Asphalt, true, streets, dash); Add(road, 0, chunk.Under, true, streets, dash);
                // Sidewalks get no dash argument, so stops is 0 and those scaled mark values
                // become zero.
                Add(road, streets ? 0 : 1, chunk.Sidewalk, true, streets);
                Spawn("Road " + chunk.X + "," + chunk.Z, parent, road,
                      streets ? new[] { palette.Streets } : new[] { palette.Asphalt, palette.Structures }, true, smooth: true);
                if (streets && chunk.Kerb.Vertices.Count > 0)
                {
                    // The kerb is its own solid, with shared corner normals.
                    var curb = new MeshData(1, true, false) { ShareNormals = true };
                    Add(curb, 0, chunk.Kerb, false, true);
                    Spawn("Kerbs " + chunk.X + "," + chunk.Z, parent, curb,
                          new[] { palette.Streets }, true, smooth: true);
                }
                // Without street paint, the kerb joins the walls instead of getting its own
                // object.
                var fence = new MeshData(1, false, false) { ShareNormals = true };
                if (!streets) Add(fence, 0, chunk.Kerb, false);
                Add(fence, 0, chunk.Wall, false);
                if (fence.Vertices.Count > 0)
                    Spawn("Walls " + chunk.X + "," + chunk.Z, parent, fence,
                          new[] { palette.Structures }, true, smooth: true);
            }
            if (palette.Streets == null && palette.Lines != null)
                BuildModelLines(roads, parent, palette);
            if (palette.Stage != BuildStage.Roads && arena.Terrain != null)
            {
                // The ground is built here only if the road model has no ground chunks yet.
                if (roads.Grounds.Count == 0)
                    roads.BuildGround(arena.Terrain, arena.MinX, arena.MinZ, arena.MaxX, arena.MaxZ);
                foreach (RoadMesh.ChunkMesh chunk in roads.Grounds)
                {
                    var field = new MeshData(1, false, false);
                    Add(field, 0, chunk.Ground, true);
                    Spawn("Ground " + chunk.X + "," + chunk.Z, parent, field,
                          new[] { palette.Ground }, true, smooth: true);
                }
            }
            // The building feet are rebuilt when their count no longer matches the arena's
            // buildings.
            if (palette.Stage == BuildStage.Everything
                    && roads.BuildingFeet.Length != arena.Buildings.Count)
                roads.BuildFeet(arena);
            if (palette.Stage == BuildStage.Everything)
                BuildBuildings(arena, parent, palette.Buildings,
                        palette.BuildingCoordinates, palette.DecoCrowns, palette.Streets != null ? palette.SidewalkWidth : 0f,
                        roads.BuildingFeet);
            CatchFloor(arena, parent);
            if (palette.Stage != BuildStage.Roads)
            {
                BuildStructures(arena, parent, palette.Structures, owned,
                        delegate (float x, float z, float near)
                        {
                            // The sampler gives the lower of the terrain and road heights. When
                            // only one is known it returns that one, and it returns NaN when there
                            // is no terrain and no road there.
                            float under = arena.Terrain != null ? arena.Terrain.Sample(x, z) : float.NaN;
                            if (!roads.HeightAt(x, z, near, out float levels)) return under;
                            return float.IsNaN(under) ? levels : Mathf.Min(levels, under);
                        });
                BuildIslands(arena, parent, palette.Ground, palette.Structures);
            }
            BuildBoundary(arena, parent, palette.Boundary, owned);
        }

        public static void LayModelLines(RoadMesh roads)
        {
            // Builds the road model's line pieces.
            roads.BuildLines(0.45f, 0.1f, ModelLineLift);
        }

        static void BuildModelLines(RoadMesh roads, Transform parent, Palette palette)
        {
            // With an Edges material, the edge lines go to a second submesh; otherwise only the
            // centre lines are drawn.
            bool split = palette.Edges != null;
            var data = new MeshData(split ? 2 : 1, false, false);
            Add(data, 0, roads.CentreLines, true);
            if (split) Add(data, 1, roads.EdgeLines, true);
            if (data.Vertices.Count > 0)
                Spawn("Lines", parent, data, split ? new[] { palette.Lines, palette.Edges }
                                                   : new[] { palette.Lines }, false);
        }

        public static List<JunctionPlate> JunctionPlates(ArenaData arena)
        {
            // StreetSurfaces runs first so the plate cache is filled for this arena. An arena with
            // no entry gets a new empty list.
            StreetSurfaces(arena);
            return Plates.TryGetValue(arena, out List<JunctionPlate> list) ? list : new List<JunctionPlate>();
        }

        /// <summary>
        /// Vertices are appended after those already in the MeshData, so the piece's triangle
        /// indices are shifted by the old count. When painted, each vertex also gets two Vector4
        /// coordinates from its paint and marks entries.
        /// </summary>
        static void Add(MeshData data, int submesh, RoadMesh.Piece piece, bool up,
                        bool painted = false, float stops = 0f)
        {
            int offset = data.Vertices.Count;
            for (int i = 0; i < piece.Vertices.Count; i++)
            {
                Point3 p = piece.Vertices[i];
                data.Vertices.Add(new Vector3(p.X, p.Y, p.Z));
                if (painted)
                {
                    // When the paint or marks lists are shorter than the vertex list, the missing
                    // entries are all zero.
                    var paint = i < piece.Paint.Count ? piece.Paint[i] : default;
                    var marks = i < piece.Marks.Count ? piece.Marks[i] : default;
                    data.Coordinates(
                        new Vector4(paint.Item1, paint.Item2, paint.Item3, paint.Item4),
                        new Vector4(marks.Item1, marks.Item2, marks.Item3,
                                    marks.Item1 < 0.5f ? marks.Item4 * stops : marks.Item4));
                }
            }
            // Normals are copied only when there is exactly one per vertex; otherwise none are
            // added for this piece.
            if (piece.Normals.Count == piece.Vertices.Count)
                foreach (Point3 n in piece.Normals)
                    data.Normals.Add(new Vector3(n.X, n.Y, n.Z));
            for (int i = 0; i + 2 < piece.Triangles.Count; i += 3)
            {
                int a = offset + piece.Triangles[i], b = offset + piece.Triangles[i + 1],
                    c = offset + piece.Triangles[i + 2];
                data.Triangle(submesh, a, b, c,
                    up ? Vector3.up : Vector3.Cross(data.Vertices[b] - data.Vertices[a],
                                                    data.Vertices[c] - data.Vertices[a]));
            }
        }

        /// <summary>
        /// Level the ground under a crossing's plate to just below the
        /// plate's own level.
        /// </summary>
        static void LayGround(HeightField terrain, JunctionPlate plate)
        {
            if (terrain == null) return;
            float x0 = float.MaxValue, x1 = float.MinValue, z0 = float.MaxValue, z1 = float.MinValue;
            foreach (Vector3 corner in plate.Outline)
            {
                x0 = Mathf.Min(x0, corner.x); x1 = Mathf.Max(x1, corner.x);
                z0 = Mathf.Min(z0, corner.z); z1 = Mathf.Max(z1, corner.z);
            }
            // Only the cells the polygon can reach: 1.5 m past the extent.
            int c0 = Mathf.Max(0, Mathf.FloorToInt((x0 - 1.5f - terrain.OriginX) / terrain.CellSize));
            int c1 = Mathf.Min(terrain.Columns - 1, Mathf.CeilToInt((x1 + 1.5f - terrain.OriginX) / terrain.CellSize));
            int r0 = Mathf.Max(0, Mathf.FloorToInt((z0 - 1.5f - terrain.OriginZ) / terrain.CellSize));
            int r1 = Mathf.Min(terrain.Rows - 1, Mathf.CeilToInt((z1 + 1.5f - terrain.OriginZ) / terrain.CellSize));
            for (int row = r0; row <= r1; row++)
            {
                for (int column = c0; column <= c1; column++)
                {
                    float cellX = terrain.X(column), cellZ = terrain.Z(row);
                    // A null level means the cell is outside the plate's reach, so its height is
                    // kept.
                    float? level = PlateLevel(plate, cellX, cellZ, 1.5f);
                    if (level == null) continue;
                    // A few centimetres under the plate.
                    terrain.Heights[row * terrain.Columns + column] = level.Value - 0.05f;
                }
            }
        }

        static void Drape(HeightField terrain, JunctionPlate plate)
        {
            // Only the feet whose height is still NaN are set before the terrain is pushed under
            // the plate.
            SetFeet(terrain, plate, false);
            PushUnder(terrain, plate);
        }

        /// <summary>
        /// With all false, only NaN feet are filled. With all true, every foot is reset except one
        /// whose two neighbouring edges both carry roads without an apron. A foot sits 0.02 m under
        /// the ground, clamped to within 2 m of its outline corner, and takes the corner's height
        /// when there is no ground.
        /// </summary>
        static void SetFeet(HeightField terrain, JunctionPlate plate, bool all)
        {
            List<Vector3> o = plate.Outline;
            for (int i = 0; i < o.Count; i++)
            {
                Vector3 f = plate.Feet[i];
                if (!all && !float.IsNaN(f.y)) continue;
                // Edge i starts at corner i and edge i-1 ends there; the modulo wraps edge -1 to
                // the last edge.
                if (all && plate.Roads[i] != null && !plate.Aproned[i]
                         && plate.Roads[(i + o.Count - 1) % o.Count] != null && !plate.Aproned[(i + o.Count - 1) % o.Count]) continue;
                float? y = GroundAt(terrain, f.x, f.z);
                f.y = y != null
                    ? Mathf.Clamp(y.Value - 0.02f, o[i].y - 2f, o[i].y + 2f)
                    : o[i].y;
                plate.Feet[i] = f;
            }
        }

        static void PushUnder(HeightField terrain, JunctionPlate plate)
        {
            List<Vector3> o = plate.Outline;
            if (terrain == null) return;
            // Each plate triangle pushes the terrain under it with a 0.08 margin.
            for (int i = 0; i + 2 < plate.Triangles.Length; i += 3)
                PushUnder(terrain, plate.Point(plate.Triangles[i]), plate.Point(plate.Triangles[i + 1]),
                          plate.Point(plate.Triangles[i + 2]), 0.08f);
            for (int i = 0; i < o.Count; i++)
            {
                // Aproned edges are filled as two triangles, corner i to corner j to foot j and
                // corner i to foot j to foot i, with a 0.03 margin.
                if (!plate.Aproned[i]) continue;
                int j = (i + 1) % o.Count;
                PushUnder(terrain, o[i], o[j], plate.Feet[j], 0.03f);
                PushUnder(terrain, o[i], plate.Feet[j], plate.Feet[i], 0.03f);
            }
        }
    }
}
