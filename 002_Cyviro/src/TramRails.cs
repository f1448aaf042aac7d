/*
 * Builds tram track meshes from the arena's rail polylines. Each line is resampled at fixed steps.
 * For every track, a three-point bed strip and two narrow rail-head strips are then laid sideways
 * from the line, with each vertex set on the road level that RoadMesh reports. Lay appends into
 * vertex, UV and index lists shared by all strips of one rail, so each rail yields one mesh and
 * one child GameObject under this component. Meshes and the material passed to Build are kept and
 * destroyed with the component.
 */
using System.Collections.Generic;
using Cyviro.World;
using UnityEngine;
using Mesh = UnityEngine.Mesh;

namespace Cyviro
{
    /// <summary>
    /// Tram tracks laid along the arena's rail lines, on top of the road surface:
    /// a bed strip under each track and a steel head strip for each rail.
    /// </summary>
    public sealed class TramRails : MonoBehaviour
    {
        /// <summary>
        /// Every mesh made by Build, kept so OnDestroy can free them.
        /// </summary>
        readonly List<Mesh> meshes = new List<Mesh>();
        /// <summary>
        /// The material given to Build; OnDestroy destroys it, so after Build this component owns
        /// it.
        /// </summary>
        Material material;

        /// <summary>
        /// Spacing of resampled stations along the line; Lay also multiplies a station index by it
        /// to store the along-line distance in the UVs.
        /// </summary>
        const float Step = 1f;
        /// <summary>
        /// Height added to every vertex above the sampled road level.
        /// </summary>
        const float Lift = 0.01f;

        /// <summary>How far a rail strip reaches either side of its line.</summary>
        const float Reach = 0.17f;

        /// <summary>From one track's centre line to the next, metres.</summary>
        const float TrackSpacing = 3.2f;

        /// <summary>How wide a steel head is.</summary>
        const float HeadWidth = 0.06f;
        /// <summary>
        /// How far the bed's full width reaches past halfGauge.
        /// </summary>
        const float BedPast = 0.35f;

        /// <summary>How far the bed runs on past its full width at each side.</summary>
        const float BedEdge = 0.12f;

        /// <summary>
        /// Number of rail strips, two per track, that laid at least one station; Build adds to it
        /// and never resets it.
        /// </summary>
        public int Rails { get; private set; }

        public void Build(ArenaData arena, RoadMesh model, Material material)
        {
            this.material = material;
            var scale = arena.WorldScale;
            foreach (var rail in arena.Rails)
            {
                var line = Resample(rail.Points, Step);
                // A line with fewer than two samples has no direction and is skipped.
                if (line.Count < 2)
                {
                    continue;
                }
                var vertices = new List<Vector3>();
                var wear = new List<Vector4>();
                var triangles = new List<int>();
                // Gauge is divided by 1000, so it is read as millimetres, and the head width is
                // added so halfGauge reaches each rail's centre: for 1435, (1.435 + 0.06) / 2 =
                // 0.7475 m.
                var halfGauge = (rail.Gauge / 1000f + HeadWidth) / 2;

                var north = halfGauge + BedPast;
                for (var track = 0; track < rail.Tracks; track++)
                {
                    // Tracks are centred on the line: two tracks sit at -1.6 and +1.6, three at
                    // -3.2, 0 and +3.2.
                    var across = (track - (rail.Tracks - 1) / 2f) * TrackSpacing;
                    var edge = north + BedEdge;
                    // The bed is a three-point strip of kind 1 whose side slot holds its half
                    // width rather than a sign; with the 1435 example north is 1.0975 and its
                    // edges sit at ±1.2175 m.
                    Lay(arena, model, line, across * scale, new[] { -edge, 0, edge }, north, 1, scale, vertices, wear, triangles);
                    foreach (var sign in new[] { -1, 1 })
                    {
                        // Each rail head is a two-point strip of kind 0 on that rail's centre
                        // line, storing -sign as its side.
                        if (Lay(arena, model, line, (across + sign * halfGauge) * scale, new[] { -Reach, Reach }, -sign, 0, scale, vertices, wear, triangles))
                        {
                            Rails++;
                        }
                    }
                }
                // A rail on which no strip formed a quad gets no mesh or GameObject.
                if (triangles.Count == 0)
                {
                    continue;
                }
                // Past 65000 vertices the mesh uses 32-bit indices, since 16-bit ones only reach
                // 65535.
                var mesh = new Mesh
                {
                    name = "Tram rails",
                    indexFormat = vertices.Count > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16,
                };
                mesh.SetVertices(vertices);
                mesh.SetUVs(0, wear);
                // Every normal points straight up, as the strips lie flat on the road.
                mesh.SetNormals(Repeat(vertices.Count, Vector3.up));
                mesh.SetTriangles(triangles, 0);
                mesh.RecalculateBounds();
                meshes.Add(mesh);

                var go = new GameObject("Tram rails", typeof(MeshFilter), typeof(MeshRenderer));
                go.transform.SetParent(transform, false);
                go.GetComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = go.GetComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = true;
            }
        }

        /// <summary>
        /// One strip laid along the line at a sideways offset, resting on the road.
        /// `across` is in unscaled metres.
        /// </summary>
        static bool Lay(ArenaData arena, RoadMesh model, List<Vector2> line, float offset, float[] across, float side, float kind, float scale, List<Vector3> vertices, List<Vector4> wear, List<int> triangles)
        {
            // Walks the stations, laying a row of n vertices at each and stitching it to the
            // previous row with two triangles per gap between points. A run breaks wherever a
            // point has no road level or differs by 1.5 or more from the previous middle height;
            // the next good station starts a fresh run with no quad back across the gap.
            var n = across.Length;
            var level = new float[n];
            float previous = float.NaN;
            var live = false;
            var any = false;
            for (var i = 0; i < line.Count; i++)
            {
                // Direction between neighbouring stations, clamped at the line's ends; right is
                // its perpendicular in the X-Z plane.
                var ahead = (line[Mathf.Min(i + 1, line.Count - 1)] - line[Mathf.Max(i - 1, 0)]).normalized;
                var right = new Vector2(ahead.y, -ahead.x);
                var centre = line[i] + right * offset;

                // A gap in the road must not be filled by running rail over it.
                var home = float.IsNaN(previous) ? arena.Terrain.Sample(centre.x, centre.y) : previous;
                var whole = true;
                // The & on bools does not short-circuit, but the loop still stops once whole is
                // false.
                for (var j = 0; j < n & whole; j++)
                {
                    var point = centre + right * (across[j] * scale);
                    whole = model.LevelAt(point.x, home, point.y, out level[j])
                        && (float.IsNaN(previous) || Mathf.Abs(level[j] - previous) < 1.5f);
                }
                if (!whole)
                {
                    live = false;
                    previous = float.NaN;
                    continue;
                }
                // The middle of the strip is the height the next station is compared against.
                previous = level[n / 2];
                var first = vertices.Count;
                for (var j = 0; j < n; j++)
                {
                    var point = centre + right * (across[j] * scale);
                    vertices.Add(new Vector3(point.x, level[j] + Lift, point.y));
                    // UV: along-line distance, unscaled sideways position, side, kind.
                    wear.Add(new Vector4(i * Step, across[j], side, kind));
                }
                // Indices from first - n up are the previous station's row, since live is only
                // true when that row was just added.
                if (live)
                {
                    for (var j = 0; j + 1 < n; j++)
                    {
                        triangles.AddRange(new[]
                        {
                                            first - n + j, first + j, first - n + j + 1,
                                            first - n + j + 1, first + j, first + j + 1,
                                        });
                    }
                }
                live = true;
                any = true;
            }
            return any;
        }

        /// <summary>
        /// Returns points spaced step apart along the polyline in X-Z, starting at the first point;
        /// fewer than two points give an empty list.
        /// </summary>
        static List<Vector2> Resample(IReadOnlyList<Point2> points, float step)
        {
            var result = new List<Vector2>();
            if (points.Count < 2)
            {
                return result;
            }
            result.Add(new Vector2(points[0].X, points[0].Z));
            // Distance walked since the last sample. Example with step 1 and segments of 2.5 then
            // 1.2: samples fall at 1 and 2, carried becomes 0.5, the next sample lands 0.5 into
            // the second segment, and carried ends at 0.7.
            var carried = 0f;
            for (var i = 1; i < points.Count; i++)
            {
                var a = new Vector2(points[i - 1].X, points[i - 1].Z);
                var b = new Vector2(points[i].X, points[i].Z);
                // A zero-length segment adds no samples and leaves carried unchanged, so d /
                // length is never evaluated with a zero length.
                var length = Vector2.Distance(a, b);
                // Samples every `step` along the line, carried over from segment to segment.
                for (var d = step - carried; d < length; d += step)
                {
                    result.Add(Vector2.Lerp(a, b, d / length));
                }
                carried = (carried + length) % step;
            }
            var end = new Vector2(points[points.Count - 1].X, points[points.Count - 1].Z);
            // The end point, unless it sits too close to the last sample.
            if (Vector2.Distance(result[result.Count - 1], end) > step * 0.25f)
            {
                result.Add(end);
            }
            return result;
        }

        static List<Vector3> Repeat(int count, Vector3 value)
        {
            var result = new List<Vector3>(count);
            for (var i = 0; i < count; i++)
            {
                result.Add(value);
            }
            return result;
        }

        /// <summary>
        /// Frees the meshes and the material this component took in Build.
        /// </summary>
        void OnDestroy()
        {
            foreach (var mesh in meshes)
            {
                if (mesh != null)
                {
                    Destroy(mesh);
                }
            }
            if (material != null)
            {
                Destroy(material);
            }
        }
    }
}
