using System.Collections.Generic;
using UnityEngine;

namespace Cyviro
{
    // Works out where an underglow strip sits beneath a car: how far out to the
    // sides, at what height, over which stretch between the axles, and where its
    // lamp goes.
    //
    // A line counts only if the body covers it along the whole stretch, and it is
    // stepped inwards until the body beside it hides the strip from nearly every
    // sample on both sides.
    public static class UnderglowFit
    {
        public const float Thickness = 0.045f;

        const float Tuck = 0.10f;
        const float MostTuck = 0.50f;
        const float FlatTuck = 0.40f;
        const float Touch = 0.005f;
        const float TyreClear = 0.12f;
        const float LampDrop = 0.03f;
        const float Step = 0.02f;
        const float SeenSlope = 0.1f;
        const float Enough = 0.95f;
        const int Samples = 24;

        public struct Fit
        {
            public float X;
            public float Y;
            public float From;
            public float To;

            // Height of the lamp, a little below the lowest body just inboard of
            // the strip on either side.
            public float LampY;
        }

        public static bool Measure(Transform car, out Fit fit, Transform model = null)
        {
            fit = default;
            var wheels = Wheels(car);
            if (wheels.Count < 4) return false;

            float carFront = float.MinValue;
            float carRear = float.MaxValue;
            float groundY = float.MaxValue;
            float tyre = 0f;
            foreach (var (at, radius) in wheels)
            {
                carFront = Mathf.Max(carFront, at.z);
                carRear = Mathf.Min(carRear, at.z);
                groundY = Mathf.Min(groundY, at.y - radius);
                tyre = Mathf.Max(tyre, radius);
            }

            // Keeps a tyre radius plus TyreClear away from each axle. With axles at z -1.3 and 1.4
            // and a 0.33 tyre, the stretch is -0.85 to 0.95.
            float from = carRear + tyre + TyreClear;
            float to = carFront - tyre - TyreClear;
            // A stretch shorter than FlatTuck is too short to hold a strip.
            if (to - from < FlatTuck) return false;

            var body = Triangles(car, model != null ? model : car);
            if (body.Count == 0) return false;

            float widest = 0f;
            foreach (var t in body)
                widest = Mathf.Max(widest, Mathf.Max(Mathf.Abs(t.A.x), Mathf.Max(Mathf.Abs(t.B.x), Mathf.Abs(t.C.x))));

            var underside = new Underside(body, widest, from, to);
            // Body higher than 2.2 tyre radii above the ground does not count as covering.
            float reach = groundY + tyre * 2.2f;

            // The widest line the body still covers along the whole stretch.
            float extent = -1f;
            // Lines are tested in steps of Step from the widest body point inwards; a body
            // narrower than 0.2 yields no fit.
            for (float x = widest; x > 0.2f; x -= Step)
                if (underside.Covered(x, reach)) { extent = x; break; }
            if (extent < 0f) return false;

            // Step the line inwards from just inside that edge until the body
            // beside it hides the strip.
            float outer = -1f;
            float y = 0f;
            float ruled = -1f;
            float ruledY = 0f;
            // Starts Tuck inside the covered edge and goes at most MostTuck in, never closer than
            // 0.3 to the centre line.
            for (float x = extent - Tuck; x >= Mathf.Max(extent - MostTuck, 0.3f); x -= Step)
            {
                if (!underside.Covered(x, reach)) continue;

                // Sits the strip's top a touch below the median underside height, but never lower
                // than one strip thickness above the lowest tyre contact.
                float near = Mathf.Max(underside.Typical(x) - Touch - Thickness / 2f, groundY + Thickness);

                // Kept as a fallback in case no line is hidden well enough.
                if (ruled < 0f || x >= extent - FlatTuck - 0.01f)
                {
                    ruled = x;
                    ruledY = near;
                }

                // Tests from the strip's outer bottom corner: x plus half the thickness, y minus
                // half the thickness.
                if (underside.Hidden(x + Thickness / 2f, near - Thickness / 2f, widest) >= Enough)
                {
                    outer = x;
                    y = near;
                    break;
                }
            }

            if (outer < 0f)
            {
                outer = ruled;
                y = ruledY;
            }
            if (outer < 0f) return false;

            // The lamp goes LampDrop below the lower of the two bodies 0.1 inboard of each strip,
            // but no lower than 0.06 above the ground.
            fit = new Fit { X = outer, Y = y, From = from, To = to, LampY = Mathf.Max(Mathf.Min(underside.Lowest(outer - 0.1f), underside.Lowest(-outer + 0.1f)) - LampDrop, groundY + 0.06f) };
            return true;
        }

        // Lowest height of the body straight above the point (x, z), or infinity
        // where no triangle covers it.
        static float Lowest(List<Triangle> body, float x, float z)
        {
            float best = float.PositiveInfinity;
            foreach (var t in body)
            {
                if (x < t.MinX || x > t.MaxX || z < t.MinZ || z > t.MaxZ) continue;
                // The barycentric weights are taken in the x–z plane; a triangle seen edge-on from
                // above has a zero denominator and is skipped.
                float den = (t.B.z - t.C.z) * (t.A.x - t.C.x) + (t.C.x - t.B.x) * (t.A.z - t.C.z);
                if (Mathf.Abs(den) < 1e-9f) continue;
                float wa = ((t.B.z - t.C.z) * (x - t.C.x) + (t.C.x - t.B.x) * (z - t.C.z)) / den;
                float wb = ((t.C.z - t.A.z) * (x - t.C.x) + (t.A.x - t.C.x) * (z - t.C.z)) / den;
                // The point lies inside the triangle only when all three weights are non-negative.
                if (wa < 0f || wb < 0f || wa + wb > 1f) continue;
                best = Mathf.Min(best, wa * t.A.y + wb * t.B.y + (1f - wa - wb) * t.C.y);
            }
            return best;
        }

        // Lowest body heights on a grid, precomputed once because they are asked
        // for repeatedly while placing the strip and its lamp.
        sealed class Underside
        {
            readonly float[,] lowest;
            readonly int columns;

            public Underside(List<Triangle> body, float widest, float from, float to)
            {
                // The grid is symmetric about x = 0. For example, with widest 0.9, columns is 46
                // and there are 93 cells per row.
                columns = Mathf.CeilToInt(widest / Step) + 1;
                lowest = new float[Samples, columns * 2 + 1];
                var along = new List<Triangle>();
                for (int i = 0; i < Samples; i++)
                {
                    // Samples run from `from` to `to` with both ends included.
                    float z = Mathf.Lerp(from, to, i / (Samples - 1f));
                    along.Clear();
                    foreach (var t in body)
                        if (z >= t.MinZ && z <= t.MaxZ) along.Add(t);

                    for (int k = -columns; k <= columns; k++)
                        lowest[i, k + columns] = UnderglowFit.Lowest(along, k * Step, z);
                }
            }

            float At(int i, float x)
            {
                // Rounds to the nearest grid column, and positions beyond the widest column read
                // the edge cell.
                return lowest[i, Mathf.Clamp(Mathf.RoundToInt(x / Step), -columns, columns) + columns];
            }

            public bool Covered(float x, float reach)
            {
                for (int i = 0; i < Samples; i++)
                {
                    // Cells with no body are infinity, so any gap on either side fails the line.
                    if (At(i, x) > reach || At(i, -x) > reach) return false;
                }
                return true;
            }

            public float Lowest(float x)
            {
                float lowest = float.MaxValue;
                for (int i = 0; i < Samples; i++) lowest = Mathf.Min(lowest, At(i, x));
                return lowest;
            }

            // Median body height along the line, on both sides.
            public float Typical(float x)
            {
                var heights = new List<float>(Samples * 2);
                for (int i = 0; i < Samples; i++)
                {
                    heights.Add(At(i, x));
                    heights.Add(At(i, -x));
                }
                heights.Sort();
                // With 48 heights this is the upper middle value, index 24.
                return heights[heights.Count / 2];
            }

            // Share of samples, on both sides, where the body further out comes
            // down to a gently rising line from the strip's bottom edge.
            public float Hidden(float outer, float bottom, float widest)
            {
                int hidden = 0;
                for (int i = 0; i < Samples; i++)
                {
                    for (int side = -1; side <= 1; side += 2)
                    {
                        for (float x = outer; x <= widest; x += Step)
                        {
                            // The line climbs SeenSlope per unit outwards; for example, 0.2
                            // further out it lies 0.02 above the strip's bottom edge, and body at
                            // or below that counts as hiding the strip.
                            if (At(i, side * x) <= bottom + (x - outer) * SeenSlope)
                            {
                                hidden++;
                                break;
                            }
                        }
                    }
                }
                // Each sample contributes two checks, one per side, so 48 in all; reaching Enough
                // needs at least 46 of them (46 / 48 is about 0.958).
                return hidden / (Samples * 2f);
            }
        }

        // The wheel positions and radii in the car's space. Cars with
        // WheelCollider components use those; otherwise the named wheel objects'
        // renderer bounds stand in for them.
        static List<(Vector3 at, float radius)> Wheels(Transform car)
        {
            var found = new List<(Vector3, float)>();
            foreach (var w in car.GetComponentsInChildren<WheelCollider>(true))
                found.Add((car.InverseTransformPoint(w.transform.TransformPoint(w.center)), w.radius));
            // Fewer than four colliders count as none, and the named wheel objects are used
            // instead.
            if (found.Count >= 4) return found;

            found.Clear();
            foreach (var axle in new[] { ("WheelFL", "FrontLeftWheel"), ("WheelFR", "FrontRightWheel"), ("WheelRL", "RearLeftWheel"), ("WheelRR", "RearRightWheel") })
            {
                var t = Find(car, axle.Item1) ?? Find(car, axle.Item2);
                var r = t != null ? t.GetComponentInChildren<Renderer>() : null;
                if (r == null) continue;

                var b = r.bounds;
                // The radius is the world-space vertical half-height of the wheel's renderer
                // bounds, converted into the car's space.
                found.Add((car.InverseTransformPoint(b.center), car.InverseTransformVector(new Vector3(0, b.extents.y, 0)).magnitude));
            }
            return found;
        }

        struct Triangle { public Vector3 A, B, C; public float MinX, MaxX, MinZ, MaxZ; }

        static List<Triangle> Triangles(Transform car, Transform model)
        {
            var list = new List<Triangle>();
            foreach (var f in model.GetComponentsInChildren<MeshFilter>(true))
            {
                var mesh = f.sharedMesh;
                // Only readable meshes are used, because reading vertices from an unreadable mesh
                // is not allowed outside the editor.
                if (mesh == null || !mesh.isReadable || !f.TryGetComponent<Renderer>(out var r) || !r.enabled || Skipped(f.transform, car)) continue;

                // Vertices are converted into the car's space so that x measures sideways and z
                // measures along the car.
                var m = car.worldToLocalMatrix * f.transform.localToWorldMatrix;
                var verts = mesh.vertices;
                for (int i = 0; i < verts.Length; i++)
                    verts[i] = m.MultiplyPoint3x4(verts[i]);

                var tris = mesh.triangles;
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    var p = verts[tris[i]];
                    var q = verts[tris[i + 1]];
                    var s = verts[tris[i + 2]];
                    list.Add(new Triangle { A = p, B = q, C = s, MinX = Mathf.Min(p.x, Mathf.Min(q.x, s.x)), MaxX = Mathf.Max(p.x, Mathf.Max(q.x, s.x)), MinZ = Mathf.Min(p.z, Mathf.Min(q.z, s.z)), MaxZ = Mathf.Max(p.z, Mathf.Max(q.z, s.z)) });
                }
            }
            return list;
        }

        // Wheels, lights and other fittings are not bodywork.
        static bool Skipped(Transform part, Transform car)
        {
            // The walk stops at the car itself, so the names of the car's own parents are never
            // checked.
            for (var t = part; t != null && t != car; t = t.parent)
            {
                string n = t.name;
                if (n.Contains("Wheel") || n.Contains("Spinner") || n.StartsWith("Underglow") || n.Contains("Light") || n.Contains("Beacon") || n.Contains("Thruster")) return true;
            }
            return false;
        }

        static Transform Find(Transform root, string name)
        {
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }
    }
}
