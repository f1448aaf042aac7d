/*
 * Builds a ring or disc mesh draped over the ground around a point, lifted just above whatever the
 * downward rays hit and raised onto road tops when those are higher. Initialize must run first: it
 * creates the mesh and picks a render path. Lay then rebuilds the mesh through Build and Ground
 * only when the centre moves. When the mark shader loads and the edge material has a _Fog
 * property, one generated material draws the whole pad; otherwise the fill and the rim use
 * separate submeshes.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;
using System.Collections.Generic;

namespace Cyviro
{
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public sealed class GroundPad : MonoBehaviour
    {
        const int Segments = 40;
        const float Lift = 0.12f;
        const float RoadLift = 0.05f;
        const float Margin = 1.5f;
        const int CarLayer = 6;
        /// Graded towards the middle so a big flood does not read as one flat blotch.
        static readonly float[] FillSteps = { 0.34f, 0.67f, 1f };
        static Shader markShader;
        static bool markShaderLooked;

        public static Shader MarkShader
        {
            get
            {
                // The flag is set before the load, so a missing shader is searched for only once
                // and null is returned from then on.
                if (!markShaderLooked) { markShaderLooked = true; markShader = Resources.Load<Shader>("Shaders/GroundMark"); }
                return markShader;
            }
        }

        float radius, rim;
        bool filled, marked;
        Material mark;
        Mesh mesh;
        Vector3? laidAt;
        MeshRenderer view;
        Material shownEdge, shownFill;

        public void Initialize(float padRadius, float rimWidth, Material edge, Material fill)
        {
            radius = padRadius;
            rim = rimWidth;
            filled = fill != null;
            mesh = new Mesh { name = name };
            GetComponent<MeshFilter>().sharedMesh = mesh;
            view = GetComponent<MeshRenderer>();
            view.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            view.receiveShadows = false;
            // Both conditions are needed for the single-material path. mark is created only here,
            // so later the test mark != null means the same as marked.
            marked = edge.HasProperty("_Fog") && MarkShader != null;
            if (marked) mark = new Material(MarkShader) { name = name };
            SetMaterials(edge, fill);
        }

        public void SetMaterials(Material edge, Material fill)
        {
            if (edge == shownEdge && fill == shownFill) return;
            shownEdge = edge;
            shownFill = fill;
            if (mark != null)
            {
                mark.SetVector("_BaseColor", edge.GetVector("_BaseColor"));
                Vector4 from = fill != null ? (Vector4)fill.GetVector("_BaseColor") : Vector4.zero;
                // The fill colour's alpha records whether a fill exists at all: 1 with a fill
                // material, and 0 with black when there is none.
                mark.SetVector("_FillColor", new Vector4(from.x, from.y, from.z, fill != null ? 1f : 0f));
                mark.SetFloat("_Fog", edge.GetFloat("_Fog"));
                view.sharedMaterial = mark;
            }
            else view.sharedMaterials = filled && !marked ? new[] { fill, edge } : new[] { edge };
        }

        /// Re-drapes the ring when it moves, otherwise just grows it around itself.
        public void Lay(Vector3 centre, ArenaWorld.RoadTops roads, float scale = 1f)
        {
            // A squared distance of 0.0001 is a move of 1 cm; anything smaller keeps the existing
            // mesh.
            if (laidAt == null || (laidAt.Value - centre).sqrMagnitude >= 0.0001f)
            {
                laidAt = centre;
                transform.rotation = Quaternion.identity;
                Build(centre, roads, drape: true);
            }
            transform.localScale = Vector3.one * scale;
        }

        /// Runs only when the pad moves, so refitting the same point every frame does not raycast
        /// the ground each time.
        void Build(Vector3 centre, ArenaWorld.RoadTops roads, bool drape)
        {
            // Example with radius 4 and rim 0.5 on a filled pad: 3.5 times 0.34, 0.67 and 1 gives
            // 1.19, 2.345 and 3.5, then the edge at 4, and a marked pad adds 5.5. A plain outline
            // has only 3.5 and 4.
            var steps = filled || marked ? FillSteps : new[] { 1f };
            var radii = new float[steps.Length + (marked ? 2 : 1)];
            for (int ring = 0; ring < steps.Length; ring++) radii[ring] = (radius - rim) * steps[ring];
            radii[steps.Length] = radius;
            if (marked) radii[steps.Length + 1] = radius + Margin;

            // Vertex 0 is the centre, and ring r, segment s sits at 1 + r * Segments + s; the
            // triangle loop below uses the same indexing.
            var vertices = new Vector3[1 + Segments * radii.Length];
            var uvs = marked ? new Vector2[vertices.Length] : null;
            var aux = marked ? new Vector2[vertices.Length] : null;
            vertices[0] = drape ? Ground(centre, centre, roads) : Vector3.zero;
            for (int ring = 0; ring < radii.Length; ring++)
                for (int s = 0; s < Segments; s++)
                {
                    float angle = s * Mathf.PI * 2f / Segments;
                    var flat = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    Vector3 offset = flat * radii[ring];
                    vertices[1 + ring * Segments + s] = drape ? Ground(centre + offset, centre, roads) : offset;
                    if (marked) uvs[1 + ring * Segments + s] = new Vector2(flat.x, flat.z) * radii[ring];   // pad-relative, metres
                }
            if (drape)
            {
                Vector3 shift = vertices[0];
                for (int ring = 0; ring < vertices.Length; ring++) vertices[ring] -= shift;
                transform.position = centre + shift;
            }

            var edgeTris = new List<int>();
            var restTris = new List<int>();
            for (int s = 0; s < Segments; s++)
            {
                int half = (s + 1) % Segments;
                if (filled || marked)
                { edgeTris.Add(0); edgeTris.Add(1 + half); edgeTris.Add(1 + s); }
                for (int ring = 0; ring + 1 < radii.Length; ring++)
                {
                    int inner = 1 + ring * Segments + s, outer = 1 + (ring + 1) * Segments + s;
                    int nextInner = 1 + ring * Segments + half, nextOuter = 1 + (ring + 1) * Segments + half;
                    // Without the mark shader, the outermost strip from radius minus rim to radius
                    // is the rim and goes to restTris, while the centre fan and inner strips form
                    // the fill. An unfilled pad has only that strip, so edgeTris stays empty.
                    var into = ring + 2 == radii.Length && !marked ? restTris : edgeTris;
                    into.Add(inner); into.Add(nextInner); into.Add(outer);
                    into.Add(outer); into.Add(nextInner); into.Add(nextOuter);
                }
            }

            mesh.Clear();
            mesh.vertices = vertices;
            if (marked)
            {
                // Every vertex carries the same pair, the inner rim radius and the outer radius,
                // for the shader to compare against the metre uv.
                for (int ring = 0; ring < aux.Length; ring++) aux[ring] = new Vector2(radius - rim, radius);
                mesh.uv = uvs;
                mesh.uv2 = aux;
                mesh.SetTriangles(edgeTris, 0);
            }
            else
            {
                mesh.subMeshCount = filled ? 2 : 1;
                if (filled) mesh.SetTriangles(edgeTris, 0);
                mesh.SetTriangles(restTris, filled ? 1 : 0);
            }
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
        }

        static Vector3 Ground(Vector3 point, Vector3 centre, ArenaWorld.RoadTops roads)
        {
            // The ray starts 3 m above the centre's height and reaches 6 m down, skipping triggers
            // and the car layer; a miss falls back to the flat point.
            var above = new Vector3(point.x, centre.y + 3f, point.z);
            Vector3 hit = Physics.Raycast(above, Vector3.down, out RaycastHit ray, 6f, ~(1 << CarLayer), QueryTriggerInteraction.Ignore)
                ? ray.point + ray.normal * Lift : point + Vector3.up * Lift;
            float? roadTop = roads?.Top(point, above.y);
            // A road top wins only when it lies above the lifted ground hit, so the pad rests on
            // the road surface and not under it.
            if (roadTop is float top && top + RoadLift > hit.y) hit = new Vector3(point.x, top + RoadLift, point.z);
            return hit - centre;
        }

        void OnDestroy()
        {
            if (mesh != null) Destroy(mesh);
            if (mark != null) Destroy(mark);
        }
    }
}
