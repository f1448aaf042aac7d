/*
 * Draws a coloured overlay over a car by copying each eligible mesh into a child shell, with every
 * shell sharing one material, and then setting that material's values. Callers get the component
 * through For, keyed by purpose, and call Show, Print or Pulse. Each of these first runs Prepare,
 * which loads the shader, creates the material and builds the shells only when needed. Print and
 * Pulse then use Along to place a strip from the shells' combined bounds. Hide destroys the shells
 * but keeps the material; OnDestroy also frees it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cyviro
{
    public sealed class CarOverlay : MonoBehaviour
    {
        /// <summary>
        /// Matched case-insensitively as substrings of object names; "Light shell" is the name
        /// every shell gets, so shells already present, including those of an overlay with another
        /// purpose, are never shelled again.
        /// </summary>
        static readonly string[] Skipped =
        {
            "Light shell", "Underglow", "Neon", "Glow", "Light", "Beam", "Flare", "Shadow", "Bubble", "Shield", "Trail", "Jet"
        };
        static Shader shader;

        readonly List<GameObject> shells = new List<GameObject>();
        Material material;
        bool shown;
        string purpose;

        public static CarOverlay For(Component car, string purpose = null)
        {
            // Matched with ==, so a null purpose finds the overlay made without one, and this
            // method gives each purpose at most one overlay per object.
            foreach (var overlay in car.GetComponents<CarOverlay>())
            {
                if (overlay.purpose == purpose)
                {
                    return overlay;
                }
            }

            var created = car.gameObject.AddComponent<CarOverlay>();
            created.purpose = purpose;
            return created;
        }

        public void Show(Color colour, float strength, bool debuff = false)
        {
            // Near-zero strength removes the shells instead of drawing them invisibly.
            if (strength <= 0.001f) { Hide(); return; }
            if (!Prepare()) { return; }

            material.SetColor("_ShellColor", colour);
            material.SetFloat("_Strength", strength);
            material.SetFloat("_PrintOn", 0f);
            material.SetFloat("_Fall", debuff ? 1f : 0f);
        }

        // Strip the length of one real body along `forward`, then fade down it as `share` runs out
        public void Print(Color colour, float share, float strength, Vector3 forward)
        {
            if (!Prepare()) { return; }

            Along(forward);
            material.SetColor("_ShellColor", colour);
            material.SetFloat("_Strength", strength);
            material.SetFloat("_PrintOn", 1f);
            material.SetFloat("_Fall", 0f);
            material.SetFloat("_Print", share);
        }

        // A band running the body once, ending at what is held now, not the whole colour arriving at once
        public void Pulse(Color colour, float strength, Vector3 forward)
        {
            if (!Prepare()) { return; }

            Along(forward);
            material.SetColor("_ShellColor", colour);
            material.SetFloat("_Strength", strength);
            material.SetFloat("_PrintOn", 2f);
            material.SetFloat("_Fall", 0f);
        }

        void Along(Vector3 forward)
        {
            var bounds = Bounds();
            forward = forward.normalized;
            // Projects the box size onto the direction: size (2, 1.5, 4) with forward (0, 0, 1)
            // gives length 4, so the start sits 2 behind the centre; the length never drops below
            // 1.
            var length = Mathf.Max(1f, Vector3.Dot(
                bounds.size, new Vector3(Mathf.Abs(forward.x), Mathf.Abs(forward.y), Mathf.Abs(forward.z))));
            var back = bounds.center - forward * (length / 2f);
            // The start point goes in xyz and the strip length in w.
            material.SetVector("_PrintFrom", new Vector4(back.x, back.y, back.z, length));
            material.SetVector("_PrintDir", forward);
        }

        public void Hide()
        {
            // The material survives, so the next Prepare rebuilds only the shells.
            if (!shown) { return; }
            shown = false;
            foreach (var shell in shells)
            {
                if (shell != null) { Destroy(shell); }
            }
            shells.Clear();
        }

        void OnDestroy()
        {
            Hide();
            if (material != null) { Destroy(material); }
        }

        bool Prepare()
        {
            // Shells are built once per showing; later calls only change material values.
            if (shown) { return true; }
            if (material == null)
            {
                if (shader is null)
                {
                    shader = Resources.Load<Shader>("Shaders/CarOverlay");
                }
                // A failed load leaves the shader null, so the next call tries again; until then
                // callers return without drawing.
                if (shader == null) { return false; }
                material = new Material(shader)
                {
                    hideFlags = HideFlags.DontSave
                };
            }

            foreach (var renderer in GetComponentsInChildren<MeshRenderer>())
            {
                if (Covered(renderer))
                {
                    // A carrier gets the tyres only, not a second colour looping the hull from the hub
                    if (purpose == "Carrier" && renderer.gameObject.name.IndexOf("wheel", System.StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }
                    var mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
                    if (mesh == null) { continue; }

                    var shell = new GameObject("Light shell")
                    {
                        layer = renderer.gameObject.layer
                    };
                    // Parenting without keeping world position gives the shell the renderer's
                    // local frame, so the copied mesh lies exactly over the original.
                    shell.transform.SetParent(renderer.transform, false);
                    shell.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var shown = shell.AddComponent<MeshRenderer>();
                    // One slot per submesh, all filled with the same material, so a single
                    // SetColor recolours every shell.
                    var materials = new Material[Mathf.Max(1, mesh.subMeshCount)];
                    for (var i = 0; i < materials.Length; i++)
                    {
                        materials[i] = material;
                    }
                    shown.sharedMaterials = materials;
                    shown.shadowCastingMode = ShadowCastingMode.Off;
                    shown.receiveShadows = false;
                    shown.lightProbeUsage = LightProbeUsage.Off;
                    shown.reflectionProbeUsage = ReflectionProbeUsage.Off;
                    shells.Add(shell);
                }
            }
            // This is the field, not the renderer above; it is set even when no renderer
            // qualified, so nothing is drawn until Hide clears it.
            shown = true;
            return true;
        }

        // A glass panel still writes depth, so a shell over it reads as a second piece of glass
        public static bool Solid(Renderer renderer)
        {
            foreach (var item in renderer.sharedMaterials)
            {
                // Queues up to GeometryLast cover opaque and alpha-tested materials; one such
                // material is enough, and null slots are ignored.
                if (item != null && item.renderQueue <= (int)RenderQueue.GeometryLast) { return true; }
            }
            return false;
        }

        static bool Covered(MeshRenderer renderer)
        {
            if (!renderer.enabled || !renderer.gameObject.activeInHierarchy || !Solid(renderer))
            {
                return false;
            }
            var name = renderer.gameObject.name;
            foreach (var skip in Skipped)
            {
                if (name.IndexOf(skip, System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return false;
                }
            }
            // Lights, tail strips and trails are drawn by material, not by their mesh
            var item = renderer.sharedMaterial;
            // A renderer with no material is kept; these prefix checks are case-sensitive, unlike
            // the name checks above.
            return item == null ||
                   (!item.name.StartsWith("Glow") && !item.name.StartsWith("L_") && !item.name.StartsWith("Neon"));
        }

        Bounds Bounds()
        {
            var first = false;
            // This unit box at the car's position is returned only when no shell has a renderer.
            var bounds = new Bounds(transform.position, Vector3.one);
            foreach (var shell in shells)
            {
                if (shell == null || !shell.TryGetComponent(out MeshRenderer renderer)) { continue; }
                // The first shell's bounds replace the fallback rather than growing it, so the
                // car's pivot does not stretch the box.
                if (!first) { bounds = renderer.bounds; } else { bounds.Encapsulate(renderer.bounds); }
                first = true;
            }
            return bounds;
        }
    }
}
