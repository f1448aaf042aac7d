/*
 * Replaces a car's box collider with a convex mesh collider fitted to its visible model. When any
 * visible mesh is not CPU-readable, it resizes the box to the model's car-space bounds instead.
 * The hull points are the farthest vertex along each of a fixed set of directions, plus the lowest
 * vertices nearest to and farthest from the middle in each quarter of the car. Hulls are cached by
 * mesh id and rounded transform. The Rigidbody's centre of mass and inertia are saved before the
 * change and put back after it, and every collider on the car is marked for contact modification.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cyviro
{
    public static class CarHull
    {
        /// <summary>
        /// Directions() makes 48 mirrored pairs from this, which with the six axes gives 102
        /// directions.
        /// </summary>
        const int Spread = 96; // sample directions, spread evenly over every orientation
        const float FootBand = 0.002f; // points within this of the lowest in a corner set that corner's feet

        /// <summary>
        /// The cache key is built from mesh ids and car-space transforms rounded to thousandths.
        /// Entries are never removed here.
        /// </summary>
        static readonly Dictionary<string, Mesh> hulls = new();
        static Vector3[] directions;

        public static void Fit(Transform car, Transform model)
        {
            BoxCollider current = car.GetComponent<BoxCollider>();
            Rigidbody body = car.GetComponent<Rigidbody>();
            // Fitting needs an enabled box and a rigidbody, so a second call, made after the box
            // has been disabled, does nothing.
            if (current == null || body == null || !current.enabled) { return; }

            List<MeshFilter> filters = new();
            bool readable = true;
            foreach (MeshFilter filter in model.GetComponentsInChildren<MeshFilter>())
            {
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                if (filter.sharedMesh == null || renderer == null || !renderer.enabled) { continue; }
                filters.Add(filter);
                // A single unreadable mesh sends the whole car to the box fallback.
                readable &= filter.sharedMesh.isReadable;
            }
            if (filters.Count == 0) { return; }

            // Adding the collider after the Rigidbody drags the centre of mass back to the
            // middle of the assembled parts - below the body where it must be. Restore it.
            Vector3 centre = body.centerOfMass;
            Vector3 inertia = body.inertiaTensor;
            Quaternion axes = body.inertiaTensorRotation;

            if (readable)
            {
                MeshCollider collider = car.gameObject.AddComponent<MeshCollider>();
                collider.sharedMaterial = current.sharedMaterial;
                collider.sharedMesh = Hull(car, filters);
                collider.convex = true;
                // The box is disabled rather than destroyed.
                current.enabled = false;
            }
            else // no readable mesh to hull: at least stand the box on the floor
            {
                Bounds hulled = default;
                bool any = false;
                foreach (MeshFilter filter in filters)
                {
                    Bounds mesh = filter.sharedMesh.bounds; // world AABBs of tilted parts float in the air
                    for (int corner = 0; corner < 8; corner++)
                    {
                        // The corner bits choose the sign on each axis. For example, corner 5 is
                        // binary 101 and gives (+1, -1, +1) times the extents.
                        Vector3 point = car.InverseTransformPoint(filter.transform.TransformPoint(mesh.center
                            + Vector3.Scale(mesh.extents, new Vector3(corner & 1, corner >> 1 & 1, corner >> 2 & 1) * 2f - Vector3.one)));
                        if (any) { hulled.Encapsulate(point); } else { hulled = new Bounds(point, Vector3.zero); any = true; }
                    }
                }
                current.center = hulled.center;
                current.size = hulled.size;
            }
            body.centerOfMass = centre;
            body.inertiaTensor = inertia;
            body.inertiaTensorRotation = axes;

            foreach (Collider piece in car.GetComponents<Collider>())
            {
                // This makes every collider on the car raise the contact modification event.
                piece.hasModifiableContacts = true;
            }
        }

        static Mesh Hull(Transform car, List<MeshFilter> filters)
        {
            StringBuilder key = new();
            foreach (MeshFilter filter in filters)
            {
                Matrix4x4 toCar = car.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                key.Append(filter.sharedMesh.GetEntityId().ToString()).Append(':');
                // Rows 0 to 2 of all four columns cover rotation, scale and translation. Rounding
                // to 0.001 lets nearly identical placements share one hull.
                for (int i = 0; i < 12; i++) { key.Append(Mathf.Round(toCar[i / 4, i % 4] * 1000f)).Append(','); }
                key.Append(';');
            }
            // The null check catches a cached hull mesh that has since been destroyed.
            if (hulls.TryGetValue(key.ToString(), out Mesh cached) && cached != null) { return cached; }

            Vector3[] directions = Directions();
            Vector3[] extremes = new Vector3[directions.Length];
            float[] most = new float[directions.Length];
            for (int i = 0; i < most.Length; i++) { most[i] = float.NegativeInfinity; }
            List<Vector3> vertices = new();

            // Grouped by side and end: in each quarter keep the lowest points nearest to and
            // farthest from the middle, so every corner of the car has its own feet.
            float[] low = { float.MaxValue, float.MaxValue, float.MaxValue, float.MaxValue };
            Vector3[] lowAnkle = new Vector3[4];
            Vector3[] lowToe = new Vector3[4];

            foreach (MeshFilter filter in filters)
            {
                Matrix4x4 toCar = car.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                filter.sharedMesh.GetVertices(vertices);
                foreach (Vector3 raw in vertices)
                {
                    Vector3 point = toCar.MultiplyPoint3x4(raw);
                    for (int i = 0; i < directions.Length; i++)
                    {
                        float reach = Vector3.Dot(point, directions[i]);
                        // Only a strictly greater reach replaces the extreme, so ties keep the
                        // first vertex found.
                        if (reach > most[i]) { most[i] = reach; extremes[i] = point; }
                    }

                    // Here x > 0 adds 1 and z > 0 adds 2, so a point at (-0.8, 0.1, 1.5) lands in
                    // quarter 2.
                    int quarter = (point.x > 0f ? 1 : 0) + (point.z > 0f ? 2 : 0);
                    // A point clearly lower than the current low restarts that quarter. A point
                    // within FootBand of the low can replace the ankle, which has the smallest
                    // |x|, or the toe, which has the largest.
                    if (point.y < low[quarter] - FootBand)
                    {
                        (low[quarter], lowAnkle[quarter], lowToe[quarter]) = (point.y, point, point);
                    }
                    else if (point.y <= low[quarter] + FootBand)
                    {
                        if (Mathf.Abs(point.x) < Mathf.Abs(lowAnkle[quarter].x)) { lowAnkle[quarter] = point; }
                        if (Mathf.Abs(point.x) > Mathf.Abs(lowToe[quarter].x)) { lowToe[quarter] = point; }
                    }
                }
            }

            List<Vector3> kept = new();
            foreach (Vector3 point in extremes)
            {
                // Points closer than 0.001 to a point already kept are merged, since 1e-6 is that
                // distance squared.
                if (!kept.Exists(p => (p - point).sqrMagnitude < 1e-6f)) { kept.Add(point); }
            }
            for (int quarter = 0; quarter < 4; quarter++)
            {
                foreach (Vector3 point in new[] { lowAnkle[quarter], lowToe[quarter] })
                {
                    // A quarter that never received a vertex still holds MaxValue, and it adds no
                    // feet.
                    if (low[quarter] < float.MaxValue && !kept.Exists(p => (p - point).sqrMagnitude < 1e-6f)) { kept.Add(point); }
                }
            }

            List<int> faces = new();
            // A fan of triangles around the first point gives the mesh valid indices. The convex
            // collider builds its own hull from the vertices.
            for (int f = 1; f + 1 < kept.Count; f++) { faces.AddRange(new[] { 0, f, f + 1 }); }

            Mesh hull = new() { name = car.name + " hull", indexFormat = IndexFormat.UInt32 };
            hull.SetVertices(kept);
            hull.SetTriangles(faces, 0);
            hulls[key.ToString()] = hull;
            return hull;
        }

        /// <summary>A Fibonacci lattice: as many evenly spread directions as you like at no vertex cost</summary>
        static Vector3[] Directions()
        {
            // The directions are built once and shared by every hull.
            if (directions != null) { return directions; }
            List<Vector3> points = new()
            {
                Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back,
            };
            // This is the golden angle, about 2.4 radians, which keeps successive points from
            // lining up.
            float golden = Mathf.PI * (3f - Mathf.Sqrt(5f));
            for (int i = 0; i < Spread / 2; i++)
            {
                // The heights step by 1/24, from about 0.979 at i = 0 down to about -0.979 at i =
                // 47.
                float height = 1f - (i + 0.5f) * 4f / Spread;
                float ring = Mathf.Sqrt(1f - height * height);
                float a = Mathf.Abs(Mathf.Cos(golden * i)) * ring; // folded - the shape is mirrored
                points.Add(new Vector3(a, height, Mathf.Sin(golden * i) * ring));
                points.Add(new Vector3(-a, height, Mathf.Sin(golden * i) * ring));
            }
            return directions = points.ToArray();
        }
    }
}
