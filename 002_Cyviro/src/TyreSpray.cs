using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// Spray plumes off the wheels: one shared cone mesh, parented to the car at each wheel.
    /// </summary>
    public static class TyreSpray
    {
        static Mesh plumeMesh;

        /// <summary>
        /// Whether the look has a spray material and the spray layer is switched on.
        /// </summary>
        public static bool For(WorldLook look) =>
            look != null && look.TyreSpray != null && GraphicsLayers.On(GraphicsLayers.Layer.TyreSpray);

        /// <summary>
        /// One plume, a cone splayed behind the wheel, origin at the contact patch and its long axis going back along `-z`.
        /// Built once in code and shared by every wheel.
        /// </summary>
        public static Mesh PlumeMesh(int sides = 12)
        {
            // The first call fixes the side count; later calls return the cached mesh whatever
            // `sides` is.
            if (plumeMesh != null)
            {
                return plumeMesh;
            }
            // Ring centres along the long axis 0→1, at the root, then two radii down it.
            float[] axis = { 0, 0.4f, 1f };
            // The rings rise as they go back, so the plume lifts behind the wheel.
            Vector3[] origin = { Vector3.zero, new Vector3(0, 0.12f, -0.4f), new Vector3(0, 0.35f, -1f) };
            float[] across = { 0.12f, 0.28f, 0.55f };
            float[] down = { 0.08f, 0.2f, 0.4f };
            var vertices = new System.Collections.Generic.List<Vector3>();
            var normals = new System.Collections.Generic.List<Vector3>();
            var uvs = new System.Collections.Generic.List<Vector2>();
            var triangles = new System.Collections.Generic.List<int>();
            for (var ring = 0; ring < axis.Length; ring++)
            {
                // Each ring repeats its first vertex at i == sides, so u can run from 0 to 1
                // without wrapping at the seam.
                for (var i = 0; i <= sides; i++)
                {
                    var angle = i * 2 * Mathf.PI / sides;
                    // across and down are each ring's horizontal and vertical half-axes, making
                    // every ring an ellipse.
                    var local = new Vector3(Mathf.Cos(angle) * across[ring], Mathf.Sin(angle) * down[ring], 0);
                    vertices.Add(origin[ring] + local);
                    // Normals are the round ring directions, not corrected for the elliptical
                    // shape or the taper.
                    normals.Add(new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0));
                    // u around the tube, v back along the plume.
                    uvs.Add(new Vector2((float)i / sides, axis[ring]));
                }
            }
            // rowAlong is the vertex count per ring, including the seam duplicate.
            var rowAlong = sides + 1;
            for (var ring = 0; ring < axis.Length - 1; ring++)
            {
                var a = ring * rowAlong;
                var b = (ring + 1) * rowAlong;
                for (var i = 0; i < sides; i++)
                {
                    int at = a + i, next = a + i + 1, atB = b + i, nextB = b + i + 1;
                    triangles.Add(at); triangles.Add(atB); triangles.Add(next);
                    triangles.Add(next); triangles.Add(atB); triangles.Add(nextB);
                }
            }
            plumeMesh = new Mesh { name = "Tyre spray plume" };
            plumeMesh.SetVertices(vertices);
            plumeMesh.SetNormals(normals);
            plumeMesh.SetUVs(0, uvs);
            plumeMesh.SetTriangles(triangles, 0);
            plumeMesh.RecalculateBounds();
            return plumeMesh;
        }

        /// <summary>
        /// One plume per wheel at its rest position in the car's own frame, so it rides the chassis.
        /// Returned switched off.
        /// </summary>
        public static Renderer[] Attach(Transform car, Vector3[] wheelOffsets, Material material)
        {
            var mesh = PlumeMesh();
            var plumes = new Renderer[wheelOffsets.Length];
            for (var i = 0; i < wheelOffsets.Length; i++)
            {
                var go = new GameObject("Tyre spray", typeof(MeshFilter), typeof(MeshRenderer));
                go.transform.SetParent(car, false);
                go.transform.localPosition = wheelOffsets[i];
                // Every plume is tilted 5° about x in the car's frame.
                go.transform.localRotation = Quaternion.Euler(5, 0, 0);
                go.GetComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = go.GetComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                // Plumes start hidden; the caller enables each renderer through the returned
                // array.
                renderer.enabled = false;
                plumes[i] = renderer;
            }
            return plumes;
        }
    }
}
