using System;
using System.Collections.Generic;
using Cyviro.World;
using UnityEngine;

namespace Cyviro
{
    public static partial class ArenaWorld
    {
        /// <summary>
        /// Lowers every grid node under triangle abc to at least <paramref name="depth"/> below
        /// the triangle there.
        /// </summary>
        static void PushUnder(HeightField terrain, Vector3 a, Vector3 b, Vector3 c, float depth)
        {
            int c0 = Math.Max(0, Mathf.FloorToInt((Mathf.Min(a.x, Mathf.Min(b.x, c.x)) - terrain.OriginX) / terrain.CellSize));
            int c1 = Math.Min(terrain.Columns - 1, Mathf.CeilToInt((Mathf.Max(a.x, Mathf.Max(b.x, c.x)) - terrain.OriginX) / terrain.CellSize));
            int r0 = Math.Max(0, Mathf.FloorToInt((Mathf.Min(a.z, Mathf.Min(b.z, c.z)) - terrain.OriginZ) / terrain.CellSize));
            int r1 = Math.Min(terrain.Rows - 1, Mathf.CeilToInt((Mathf.Max(a.z, Mathf.Max(b.z, c.z)) - terrain.OriginZ) / terrain.CellSize));
            for (int row = r0; row <= r1; row++)
                for (int column = c0; column <= c1; column++)
                {
                    float? top = RoadwayCover.Height(new Vector3(terrain.X(column), 0f, terrain.Z(row)), a, b, c);
                    if (top == null) continue;
                    int index = row * terrain.Columns + column;
                    terrain.Heights[index] = Mathf.Min(terrain.Heights[index], top.Value - depth);
                }
        }

        /// <summary>
        /// Keeps the ground at least SurfaceMargin under the tarmac of a street's ground
        /// stretches, so it cannot show through.
        /// </summary>
        static void PushGroundUnder(StreetSurface surface, HeightField terrain)
        {
            if (terrain == null) return;
            int columns = surface.Columns;
            for (int row = 0; row + 1 < surface.Path.Count; row++)
            {
                if (!surface.OnGround[row] || !surface.OnGround[row + 1]) continue;
                for (int column = 1; column + 1 < columns - 1; column++)
                {
                    Vector3 a = surface.At(row, column), b = surface.At(row, column + 1);
                    Vector3 c = surface.At(row + 1, column + 1), d = surface.At(row + 1, column);
                    PushUnder(terrain, a, b, c, SurfaceMargin);
                    PushUnder(terrain, a, c, d, SurfaceMargin);
                }
            }
        }

        /// <summary>
        /// Samples an edge from a towards b every EdgeStep, each sample holding x, z, the
        /// edge's height there and the flat reach. The end point is added only when
        /// <paramref name="last"/> says nothing follows on from it.
        /// </summary>
        static void AddEdge(List<(float, float, float, float)> edges, Vector3 a, Vector3 b, bool last, float reach)
        {
            int steps = Mathf.Max(1, Mathf.CeilToInt(Flat(b - a).magnitude / EdgeStep));
            for (int step = 0; step < steps; step++)
            {
                Vector3 point = Vector3.Lerp(a, b, step / (float)steps);
                edges.Add((point.x, point.z, point.y, reach));
            }
            if (last) edges.Add((b.x, b.z, b.y, reach));
        }

        /// <summary>Whether a roadway or a sidewalk deck covers the point, so the ground under it
        /// is seen only from below and needs no collider.</summary>
        static bool Covered(HeightField terrain, SidewalkSet walks, Vector3 point)
        {
            // Cover far above the ground, such as a deck over a cutting, leaves the ground open.
            float ground = terrain.Sample(point.x, point.z);
            if (walks.TopAt(point) is float top && top - ground < CoverReach) return true;
            return walks.Cover.Paved(point);
        }

        /// <summary>
        /// A grid node's place, worked out once per chunk: on the terrain, but held just under
        /// any sidewalk deck over it.
        /// </summary>
        static Vector3 Held(HeightField terrain, SidewalkSet walks, int column, int row, ref Chunk chunk)
        {
            int local = (row - chunk.Row) * (chunk.Width + 1) + (column - chunk.Column);
            if (!chunk.HeldDone[local])
            {
                var point = new Vector3(terrain.X(column), terrain.Height(column, row), terrain.Z(row));
                if (walks.TopAt(point) is float top) point.y = Mathf.Min(point.y, top - BoundUnder);
                chunk.Held[local] = point;
                chunk.HeldDone[local] = true;
            }
            return chunk.Held[local];
        }

        /// <summary>The mesh vertex of a grid node, made the first time it is asked for.</summary>
        static int GridVertex(HeightField terrain, SidewalkSet walks, int[] made, MeshData mesh, int column, int row, ref Chunk chunk)
        {
            int local = (row - chunk.Row) * (chunk.Width + 1) + (column - chunk.Column);
            if (made[local] < 0)
            {
                made[local] = mesh.Vertices.Count;
                mesh.Vertices.Add(Held(terrain, walks, column, row, ref chunk));
            }
            return made[local];
        }

        /// <summary>A grid node sunk Underlay below its place, for ground drawn under cover.</summary>
        static int SunkVertex(HeightField terrain, SidewalkSet walks, int column, int row, ref Chunk chunk)
        {
            int local = (row - chunk.Row) * (chunk.Width + 1) + (column - chunk.Column);
            if (chunk.SunkAt[local] < 0)
            {
                chunk.SunkAt[local] = chunk.Mesh.Vertices.Count;
                chunk.Mesh.Vertices.Add(Held(terrain, walks, column, row, ref chunk) + Vector3.down * Underlay);
            }
            return chunk.SunkAt[local];
        }

        /// <summary>
        /// A cell whose outlines could not be cut into pieces, laid whole: solid where its middle
        /// is open, only drawn and sunk where it is covered.
        /// </summary>
        static void Unsplit(HeightField terrain, SidewalkSet walks, Vector3[] corners, ref Chunk chunk)
        {
            bool solid = !Covered(terrain, walks, (corners[0] + corners[2]) / 2f);
            Vector3 drop = solid ? Vector3.zero : Vector3.down * Underlay;
            var drawn = new int[4];
            var shape = new int[4];
            for (int k = 0; k < 4; k++)
            {
                drawn[k] = Vertex(chunk.Mesh, chunk.Drawn, corners[k] + drop);
                if (solid) shape[k] = Vertex(chunk.Shape, chunk.Solid, corners[k]);
            }
            // The corners run round the cell from its south-west corner, east first.
            Cell(chunk.Mesh, drawn[0], drawn[3], drawn[2], drawn[1]);
            if (solid) Cell(chunk.Shape, shape[0], shape[3], shape[2], shape[1]);
        }

        /// <summary>A point where an outline cuts a cell, let down onto the ground where the
        /// ground there lies lower than the outline.</summary>
        static Vector3 Seat(HeightField terrain, SidewalkSet walks, Vector3 point)
        {
            float? ground = GroundAt(terrain, point.x, point.z);
            // The outline is the sidewalk's outer edge; under its deck the ground stays below it.
            if (walks.TopAt(point) is float top) point.y = Mathf.Min(point.y, top - BoundUnder);
            return ground.HasValue ? new Vector3(point.x, Mathf.Min(point.y, ground.Value), point.z) : point;
        }

        /// <summary>
        /// One static collider over every street surface and junction plate, with its aprons.
        /// Where a sidewalk walks beside a street, that side's foot is kept down at the kerb so
        /// the collider does not stand up through the walk.
        /// </summary>
        static void BuildSurfaceCollider(List<StreetSurface> surfaces, List<JunctionPlate> plates, Transform parent, SidewalkSet walks)
        {
            var mesh = new MeshData(1);
            foreach (StreetSurface surface in surfaces)
            {
                int columns = surface.Columns;
                (bool[] First, bool[] Last) walked = walks != null && walks.Walked.TryGetValue(surface, out var sides)
                    ? sides : (null, null);
                Vector3 FootAt(int section, int c)
                {
                    Vector3 at = surface.At(section, c);
                    // Only the outermost columns on walked sides are lowered to the column inside them.
                    if (walked.First == null || c != 0 && c != columns - 1) return at;
                    if (!(c == 0 ? walked.First[section] : walked.Last[section])) return at;
                    return Lowered(at, surface.At(section, c == 0 ? 1 : columns - 2));
                }
                int first = mesh.Vertices.Count;
                for (int section = 0; section < surface.Path.Count; section++)
                    for (int c = 0; c < columns; c++)
                        mesh.Vertices.Add(FootAt(section, c));
                for (int section = 0; section + 1 < surface.Path.Count; section++)
                    for (int c = 0; c + 1 < columns; c++)
                    {
                        int at = first + section * columns + c;
                        mesh.Quad(0, at, at + columns, at + columns + 1, at + 1, Vector3.up);
                    }
            }
            foreach (JunctionPlate plate in plates)
            {
                int first = mesh.Vertices.Count;
                for (int k = 0; k < plate.Outline.Count + plate.Inside.Count; k++) mesh.Vertices.Add(plate.Point(k));
                for (int t = 0; t + 2 < plate.Triangles.Length; t += 3)
                    mesh.Triangle(0, first + plate.Triangles[t], first + plate.Triangles[t + 1], first + plate.Triangles[t + 2], Vector3.up);
                // Each aproned edge slopes down from the outline to its feet.
                int count = plate.Outline.Count;
                for (int i = 0; i < count; i++)
                {
                    if (!plate.Aproned[i]) continue;
                    int j = (i + 1) % count;
                    // Feet not yet laid on any ground have no height to slope to.
                    if (float.IsNaN(plate.Feet[i].y) || float.IsNaN(plate.Feet[j].y)) continue;
                    int feet = mesh.Vertices.Count;
                    mesh.Vertices.Add(plate.Feet[i]);
                    mesh.Vertices.Add(plate.Feet[j]);
                    mesh.Quad(0, first + i, feet, feet + 1, first + j, Vector3.up);
                }
            }
            if (mesh.Vertices.Count == 0) return;
            Mesh data = mesh.Build("Street surface", smooth: true);
            var node = new GameObject("Street surface");
            node.transform.SetParent(parent, false);
            node.isStatic = true;
            node.AddComponent<MeshCollider>().sharedMesh = data;
            node.AddComponent<OwnedMesh>().Mesh = data;
        }
    }
}
