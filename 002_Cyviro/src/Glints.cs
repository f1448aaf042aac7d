using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cyviro
{
    /// <summary>
    /// The streak a bright lamp draws across the lens: a quad over each headlight, drawn with the
    /// look's Glint material, which shows it only while the lamp faces the camera. One per lamp, so
    /// a lamp that breaks or goes dark takes its glint with it.
    /// </summary>
    public static class Glints
    {
        static readonly int ColourId = Shader.PropertyToID("_BaseColor");
        static readonly int FacingId = Shader.PropertyToID("_Facing");

        /// <summary>How much longer the streak is than the lamp is wide, and how much taller.</summary>
        const float Long = 9f, Tall = 1.6f;

        /// <summary>One quad is shared by every glint: 1 by 1, facing forward.</summary>
        static Mesh quad;

        /// <summary>Whether the look draws glints.</summary>
        public static bool For(WorldLook look) => look != null && look.Glint != null;

        /// <summary>
        /// A glint material of the colour (linear, so it can glow past white). The streak shows once
        /// the lamp's facing towards the camera passes <paramref name="from"/> (a cosine) and is full
        /// <paramref name="span"/> past it. Without a look, or a look without a glint, a plain copy of
        /// the glint shader stands in.
        /// </summary>
        public static Material Material(WorldLook look, Color linear, float from, float span)
        {
            Material material;
            if (look != null && look.Glint != null) material = new Material(look.Glint);
            else
            {
                var shader = Resources.Load<Shader>("Shaders/Glint");
                material = new Material(shader != null ? shader : Shader.Find("Universal Render Pipeline/Unlit"));
            }
            material.name = "Glint";
            material.SetColor(ColourId, linear);
            material.SetVector(FacingId, new Vector4(from, Mathf.Max(span, 1e-3f), 0f, 0f));
            return material;
        }

        /// <summary>
        /// Puts a glint over each lamp of the car, a child of the car just ahead of the lamp, sized
        /// from the lamp's own extent, and records it against the lamp. With
        /// <paramref name="frontOnly"/> the lamps are every lamp part of a model (brake lights and
        /// beacons too), and only those ahead of the car's middle and not named as rear or beacon
        /// lamps get one.
        /// </summary>
        public static void OnHeadlights(Transform car, IList<Renderer> lamps, Material material,
            Dictionary<Renderer, Renderer> glints, bool frontOnly)
        {
            quad ??= Quad();
            foreach (var lamp in lamps)
            {
                if (lamp == null || glints.ContainsKey(lamp)) continue;
                var (centre, extent) = InCar(car, lamp.bounds);
                if (frontOnly && (centre.z <= 0f || lamp.name.StartsWith("BrakeLight") || lamp.name.StartsWith("Beacon")))
                    continue;
                var glint = new GameObject("Glint", typeof(MeshFilter), typeof(MeshRenderer));
                glint.transform.SetParent(car, false);
                // A whole part that carries the lamp is as deep as the car; its glint sits at its front.
                glint.transform.localPosition = new Vector3(centre.x, centre.y, centre.z + extent.z + 0.02f);
                glint.transform.localRotation = Quaternion.identity;
                // At least a lamp's size, so a lamp that reads as a sliver still draws a streak.
                float wide = Mathf.Max(extent.x * 2f, 0.15f);
                float high = Mathf.Max(extent.y * 2f, 0.08f);
                glint.transform.localScale = new Vector3(wide * Long, high * Tall, 1f);
                glint.GetComponent<MeshFilter>().sharedMesh = quad;
                var drawn = glint.GetComponent<MeshRenderer>();
                drawn.sharedMaterial = material;
                drawn.shadowCastingMode = ShadowCastingMode.Off;
                drawn.receiveShadows = false;
                glints[lamp] = drawn;
            }
        }

        /// <summary>A world box brought into the car's frame: its centre and half size there.</summary>
        static (Vector3 centre, Vector3 extent) InCar(Transform car, Bounds world)
        {
            var min = Vector3.positiveInfinity;
            var max = Vector3.negativeInfinity;
            for (int corner = 0; corner < 8; corner++)
            {
                var point = world.center + Vector3.Scale(world.extents,
                    new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f));
                var local = car.InverseTransformPoint(point);
                min = Vector3.Min(min, local);
                max = Vector3.Max(max, local);
            }
            return ((min + max) / 2f, (max - min) / 2f);
        }

        static Mesh Quad()
        {
            var mesh = new Mesh { name = "Glint", hideFlags = HideFlags.DontSave };
            // Facing forward, so a car's glint looks the way its lamps do.
            mesh.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f),
            };
            mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
            mesh.normals = new[] { Vector3.forward, Vector3.forward, Vector3.forward, Vector3.forward };
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
