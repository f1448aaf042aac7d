using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cyviro
{
    /// <summary>
    /// The street lights: the look's lamp post model at each spot, batched and registered as
    /// breakables, its Lamp part glowing. Only the lamps nearest the camera (the look's
    /// LitStreetLights) shine: a small pool of spot lights, each with a drawn cone of light down to
    /// the road, moves to whichever lamps are nearest and still standing.
    /// </summary>
    public sealed class StreetLights : MonoBehaviour
    {
        /// <summary>How often the nearest lamps are picked anew (seconds).</summary>
        const float SortInterval = 0.3f;

        /// <summary>The lamp post's glowing part, and the child where its light hangs.</summary>
        const string LampPart = "Lamp", LightPoint = "LightPoint";

        readonly List<Mesh> meshes = new List<Mesh>();
        readonly List<Vector3> heads = new List<Vector3>();
        readonly List<float> drops = new List<float>();
        readonly List<bool> fallen = new List<bool>();

        Transform viewer;
        Light[] pool = Array.Empty<Light>();
        Transform[] cones = Array.Empty<Transform>();
        int[] shining = Array.Empty<int>();
        float[] distances;
        int[] order;
        float nextSort;
        float spread;

        public void Build(PrototypeArena arena, WorldLook look, List<(Vector3 foot, Vector3 arm)> spots,
            Transform camera, ArenaWorld.RoadTops roadTops)
        {
            viewer = camera;
            var model = look.StreetLight;
            var coloured = StreetFurniture.Palette(arena, look);
            var glowing = arena.GlowMaterial(look.StreetLightColor, look.LampGlow);
            var dark = arena.SharedMaterial(Color.Lerp(Color.black, look.StreetLightColor, 0.22f));
            // The Lamp part glows; an empty name is what a broken lamp asks for, and it shows dark.
            Func<string, Material> materials = name => name == LampPart ? glowing : name == "" ? dark : coloured(name, true);

            // Where the light hangs in the model's own frame: its LightPoint, else over the top of it.
            var point = PropBatches.Find(model.transform, LightPoint);
            Vector3 hang = point != null ? PropBatches.RelativeTo(model.transform, point).MultiplyPoint3x4(Vector3.zero) : Top(model);

            var poses = new List<Matrix4x4>();
            foreach (var (foot, arm) in spots)
            {
                if (!PropBatches.Ground(foot, out var ground)) continue;
                var facing = Vector3.ProjectOnPlane(arm, Vector3.up);
                var pose = Matrix4x4.TRS(ground, Quaternion.LookRotation(facing.sqrMagnitude > 1e-4f ? facing : Vector3.forward, Vector3.up), Vector3.one);
                poses.Add(pose);
                var head = pose.MultiplyPoint3x4(hang);
                heads.Add(head);
                // The cone reaches down to the road under the head, or to the foot's ground off it.
                var road = roadTops != null ? roadTops.Top(head, head.y) : null;
                drops.Add(Mathf.Max(0.5f, head.y - (road ?? ground.y)));
                fallen.Add(false);
            }
            if (poses.Count == 0) return;

            var seats = arena.Breakables != null ? new List<(Mesh mesh, int subMesh, int vertices)>[poses.Count] : null;
            meshes.AddRange(PropBatches.Build(transform, model, poses, materials, seats));
            if (seats != null)
                for (int i = 0; i < poses.Count; i++)
                    arena.Breakables.Add(Breakables.Kind.Lamp, poses[i], model, materials, seats[i], i);

            BuildPool(look, Mathf.Min(look.LitStreetLights, heads.Count));
        }

        /// <summary>The pool of lights that shine, each with its cone when the look draws one.</summary>
        void BuildPool(WorldLook look, int count)
        {
            pool = new Light[count];
            cones = new Transform[count];
            shining = new int[count];
            distances = new float[heads.Count];
            order = new int[heads.Count];
            // The cone is as wide at the road as the light's angle opens.
            spread = Mathf.Tan(look.StreetLightAngle * 0.5f * Mathf.Deg2Rad);
            Mesh cone = look.LampCone != null && count > 0 ? Cone(24) : null;
            if (cone != null) meshes.Add(cone);
            for (int i = 0; i < count; i++)
            {
                var lamp = new GameObject("Street light", typeof(Light)).GetComponent<Light>();
                lamp.transform.SetParent(transform, false);
                lamp.transform.rotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
                lamp.type = LightType.Spot;
                lamp.color = look.StreetLightColor;
                lamp.intensity = look.StreetLightIntensity;
                lamp.range = look.StreetLightRange;
                lamp.spotAngle = look.StreetLightAngle;
                lamp.shadows = LightShadows.None;
                lamp.enabled = false;
                pool[i] = lamp;
                shining[i] = -1;
                if (cone == null) continue;
                var drawn = new GameObject("Lamp cone", typeof(MeshFilter), typeof(MeshRenderer));
                drawn.transform.SetParent(lamp.transform, false);
                drawn.GetComponent<MeshFilter>().sharedMesh = cone;
                var renderer = drawn.GetComponent<MeshRenderer>();
                renderer.sharedMaterial = look.LampCone;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                drawn.SetActive(false);
                cones[i] = drawn.transform;
            }
        }

        /// <summary>Puts the lamp out for good: its post was knocked down.</summary>
        public void Extinguish(int lamp)
        {
            if (lamp < 0 || lamp >= fallen.Count || fallen[lamp]) return;
            fallen[lamp] = true;
            // The pool is sorted again at once, so a light never lingers over a fallen post.
            for (int i = 0; i < shining.Length; i++)
                if (shining[i] == lamp) { Shine(i, -1); nextSort = 0f; }
        }

        /// <summary>Every so often, hands the pool to the standing lamps nearest the viewer.</summary>
        void Update()
        {
            if (viewer == null || pool.Length == 0 || Time.unscaledTime < nextSort) return;
            nextSort = Time.unscaledTime + SortInterval;
            var at = viewer.position;
            for (int i = 0; i < heads.Count; i++)
            {
                distances[i] = fallen[i] ? float.PositiveInfinity : (heads[i] - at).sqrMagnitude;
                order[i] = i;
            }
            Array.Sort(distances, order);
            for (int i = 0; i < pool.Length; i++)
                Shine(i, float.IsPositiveInfinity(distances[i]) ? -1 : order[i]);
        }

        /// <summary>Moves the pool's light to the lamp, or puts it out for -1.</summary>
        void Shine(int slot, int lamp)
        {
            shining[slot] = lamp;
            var light = pool[slot];
            light.enabled = lamp >= 0;
            if (cones[slot] != null) cones[slot].gameObject.SetActive(lamp >= 0);
            if (lamp < 0) return;
            light.transform.position = heads[lamp];
            if (cones[slot] == null) return;
            float radius = drops[lamp] * spread;
            cones[slot].localScale = new Vector3(radius, radius, drops[lamp]);
        }

        /// <summary>The top middle of a model with no light point: where a lamp would hang.</summary>
        static Vector3 Top(GameObject model)
        {
            var filters = model.GetComponentsInChildren<MeshFilter>();
            float top = 0f;
            foreach (var filter in filters)
                if (filter.sharedMesh != null)
                    top = Mathf.Max(top, PropBatches.RelativeTo(model.transform, filter.transform).MultiplyPoint3x4(filter.sharedMesh.bounds.max).y);
            return Vector3.up * top;
        }

        /// <summary>
        /// A cone of light: its tip at the origin, opening along +z to a rim of radius 1 at length
        /// 1, in <paramref name="sides"/> sides and without a base. The uv runs round it in u and
        /// from tip (0) to rim (1) in v, so a shader can fade the light down its length.
        /// </summary>
        public static Mesh Cone(int sides)
        {
            var vertices = new Vector3[(sides + 1) * 2];
            var uv = new Vector2[vertices.Length];
            var triangles = new int[sides * 6];
            for (int i = 0; i <= sides; i++)
            {
                float angle = i * 2f * Mathf.PI / sides;
                float u = i / (float)sides;
                // A narrow ring near the tip rather than one point, so every side has its own
                // normal along its length.
                vertices[i * 2] = new Vector3(Mathf.Cos(angle) * 0.01f, Mathf.Sin(angle) * 0.01f, 0.01f);
                vertices[i * 2 + 1] = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 1f);
                uv[i * 2] = new Vector2(u, 0f);
                uv[i * 2 + 1] = new Vector2(u, 1f);
            }
            for (int i = 0; i < sides; i++)
            {
                int a = i * 2, t = i * 6;
                // Faces out; the light shader draws both sides.
                triangles[t] = a; triangles[t + 1] = a + 3; triangles[t + 2] = a + 1;
                triangles[t + 3] = a; triangles[t + 4] = a + 2; triangles[t + 5] = a + 3;
            }
            var mesh = new Mesh { name = "Lamp cone", vertices = vertices, uv = uv, triangles = triangles };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        void OnDestroy()
        {
            foreach (var mesh in meshes)
                if (mesh != null) Destroy(mesh);
        }
    }
}
