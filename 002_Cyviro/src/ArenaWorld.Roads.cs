using System;
using System.Collections.Generic;
using System.Linq;
using Cyviro.World;
using UnityEngine;

namespace Cyviro
{
    public static partial class ArenaWorld
    {
        /// <summary>
        /// A static collider for the sidewalks: the top and both side faces of every strip.
        /// </summary>
        private static void BuildSidewalkCollider(SidewalkSet set, Transform parent)
        {
            // Each strip piece adds eight vertices: the four cross-section points at this end,
            // then the four at the next.
            var mesh = new MeshData(1);
            foreach (var strip in set.Strips)
                for (var i = 0; i + 1 < strip.Count; i++)
                {
                    var start = mesh.Vertices.Count;
                    // The outward direction is taken flat from the second to the third point of
                    // the cross-section. The side faces use it and its opposite.
                    var across = Flat(strip[i].Item3 - strip[i].Item2).normalized;
                    foreach (var v in new[] { strip[i], strip[i + 1] })
                    {
                        mesh.Vertices.Add(v.Item1);
                        mesh.Vertices.Add(v.Item2);
                        mesh.Vertices.Add(v.Item3);
                        mesh.Vertices.Add(v.Item4);
                    }
                    // The top joins the second and third points at both ends. The sides use the
                    // first–second and third–fourth pairs.
                    mesh.Quad(0, start + 1, start + 5, start + 6, start + 2, Vector3.up);
                    mesh.Quad(0, start, start + 4, start + 5, start + 1, -across);
                    mesh.Quad(0, start + 2, start + 6, start + 7, start + 3, across);
                }
            // A set with no pieces spawns nothing.
            if (mesh.Vertices.Count == 0) return;

            // The mesh is not welded, so each face keeps its own vertices.
            var data = mesh.Build("Sidewalks", smooth: false);
            var walls = new GameObject("Sidewalks");
            walls.transform.SetParent(parent, false);
            walls.isStatic = true;
            walls.AddComponent<MeshCollider>().sharedMesh = data;
            walls.AddComponent<OwnedMesh>().Mesh = data;
        }

        private static Vector3 Position(Point3 point) => new(point.X, point.Y, point.Z);

        /// <summary>
        /// One asphalt strip per road, with centre lines on wide roads and, when the palette has
        /// an edge material, edge lines on both sides, all lifted a touch above the asphalt.
        /// </summary>
        private static void BuildRoads(ArenaData arena, Transform parent, Palette palette,
            List<StreetSurface> surfaces, SidewalkSet walks)
        {
            // A street material takes the shaded street path instead, and nothing below runs.
            if (palette.Streets != null)
            {
                BuildStreets(arena, parent, palette, surfaces, walks);
                return;
            }

            // Edge lines get a third submesh only when the palette has an edge material.
            var bichrome = palette.Edges != null;
            var mesh = new MeshData(bichrome ? 3 : 2);

            foreach (var surface in surfaces)
            {
                var road = surface.Road;
                Strip(mesh, 0, surface, road.Width / 2f, lift: 0.02f);
                // Centre lines appear only on roads 8 m wide or wider.
                if (road.Width >= 8f) Strip(mesh, 1, surface, 0.15f, ModelLineLift);
                if (bichrome)
                {
                    // Edge lines sit 0.45 m in from each side. For example, a 10 m road puts them
                    // 4.55 m either side of the centre.
                    Strip(mesh, 2, surface, 0.1f, ModelLineLift, road.Width / 2f - 0.45f);
                    Strip(mesh, 2, surface, 0.1f, ModelLineLift, -(road.Width / 2f - 0.45f));
                }

            }

            var plates = JunctionPlates(arena);
            foreach (var plate in plates) Plate(mesh, plate, lift: 0.02f, coordinates: false, aprons: true);

            Spawn("Roads", parent, mesh,
                bichrome
                    ? new[] { palette.Asphalt, palette.Lines, palette.Edges }
                    : new[] { palette.Asphalt, palette.Lines }, false);
        }

        private static void BuildStreets(ArenaData arena, Transform parent, Palette palette,
            List<StreetSurface> surfaces, SidewalkSet walks)
        {
            var mesh = new MeshData(1, coordinates: true)
            {
                ShareNormals = true
            };

            var rows = new SegmentGrid(arena.Roads, 32f);
            for (var index = 0; index < surfaces.Count; index++)
            {
                var surface = surfaces[index];
                var road = surface.Road;
                var path = surface.Path;
                var along = surface.Along;
                // The tier is 0.006 per rank plus a 0.0015 stagger that cycles every four streets.
                // This lets overlapping streets of the same rank sit at different heights. For
                // example, rank 3 at index 5 gives 0.018 + 0.0015 = 0.0195.
                var tier = RoadTier(road.Kind, road.Width) * 0.006f + (index % 4) * 0.0015f;

                // Higher ranked streets sit a little higher, easing down to a plate over the
                // first and last six metres.
                float Lift(int quad)
                {
                    // gone runs from 0 at a plate end to 1 six metres in. At three metres a street
                    // carries half its tier.
                    var gone = 1f;
                    if (surface.PlateAtStart)
                        gone = Mathf.Min(gone, Mathf.Clamp01((along[quad] - along[0]) / 6f));
                    if (surface.PlateAtEnd)
                        gone = Mathf.Min(gone, Mathf.Clamp01(
                            (along[path.Count - 1] - along[quad]) / 6f));
                    return 0.02f + tier * gone;
                }
                // Columns 1 to Columns - 2 are drawn, which gives last vertices per section. The
                // outermost columns are left out.
                var last = surface.Columns - 2;

                // Sections where another road crosses, and ends that run onto a plate they do
                // not join.
                var crown = new bool[path.Count];
                for (var i = 0; i < path.Count; i++)
                    crown[i] = rows.Crossed(path[i], Heading(path, i), road, 0f);
                // An end that runs onto a plate it does not join is treated as crossed, so the
                // fillet shrinks towards it.
                if (surface.PlateAtStart && !surface.JoinAtStart) crown[0] = true;
                if (surface.PlateAtEnd && !surface.JoinAtEnd) crown[path.Count - 1] = true;

                // Distance along the street to the nearest such section.
                var fillet = new float[path.Count];
                var start = float.NegativeInfinity;
                for (var i = 0; i < path.Count; i++)
                {
                    // Forward pass: the distance back to the last crowned section. Before the
                    // first one, start is negative infinity, so the distance is infinite.
                    fillet[i] = along[i] - (crown[i] ? along[i] : start);
                    start = crown[i] ? along[i] : start;
                }
                start = float.PositiveInfinity;
                // Backward pass: keep the smaller of that and the distance on to the next crowned
                // section. For example, with crowns at 10 m and 40 m, a vertex at 25 m gets 15.
                for (var i = path.Count - 1; i >= 0; i--)
                {
                    fillet[i] = Mathf.Min(fillet[i], (crown[i] ? along[i] : start) - along[i]);
                    start = crown[i] ? along[i] : start;
                }

                // Where the stop line sits, if this road ends at a signalled junction.
                var stopLine = StopLineSides(arena, surface);
                var vertexStart = mesh.Vertices.Count;
                for (var i = 0; i < path.Count; i++)
                {
                    var heading = Heading(path, i);
                    // The crown value is sampled at both sides and blended across the columns by
                    // u.
                    var crownShoulder = rows.Crossed(surface.At(i, 1), heading, road, 0f) ? 1f : 0f;
                    var crownMid = rows.Crossed(surface.At(i, last), heading, road, 0f) ? 1f : 0f;
                    for (var column = 0; column < last; column++)
                    {
                        var u = column / (float)(last - 1);
                        mesh.Vertices.Add(surface.At(i, column + 1) + Vector3.up * Lift(i));
                        // The second vector carries the fillet capped at 99, so the infinite
                        // distance on an uncrossed street never reaches the mesh.
                        mesh.Coordinates(
                            new Vector4(surface.Offsets[column + 1], along[i],
                                road.Width, Mathf.Lerp(crownShoulder, crownMid, u)),
                            new Vector4(0f, Mathf.Min(fillet[i], 99f), road.Kind == "roundabout" ? 1 : 0,
                                stopLine[i]));
                    }
                }

                // Level sections side by side take one quad across; everywhere else one per column.
                int Subdivisions(int i, int column)
                {
                    // A single quad spans the width only when this section and the next are both
                    // undraped and Abreast allows it. Otherwise there is one quad per column.
                    return Level(surface, i) && Level(surface, i + 1) && Abreast(surface, i) ? last - 1 : 1;
                }
                for (var i = 0; i + 1 < path.Count; i++)
                {
                    // With a step of last - 1, the condition lets exactly one quad through from
                    // column 0. With a step of 1 it walks every column pair.
                    for (var column = 0; column + Subdivisions(i, column) < last;
                         column += Subdivisions(i, column))
                    {
                        var step = Subdivisions(i, column);
                        // Vertices are laid out section by section, last per section, so the same
                        // column in the next section is last further on.
                        var near = vertexStart + i * last + column;
                        var far = near + last;
                        mesh.Triangle(0, near, far, far + step, Vector3.up);
                        mesh.Triangle(0, near, far + step, near + step, Vector3.up);
                    }
                }
            }

            // Sidewalks are drawn into the street mesh. When they are present, the plates get no
            // aprons.
            if (walks != null) DrawSidewalks(mesh, walks, 0.02f);

            var plates = JunctionPlates(arena);
            foreach (var plate in plates) Plate(mesh, plate, lift: 0.02f, coordinates: true, aprons: walks == null);

            Spawn("Streets", parent, mesh, new[] { palette.Streets }, false, true);
        }

        /// <summary>
        /// A junction's plate: its outline, inner points and feet, triangulated, with aprons from
        /// the outline out to the feet wherever the plate marks them.
        /// </summary>
        private static void Plate(MeshData mesh, JunctionPlate plate, float lift, bool coordinates,
            bool aprons)
        {
            var start = mesh.Vertices.Count;
            var count = plate.Outline.Count;
            var feet = start + count + plate.Inside.Count;

            // The order outline, inside, feet fixes the offsets. Plate triangles index from start,
            // and feet begin after the outline and inside points.
            foreach (var point in plate.Outline.Concat(plate.Inside).Concat(plate.Feet))
            {
                mesh.Vertices.Add(point + Vector3.up * lift);
                if (coordinates)
                    mesh.Coordinates(new Vector4(point.x - plate.Centre.x, point.z - plate.Centre.z,
                        CatchDrop, 1f), Vector4.zero);
            }
            // Triangles are read three at a time, and a trailing partial triple is ignored.
            for (var i = 0; i + 2 < plate.Triangles.Length; i += 3)
                mesh.Triangle(0, start + plate.Triangles[i], start + plate.Triangles[i + 1],
                    start + plate.Triangles[i + 2], Vector3.up);
            // The apron from outline edge i to i + 1 wraps to 0 at the end. It uses the foot with
            // the same index, so Feet is indexed like Outline.
            for (var i = 0; i < count && aprons; i++)
            {
                if (plate.Aproned[i])
                    mesh.Quad(0, start + i, start + (i + 1) % count,
                        feet + (i + 1) % count, feet + i, Vector3.up);
            }
        }

        /// <summary>
        /// Per path vertex, which side of the carriageway a nearby stop line spans: a signed
        /// value by side, zero where there is none. Only set within thirty metres of a junction
        /// whose arm for this road stops its traffic.
        /// </summary>
        private static float[] StopLineSides(ArenaData arena, StreetSurface surface)
        {
            var path = surface.Path;
            var along = surface.Along;
            var line = new float[path.Count];
            // With the signals layer off, every vertex reads zero.
            if (!GraphicsLayers.On(GraphicsLayers.Layer.Signals)) return line;

            // Where traffic keeps left the stop line spans the other side.
            var london = CityOf(arena) == City.London ? -1f : 1f;
            var stopped = new List<(float At, bool Before, bool After)>();
            for (var i = 0; i < path.Count; i++)
            {
                if (!JunctionPlan.TryFind(arena, path[i].x, path[i].z, out var junction)) continue;

                // Whether the arm this road meets the junction by, on the given side, stops traffic.
                bool Controlled(Cyviro.World.Junction at, int side)
                {
                    // This walks along the path at least eight metres away, or to its end, to find
                    // which arm the road approaches by. If the walk cannot move at all, there is
                    // no arm on that side.
                    int neighbour = i;
                    while (neighbour + side >= 0 && neighbour + side < path.Count &&
                           MathF.Abs(along[neighbour] - along[i]) < 8f)
                        neighbour += side;
                    if (neighbour == i) return false;

                    var arm = JunctionPlan.ArmTowards(at, path[neighbour].x, path[neighbour].z);
                    return arm != null && arm.Road == surface.Road
                                       && (arm.Rule == ArmRule.Signal || arm.Rule == ArmRule.Stop);
                }
                // Each junction vertex records whether the arm behind it (Before) and the arm
                // ahead of it (After) stop this road's traffic.
                stopped.Add((along[i], Controlled(junction, -1), Controlled(junction, 1)));
            }
            if (stopped.Count == 0) return line;

            for (var i = 0; i < path.Count; i++)
            {
                var nearest = stopped[0];
                foreach (var candidate in stopped)
                    if (MathF.Abs(candidate.At - along[i]) < MathF.Abs(nearest.At - along[i]))
                        nearest = candidate;
                // Vertices more than thirty metres from every junction stay zero.
                if (MathF.Abs(nearest.At - along[i]) > 30f) continue;

                // A vertex before the junction takes the Before arm, and one after it takes the
                // After arm with the sign flipped. A vertex exactly at the junction stays zero.
                if (nearest.At > along[i]) line[i] = nearest.Before ? london : 0f;
                else if (nearest.At < along[i]) line[i] = nearest.After ? -london : 0f;
            }
            return line;
        }

        private static bool Level(StreetSurface surface, int section)
        {
            // Any drape on an inner column makes the section not level.
            for (var column = 1; column < surface.Columns - 1; column++)
                if (surface.DrapeAt(section, column) > 0f) return false;
            return true;
        }

        /// <summary>
        /// A road's rank, from its map kind or, failing that, from its width.
        /// </summary>
        private static int RoadTier(string kind, float width)
        {
            // Without a kind, the width decides: ShoreRail or wider ranks 2, 8 m or wider ranks 1,
            // anything narrower ranks 0.
            if (string.IsNullOrEmpty(kind))
                return width >= ShoreRail ? 2 : width >= 8f ? 1 : 0;
            if (kind.Equals("roundabout", StringComparison.OrdinalIgnoreCase)
                || kind.StartsWith("motorway", StringComparison.OrdinalIgnoreCase)
                || kind.StartsWith("trunk", StringComparison.OrdinalIgnoreCase))
                return 3;
            if (kind.StartsWith("primary", StringComparison.OrdinalIgnoreCase)
                || kind.StartsWith("secondary", StringComparison.OrdinalIgnoreCase)) return 2;
            if (kind.StartsWith("tertiary", StringComparison.OrdinalIgnoreCase)
                || kind.Equals("residential", StringComparison.OrdinalIgnoreCase)
                || kind.Equals("unclassified", StringComparison.OrdinalIgnoreCase)
                || kind.Equals("pedestrian", StringComparison.OrdinalIgnoreCase)
                || kind.Equals("road", StringComparison.OrdinalIgnoreCase)) return 1;
            // Unrecognised kinds fall back to the same width rule.
            return width >= ShoreRail ? 2 : width >= 8f ? 1 : 0;
        }

        /// <summary>The terrain height under a point, if that point is over the map.</summary>
        public static float? GroundAt(HeightField terrain, float x, float z)
        {
            // Fewer than two columns or rows gives no cell to interpolate in, so there is no
            // ground.
            if (terrain == null || terrain.Columns < 2 || terrain.Rows < 2) return null;

            // Continuous cell coordinates, so x and z may sit anywhere in the surface.
            var cx = (x - terrain.OriginX) / terrain.CellSize;
            var cz = (z - terrain.OriginZ) / terrain.CellSize;
            // The point must lie within the outer grid edges, which are at Columns - 1 and Rows -
            // 1 cells.
            if (cx < 0 || cz < 0 || cx > terrain.Columns - 1 || cz > terrain.Rows - 1) return null;

            // Clamping to the last cell keeps a point exactly on the far edge inside the grid. For
            // example, cx = Columns - 1 uses cell Columns - 2 with fx = 1.
            var column = Math.Min((int)cx, terrain.Columns - 2);
            var row = Math.Min((int)cz, terrain.Rows - 2);
            // No ground over a hole in the terrain.
            if (terrain.Holes[row * (terrain.Columns - 1) + column]) return null;
            // fx and fz are the point's fraction across the cell. For example, cx = 3.25 gives
            // column 3 and fx = 0.25.
            var fx = cx - column;
            var fz = cz - row;

            var h00 = terrain.Height(column, row);
            var h10 = terrain.Height(column + 1, row);
            var h01 = terrain.Height(column, row + 1);
            var h11 = terrain.Height(column + 1, row + 1);

            // Split the cell along the diagonal whose corners sit closest together in height,
            // then take the half-cell that x and z lie in.
            if (Mathf.Abs(h00 - h11) <= Mathf.Abs(h01 - h10))
                return fz >= fx ? h00 + (h11 - h01) * fx + (h01 - h00) * fz
                                : h00 + (h10 - h00) * fx + (h11 - h10) * fz;
            // The other split runs along the h10-h11 diagonal. The far half is measured back from
            // the h11 corner.
            return fz + fx <= 1f ? h00 + (h10 - h00) * fx + (h01 - h00) * fz
                                 : h11 + (h01 - h11) * (1f - fx) + (h10 - h11) * (1f - fz);
        }

        /// <summary>
        /// Unit horizontal direction of travel along the path at a vertex, from its neighbours;
        /// forward where they coincide.
        /// </summary>
        private static Vector3 Heading(List<Vector3> path, int i)
        {
            var heading = Flat(path[Mathf.Min(i + 1, path.Count - 1)]
                             - path[Mathf.Max(i - 1, 0)]);
            if (heading.sqrMagnitude <= 1e-6f) return Vector3.forward;
            return heading.normalized;
        }

        /// <summary>
        /// One band of the given half-width along a road, offset from its centreline and lifted
        /// above it.
        /// </summary>
        private static void Strip(MeshData mesh, int submesh, StreetSurface surface,
            float half, float lift, float offset = 0f)
        {
            var width = surface.Road.Width;
            var start = mesh.Vertices.Count;
            for (var i = 0; i < surface.Path.Count; i++)
            {
                var inner = surface.At(i, 1);
                var outer = surface.At(i, surface.Columns - 2);
                foreach (var t in new[] { offset - half, offset + half })
                    mesh.Vertices.Add(Vector3.Lerp(inner, outer, (t + width / 2f) / width)
                                      + Vector3.up * lift);
            }
            for (var i = 0; i + 1 < surface.Path.Count; i++)
            {
                // There are two vertices per section, so the next section's pair is two further
                // on.
                var a = start + i * 2;
                var b = a + 1;
                mesh.Triangle(submesh, a, a + 2, b + 2, Vector3.up);
                mesh.Triangle(submesh, a, b + 2, b, Vector3.up);
            }
        }

        private static void BuildIslands(ArenaData arena, Transform parent,
            Material planted, Material kerb)
        {
            if (arena.Islands.Count == 0) return;

            // Planted top in the first submesh, kerb in the second.
            var mesh = new MeshData(2);
            foreach (var island in arena.Islands)
            {
                Vector3 On(float x, float z, float lift)
                {
                    return new Vector3(x, island.HeightAt(x, z) + lift, z);
                }

                // Three sides per metre of radius, kept between 24 and 96. For example, a 20 m
                // radius gives 60 sides.
                var sides = Mathf.Clamp(Mathf.CeilToInt(island.Radius * 3f), 24, 96);
                var start = mesh.Vertices.Count;
                // The centre rises with the island's size, up to a limit.
                mesh.Vertices.Add(On(island.X, island.Z,
                    0.15f + Mathf.Min(1.2f, island.Radius * OuterTilt)));
                // Each ring step adds three vertices: inner top, rim top, and kerb foot.
                var ring = mesh.Vertices.Count;
                for (var i = 0; i < sides; i++)
                {
                    var angle = i * Mathf.PI * 2f / sides;
                    // The planted top stops 0.45 m inside the rim. The band out to the rim is
                    // kerb.
                    var inward = island.Radius - 0.45f;
                    mesh.Vertices.Add(On(island.X + Mathf.Cos(angle) * inward,
                        island.Z + Mathf.Sin(angle) * inward, 0.15f));
                    mesh.Vertices.Add(On(island.X + Mathf.Cos(angle) * island.Radius,
                        island.Z + Mathf.Sin(angle) * island.Radius, 0.15f));
                    // The foot of the kerb, below the road.
                    mesh.Vertices.Add(On(island.X + Mathf.Cos(angle) * island.Radius,
                        island.Z + Mathf.Sin(angle) * island.Radius, -0.6f));
                }
                for (var i = 0; i < sides; i++)
                {
                    var here = ring + i * 3;
                    // The last side wraps back to the first ring step.
                    var next = ring + ((i + 1) % sides) * 3;
                    mesh.Triangle(0, start, here, next, Vector3.up);
                    mesh.Quad(1, here, here + 1, next + 1, next, Vector3.up);
                    // The kerb face points outward from the centre.
                    var between = (mesh.Vertices[here + 1] + mesh.Vertices[next + 1]) * 0.5f
                                  - new Vector3(island.X, mesh.Vertices[here + 1].y, island.Z);
                    mesh.Quad(1, here + 1, here + 2, next + 2, next + 1,
                        new Vector3(between.x, 0f, between.z));
                }
            }
            Spawn("Roundabout islands", parent, mesh, new[] { planted, kerb }, true,
                smooth: true);
        }

        /// <summary>
        /// Curb faces along either side of a road wherever the ground falls away beside it.
        /// </summary>
        private static void BuildRoadEdges(ArenaData arena, Transform parent, Material material)
        {
            var terrain = arena.Terrain;
            var bridged = new SegmentGrid(arena.Roads, 32f);
            var mesh = new MeshData(1);
            foreach (var road in arena.Roads)
            {
                var half = road.Width / 2f;
                for (var i = 0; i + 1 < road.Points.Count; i++)
                {
                    // Only plain road segments get curbs. Bridge and tunnel segments are skipped.
                    if (road.Segments[i] != RoadStructure.Surface) continue;

                    var start = Position(road.Points[i]);
                    var end = Position(road.Points[i + 1]);
                    var length = Flat(end - start).magnitude;
                    // Segments under half a metre long are skipped.
                    if (length < 0.5f) continue;

                    var along = Flat(end - start) / length;
                    var across = Vector3.Cross(Vector3.up, along);
                    // Pieces about four metres long, so the curb follows the ground.
                    var steps = Mathf.Max(1, Mathf.RoundToInt(length / 4f));
                    foreach (var side in new[] { -1f, 1f })
                        for (var step = 0; step < steps; step++)
                        {
                            var u = length * step / steps;
                            var v = length * (step + 1) / steps;
                            var middle = start + along * ((u + v) / 2f) + across * (side * half);
                            // Only where the ground falls at least two metres within two metres
                            // of the edge.
                            var probe = middle + across * (side * 2f);
                            // The drop is measured from the road edge to a point two metres
                            // further out.
                            if (terrain.Sample(middle.x, middle.z) - terrain.Sample(probe.x, probe.z) < 2f)
                                continue;
                            middle.y = terrain.Sample(middle.x, middle.z);
                            // Not where another road crosses.
                            if (bridged.Crosses(middle, road, 2f)) continue;
                            var u0 = start + along * u + across * (side * half);
                            var u1 = start + along * v + across * (side * half);
                            // The curb's ends sit on the terrain, not on the road's own height.
                            u0.y = terrain.Sample(u0.x, u0.z);
                            u1.y = terrain.Sample(u1.x, u1.z);
                            Slab(mesh, new List<Vector3> { u0, u1 },
                                side < 0f ? -0.5f : 0f, side < 0f ? 0f : 0.5f, bottom: 0f,
                                top: 0.55f, 0f, 0f, null);
                        }
                }
            }
            if (mesh.Vertices.Count > 0)
                Spawn("Road edges", parent, mesh, new[] { material }, true, smooth: true);
        }

        /// <summary>
        /// The height above the ground along a span that clears any nearby end of a bridge or
        /// tunnel by five metres; never less than <paramref name="least"/>.
        /// </summary>
        private static float TallEnough(ArenaData arena, Vector2 from, Vector2 to, float least)
        {
            var span = to - from;
            var squared = span.sqrMagnitude;
            // A span of almost no length cannot be measured against, so the least value stands.
            if (squared < 1e-6f) return least;

            foreach (var road in arena.Roads)
                for (var i = 0; i < road.Points.Count; i++)
                {
                    // Only points that start or end a non-road segment are ends of a bridge or
                    // tunnel.
                    if (!(i < road.Segments.Count && road.Segments[i] != RoadStructure.Surface
                          || i > 0 && road.Segments[i - 1] != RoadStructure.Surface)) continue;
                    var exit = new Vector2(road.Points[i].X, road.Points[i].Z);
                    // Only ends within reach of the span.
                    var t = Mathf.Clamp01(Vector2.Dot(exit - from, span) / squared);
                    var along = Vector2.Lerp(from, to, t);
                    // An end counts only within the road's half-width plus eight metres of the
                    // nearest point on the span.
                    if (Vector2.Distance(exit, along) > road.Width / 2f + 8f) continue;

                    // This is the height needed above the terrain at that spot to clear the end's
                    // height by five metres.
                    least = Mathf.Max(least,
                        road.Points[i].Y + 5f - arena.Terrain.Sample(along.x, along.y));
                }
            return least;
        }

        /// <summary>
        /// Lays a floor in every terrain hole with a road over or near it, just below the lowest
        /// such road, and walls it up to the terrain around it.
        /// </summary>
        private static void BuildOpeningFloors(ArenaData arena, Transform parent, Material material)
        {
            var terrain = arena.Terrain;
            var mesh = new MeshData(1);

            var across = terrain.Columns - 1;
            var down = terrain.Rows - 1;
            var cell = terrain.CellSize;
            var bridged = new SegmentGrid(arena.Roads, 32f);

            // The floor height of each hole cell; NaN where there is none.
            var floors = new float[terrain.Holes.Length];

            // A grid corner takes the lowest floor of the cells around it.
            float Corner(int column, int row)
            {
                // Taking the lowest floor among the up to four cells around a corner makes
                // neighbouring floors meet at the same corner heights.
                var lowest = float.NaN;
                for (var dx = column - 1; dx <= column; dx++)
                    for (var dz = row - 1; dz <= row; dz++)
                    {
                        if (dx < 0 || dz < 0 || dx >= across || dz >= down) continue;
                        var candidate = floors[dz * across + dx];
                        if (float.IsNaN(candidate)) continue;
                        if (float.IsNaN(lowest) || candidate < lowest) lowest = candidate;
                    }
                return lowest;
            }
            for (var index = 0; index < floors.Length; index++)
            {
                // Every cell starts with no floor, and only hole cells can gain one.
                floors[index] = float.NaN;
                if (!terrain.Holes[index]) continue;
                var left = terrain.X(index % across);
                var near = terrain.Z(index / across);

                // The lowest tunnel over the cell's centre and corners.
                var roof = float.NaN;
                foreach (var (x, z) in new[]
                {
                    (left + cell / 2f, near + cell / 2f),
                    (left, near), (left + cell, near), (left, near + cell), (left + cell, near + cell)
                })
                {
                    // Tunnels are sampled at the centre and four corners, keeping the lowest.
                    var overhead = bridged.TunnelHeight(x, z, OpeningRoadReach);
                    if (float.IsNaN(overhead)) continue;
                    if (float.IsNaN(roof) || overhead < roof) roof = overhead;
                }
                // Otherwise the lowest road nearby.
                if (float.IsNaN(roof))
                    roof = LowestRoadNear(arena, left + cell / 2f, near + cell / 2f);
                // The floor sits 0.15 m below the road that sets it.
                if (!float.IsNaN(roof)) floors[index] = roof - 0.15f;
            }

            for (var index = 0; index < floors.Length; index++)
            {
                if (float.IsNaN(floors[index])) continue;

                var column = index % across;
                var row = index / across;
                var left = terrain.X(column);
                var near = terrain.Z(row);

                // The corners are taken as near and far in z and left and right in x. They are
                // listed in winding order below.
                var nearLeft = Corner(column, row);
                var farLeft = Corner(column, row + 1);
                var farRight = Corner(column + 1, row + 1);
                var nearRight = Corner(column + 1, row);

                var floor = mesh.Vertices.Count;
                mesh.Vertices.Add(new Vector3(left, nearLeft, near));
                mesh.Vertices.Add(new Vector3(left, farLeft, near + cell));
                mesh.Vertices.Add(new Vector3(left + cell, farRight, near + cell));
                mesh.Vertices.Add(new Vector3(left + cell, nearRight, near));
                mesh.Quad(0, floor, floor + 1, floor + 2, floor + 3, Vector3.up);

                // A wall on each side that meets solid terrain, facing the cell's centre.
                var point = new Vector3(left + cell / 2f, floors[index], near + cell / 2f);
                // Each wall is measured against the lower of the two corner floors on its edge, so
                // it reaches down to the floor.
                OpeningWall(mesh, terrain, bridged, column - 1, row, column, row, column, row + 1, Mathf.Min(nearLeft, farLeft), point);
                OpeningWall(mesh, terrain, bridged, column + 1, row, column + 1, row, column + 1, row + 1, Mathf.Min(nearRight, farRight), point);
                OpeningWall(mesh, terrain, bridged, column, row - 1, column, row, column + 1, row, Mathf.Min(nearLeft, nearRight), point);
                OpeningWall(mesh, terrain, bridged, column, row + 1, column, row + 1, column + 1, row + 1, Mathf.Min(farLeft, farRight), point);
            }

            if (mesh.Vertices.Count > 0)
                Spawn("Opening floors", parent, mesh, new[] { material }, true, smooth: true);
        }

        /// <summary>
        /// One wall where a floored hole meets solid terrain: from the floor up to the terrain
        /// along the shared edge, facing into the hole.
        /// </summary>
        private static void OpeningWall(MeshData mesh, HeightField terrain, SegmentGrid segments,
            int neighbourColumn, int neighbourRow, int c1, int r1, int c2, int r2,
            float floor, Vector3 inside)
        {
            // No wall is built at the grid's border or beside another hole.
            if (neighbourColumn < 0 || neighbourRow < 0
                || neighbourColumn >= terrain.Columns - 1 || neighbourRow >= terrain.Rows - 1) return;
            if (terrain.Holes[neighbourRow * (terrain.Columns - 1) + neighbourColumn]) return;
            var a = new Vector3(terrain.X(c1), terrain.Height(c1, r1), terrain.Z(r1));
            var b = new Vector3(terrain.X(c2), terrain.Height(c2, r2), terrain.Z(r2));
            // Drops under 0.4 m get no wall.
            if (Mathf.Max(a.y, b.y) - floor < 0.4f) return;

            // None where a road passes over the edge.
            for (var k = 0; k <= 4; k++)
            {
                var t = k / 4f;
                if (segments.Passes(Mathf.Lerp(a.x, b.x, t), Mathf.Lerp(a.z, b.z, t))) return;
            }

            var start = mesh.Vertices.Count;
            mesh.Vertices.Add(new Vector3(a.x, floor, a.z));
            mesh.Vertices.Add(a);
            mesh.Vertices.Add(b);
            mesh.Vertices.Add(new Vector3(b.x, floor, b.z));
            var middle = (a + b) / 2f;
            // The normal points flat from the edge's middle towards the cell centre.
            mesh.Quad(0, start, start + 1, start + 2, start + 3,
                new Vector3(inside.x - middle.x, 0f, inside.z - middle.z));
        }

        /// <summary>
        /// The lowest road height within fifteen metres of a point; NaN if there is none.
        /// </summary>
        private static float LowestRoadNear(ArenaData arena, float x, float z)
        {
            var lowest = float.NaN;
            foreach (var road in arena.Roads)
                for (var i = 0; i + 1 < road.Points.Count; i++)
                {
                    var from = road.Points[i];
                    var to = road.Points[i + 1];
                    var dx = to.X - from.X;
                    var dz = to.Z - from.Z;
                    var squared = dx * dx + dz * dz;
                    // A zero-length segment is measured from its first point.
                    var t = squared < 1e-6f ? 0f
                                            : Mathf.Clamp01(((x - from.X) * dx + (z - from.Z) * dz) / squared);
                    float ex = from.X + dx * t - x, ez = from.Z + dz * t - z;
                    // Segments further than fifteen metres from the point are ignored.
                    if (ex * ex + ez * ez > 15f * 15f) continue;

                    // The road height is interpolated at the nearest point on the segment.
                    var height = from.Y + (to.Y - from.Y) * t;
                    if (float.IsNaN(lowest) || height < lowest) lowest = height;
                }
            return lowest;
        }
    }
}
