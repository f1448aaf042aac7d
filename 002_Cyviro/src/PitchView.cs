/*
 * Builds the pitch's visible dressing once, then keeps the ready-dependent and score-dependent
 * parts of it updated each frame. Build reads the owner's pitch dimensions and look, and lays flat
 * meshes for lines, goal outlines, goal planes, barriers and boost pads, all parented under this
 * object. The per-goal materials and pad renderers are kept in fields, so Update can swap pad
 * materials and cool each goal's flare. The GoalScored handler only sets a flare value, and Update
 * turns it into colour. Update does nothing until Build has run, because arena is null before
 * then.
 */
using System.Collections.Generic;
using UnityEngine;
using Cyviro.Core;

namespace Cyviro
{
    /// <summary>
    /// The pitch as it is looked at: lines, goals that flare when scored on, barriers and boost pads
    /// that light up while they are ready.
    /// </summary>
    public sealed class PitchView : MonoBehaviour
    {
        // Decorations around the fixed field and goal geometry.
        const float LineWidth = 0.35f;          // every line is the same width
        const float LineLift = 0.03f;           // above the surface, so the line does not z-fight it
        const float BarrierHeight = 1.2f;
        const float MarkGlow = 2.4f;            // a goal's lighting mark at rest
        const float FlareGlow = 4f;             // and what it becomes the moment that goal is scored
        const float FlareFade = 1.5f;           // seconds for it to cool back down
        const float GoalLineWidth = 1f;
        const float MarkWidth = 0.8f;
        /// <summary>
        /// Height, in world units, of the vertical marks at both posts of each goal.
        /// </summary>
        const float MarkHeight = 24f;
        /// <summary>
        /// Also written to the curtain shader's _Height and used as the top UV, so the shader and
        /// the mesh measure in the same units.
        /// </summary>
        const float CurtainHeight = 12f;
        const float CurtainGlow = 1.4f;

        // Team colours, and gold for the neutral trim.
        static readonly Color Cyan = new Color(0f, 0.941f, 1f);
        static readonly Color Magenta = new Color(1f, 0.165f, 0.522f);
        static readonly Color Gold = new Color(1f, 0.722f, 0f);
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int FlareId = Shader.PropertyToID("_Flare");
        static readonly int HeightId = Shader.PropertyToID("_Height");

        // Each pad's renderer with its index, so its material can follow whether the pad is ready.
        readonly List<(MeshRenderer renderer, int pad)> pads = new List<(MeshRenderer, int)>();
        /// <summary>
        /// Indexed by team and created in Goal; Update rewrites a goal's colour only while its
        /// flare is above zero.
        /// </summary>
        readonly Material[] frames = new Material[2];
        /// <summary>
        /// An entry stays null when the GoalCurtain shader cannot be loaded, which is why Update
        /// checks it.
        /// </summary>
        readonly Material[] curtains = new Material[2];
        /// <summary>
        /// Runs from 1, set the moment a goal is scored, down to 0.
        /// </summary>
        readonly float[] flare = new float[2];
        /// <summary>
        /// Shared by every pad, so a pad changes look by swapping the material reference rather
        /// than by editing a colour.
        /// </summary>
        Material padLit, padBigLit, padDark;
        PrototypeArena arena;
        StreetPitch pitch;
        Mesh box;

        /// <summary>
        /// Collects quads from Lay until Flat turns them into one mesh.
        /// </summary>
        struct Strip
        {
            public List<Vector3> vertices;
            public List<int> triangles;
        }

        public void Build(PrototypeArena owner)
        {
            arena = owner;
            pitch = owner.Pitch;
            var look = owner.Look;

            Show(Piece("Pitch lines"), Lines(), owner.GlowMaterial(Color.white, look != null ? look.LaneLineGlow * 0.6f : 0.8f, 1f));

            for (int team = 0; team < 2; team++)
            {
                Goal(team, team == 0 ? Cyan : Magenta);
            }

            foreach (var side in new float[] { -1f, 1f })
            {
                Barrier(side, owner.PitchSurface(look != null ? look.Structures * 1.4f : new Color(0.12f, 0.13f, 0.16f)));
            }

            Pads();
            // The flare goes to the goal at index 1 - team, so when team 0 scores, goal 1 lights
            // up.
            owner.GoalScored += (team, scorer, assist) => flare[1 - team] = 1f;
        }

        void Update()
        {
            if (arena == null || arena.BallPads == null)
            {
                return;
            }

            foreach (var (renderer, pad) in pads)
            {
                // Ready and big gives padBigLit, ready and small gives padLit, and not ready gives
                // padDark, whatever its size.
                var wanted = arena.PadReady(pad) ? (arena.BallPads[pad].Item2 ? padBigLit : padLit) : padDark;
                if (renderer.sharedMaterial != wanted)
                {
                    renderer.sharedMaterial = wanted;
                }
            }

            // HDR, so the flare over-drives into bloom.
            for (int team = 0; team < 2; team++)
            {
                // Resting goals are skipped; the last write in a fade happens at flare 0, which
                // leaves the colour at the rest intensity.
                if (flare[team] <= 0f)
                {
                    continue;
                }
                // The decay is linear, from 1 to 0 over FlareFade seconds, so 1.5 s at any frame
                // rate.
                flare[team] = Mathf.Max(0f, flare[team] - Time.deltaTime / FlareFade);
                var hue = team == 0 ? Cyan : Magenta;
                // Squaring drops the glow fast at first: flare 0.5 gives 2.4 + 0.25 × 1.6 = 2.8.
                frames[team].SetVector(BaseColorId, hue.linear * Mathf.Lerp(2.4f, FlareGlow, flare[team] * flare[team]));
                if (curtains[team] != null)
                {
                    curtains[team].SetFloat(FlareId, flare[team]);
                }
            }
        }

        Mesh Lines()
        {
            var strip = new Strip { vertices = new List<Vector3>(), triangles = new List<int>() };
            var d = Vector3.up * LineLift;
            // The width the lines span, kept 0.6 inside the road's half width.
            float half = pitch.HalfRoad - 0.6f;
            Lay(new Vector3(-half, 0f, 0f) + d, new Vector3(half, 0f, 0f) + d, LineWidth, ref strip);

            // The centre circle has a radius of 10 and is made of 48 straight quads. Each segment
            // is its own quad, so neighbours overlap at the joints.
            const int segments = 48;
            const float ring = 10f;
            for (int i = 0; i < segments; i++)
            {
                float a = Mathf.PI * 2f * i / segments;
                float b = Mathf.PI * 2f * (i + 1) / segments;
                Lay(new Vector3(Mathf.Cos(a) * ring, 0f, Mathf.Sin(a) * ring) + d,
                    new Vector3(Mathf.Cos(b) * ring, 0f, Mathf.Sin(b) * ring) + d, LineWidth, ref strip);
            }

            foreach (var end in new float[] { -1f, 1f })
            {
                // Two cross lines, each 18 units in from its end of the pitch.
                float z = end * (pitch.HalfLength - 18f);
                Lay(new Vector3(-half, 0f, z) + d, new Vector3(half, 0f, z) + d, LineWidth, ref strip);
            }

            return Flat("Pitch lines", strip.vertices, strip.triangles);
        }

        static void Lay(Vector3 from, Vector3 to, float width, ref Strip strip)
        {
            // The horizontal perpendicular to the segment, half the width long. A zero-length
            // segment gives a zero side and therefore a collapsed quad.
            var side = Vector3.Cross(Vector3.up, (to - from).normalized) * (width / 2f);
            int first = strip.vertices.Count;
            strip.vertices.AddRange(new[] { from - side, from + side, to - side, to + side });
            // Two triangles over the vertices from-side, from+side, to-side and to+side.
            strip.triangles.AddRange(new[] { first, first + 1, first + 2, first + 1, first + 3, first + 2 });
        }

        void Goal(int team, Color colour)
        {
            // Team 0's goal is at negative z and team 1's at positive z.
            float end = (team == 0 ? -1 : 1) * pitch.HalfLength;
            float half = pitch.HalfRoad - 0.3f;
            float wide = pitch.HalfWidth - 0.05f;

            // Lit the way every other trim of the pitch is, and let the scoring flash be nothing cleverer
            // than raising it. Its own material, so one goal's flash leaves the other alone. The height
            // marks at the posts are for placing yourself in the air.
            var mark = frames[team] = new Material(arena.GlowMaterial(colour, MarkGlow, 1f));
            arena.Own(mark);
            // The band is 1 unit deep around the end, at 0.045, so it sits above the lines laid at
            // LineLift.
            Show(Piece($"Goal line {team}"), Flat("Goal line", new List<Vector3>
            {
                new Vector3(-half, 0.045f, end - 0.5f),
                new Vector3(half, 0.045f, end - 0.5f),
                new Vector3(-half, 0.045f, end + 0.5f),
                new Vector3(half, 0.045f, end + 0.5f),
            }, new List<int> { 0, 2, 1, 1, 2, 3 }), mark);

            foreach (var side in new float[] { -1f, 1f })
            {
                var post = Piece($"Goal mark {team}");
                // A quad in the plane of constant x, 0.8 deep along z and MarkHeight tall, sharing
                // the goal's flaring material.
                Show(post, Flat("Goal mark", new List<Vector3>
                {
                    new Vector3(side * wide, 0f, end - 0.4f),
                    new Vector3(side * wide, 0f, end + 0.4f),
                    new Vector3(side * wide, MarkHeight, end - 0.4f),
                    new Vector3(side * wide, MarkHeight, end + 0.4f),
                }, new List<int> { 0, 2, 1, 1, 2, 3 }), mark);
            }

            // And the plane itself is lit, so it reads as the place a ball is taken rather than as a
            // panel in the end wall.
            Curtain(team, colour, end, wide);
        }

        /// <summary>
        /// A vertical quad across the goal at z = line, spanning x from -front to front and rising
        /// to CurtainHeight. Its UVs are in world units.
        /// </summary>
        void Curtain(int team, Color colour, float line, float front)
        {
            var shader = Resources.Load<Shader>("Shaders/GoalCurtain");
            if (shader == null)
            {
                return;    // without the shader the outline is the whole of the gate, and still legible
            }

            // Stored so Update can push the flare into the shader's _Flare.
            var material = curtains[team] = new Material(shader) { name = $"Goal plane {team}" };
            material.SetVector(BaseColorId, colour.linear * CurtainGlow);
            material.SetFloat(HeightId, CurtainHeight);
            arena.Own(material);

            var mesh = new Mesh { name = "Goal plane" };
            mesh.SetVertices(new List<Vector3>
            {
                new Vector3(-front, 0f, line),
                new Vector3(front, 0f, line),
                new Vector3(-front, CurtainHeight, line),
                new Vector3(front, CurtainHeight, line),
            });
            mesh.SetUVs(0, new List<Vector2>
            {
                new Vector2(-front, 0f),
                new Vector2(front, 0f),
                new Vector2(-front, CurtainHeight),
                new Vector2(front, CurtainHeight),
            });
            // A single-sided triangle list; it does not go through Flat, so it gets no back face.
            mesh.SetTriangles(new[] { 0, 2, 1, 1, 2, 3 }, 0);
            mesh.RecalculateBounds();
            arena.Own(mesh);

            var plane = Show(Piece($"Goal plane {team}"), mesh, material);
            plane.receiveShadows = false;
            plane.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            plane.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }

        void Barrier(float end, Material concrete)
        {
            // end is -1 or 1 and picks the barrier at either end of the pitch, sitting at
            // pitch.End and spanning the full width.
            float line = end * pitch.End;
            float width = pitch.Width;
            // The cube mesh is 1 unit across, so the scale is the size: 1.2 tall, centred at 0.6,
            // with a matching BoxCollider from Solid.
            Show(Solid($"Barrier {end}", new Vector3(0f, BarrierHeight * 0.5f, line), new Vector3(width, BarrierHeight, 1f)),
                PrototypeMeshesBox(), concrete, shadows: true);

            // A glowing strip along the face of the barrier that looks onto the pitch.
            var strip = Piece($"Barrier strip {end}");
            // Set 0.52 in from the barrier's centre line toward the pitch, just past its half-unit
            // thickness, and running from 0.95 to 1.15 high.
            Show(strip, Flat("Barrier strip", Quad(width, line - end * 0.52f, BarrierHeight - 0.25f, BarrierHeight - 0.05f),
                new List<int> { 0, 2, 1, 1, 2, 3 }), arena.GlowMaterial(Gold, 2.2f, 1f));

            // A tall unseen wall behind the barrier that keeps everything in play.
            Solid($"Barrier wall {end}", new Vector3(0f, 25f, line + end * FlareFade), new Vector3(width + 6f, 50f, 4f));
        }

        /// <summary>
        /// The vertex order matches the 0, 2, 1, 1, 2, 3 index list the callers pass with it.
        /// </summary>
        static List<Vector3> Quad(float width, float z, float low, float high)
        {
            var v = new List<Vector3>();
            v.Add(new Vector3(-width * 0.5f, low, z));
            v.Add(new Vector3(width * 0.5f, low, z));
            v.Add(new Vector3(-width * 0.5f, high, z));
            v.Add(new Vector3(width * 0.5f, high, z));
            return v;
        }

        void Pads()
        {
            // Created once here and shared by every pad.
            padLit = arena.GlowMaterial(new Color(1f, 0.55f, 0.1f), 1.6f, 1f);
            padBigLit = arena.GlowMaterial(Gold, 3f, 1f);
            padDark = arena.GlowMaterial(new Color(0.3f, 0.25f, 0.2f), 0.25f, 1f);

            for (int i = 0; i < arena.BallPads.Count; i++)
            {
                var (at, big) = arena.BallPads[i];
                var pad = Piece(big ? "Charge station" : "Manhole pad");
                // The simulation's X and Z place the pad; the height is fixed just above the
                // surface.
                pad.transform.localPosition = new Vector3(at.X, 0.06f, at.Z);
                // Every pad starts lit, and the first Update corrects any that are not ready. A
                // big pad is 2.4 across its radius with a 0.5 rim; a small one is 1.3 with a 0.3
                // rim.
                pads.Add((Show(pad, Disc(big ? 2.4f : 1.3f, big ? 0.5f : 0.3f), padLit), i));
            }
        }

        /// <summary>
        /// An annulus from radius - rim out to radius. Inner and outer vertex pairs start at index
        /// 1, and steps + 1 pairs close the ring by repeating the first angle.
        /// </summary>
        Mesh Disc(float radius, float rim)
        {
            const int steps = 24;
            var v = new List<Vector3> { Vector3.zero };
            var tris = new List<int>();
            for (int i = 0; i <= steps; i++)
            {
                float a = Mathf.PI * 2f * i / steps;
                v.Add(new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (radius - rim));
                v.Add(new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * radius);
            }
            for (int i = 0; i < steps; i++)
            {
                // For i = 0 this gives triangles (1, 2, 3) and (3, 2, 4).
                int edge = 1 + i * 2;
                tris.AddRange(new[] { edge, edge + 1, edge + 2, edge + 2, edge + 1, edge + 3 });
            }
            return Flat("Pad", v, tris);
        }

        /// <summary>
        /// This extends the caller's lists in place. A quad of 4 vertices and 6 indices becomes 8
        /// and 12, and the triangle (0, 2, 1) gains its twin (4, 5, 6).
        /// </summary>
        Mesh Flat(string name, List<Vector3> vertices, List<int> triangles)
        {
            // The caller wound one face; giving it its own back keeps every decal visible from either side.
            int face = triangles.Count;
            int first = vertices.Count;
            vertices.AddRange(vertices.GetRange(0, first));
            for (int i = 0; i < face; i += 3)
            {
                triangles.AddRange(new[] { triangles[i] + first, triangles[i + 2] + first, triangles[i + 1] + first });
            }

            // 32-bit indices, so a mesh is not limited to 65535 vertices.
            var mesh = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            // The back face has its own vertices, so each side gets its own normals rather than
            // averaging to zero.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            arena.Own(mesh);
            return mesh;
        }

        Mesh PrototypeMeshesBox()
        {
            // A single cube mesh serves every barrier.
            if (box != null)
            {
                return box;
            }
            // Borrow the engine's cube mesh and throw away the object it came with.
            var probe = GameObject.CreatePrimitive(PrimitiveType.Cube);
            box = probe.GetComponent<MeshFilter>().sharedMesh;
            Object.Destroy(probe);
            return box;
        }

        GameObject Piece(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            return go;
        }

        /// <summary>
        /// Gives a collider but no renderer unless Show is called on the result. The collider
        /// follows the transform's scale.
        /// </summary>
        GameObject Solid(string name, Vector3 at, Vector3 size)
        {
            var go = Piece(name);
            go.transform.localPosition = at;
            go.transform.localScale = size;
            go.AddComponent<BoxCollider>();
            return go;
        }

        MeshRenderer Show(GameObject piece, Mesh mesh, Material material, bool shadows = false)
        {
            var filter = piece.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            var renderer = piece.AddComponent<MeshRenderer>();
            if (material != null)
            {
                renderer.sharedMaterial = material;
            }
            // Off unless asked for; the barrier block is the only caller here that turns shadows
            // on.
            renderer.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            return renderer;
        }
    }
}
