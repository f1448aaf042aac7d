using System;
using System.Collections.Generic;
using System.Linq;
using Cyviro.Core;
using Cyviro.Net;
using Cyviro.World;
using OccaSoftware.MotionBlur.Runtime;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Cyviro
{
    /// <summary>
    /// A spotlit stage for the garage. It renders into its own texture, so the
    /// car sits in front of the real arena instead of replacing it.
    /// </summary>
    public sealed class GaragePreview : MonoBehaviour
    {
        PrototypeArena arena;
        Transform set;
        Transform stand;
        Transform car;
        Camera view;
        Volume volume;
        Mesh stage;
        Vector3 target;
        float distance;
        float height;
        float spin;
        float lift;
        string shownId;
        PaintFinish shownFinish;
        (CarPattern Pattern, CarDecal Decal, Color Accent) shownLivery;
        CarBuild shownBuild;
        (int Rim, int Plate, int Stance, int Glow, bool Neon) shownExtras;
        bool shown;
        CelebrationStage celebration;
        string celebrating;
        float celebratedAt;

        readonly List<Renderer> renderers = new();
        readonly List<Light> lights = new();
        readonly List<Renderer> streetHidden = new();
        readonly List<Renderer> foundRenderers = new();
        readonly List<Light> streetDark = new();
        readonly List<Light> foundLights = new();
        int shownPaint = -1;
        readonly List<Material> finished = new();
        readonly List<Material> dressed = new();
        readonly Dictionary<Renderer, Material[]> ownMaterials = new();

        // --- Car change -----------------------------------------------------
        //
        // A change of car plays in two beats: the body dissolves upwards, and as
        // it goes the chassis underneath flashes and fades to a skeleton of fine
        // lines. The cut is one plane carried through the stand's frame, so the
        // show runs wherever the stand is.

        static readonly int MirrorId = Shader.PropertyToID("_HallMirror");
        static readonly int AtId = Shader.PropertyToID("_DissolveAt");
        static readonly int UpId = Shader.PropertyToID("_DissolveUp");
        static readonly int FwdId = Shader.PropertyToID("_DissolveFwd");
        static readonly int GlowId = Shader.PropertyToID("_DissolveGlow");
        static readonly int WireColorId = Shader.PropertyToID("_WireColor");
        static readonly int WireId = Shader.PropertyToID("_Wire");
        static readonly int PulseId = Shader.PropertyToID("_Pulse");
        static readonly int ClockId = Shader.PropertyToID("_Clock");

        const float OutSeconds = 0.62f;
        const float SwapAt = OutSeconds;
        const float InAt = OutSeconds;
        const float InSeconds = 0.72f;
        const float FadeSeconds = 0.12f;
        const float FlashSeconds = 0.12f;
        const float EndAt = InAt + InSeconds + FadeSeconds;
        const float LampsOut = 0.30f;
        const float Band = 0.05f;
        bool morphing, hidden, bare, blocked;
        float morphTime, bodyGone, wireLevel, pulse;
        Color morphTint;
        Material wire, shell, mask, nothing;
        MaterialPropertyBlock cut;
        Transform wired;
        Vector3 carMiddle;
        readonly List<Renderer> wires = new();
        readonly Dictionary<Mesh, Mesh> wireMeshes = new();
        readonly Dictionary<Renderer, (Material[] Paint, Material[] Bare)> parts = new();
        readonly List<Renderer> unpainted = new();
        float carHalfHeight = 0.7f;

        /// <summary>True while a change of car is playing out.</summary>
        public bool Morphing => morphing;

        /// <summary>True for the one frame at which the body has gone and the next car can be put in.</summary>
        public bool SwapNow => hidden;

        /// <summary>Starts the change of car, its glow in the given tint.</summary>
        public void Morph(Color tint)
        {
            if (car == null) return;
            morphTint = tint;
            if (morphing)
            {
                // Asked again on the way back in: run out again from as far as the body has got.
                if (morphTime > SwapAt) morphTime = OutSeconds * Mathf.Sqrt(Mathf.Clamp01(bodyGone));
                return;
            }
            morphing = true;
            morphTime = 0;
            BuildWires();
        }

        void MorphStep()
        {
            hidden = false;
            if (!morphing) return;
            // One step never covers more than Band (0.05 s). A long frame therefore cannot carry
            // the timeline past the swap or the end in a single tick.
            var next = morphTime + Mathf.Min(Time.unscaledDeltaTime, Band);
            // Crossing SwapAt snaps the clock onto it exactly, so `hidden` is true for one tick
            // only. It is also true at least once, whatever the frame rate.
            if (morphTime < SwapAt && next >= SwapAt)
            {
                morphTime = SwapAt;
                hidden = true;
            }
            else morphTime = next;
            var t = morphTime;
            // Out phase: EaseIn over 0.62 s, so at t = 0.31 the body is 0.25 gone. In phase: it
            // eases back to 0 over 0.72 s, reaching 0 at t = 1.34.
            bodyGone = t < OutSeconds ? EaseIn(t / OutSeconds) : 1 - EaseOut((t - InAt) / InSeconds);
            // The lines rise over the first 0.2 s and hold until InAt + InSeconds (1.34 s). They
            // then fade out over FadeSeconds, reaching 0 at EndAt (1.46 s).
            wireLevel = t < InAt + InSeconds ? Mathf.Clamp01(t / 0.2f) : 1 - Mathf.Clamp01((t - InAt - InSeconds) / FadeSeconds);
            // The flash starts at 1 on the swap and decays with a 0.12 s time constant. It is
            // about 0.37 at 0.12 s after the swap and about 0.05 at 0.36 s.
            pulse = t < SwapAt ? 0 : Mathf.Exp(-(t - SwapAt) / FlashSeconds);
            // EndMorph runs before ScanStep, so the last scan call already sees morphing false and
            // puts the line out.
            if (t >= EndAt) EndMorph();
            ScanStep();
        }

        /// <summary>The hall's scan line follows the cut through the body.</summary>
        void ScanStep()
        {
            if (hall == null) return;
            // bodyGone 0 puts the line at the top of the body and 1 at its bottom. For example, a
            // middle of 0.7 and a half height of 0.7 at bodyGone 0.5 give 0.72.
            var at = TableTop + carMiddle.y + carHalfHeight * (1 - 2 * bodyGone) + 0.02f;
            // The line is kept 0.03 above the table and shines brighter than the wires, reaching
            // full strength at wireLevel of about 0.71.
            hall.Scan(Mathf.Max(at, 0.03f), morphing ? Mathf.Clamp01(wireLevel * 1.4f) : 0);
        }

        static float EaseIn(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t;
        }

        static float EaseOut(float t) => 1 - EaseIn(1 - t);

        void EndMorph()
        {
            // This is also called from Hide and Showroom(false) when nothing is playing. It has to
            // stay cheap and leave every renderer back on its paint.
            morphing = hidden = false;
            bodyGone = wireLevel = pulse = 0;
            ApplyMorph();
            hall?.Scan(0, 0);
        }

        void ApplyMorph()
        {
            // A still card (Thumb) never shows the cut, even when a change is playing.
            var cutting = !still && morphing && bodyGone > 0;
            var stripped = cutting && bodyGone > LampsOut;
            // Materials are swapped only when the state flips, not every frame. LampsOut means the
            // body keeps its paint until 30% of it has gone.
            if (stripped != bare)
            {
                bare = stripped;
                foreach (var (renderer, materials) in parts)
                    if (renderer != null) renderer.sharedMaterials = bare ? materials.Bare : materials.Paint;
            }
            foreach (var part in unpainted)
                if (part != null && cutting && Gone(part.bounds.center)) part.enabled = false;
            foreach (var tube in rigTubes)
                if (tube != null && cutting && Gone(tube.bounds.center)) tube.enabled = false;
            foreach (var lamp in rigLights)
                if (lamp != null && cutting && Gone(lamp.transform.position)) lamp.enabled = false;

            var lined = !still && morphing && wireLevel > 0 && wire != null;
            foreach (var line in wires)
                if (line != null) line.enabled = lined;
            // With no cut and no lines, the property blocks are cleared only if they were set.
            // This leaves the renderers untouched on an idle frame.
            if (!cutting && !lined)
            {
                if (blocked)
                    foreach (var part in parts.Keys)
                        if (part != null) part.SetPropertyBlock(null);
                blocked = false;
                return;
            }

            var at = stand.TransformPoint(carMiddle);
            var up = stand.up;
            var forward = stand.forward;
            // The tint is scaled so its brightest channel is 1, which keeps the hue but drops the
            // brightness. For example, (0.2, 0.4, 0.1) becomes (0.5, 1, 0.25). The 0.01 floor
            // avoids dividing by zero for black.
            var hue = morphTint / Mathf.Max(0.01f, morphTint.maxColorComponent);
            if (cut == null) cut = new MaterialPropertyBlock();
            // The cut level in w is kept above zero, so the shader always sees the cut as started
            // while the block is set.
            cut.SetVector(AtId, new Vector4(at.x, at.y, at.z, Mathf.Max(bodyGone, 0.0001f)));
            cut.SetVector(UpId, new Vector4(up.x, up.y, up.z, carHalfHeight));
            cut.SetVector(FwdId, new Vector4(forward.x, forward.y, forward.z, 0));
            cut.SetVector(GlowId, new Vector4(hue.r, hue.g, hue.b, Band));
            foreach (var part in parts.Keys)
                if (part != null) part.SetPropertyBlock(cutting ? cut : null);
            blocked = cutting;
            if (!lined) return;
            Light(wire, at, up, forward, hue);
            Light(shell, at, up, forward, hue);
        }

        /// <summary>Whether the cut has already passed this point on its way up.</summary>
        bool Gone(Vector3 point)
        {
            // This is the height of the point above the body's middle, measured along the stand's
            // up, so the stand can be turned or moved.
            var above = Vector3.Dot(point - stand.TransformPoint(carMiddle), stand.up);
            // The top of the body maps to 0 and the bottom to 1, so with half height 0.7 a point
            // 0.35 above the middle goes once bodyGone passes 0.25.
            return 0.5f - above / (2 * carHalfHeight) < bodyGone;
        }

        void Light(Material light, Vector3 at, Vector3 up, Vector3 forward, Color hue)
        {
            light.SetVector(AtId, new Vector4(at.x, at.y, at.z, bodyGone));
            light.SetVector(UpId, new Vector4(up.x, up.y, up.z, carHalfHeight));
            light.SetVector(FwdId, new Vector4(forward.x, forward.y, forward.z, 0));
            light.SetVector(GlowId, new Vector4(hue.r, hue.g, hue.b, Band));
            light.SetColor(WireColorId, hue);
            light.SetFloat(WireId, wireLevel);
            light.SetFloat(PulseId, pulse);
            // The clock wraps every 1000 s so the float the shader reads keeps its precision in a
            // long session.
            light.SetFloat(ClockId, Time.unscaledTime % 1000);
        }

        /// <summary>Sorts the worn materials into painted parts, which dissolve, and the
        /// rest, which go out once the cut passes them.</summary>
        void MorphParts(Dictionary<Renderer, Material[]> worn)
        {
            parts.Clear();
            unpainted.Clear();
            // The new materials are on the renderers now, so the `bare` flag must match them.
            bare = false;
            Materials();
            foreach (var (renderer, materials) in worn)
            {
                if (renderer == null) continue;
                var painted = false;
                var plain = new Material[materials.Length];
                for (var i = 0; i < materials.Length; i++)
                {
                    // A submesh counts as paint only by this exact shader name. Every renderer
                    // with no such submesh goes into `unpainted` and is switched off as the cut
                    // passes it, not dissolved.
                    var paint = materials[i] != null && materials[i].shader != null && materials[i].shader.name == "Cyviro/CarPaint";
                    painted |= paint;
                    // In the bare set, paint submeshes keep their material and everything else
                    // gets `nothing`. When the wire shader could not be loaded, the original
                    // material stays.
                    plain[i] = paint || nothing == null ? materials[i] : nothing;
                }
                if (painted) parts[renderer] = (materials, plain);
                else unpainted.Add(renderer);
            }
        }

        void MorphFrame(Bounds bounds)
        {
            // The middle is taken above the stand's origin, which assumes the car stands on it.
            // carHalfHeight never drops below 0.3, so Gone never divides by zero.
            carMiddle = new Vector3(0, bounds.size.y * 0.5f, 0);
            carHalfHeight = Mathf.Max(0.3f, bounds.extents.y);
        }

        void Materials()
        {
            // All four materials are made together, so a non-null `wire` means the set exists.
            if (wire != null) return;
            var shader = Resources.Load<Shader>("Shaders/ShowroomWire");
            if (shader == null) return;
            wire = new Material(shader) { name = "Showroom wire", renderQueue = 3000 };
            shell = new Material(shader) { name = "Showroom shell", renderQueue = 3000 };
            shell.SetFloat("_Shell", 1);
            shell.SetFloat("_Pull", 0.005f);
            // The mask sits one queue ahead of the wire and shell (2999 against 3000), so it is
            // drawn before them.
            mask = new Material(shader) { name = "Showroom wire mask", renderQueue = 2999 };
            mask.SetFloat("_ColorMask", 0);
            mask.SetFloat("_ZWrite", 1);
            mask.SetFloat("_Push", 2);
            mask.SetFloat("_Pull", 0);
            nothing = new Material(shader) { name = "Showroom nothing" };
            nothing.SetFloat("_ColorMask", 0);
        }

        void BuildWires()
        {
            // The wires are built once per car: `wired` remembers which car they belong to.
            if (car == null || wired == car) return;
            Materials();
            if (wire == null) return;
            // Wires under a destroyed car have become null. Clearing them keeps the list from
            // growing with each car.
            wires.RemoveAll(line => line == null);
            foreach (var part in ownMaterials.Keys)
            {
                if (part == null || !part.TryGetComponent<MeshFilter>(out var filter) || filter.sharedMesh == null) continue;
                var mesh = WireOf(filter.sharedMesh);
                if (mesh == null) continue;
                // The wire takes the part's layer and is parented to the part, so the same cameras
                // see it and it follows the part's transform.
                var line = new GameObject("Wire", typeof(MeshFilter), typeof(MeshRenderer)) { layer = part.gameObject.layer };
                line.transform.SetParent(part.transform, false);
                line.GetComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = line.GetComponent<MeshRenderer>();
                // The material order matches the three submeshes WireMesh makes: mask, lines,
                // shell.
                renderer.sharedMaterials = new[] { mask, wire, shell };
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                // The wire starts off. ApplyMorph turns it on only while the lines show, and Lit
                // turns it off after each render.
                renderer.enabled = false;
                wires.Add(renderer);
            }
            wired = car;
        }

        /// <summary>
        /// The mesh welded by position, with three submeshes: the faces for the depth
        /// mask, the edges that are not inside a flat face as lines, and the faces again
        /// for the shell. Null for a mesh that cannot be read or has no such edges.
        /// </summary>
        public static Mesh WireMesh(Mesh source)
        {
            if (source == null || !source.isReadable) return null;
            var vertices = source.vertices;
            var welded = new Dictionary<Vector3Int, int>();
            var points = new List<Vector3>();
            var remap = new int[vertices.Length];
            for (var i = 0; i < vertices.Length; i++)
            {
                // Vertices are welded when they agree to 1/1000 of a unit, so split seams share
                // one index and their edge is seen from both faces.
                var key = Vector3Int.RoundToInt(vertices[i] * 1000);
                if (!welded.TryGetValue(key, out var index))
                {
                    index = points.Count;
                    welded[key] = index;
                    points.Add(vertices[i]);
                }
                remap[i] = index;
            }

            var triangles = new List<int>();
            var edges = new Dictionary<long, (Vector3 Normal, bool Flat, int Count)>();
            void Edge(int from, int to, Vector3 normal)
            {
                // Edges of degenerate triangles, where both ends are the same welded point, are
                // skipped.
                if (from == to) return;
                // The pair is ordered smaller first, so both windings of an edge land on the same
                // key. The (uint) cast keeps the low half from spreading its sign into the high
                // half.
                var key = from < to ? (long)from << 32 | (uint)to : (long)to << 32 | (uint)from;
                if (!edges.TryGetValue(key, out var seen))
                {
                    edges[key] = (normal, false, 1);
                    return;
                }
                // An edge is flat only when exactly two faces meet there with normals within about
                // 1.8° (dot above 0.9995). A third face makes it count 3, and the edge is drawn
                // again.
                edges[key] = (seen.Normal, seen.Count == 1 && Vector3.Dot(seen.Normal, normal) > 0.9995f, seen.Count + 1);
            }

            for (var sub = 0; sub < source.subMeshCount; sub++)
            {
                // Only triangle submeshes are read. Lines, points or quads add neither faces nor
                // edges.
                if (source.GetTopology(sub) != MeshTopology.Triangles) continue;
                var indices = source.GetTriangles(sub);
                for (var i = 0; i + 2 < indices.Length; i += 3)
                {
                    var first = remap[indices[i]];
                    var second = remap[indices[i + 1]];
                    var third = remap[indices[i + 2]];
                    // Faces that collapse after welding are dropped, so they give no NaN normal
                    // and no zero-length edge.
                    if (first == second || second == third || first == third) continue;
                    triangles.Add(first);
                    triangles.Add(second);
                    triangles.Add(third);
                    var normal = Vector3.Cross(points[second] - points[first], points[third] - points[first]).normalized;
                    Edge(first, second, normal);
                    Edge(second, third, normal);
                    Edge(third, first, normal);
                }
            }

            var lines = new List<int>();
            foreach (var (key, edge) in edges)
            {
                // Open borders (count 1), fold lines and edges shared by three or more faces all
                // stay as lines.
                if (edge.Flat && edge.Count == 2) continue;
                lines.Add((int)(key >> 32));
                // These undo the packing in Edge: the high 32 bits are the first index and the low
                // 32 bits the second.
                lines.Add((int)(key & 0xFFFFFFFFL));
            }
            // A mesh made only of flat, closed faces gives nothing to draw, so it gets no wire at
            // all.
            if (lines.Count == 0) return null;

            var mesh = new Mesh { name = source.name + " wire", hideFlags = HideFlags.DontSave };
            // 16-bit indices stop at 65535. Past 65000 points the mesh switches to 32-bit indices.
            if (points.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(points);
            mesh.subMeshCount = 3;
            mesh.SetIndices(triangles, MeshTopology.Triangles, 0, true, 0);
            mesh.SetIndices(lines, MeshTopology.Lines, 1, true, 0);
            mesh.SetIndices(triangles, MeshTopology.Triangles, 2, true, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        Mesh WireOf(Mesh source)
        {
            // A null result is stored as well, so an unreadable mesh is not read again for every
            // car.
            if (!wireMeshes.TryGetValue(source, out var mesh))
                wireMeshes[source] = mesh = WireMesh(source);
            return mesh;
        }

        void ReleaseMorph()
        {
            foreach (var mesh in wireMeshes.Values)
                if (mesh != null) Destroy(mesh);
            wireMeshes.Clear();
            if (wire != null) Destroy(wire);
            if (shell != null) Destroy(shell);
            if (mask != null) Destroy(mask);
            if (nothing != null) Destroy(nothing);
        }

        // --- Studio ---------------------------------------------------------
        //
        // The backdrop is a room instead of a track: apron, cyclorama and a grid
        // of lamps. It is built at its own far-off world position inside this
        // object, and its lights and reflections live on their own layers. The
        // camera that films it belongs to the studio, and the arena's own camera
        // is put away while it runs.

        /// <summary>Where the room is built: far below the map, alone.</summary>
        static readonly Vector3 StudioAt = new(0f, -2400f, 0f);

        /// <summary>What the sky light reads while the studio is up.</summary>
        static readonly Color StudioAmbient = new(0.05f, 0.045f, 0.085f);

        public enum StudioAngle { Front, Side, Rear, Wheel, High, Low, Free }
        /// <summary>
        /// The names follow the order of StudioAngle, so the index of a name is the value of its
        /// angle.
        /// </summary>
        public static string[] StudioAngleNames => new[]
        {
            Cyviro.Core.Loc.T("FRONT ¾"), Cyviro.Core.Loc.T("SIDE"), Cyviro.Core.Loc.T("REAR ¾"),
            Cyviro.Core.Loc.T("WHEEL"), Cyviro.Core.Loc.T("HIGH"), Cyviro.Core.Loc.T("LOW"),
            Cyviro.Core.Loc.T("FREE"),
        };

        public StudioAngle Angle => angle;
        StudioAngle angle = StudioAngle.Front;
        float yawSpeed, pitchSpeed, reachSpeed, tableSpeed, tableAngle, untouched;
        float orbitYaw = 45f, orbitPitch = 9f, orbitReach = 1f;
        float aimYaw = 45f, aimPitch = 9f, aimReach = 1f;

        // Where the lens is pointed: the middle of the car body, damped a little
        // behind the camera.
        Vector3 focus, focusSpeed;
        bool focused;
        Bounds carBounds;
        float revealLeft;

        /// <summary>The studio look's depth of field, focused on the car each frame.</summary>
        DepthOfField lensFocus;

        /// <summary>A second camera renders the listing thumbnails into their own
        /// targets, so this camera's picture is never touched by them.</summary>
        const int PhotoWidth = 640, PhotoHeight = 256;
        const float PhotoEvery = 0.1f;
        const float PhotoLens = 15f, PhotoYaw = 38f, PhotoPitch = 7f, PhotoShift = 0.3f;
        Camera lens;
        float photoAt;

        // --- Orbit ------------------------------------------------------------
        //
        // The car stands on a table and the camera orbits it on springs. After a
        // while untouched the table turns slowly; otherwise it settles back.

        const float IdleBefore = 6f, TableTurn = 6f, Ease = 0.55f, Lens = 27f, Nearest = 0.36f, Furthest = 1.45f;
        const float StudioBack = 1.3f;
        const float RoomRadius = 12.6f, RoomLow = 0.16f, RoomHigh = 9f;
        const float RevealSeconds = 2.1f, RevealYaw = -68f, RevealPitch = 1f, RevealReach = 0.46f;
        const float Sway = 0.7f, SwaySeconds = 13f;

        /// <summary>One place to stand: the compass bearing from the car
        /// to the lens, the pitch, and the reach.</summary>
        static (float Yaw, float Pitch, float Reach) Preset(StudioAngle at) => at switch
        {
            StudioAngle.Side => (90, 3, 1.0f),
            StudioAngle.Rear => (146, 7, 1.0f),
            StudioAngle.Wheel => (62, 2, 0.42f),
            StudioAngle.High => (38, 28, 1.12f),
            StudioAngle.Low => (22, 1.2f, 0.86f),
            _ => (42, 6, 1.0f),
        };

        /// <summary>Orbit from wherever the camera is to a fixed angle and
        /// reach. WHEEL is the inspection angle: a low frame on the near wheel.</summary>
        public void LookFrom(StudioAngle to)
        {
            // Pressing the current preset again does nothing.
            if (to == angle && to != StudioAngle.Free) return;
            angle = to;
            untouched = 0f;
            if (to == StudioAngle.Free) return;
            var (yaw, pitch, reach) = Preset(to);
            // The aim is kept next to the current yaw, so the orbit takes the short way round. For
            // example, at 400° a preset of 42° aims at 402°, not 42°.
            aimYaw = orbitYaw + Mathf.DeltaAngle(orbitYaw, yaw);
            aimPitch = pitch;
            aimReach = reach;
        }

        /// <summary>The wheel over the car: each click walks toward it or back,
        /// capped both ways so the car stays in frame.</summary>
        public void Zoom(float steps)
        {
            if (steps == 0) return;
            // Each click scales the reach by 0.88, so three clicks in give about 0.68. The result
            // is held between 0.36 and 1.45.
            aimReach = Mathf.Clamp(aimReach * Mathf.Pow(0.88f, steps), Nearest, Furthest);
            untouched = 0f;
            // The wheel leaves the preset behind, except on WHEEL.
            if (angle != StudioAngle.Wheel) angle = StudioAngle.Free;
        }

        /// <summary>Shifts the picture so the car sits where the caller wants it
        /// on the panel.</summary>
        public void StudioFrame(Vector2 shift) { studioShift = shift; }
        Vector2 studioShift = new(0.03f, 0.10f);

        /// <summary>A drag turns the orbit and tilts it. It leaves the preset
        /// behind, but the reach the player chose is kept.</summary>
        void OrbitTurn(float degrees, float rise)
        {
            angle = StudioAngle.Free;
            untouched = 0;
            aimYaw -= degrees;
            // A full-height drag tilts by 45°. The pitch stays between level and 75°.
            aimPitch = Mathf.Clamp(aimPitch + rise * 45f, 0f, 75f);
        }

        // --- Reveal ----------------------------------------------------------
        //
        // When the studio comes up the camera starts low and close, turned away
        // from the preset, and swings out to it over the reveal.
        void OrbitReveal()
        {
            // FREE has no preset of its own, so the reveal ends at FRONT's framing without
            // changing the angle.
            var (shopYaw, shopPitch, shopReach) = Preset(angle == StudioAngle.Free ? StudioAngle.Front : angle);
            (aimYaw, aimPitch, aimReach) = (shopYaw, shopPitch, shopReach);
            (orbitYaw, orbitPitch, orbitReach) = (shopYaw + RevealYaw, RevealPitch, shopReach * RevealReach);
            // The spring speeds are cleared so no speed left from earlier bends the reveal.
            // `focused` false makes the focus jump straight to the new aim.
            yawSpeed = pitchSpeed = reachSpeed = 0;
            focused = false;
            revealLeft = RevealSeconds;
            untouched = 0;
        }

        Vector3 Aim()
        {
            // Before any car has been put in, a typical car size stands in, so the aim is never
            // the stand's foot.
            var size = carBounds.size.sqrMagnitude > 0 ? carBounds.size : new Vector3(1.9f, 1.3f, 4.3f);
            var aim = angle == StudioAngle.Wheel
                ? new Vector3(size.x * 0.45f, Mathf.Min(Nearest, size.y * 0.3f), size.z * 0.31f)
                : new Vector3(0, size.y * 0.40f, 0);
            // The point is worked out in the stand's turned frame and given in `set` space, where
            // the camera's local position lives.
            return set.InverseTransformPoint(stand.TransformPoint(aim));
        }

        const float IdleTurn = 7f;

        void Orbit()
        {
            var dt = Mathf.Min(Time.unscaledDeltaTime, Band);
            untouched += dt;
            // Only FRONT and FREE turn the table when idle. Other presets bring it back to 0 so
            // their framing holds, and FREE leaves it where it is.
            if (untouched > IdleBefore && angle is StudioAngle.Front or StudioAngle.Free)
                tableAngle = Mathf.Repeat(tableAngle + TableTurn * dt, 360);
            else if (angle != StudioAngle.Free)
                tableAngle = Mathf.SmoothDampAngle(tableAngle, 0, ref tableSpeed, Ease * 1.5f, 180, dt);
            stand.localRotation = Quaternion.Euler(0, 180 + tableAngle, 0);
            hall?.Car(Vector2.zero, new Vector2(carBounds.extents.x, carBounds.extents.z),
                180 + tableAngle, tableAngle);

            // The reveal counts down in real time and settles more slowly while it runs.
            revealLeft = Mathf.Max(0, revealLeft - dt);
            // The settle time runs from 0.714 s at the start of the reveal down to Ease (0.55 s)
            // once it is over.
            var settle = Mathf.Lerp(Ease, 0.714f, revealLeft / RevealSeconds);
            orbitYaw = Mathf.SmoothDampAngle(orbitYaw, aimYaw, ref yawSpeed, settle, 720, dt);
            orbitPitch = Mathf.SmoothDamp(orbitPitch, aimPitch, ref pitchSpeed, settle, 360, dt);
            orbitReach = Mathf.SmoothDamp(orbitReach, aimReach, ref reachSpeed, settle, 10, dt);

            var want = Aim();
            // On the first frame the focus is set straight onto its aim, so the camera does not
            // slide in from the origin.
            if (!focused) focus = want;
            focused = true;
            focus = Vector3.SmoothDamp(focus, want, ref focusSpeed, Ease, 50, dt);

            var sway = Mathf.Sin(Time.unscaledTime * Mathf.PI * 2 / SwaySeconds) * Sway;
            // A second, slower sine with an unrelated period keeps the movement from repeating in
            // a way that can be seen.
            var listen = Mathf.Sin(Time.unscaledTime * Mathf.PI * 2 / 17.81f) * Sway * 0.4f;
            // The pitch never goes below level, even with the sway added.
            var look = Quaternion.Euler(-Mathf.Max(orbitPitch + listen, 0), 180 + orbitYaw + sway, 0) * Vector3.forward;
            // A narrow picture backs the camera off so the car still fits across it.
            var print = Mathf.Max(1f, 1.78f / view.aspect);
            // The reach is held inside the room as well, so the camera never passes through the
            // walls or the ceiling.
            var reach = Mathf.Min(distance * StudioBack * orbitReach * print, InsideRoom(focus, look));
            var atLens = focus + look * reach;
            // The camera never goes below the floor line, however the look is angled.
            atLens.y = Mathf.Max(atLens.y, RoomLow);
            view.transform.localPosition = atLens;
            view.transform.LookAt(set.TransformPoint(focus));
            // The picture is shifted off centre so the car sits where the panel
            // leaves room for it.
            view.ResetProjectionMatrix();
            var matrix = view.projectionMatrix;
            // The off-centre terms move the picture, not the camera. The studio shift is applied
            // after LookAt, on a freshly reset matrix.
            matrix.m02 = -studioShift.x;
            matrix.m12 = -studioShift.y;
            view.projectionMatrix = matrix;

            // The depth of field focuses at the lens distance to the focus point.
            if (lensFocus != null) lensFocus.focusDistance.value = reach;
        }

        /// <summary>How far the camera can go along a direction before it leaves the room.</summary>
        static float InsideRoom(Vector3 from, Vector3 direction)
        {
            var flat = new Vector2(direction.x, direction.z);
            // This is the distance along the flat part of the direction to the circle of radius
            // RoomRadius. A straight up or down look has no wall. From the middle at full flat
            // length it is 12.6.
            var wall = flat.sqrMagnitude > 1e-6f ? (RoomRadius - new Vector2(from.x, from.z).magnitude) / flat.magnitude : float.MaxValue;
            if (direction.y > 1e-4f) wall = Mathf.Min(wall, (RoomHigh - from.y) / direction.y);
            // At least 0.5 is always left, even when the point is already outside the circle.
            return Mathf.Max(wall, 0.5f);
        }

        /// <summary>How many thumbnails are waiting or have been taken.</summary>
        public int PhotosTaken => photos.Count;

        // -------------------------------------------------------------------
        // Thumbnails for the listing are taken one at a time, as the garage has
        // the time, by their own camera; until one is ready the caller gets null
        // and asks again.
        // -------------------------------------------------------------------
        readonly Dictionary<(string Id, int Paint), RenderTexture> photos = new();
        readonly List<(VehicleEntry, int)> photosWanted = new();
        readonly Renderer[] rigTubes = new Renderer[2];
        readonly Light[] rigLights = new Light[2];

        /// <summary>The underglow colour the rig is lit with.</summary>
        Color underglow = Color.clear;

        public Texture Photo(VehicleEntry car, int paint)
        {
            // Photos are only taken in the studio. Everywhere else the caller keeps getting null.
            if (car == null || !studio) return null;
            if (photos.TryGetValue((car.Id, paint), out var shot)) return shot;
            // The wait list holds the entry itself, while the finished photos are keyed by Id.
            // PhotoStep therefore checks the key again before taking one.
            if (!photosWanted.Contains((car, paint))) photosWanted.Add((car, paint));
            return null;
        }

        void BuildLens()
        {
            // No post-processing and no shadows.
            lens = new GameObject("Garage studio lens", typeof(Camera)).GetComponent<Camera>();
            lens.transform.SetParent(set, false);
            lens.fieldOfView = 15;
            lens.nearClipPlane = 0.2f;
            lens.farClipPlane = 60;
            lens.clearFlags = CameraClearFlags.SolidColor;
            lens.backgroundColor = Color.clear;
            // The lens sees only layer 0. The studio room on StudioLayer stays out of the
            // thumbnail, leaving a clear background.
            lens.cullingMask = 1 << 0;
            lens.allowMSAA = false;
            var data = lens.GetUniversalAdditionalCameraData();
            data.renderPostProcessing = false;
            data.antialiasing = AntialiasingMode.None;
            data.renderShadows = false;
            data.requiresColorOption = CameraOverrideOption.Off;
            data.requiresDepthOption = CameraOverrideOption.Off;
            lens.enabled = false;
        }

        /// <summary>Takes the next wanted thumbnail, at most one every
        /// <see cref="PhotoEvery"/> seconds, and never during a change or the reveal.</summary>
        void PhotoStep()
        {
            // Thumbnails wait while the room is down, during a change and during the reveal, so
            // their own car never shows during those.
            if (photosWanted.Count == 0 || !studioOn || morphing || revealLeft > 0) return;
            if (Time.unscaledTime < photoAt) return;
            // The delay starts again even when the next entry turns out to be taken already, so
            // the wait list is used up at one entry per 0.1 s.
            photoAt = Time.unscaledTime + PhotoEvery;
            var (entry, paint) = photosWanted[0];
            photosWanted.RemoveAt(0);
            if (photos.ContainsKey((entry.Id, paint))) return;
            TakePhoto(entry, paint);
        }

        void TakePhoto(VehicleEntry entry, int paint)
        {
            const int w = PhotoWidth, h = PhotoHeight;
            var target = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
                { name = "Garage tile " + entry.Id, useMipMap = true, autoGenerateMips = true };
            target.filterMode = FilterMode.Trilinear;
            // The texture is stored before it is drawn, so a later request for the same key
            // returns it and is not queued again.
            photos[(entry.Id, paint)] = target;
            var stand = new GameObject("Photo").transform;
            stand.SetParent(set, false);
            var owned = new Dictionary<Renderer, Material[]>();
            var made = new List<Material>();
            // The car is put on a temporary stand of its own. The shown car and its materials are
            // not touched.
            var printed = CarShowpiece.Put(entry, stand, owned, out var bounds);
            if (printed != null)
            {
                CarShowpiece.Paint(arena, printed, entry.Id, owned, paint,
                    PaintFinish.Default, CarPattern.None, CarDecal.None, default, made, RimFinish.Stock);
                stand.localRotation = Quaternion.Euler(0, 180, 0);
                // A low three-quarter view from the front.
                var reach = Mathf.Max(bounds.extents.magnitude, 1.8f);
                var centre = new Vector3(0, bounds.size.y * 0.46f, 0);
                var toLens = Quaternion.Euler(-PhotoPitch, 180 + PhotoYaw, 0) * Vector3.forward;
                // The car's radius, at least 1.8, is set against half of the 15° lens. For
                // example, a radius of 2.5 gives 2.5 / sin 7.5° × 0.54 ≈ 10.3.
                lens.transform.localPosition = centre + toLens * (reach / Mathf.Sin(PhotoLens * Mathf.Deg2Rad * 0.5f) * 0.54f);
                lens.transform.LookAt(set.TransformPoint(centre));
                lens.aspect = (float)w / h;
                lens.ResetProjectionMatrix();
                // The frame is shifted sideways so the car sits off centre.
                var cross = lens.projectionMatrix;
                cross.m02 = -PhotoShift;
                lens.projectionMatrix = cross;
                // Rendered through the pipeline's render request into a temporary
                // target with depth, then copied into the thumbnail.
                var cache = RenderTexture.GetTemporary(w, h, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                var request = new RenderPipeline.StandardRequest { destination = cache };
                if (RenderPipeline.SupportsRenderRequest(lens, request))
                    RenderPipeline.SubmitRenderRequest(lens, request);
                // The render request draws into the temporary target, which has depth, and is then
                // copied into the thumbnail, which has none. When the request is not supported,
                // the copy still runs.
                Graphics.Blit(cache, target);
                RenderTexture.ReleaseTemporary(cache);
            }
            // Destroy takes effect at the end of the frame. Deactivating first keeps the temporary
            // car out of any other camera rendered before then.
            stand.gameObject.SetActive(false);
            Destroy(stand.gameObject);
            // The materials the paint call made are owned here and go with the temporary car.
            foreach (var mat in made) Destroy(mat);
        }

        void ReleasePhotos()
        {
            foreach (var shot in photos.Values)
            {
                if (shot == null) continue;
                shot.Release();
                Destroy(shot);
            }
            photos.Clear();
        }

        // --- Showroom --------------------------------------------------------

        const float ShowroomBack = 1.18f;
        const float ThumbBack = 0.8f;
        const float RigLightRange = 4.5f;
        const float RigLightIntensity = 13f;
        RenderTexture showroomShot;
        bool showroom;
        Vector2 shift;
        bool still;

        public RenderTexture ShowroomShot => showroom ? showroomShot : null;

        public void Showroom(bool on, int width = 0, int height = 0, Vector2 offset = default)
        {
            // The camera renders at the panel's own size, and the offset moves the
            // frame so the car centres on the part of the panel that shows it.
            // Leaving the showroom ends any change still playing.
            if (!on) EndMorph();
            showroom = on;
            shift = offset;
            // A new texture is made only for a positive size that differs from the current one.
            // Otherwise the old texture, or Shot, stays in use.
            if (on && (showroomShot == null || showroomShot.width != width || showroomShot.height != height)
                   && width > 0 && height > 0)
            {
                if (showroomShot != null) showroomShot.Release();
                showroomShot = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
                    { name = "Showroom" };
            }
            if (view == null) return;
            var next = on && showroomShot != null ? showroomShot : Shot;
            // When the target has not changed, the projection and its shift are left as they are.
            if (view.targetTexture == next) return;
            view.targetTexture = next;
            view.ResetProjectionMatrix();
            ShowroomFrame();
        }

        /// <summary>Colours the rig under the car and the car's own underglow motion.</summary>
        public void Underglow(Color colour)
        {
            // Setting the same colour again does nothing, so this can be called every frame.
            if (colour == underglow) return;
            underglow = colour;
            PaintRig();
            var motion = car != null ? car.GetComponent<UnderglowMotion>() : null;
            if (motion != null) motion.Colour = colour;
        }

        /// <summary>The car lit and turned the way it is in the garage, drawn once onto
        /// a texture of its own, so each card keeps its own still. The showroom's own
        /// state is put back afterwards.</summary>
        public void Thumb(VehicleEntry entry, int paint, PaintFinish finish,
            CarPattern pattern, CarDecal decal, Color accent, Color glow, string explosion, float age, RenderTexture target)
        {
            if (entry == null || target == null) return;
            // Show may rebuild or repaint the shown car, so the card is drawn from the current
            // car.
            Show(entry, paint, finish, pattern, decal, accent);
            var was = underglow;
            Underglow(glow);
            // The same effect the showroom plays, frozen at the age asked for.
            var keptShow = celebration;
            var keptName = celebrating;
            var keptSpin = spin; var keptLift = lift;
            celebration = explosion == null ? null
                : CelebrationStage.For(explosion, this.set, 0.35f);
            // Without an effect, -1 means "not frozen". The age is capped at 80% of the effect, so
            // the card never catches it at its end.
            frozenAge = celebration == null ? -1 : Mathf.Min(age, celebration.Length * 0.8f);
            celebrating = explosion;
            (spin, lift, still) = (0, 0.15f, true);
            Frame();
            view.ResetProjectionMatrix();
            var request = new RenderPipeline.StandardRequest { destination = target };
            if (RenderPipeline.SupportsRenderRequest(view, request))
                RenderPipeline.SubmitRenderRequest(view, request);
            celebration?.Dispose();
            (celebration, celebrating, spin, lift, still, frozenAge) = (keptShow, keptName, keptSpin, keptLift, false, -1);
            Underglow(was);
            // The target is set again here because the render request wrote into `target`, and the
            // showroom picture must go back on.
            view.targetTexture = showroom && showroomShot != null ? showroomShot : Shot;
            Frame();
        }

        /// <summary>Moves the picture so the car sits on whatever part of the texture
        /// the panel is printing. Only while the showroom is up.</summary>
        void ShowroomFrame()
        {
            // A still card keeps a centred frame, because Thumb reset the projection just before
            // this.
            if (!showroom || still) return;
            view.ResetProjectionMatrix();
            var matrix = view.projectionMatrix;
            matrix.m02 = -shift.x;
            matrix.m12 = -shift.y;
            view.projectionMatrix = matrix;
        }

        void IdleTurnStep()
        {
            if (showroom && !still)
                spin = Mathf.Repeat(spin + IdleTurn * Time.unscaledDeltaTime, 360);
        }

        /// <summary>The underglow tubes and lamps for the current car, rebuilt per car.</summary>
        void Rig(Bounds bounds)
        {
            // The old rig lamps leave the list before they are destroyed, so only live lamps are
            // left.
            lights.RemoveAll(light => Array.IndexOf(rigLights, light) >= 0);
            foreach (var destroyed in rigTubes)
                if (destroyed != null) Destroy(destroyed.gameObject);
            foreach (var destroyed in rigLights)
                if (destroyed != null) Destroy(destroyed.gameObject);
            CarShowpiece.Underglow(car, stand, bounds, rigTubes, rigLights, RigLightRange);
            // The rig's tubes are switched on and off with the rest of the stand in Lit.
            foreach (var tube in rigTubes) renderers.Add(tube);
            lights.AddRange(rigLights);
            PaintRig();
        }

        void PaintRig()
            => CarShowpiece.Light(arena, rigTubes, rigLights, underglow, RigLightIntensity);

        void ReleaseShowroom()
        {
            if (showroomShot != null) showroomShot.Release();
        }

        /// <summary>True once the studio is up.</summary>
        public bool StudioShown => studioOn;

        // --- Arrival ---------------------------------------------------------
        //
        // The car rises through the floor onto the stand while the hall's scan
        // line follows it.

        /// <summary>How long the rise takes and how far below it starts.</summary>
        const float ArriveFor = 2.2f, ArriveFrom = 7.6f;
        float arriveLeft;

        const float Drift = 9f, DriftSeconds = 14f;
        const float Turned = 40f;

        /// <summary>Starts the car rising onto the stand.</summary>
        public void Arrive()
        {
            arriveLeft = ArriveFor;
            // This starts the screen reveal and flash as the car begins to rise. Arriving flashes
            // once more when it lands.
            ScreenFx.Reveal();
            ScreenFx.Flash(0.8f, 0);
        }

        void Arriving(float dt)
        {
            if (arriveLeft <= 0) return;
            arriveLeft = Mathf.Max(0, arriveLeft - dt);
            var rose = arriveLeft / ArriveFor;
            // Fast at first, slowing as it reaches the stand.
            var height = ArriveFrom * rose * rose;
            stand.localPosition = Vector3.up * (TableTop + height);
            // Arriving runs only from HallStep, which returns early while `hall` is null, so
            // `hall` is set here.
            hall.Scan(height + 0.02f, arriveLeft > 0 ? 1 : 0);
            if (arriveLeft > 0) return;
            hall.Pulse();
            ScreenFx.Flash(0, 0.6f);
        }

        /// <summary>Tints the room's lamps and walls to the car's colours.</summary>
        public void HallTint(Color paint, Color second, Color glow)
        {
            hall?.Tint(paint, second, glow);
            // The probe is not rendered here: HallStep renders it once the tint has finished
            // changing.
            reflectionsDue = true;
        }

        /// <summary>Changes the word on the hall's sign.</summary>
        public void HallName(string word) => hall?.Name(word);

        /// <summary>Flares the hall's lamps, which then settle.</summary>
        public void HallPulse(float strength = 1) => hall?.Pulse(strength);

        // --- Studio ----------------------------------------------------------

        public const int StudioLayer = 29;
        const int ReflectorLayer = 28;
        const float TableTop = 0f;
        bool studio;
        bool studioOn;
        Transform room;
        GarageHall hall;
        ReflectionProbe probe;
        Camera city;
        Light rimLeft;
        Light rimRight;
        (bool, AmbientMode, Color) kept;
        bool reflectionsDue;
        bool keptProbes;
        float frozenAge = -1f;
        readonly List<Light> suns = new();
        Camera mirror;
        RenderTexture mirrorShot;

        void BuildStudio()
        {
            set = new GameObject("Garage studio").transform;
            set.SetParent(transform, false);
            // The studio is built at a fixed far-off world position, however this object is
            // placed.
            set.SetPositionAndRotation(StudioAt, Quaternion.identity);

            room = new GameObject("Room").transform;
            room.SetParent(set, false);
            hall = new GarageHall(room, set, StudioLayer, ReflectorLayer);

            stand = new GameObject("Stand").transform;
            stand.SetParent(set, false);
            stand.localPosition = Vector3.up * TableTop;

            StudioLamps();
            Reflections();

            view = new GameObject("Garage studio camera", typeof(Camera)).GetComponent<Camera>();
            view.transform.SetParent(set, false);
            view.targetTexture = null;
            view.fieldOfView = Lens;
            // The near clip reuses Band's value of 0.05.
            view.nearClipPlane = Band;
            view.farClipPlane = 90;
            view.depth = 10;
            view.clearFlags = CameraClearFlags.SolidColor;
            view.backgroundColor = Color.black;
            // The studio camera sees the room's layer and layer 0, where the car's parts sit.
            view.cullingMask = 1 << StudioLayer | 1 << 0;

            volume = new GameObject("Garage studio look", typeof(Volume)).GetComponent<Volume>();
            volume.transform.SetParent(set, false);
            // The look is on VolumeLayer, and only cameras whose volume mask includes that layer
            // pick it up.
            volume.gameObject.layer = VolumeLayer;
            volume.isGlobal = true;
            volume.priority = 100;
            volume.sharedProfile = HallProfile();

            // The studio camera is the one that ends up on the screen, so the
            // post-processing belongs here.
            var data = view.GetUniversalAdditionalCameraData();
            data.renderPostProcessing = true;
            data.volumeLayerMask = 1 << VolumeLayer;
            data.antialiasing = AntialiasingMode.SubpixelMorphologicalAntiAliasing;
            data.renderShadows = true;
            data.requiresColorOption = CameraOverrideOption.Off;
            data.requiresDepthOption = CameraOverrideOption.On;

            // The mirror copies the view's settings, so it must be built after the view.
            BuildMirror();
            BuildLens();
            view.enabled = false;
            room.gameObject.SetActive(false);
            Lit(false);
        }

        /// <summary>
        /// A camera that renders the room reflected in the floor, into a texture
        /// the floor shader reads.
        /// </summary>
        void BuildMirror()
        {
            mirror = new GameObject("Garage studio mirror", typeof(Camera)).GetComponent<Camera>();
            mirror.transform.SetParent(set, false);
            // Its depth is one below the view, so the reflection is drawn before the view that
            // reads it.
            mirror.depth = view.depth - 1;
            mirror.fieldOfView = view.fieldOfView;
            mirror.nearClipPlane = view.nearClipPlane;
            mirror.farClipPlane = view.farClipPlane;
            mirror.clearFlags = CameraClearFlags.SolidColor;
            mirror.backgroundColor = Color.black;
            // Everything the studio camera sees.
            mirror.cullingMask = view.cullingMask;
            mirror.allowHDR = true;
            mirror.allowMSAA = false;
            // Post-processing belongs on the picture the player sees, once.
            var data = mirror.GetUniversalAdditionalCameraData();
            data.renderPostProcessing = false;
            data.antialiasing = AntialiasingMode.None;
            data.renderShadows = false;
            data.requiresColorOption = CameraOverrideOption.Off;
            data.requiresDepthOption = CameraOverrideOption.Off;
            mirror.enabled = false;
            MirrorFit();
        }

        /// <summary>
        /// Half the screen's size. Rebuilt when the window changes.
        /// </summary>
        void MirrorFit()
        {
            const int scale = 2;
            // The texture is half the screen, but never under 64. For example, 1920×1080 gives
            // 960×540.
            var wide = Mathf.Max(64, Screen.width / scale);
            var high = Mathf.Max(64, Screen.height / scale);
            // The texture is rebuilt only when the screen size changes. MirrorStep calls this
            // every frame.
            if (mirrorShot != null && mirrorShot.width == wide && mirrorShot.height == high) return;
            if (mirrorShot != null)
            {
                // The camera lets go of the old texture before it is released.
                mirror.targetTexture = null;
                mirrorShot.Release();
                Destroy(mirrorShot);
            }
            mirrorShot = new RenderTexture(wide, high, 24, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear)
                { name = "Garage mirror", useMipMap = true, autoGenerateMips = false };
            mirrorShot.filterMode = FilterMode.Trilinear;
            mirrorShot.wrapMode = TextureWrapMode.Clamp;
            mirrorShot.Create();
            mirror.targetTexture = mirrorShot;
            // The floor shader reads this global, so it is set again whenever the texture changes.
            Shader.SetGlobalTexture(MirrorId, mirrorShot);
        }

        /// <summary>
        /// The studio camera reflected in the floor plane: its view matrix is
        /// mirrored, and an oblique near plane clips away what is below the floor.
        /// </summary>
        void MirrorStep()
        {
            if (mirror == null || !mirror.enabled) return;
            MirrorFit();
            var cut = set.position.y + TableTop;
            var mirrored = Matrix4x4.identity;
            mirrored.m11 = -1;
            // This is a reflection in the plane y = cut: y becomes 2·cut − y. For example, with
            // cut −2400, a point at −2397 maps to −2403.
            mirrored.m13 = 2 * cut;
            var at = view.transform;
            var eye = at.position;
            mirror.transform.position = new Vector3(eye.x, 2 * cut - eye.y, eye.z);
            var ahead = at.forward;
            var up = at.up;
            mirror.transform.rotation = Quaternion.LookRotation(new Vector3(ahead.x, -ahead.y, ahead.z), new Vector3(up.x, -up.y, up.z));
            mirror.worldToCameraMatrix = view.worldToCameraMatrix * mirrored;
            // The projection is copied first and then made oblique, so the mirror frames exactly
            // what the view does.
            mirror.projectionMatrix = view.projectionMatrix;
            var seen = mirror.worldToCameraMatrix;
            var normal = seen.MultiplyVector(Vector3.up).normalized;
            // The floor point is lifted 0.002, so the clip plane sits just above the floor.
            var on = seen.MultiplyPoint(new Vector3(0, cut + 0.002f, 0));
            // Slightly above the plane, so nothing below the floor is reflected.
            mirror.projectionMatrix = mirror.CalculateObliqueMatrix(
                new Vector4(normal.x, normal.y, normal.z, -Vector3.Dot(on, normal)));
        }

        void MirrorBegin()
        {
            // The mirrored view flips the winding, so culling is inverted for this
            // pass, and the floor itself is left out of its own reflection.
            GL.invertCulling = true;
            // The floor is switched off for the mirror pass only. MirrorEnd turns it back on.
            if (hall != null && hall.FloorRenderer != null) hall.FloorRenderer.enabled = false;
        }

        void MirrorEnd()
        {
            GL.invertCulling = false;
            if (hall != null && hall.FloorRenderer != null) hall.FloorRenderer.enabled = true;
            // The mips are generated after each mirror render, so the floor can blur the
            // reflection by sampling a lower mip.
            if (mirrorShot != null) mirrorShot.GenerateMips();
        }

        void ReleaseMirror()
        {
            if (mirrorShot == null) return;
            mirrorShot.Release();
            Destroy(mirrorShot);
        }

        void StudioLamps()
        {
            // One broad key above the car, with the only shadows, and fills from
            // both sides.
            var above = StudioLamp(new Vector3(0, 8.4f, -0.8f), new Color(1, 0.97f, 0.93f), 105, 16.0f, 62, 30);
            // Only the key lamp casts shadows. Every lamp made by StudioLamp starts with none.
            above.shadows = LightShadows.Soft;
            above.shadowStrength = 0.85f;
            StudioLamp(new Vector3(-8f, 3.6f, -4), new Color(0.93f, 0.95f, 1), 22, 16.0f, 62, 26);
            StudioLamp(new Vector3(8.5f, 3.6f, -5), new Color(0.93f, 0.95f, 1), 22, 16.0f, 62, 26);
            // A cool fill from the lens side.
            StudioLamp(new Vector3(0, 3.4f, 9), new Color(0.72f, 0.84f, 1), 45, 15.0f, 60, 24);
            // Two low rim lamps; their colours follow the hall's tint each frame.
            rimLeft = StudioLamp(new Vector3(-7f, 0.5f, 6.5f), Color.white, 26, 15.0f, 70, 34);
            rimRight = StudioLamp(new Vector3(7f, 0.5f, 6.5f), Color.white, 26, 15.0f, 70, 34);
        }

        Light StudioLamp(Vector3 at, Color colour, float intensity, float range, float angle, float inner)
        {
            var light = new GameObject("Studio lamp", typeof(Light)).GetComponent<Light>();
            light.transform.SetParent(room, false);
            light.transform.localPosition = at;
            light.type = LightType.Spot;
            light.color = colour;
            light.intensity = intensity;
            light.range = range;
            light.spotAngle = angle;
            light.innerSpotAngle = inner;
            light.shadows = LightShadows.None;
            // Every lamp is aimed 0.6 above the stand's foot, in `set` space.
            light.transform.LookAt(set.TransformPoint(new Vector3(0, 0.6f, 0)));
            return light;
        }

        /// <summary>
        /// A box-projected probe over the room, rendered on demand: when the studio
        /// comes up and after the tint has changed.
        /// </summary>
        void Reflections()
        {
            probe = new GameObject("Studio reflections", typeof(ReflectionProbe)).GetComponent<ReflectionProbe>();
            probe.transform.SetParent(room, false);
            probe.transform.localPosition = new Vector3(0, 1.2f, 0);
            probe.mode = ReflectionProbeMode.Realtime;
            probe.refreshMode = ReflectionProbeRefreshMode.ViaScripting;
            // No time slicing, so one RenderProbe call fills all six faces in the same frame.
            probe.timeSlicingMode = ReflectionProbeTimeSlicingMode.NoTimeSlicing;
            probe.size = new Vector3(44, 15, 44);
            probe.center = new Vector3(0, 6.3f, 0);
            probe.boxProjection = true;
            probe.resolution = 512;
            probe.hdr = true;
            probe.importance = 10;
            // The probe sees the room and the reflector layer, but not layer 0, so the car does
            // not show in its own reflections.
            probe.cullingMask = 1 << StudioLayer | 1 << ReflectorLayer;
            probe.clearFlags = ReflectionProbeClearFlags.SolidColor;
            probe.backgroundColor = Color.black;
            // The probe's near clip reuses PhotoEvery's value of 0.1.
            probe.nearClipPlane = PhotoEvery;
            probe.farClipPlane = 60;
        }

        /// <summary>
        /// The studio's look: bloom, tone mapping, colour, vignette and grain.
        /// </summary>
        internal static VolumeProfile StudioProfile()
        {
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            var bloom = profile.Add<Bloom>(true);
            bloom.intensity.Override(1.1f);
            bloom.threshold.Override(1.0f);
            bloom.scatter.Override(0.68f);
            bloom.highQualityFiltering.Override(true);
            var tonemap = profile.Add<Tonemapping>(true);
            tonemap.mode.Override(TonemappingMode.ACES);
            var color = profile.Add<ColorAdjustments>(true);
            color.contrast.Override(14);
            color.saturation.Override(10);
            color.postExposure.Override(0.25f);
            var vignette = profile.Add<Vignette>(true);
            vignette.intensity.Override(0.30f);
            vignette.color.Override(new Color(0.02f, 0.01f, 0.05f));
            var grain = profile.Add<FilmGrain>(true);
            grain.type.Override(FilmGrainLookup.Thin2);
            grain.intensity.Override(0.12f);
            grain.response.Override(0.8f);
            return profile;
        }

        /// <summary>
        /// The studio look with softer bloom, depth of field focused on the car and
        /// a touch of chromatic aberration.
        /// </summary>
        VolumeProfile HallProfile()
        {
            var profile = StudioProfile();
            // The bloom is always there, because StudioProfile adds it just above.
            profile.TryGet<Bloom>(out var bloom);
            bloom.intensity.Override(0.85f);
            bloom.threshold.Override(1.05f);
            bloom.scatter.Override(0.72f);
            lensFocus = profile.Add<DepthOfField>(true);
            lensFocus.mode.Override(DepthOfFieldMode.Bokeh);
            lensFocus.focusDistance.Override(9);
            lensFocus.focalLength.Override(110);
            lensFocus.aperture.Override(2.2f);
            lensFocus.bladeCount.Override(7);
            lensFocus.bladeCurvature.Override(0.9f);
            if (SteamDeck.Running)
            {
                // Bokeh is too costly there; a Gaussian blur stands in for it.
                lensFocus.mode.Override(DepthOfFieldMode.Gaussian);
                lensFocus.gaussianStart.Override(13);
                lensFocus.gaussianEnd.Override(28);
            }
            var chromatic = profile.Add<ChromaticAberration>(true);
            chromatic.intensity.Override(0.09f);
            return profile;
        }

        void StudioOn(bool on)
        {
            // Asking for the state it is already in does nothing. This matters because `kept` and
            // `keptProbes` would otherwise be saved over with studio values.
            if (on == studioOn || room == null) return;
            studioOn = on;
            ScreenFx.Stage = on ? view : null;
            room.gameObject.SetActive(on);
            // The mirror runs only while the room is up.
            if (mirror != null) mirror.enabled = on;
            if (on)
            {
                // The arena's chase camera is put away for the show and given back after.
                city = arena != null && arena.ChaseCamera != null
                    ? arena.ChaseCamera.GetComponent<Camera>() : null;
                // The fog and ambient light are saved before the studio's are put in, and are
                // given back when the studio goes off.
                kept = (RenderSettings.fog, RenderSettings.ambientMode, RenderSettings.ambientLight);
                RenderSettings.fog = false;
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = StudioAmbient;
                DynamicGI.UpdateEnvironment();
                // The scene's directional lights go out while the studio is up and
                // come back afterwards.
                suns.Clear();
                // Only directional lights that are on are switched off and recorded, so lights
                // that were off before stay off afterwards.
                foreach (var directional in FindObjectsByType<Light>(FindObjectsInactive.Exclude))
                {
                    if (directional.type != LightType.Directional || !directional.enabled) continue;
                    directional.enabled = false;
                    suns.Add(directional);
                }
                if (city != null) city.enabled = false;
                keptProbes = QualitySettings.realtimeReflectionProbes;
                // The room's probe is realtime, so realtime probes are turned on while the studio
                // is up and set back afterwards.
                QualitySettings.realtimeReflectionProbes = true;
                reflectionsDue = true;
                hall.Reveal();
                OrbitReveal();
            }
            else
            {
                QualitySettings.realtimeReflectionProbes = keptProbes;
                (RenderSettings.fog, RenderSettings.ambientMode, RenderSettings.ambientLight) = kept;
                DynamicGI.UpdateEnvironment();
                foreach (var directional in suns)
                    if (directional != null) directional.enabled = true;
                suns.Clear();
                if (city != null) city.enabled = true;
                city = null;
            }
        }

        void HallStep()
        {
            if (!studioOn || hall == null) return;
            // The step is held to Band, like the change, so a hitch does not throw the hall or the
            // rise forward.
            var dt = Mathf.Min(Time.unscaledDeltaTime, Band);
            hall.Step(dt);
            Arriving(dt);
            PhotoStep();
            // The rim lamps follow the hall's colours.
            if (rimLeft != null) rimLeft.color = hall.Paint;
            if (rimRight != null) rimRight.color = hall.Second;
            // While the tint is still changing the probe waits. It renders once, on the first
            // frame after.
            if (!reflectionsDue || hall.Tinting) return;
            reflectionsDue = false;
            if (probe != null) probe.RenderProbe();
        }

        void ReleaseStudio()
        {
            hall?.Release();
            ReleaseMirror();
            ReleasePhotos();
        }

        /// <summary>
        /// The picture the camera renders into. Assign it to a RawImage to show it.
        /// </summary>
        public RenderTexture Shot { get; private set; }

        public void Initialize(PrototypeArena owner, bool inStudio = false)
        {
            arena = owner;
            studio = inStudio;
        }

        /// <summary>Shows the car and its colour on the stand, rebuilding the car only
        /// when it or its build has changed and repainting only when the paint has.</summary>
        public void Show(VehicleEntry entry, int paint,
            PaintFinish finish = PaintFinish.Default, CarPattern pattern = CarPattern.None, CarDecal decal = CarDecal.None, Color accent = default,
            CarBuild build = null)
        {
            if (entry == null) return;
            if (set == null) Build();
            // Whether underglow is on is part of the build key, so switching it on or off rebuilds
            // the car.
            var extras = build == null ? default : (build.Rim, build.Plate, build.Stance, build.Glow, underglow.a > 0);
            if (entry.Id != shownId || extras != shownExtras)
            {
                shownBuild = build; shownExtras = extras;
                PutCar(entry);
            }
            // A rebuilt car has shownPaint −1 (set in PutCar), so it is always painted again here.
            if (paint != shownPaint || finish != shownFinish || (pattern, decal, accent) != shownLivery)
                Paint(paint, finish, pattern, decal, accent);
            shown = true;
            view.enabled = true;
            if (studio) StudioOn(true);
        }

        /// <summary>Turns the presented car: degrees around the vertical, and a nudge
        /// of the lens up or down.</summary>
        public void Turn(float degrees, float rise)
        {
            if (studio) OrbitTurn(degrees, rise);
            else { spin = Mathf.Repeat(spin + degrees, 360); lift = Mathf.Clamp(lift + rise, -0.35f, 1.2f); }
        }

        /// <summary>Puts the camera and the car away, and the studio with them.</summary>
        public void Hide()
        {
            EndMorph();
            shown = false;
            if (view != null) view.enabled = false;
            Celebrate(null);
            if (studio) StudioOn(false);
        }

        /// <summary>
        /// Starts or stops the effect for the item being bought. Asking again for
        /// the same item leaves it running.
        /// </summary>
        public void Celebrate(string item)
        {
            // The same item with an effect already running is left alone, and so is asking for
            // nothing twice. An item whose effect could not be made is asked for again.
            if (item == celebrating && (celebration != null || item == null)) return;
            celebration?.Dispose();
            celebration = null;
            celebrating = item;
            // Without a built set, the item is recorded but nothing is shown.
            if (item == null || set == null) return;
            celebration = CelebrationStage.For(item, this.set, 0.35f);
            celebratedAt = Time.unscaledTime;
        }
        void OnEnable()
        {
            RenderPipelineManager.beginCameraRendering += Begin;
            RenderPipelineManager.endCameraRendering += End;
        }

        void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= Begin;
            RenderPipelineManager.endCameraRendering -= End;
            // Any car hidden for a render is given back if the component is switched off in
            // between.
            StreetCars(false);
        }

        void Update()
        {
            MorphStep();
            IdleTurnStep();
            // Frame the car every tick, not only after Show, so it follows the turn.
            if (shown && view != null) Frame();
            HallStep();
            // After the camera has been placed, so the mirror follows it.
            if (shown) MirrorStep();
        }

        void Frame()
        {
            if (studio) { Orbit(); return; }
            var drift = still ? 0 : Drift * Mathf.Sin(Time.unscaledTime * Mathf.PI * 2 / DriftSeconds);
            stand.localRotation = Quaternion.Euler(0, 220 + spin, 0);
            // A still card comes in closer, the showroom stands further back.
            var reach = still ? distance * ThumbBack : showroom ? distance * ShowroomBack : distance;
            // The camera is never lower than 0.35, even with the lens tilted down.
            var tilt = Mathf.Max(height + lift * reach * 0.6f, 0.35f);
            view.transform.localPosition = target + Quaternion.Euler(0, drift, 0) * Vector3.back * reach + Vector3.up * tilt;
            view.transform.LookAt(set.TransformPoint(target));
            ShowroomFrame();
        }

        void OnDestroy()
        {
            celebration?.Dispose();
            // Switching the studio off gives the scene back its lights and camera.
            if (studio) StudioOn(false);
            if (set != null) Destroy(set.gameObject);
            ReleaseStudio();
            foreach (var made in finished) Destroy(made);
            foreach (var made in dressed) Destroy(made);
            foreach (var floor in floors)
                if (floor != null) Destroy(floor);
            if (stage != null) Destroy(stage);
            if (Shot != null) Shot.Release();
            ReleaseShowroom();
            ReleaseMorph();
            if (volume != null && volume.sharedProfile != null)
            {
                // The profile and its components were made here, through CreateInstance and
                // Instantiate, so they are destroyed here too.
                foreach (var component in volume.sharedProfile.components) Destroy(component);
                Destroy(volume.sharedProfile);
            }
        }

        void Begin(ScriptableRenderContext context, Camera camera)
        {
            // The hall hears about every camera, before the check below.
            hall?.ForCamera(camera);
            var mirroring = mirror != null && camera == mirror;
            // Only this garage's cameras. Without the check the lamps and the car
            // would switch on for every camera in the scene.
            if (camera != view && !mirroring) return;
            if (mirroring) MirrorBegin();
            StreetCars(true);
            Lit(true);
            ApplyMorph();
            if (celebration == null) return;
            // A still card plays the effect at the age it was asked for.
            var age = frozenAge >= 0 ? frozenAge
                : (Time.unscaledTime - celebratedAt) % (celebration.Length + 0.6f);
            // A finale stands above the car, turned with the table and facing the lens.
            celebration.Show(stand.position + (celebrating != null && celebrating.StartsWith("finale:") ? stand.up * 1.6f : Vector3.zero),
                Quaternion.Euler(0, stand.eulerAngles.y, 0), age, view.transform);
        }

        void End(ScriptableRenderContext context, Camera camera)
        {
            var mirroring = mirror != null && camera == mirror;
            if (camera != view && !mirroring) return;
            if (mirroring) MirrorEnd();
            Lit(false);
            StreetCars(false);
            celebration?.Hide();
        }

        void Lit(bool on)
        {
            foreach (var item in renderers) if (item != null) item.enabled = on;
            foreach (var light in lights) if (light != null) light.enabled = on;
            // The wire renderers are switched on by the change itself, and off here.
            if (!on) foreach (var wire in wires) if (wire != null) wire.enabled = false;
            if (volume != null) volume.enabled = on;
        }

        /// <summary>While the garage camera renders, every car on the road and its
        /// lamps are hidden, and given back afterwards.</summary>
        void StreetCars(bool hide)
        {
            if (!hide)
            {
                // The renderers and lamps hidden in HideCar were all on before, so putting them
                // back restores the scene as it was.
                foreach (var item in streetHidden) if (item != null) item.enabled = true;
                foreach (var item in streetDark) if (item != null) item.enabled = true;
                streetHidden.Clear();
                streetDark.Clear();
                return;
            }
            // Street cars are taken from the arena, so without one nothing is hidden.
            if (arena == null) return;
            foreach (var racer in arena.Vehicles)
                if (racer != null) HideCar(racer.transform);
            if (arena.Traffic != null)
                foreach (var car in arena.Traffic.Cars)
                    if (car != null) HideCar(car.transform);
        }

        void HideCar(Transform root)
        {
            // This list is reused for every car, so no new list is made each frame.
            root.GetComponentsInChildren(false, foundRenderers);
            foreach (var item in foundRenderers)
            {
                // Anything already off is not recorded, so it is not turned on afterwards.
                if (!item.enabled) continue;
                item.enabled = false;
                streetHidden.Add(item);
            }
            root.GetComponentsInChildren(false, foundLights);
            foreach (var light in foundLights)
            {
                if (!light.enabled) continue;
                light.enabled = false;
                streetDark.Add(light);
            }
        }

        VolumeProfile Profile()
        {
            VolumeProfile source = null;
            var priority = float.MinValue;
            foreach (var component in FindObjectsByType<Volume>(FindObjectsInactive.Exclude))
            {
                // The global profile with the highest priority is taken. On equal priority, the
                // first one found wins.
                if (!component.isGlobal || component.sharedProfile == null || component.priority <= priority) continue;
                source = component.sharedProfile;
                priority = component.priority;
            }
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            if (source != null)
                foreach (var item in source.components)
                {
                    // The arena's look without its focus blur, motion blur and AO.
                    if (item != null && item is not FocusBlur and not MotionBlur
                        and not BetterMotionBlur and not IPGames.HTraceAO.Runtime.URP.Infrastructure.HTraceAOVolume)
                        profile.components.Add(Instantiate(item));
                }
            // Bloom is added when the source has none, and also when no volume was found.
            if (!profile.Has<Bloom>())
            {
                var bloom = profile.Add<Bloom>();
                bloom.intensity.Override(1.2f);
                bloom.threshold.Override(0.9f);
            }
            return profile;
        }

        // --- Street stage ------------------------------------------------------

        internal const int VolumeLayer = 30;
        const int Cars = 6;
        const float LeastLength = 40f;
        const float LeastWidth = 9f;
        const float Flattest = 0.015f;
        const float StageRadius = 14f;
        const float Raise = 0.3f;
        const float Ramp = 5f;
        const float Sunk = 0.06f;
        readonly List<GameObject> floors = new();

        void Build()
        {
            if (studio) { BuildStudio(); return; }

            var spot = Spot();
            var position = spot.Position;
            set = new GameObject("Garage preview").transform;
            set.SetParent(transform, false);
            // The set faces along the chosen road, 0.3 above it.
            set.SetPositionAndRotation(position + Vector3.up * 0.3f, Quaternion.LookRotation(spot.Along, Vector3.up));

            Stage(position, spot.Along);

            stand = new GameObject("Stand").transform;
            stand.SetParent(set, false);
            stand.localRotation = Quaternion.Euler(0, 220, 0);

            var key = Lamp(new Vector3(0, 7.5f, -1.2f), new Color(1, 0.95f, 0.88f), 46, 16f, 44, 16);
            key.shadows = LightShadows.Soft;
            key.shadowStrength = 0.9f;
            Lamp(new Vector3(0, 4.2f, 5.5f), new Color(0.55f, 0.75f, 1), 16, 12f, 55, 30);

            Shot = new RenderTexture(1280, 760, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
                { name = "Garage preview" };

            view = new GameObject("Garage camera", typeof(Camera)).GetComponent<Camera>();
            view.transform.SetParent(set, false);
            view.targetTexture = showroom && showroomShot != null ? showroomShot : Shot;
            view.fieldOfView = 30;
            view.nearClipPlane = 0.1f;
            view.farClipPlane = 900;
            view.depth = -50;
            view.cullingMask = ~0 & ~(1 << 5) & ~(1 << 6) & ~(1 << 13);

            volume = new GameObject("Garage look", typeof(Volume)).GetComponent<Volume>();
            volume.transform.SetParent(set, false);
            volume.gameObject.layer = VolumeLayer;
            volume.isGlobal = true;
            volume.priority = 100;
            volume.sharedProfile = Profile();

            var data = view.GetUniversalAdditionalCameraData();
            data.renderPostProcessing = true;
            data.volumeLayerMask = 1 << VolumeLayer;
            data.antialiasing = AntialiasingMode.SubpixelMorphologicalAntiAliasing;
            data.renderShadows = true;
            data.requiresColorOption = CameraOverrideOption.On;
            data.requiresDepthOption = CameraOverrideOption.On;

            view.enabled = false;
            Lit(false);
        }

        void Stage(Vector3 at, Vector3 along)
        {
            // Vertex 0 is the middle. The loop then adds pairs: a point on the top edge at 14, and
            // a point at 19 set 0.06 into the ground it meets.
            var points = new List<Vector3> { at + Vector3.up * 0.3f };
            var triangles = new List<int>();
            const int layers = ~(1 << 2 | 1 << 6 | 1 << 7);
            for (var i = 0; i < 64; i++)
            {
                var angle = i * Mathf.PI * 2 / 64;
                var direction = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                points.Add(at + direction * 14 + Vector3.up * 0.3f);
                var rim = at + direction * 19;
                // The ground is sought from 1.3 above the rim down 3. When nothing is hit, the
                // outer ring stays at the stage's own height.
                var ground = Physics.Raycast(rim + Vector3.up * StudioBack, Vector3.down, out var hit, 3, layers, QueryTriggerInteraction.Ignore)
                    ? hit.point.y : at.y;
                points.Add(new Vector3(rim.x, ground - 0.06f, rim.z));
            }
            for (var i = 0; i < 64; i++)
            {
                var ring = 1 + i * 2;
                var far = ring + 1;
                // The modulo joins segment 63 back to segment 0, so the ring closes.
                var nextRing = 1 + (i + 1) % 64 * 2;
                var nextFar = nextRing + 1;
                // Each segment gives three triangles: one wedge of the top and two for the quad
                // sloping down to the ground.
                triangles.AddRange(new[] { 0, nextRing, ring, ring, nextRing, nextFar, ring, nextFar, far });
            }
            // The stage uses the grid shader every other road patch uses.
            var uv = new List<Vector4>();
            var mask = new List<Vector4>();
            foreach (var point in points)
            {
                // The second UV runs along the road, so the grid lines up with the road's
                // direction.
                uv.Add(new Vector4(0, Vector3.Dot(point - at, along), 4, 0));
                mask.Add(new Vector4(0, 999, 0, 0));
            }
            stage = new Mesh { name = "Garage stage" };
            stage.SetVertices(points);
            stage.SetUVs(0, uv);
            stage.SetUVs(1, mask);
            stage.SetTriangles(triangles, 0);
            stage.RecalculateNormals();
            stage.RecalculateBounds();
            var look = arena.Look;
            Floor("Stage", look != null && look.Streets != null ? look.Streets : arena.SharedMaterial(look != null ? look.Asphalt : new Color(0.04f, 0.05f, 0.08f)));
            if (look != null && look.RoadMirror != null) Floor("Stage mirror", look.RoadMirror);
        }

        void Floor(string title, Material material)
        {
            var floor = new GameObject(title, typeof(MeshFilter), typeof(MeshRenderer));
            // The floors are parented to this object, not to the set. The world position is kept
            // because the mesh is built in world coordinates.
            floor.transform.SetParent(transform, true);
            floor.GetComponent<MeshFilter>().sharedMesh = stage;
            var renderer = floor.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderers.Add(renderer);
            floors.Add(floor);
        }

        /// <summary>
        /// A long, flat, wide stretch of road near the middle of the map with nothing
        /// in the way: the point on it and the direction it runs in. Falls back to
        /// this object's position.
        /// </summary>
        (Vector3 Position, Vector3 Along) Spot()
        {
            var graph = arena.Graph;
            // Without a road graph, the stage stands at this object's position, facing world
            // forward.
            if (graph == null || graph.Edges.Count == 0) return (transform.position, Vector3.forward);
            var middle = Vector3.zero;
            for (var i = 0; i < graph.Nodes.Count; i++) middle += arena.NodePosition(i);
            middle /= graph.Nodes.Count;

            const int layers = ~(1 << 2 | 1 << 6 | 1 << 7);
            var best = (Position: arena.NodePosition(graph.Edges[0].From), Along: Vector3.forward);
            var bestScore = float.MinValue;
            foreach (var edge in graph.Edges)
            {
                var from = arena.NodePosition(edge.From);
                var to = arena.NodePosition(edge.To);
                var direction = to - from; direction.y = 0;
                var length = direction.magnitude;
                // Long and flat enough, and wide enough, roads only.
                if (length < LeastLength || Mathf.Abs(to.y - from.y) > length * Flattest) continue;
                var along = direction / length;
                var point = Vector3.Lerp(from, to, 0.6f);
                var half = arena.RoadTops != null ? arena.RoadTops.Width(point) : 10;
                if (half < LeastWidth) continue;
                // The point must land on something within 8 below a spot 3 above the road, on the
                // same layers as the stage's raycast.
                if (!Physics.Raycast(point + Vector3.up * 3, Vector3.down, out var ground, 8, layers, QueryTriggerInteraction.Ignore)) continue;
                point = ground.point;
                // Nothing may stand between the stage and the camera behind it.
                if (Physics.Linecast(point + Vector3.up * 1.2f, point - along * 11 + Vector3.up * 1.2f, layers, QueryTriggerInteraction.Ignore)) continue;
                // For example, a half width of 10 and a length of 100 at 200 from the middle gives
                // 20 + 30 − 10 = 40. Length counts for no more than 120.
                var score = half * 2 + Mathf.Min(length, 120) * 0.3f - Vector3.Distance(point, middle) * 0.05f;
                // The clutter check is done only when a spot could still win without it.
                if (score <= bestScore) continue;
                score -= Clutter(point, along);
                if (score <= bestScore) continue;
                bestScore = score;
                best = (point, along);
            }
            return best;
        }

        /// <summary>
        /// A penalty for breakable props near the spot; one right in front of the
        /// camera rules the spot out.
        /// </summary>
        float Clutter(Vector3 at, Vector3 along)
        {
            if (arena.Breakables == null) return 0;
            const float Reach = 14, Wing = 2.5f, Out = 12;
            var score = 0f;
            foreach (var (_, position) in arena.Breakables.Standing)
            {
                var flat = position - at; flat.y = 0;
                if (flat.sqrMagnitude > Reach * Reach) continue;
                score += 3;
                // `ahead` is measured toward the camera's side, against `along`.
                var ahead = -Vector3.Dot(flat, along);
                // A prop within 2.5 to either side and between −2 and 12 on the camera's side
                // rules the spot out.
                if (ahead > 0.5f - Wing && ahead < Out && Mathf.Abs(Vector3.Dot(flat, Vector3.Cross(Vector3.up, along))) < Wing) return float.PositiveInfinity;
            }
            return score;
        }

        void PutCar(VehicleEntry entry)
        {
            if (car != null) Destroy(car.gameObject);
            // Drop the old car's renderers along with it.
            renderers.RemoveAll(renderer => renderer == null || renderer.transform.IsChildOf(stand));
            foreach (var made in dressed) Destroy(made);
            dressed.Clear();
            shownId = entry.Id;
            // -1, so the new car is always painted.
            shownPaint = -1;
            ownMaterials.Clear();
            car = CarShowpiece.Put(entry, stand, ownMaterials, out var bounds);
            if (car == null) return;
            renderers.AddRange(ownMaterials.Keys);
            Rig(bounds);
            // The player's build: its parts join the renderers this camera switches on.
            if (shownBuild != null)
            {
                CarShowpiece.Dress(arena, car, shownBuild, rigTubes, rigLights, underglow, RigLightIntensity, dressed);
                // Dress may add renderers of its own, so the whole car is walked again and only
                // new renderers are added.
                foreach (var part in car.GetComponentsInChildren<Renderer>(true))
                    if (!renderers.Contains(part)) renderers.Add(part);
            }
            MorphFrame(bounds);
            // During a change the new car gets its lines right away, so they show on the way back
            // in.
            if (morphing) BuildWires();
            var taller = Mathf.Max(bounds.extents.magnitude, 2.2f);
            // Far enough out for the whole car to fit the field of view.
            distance = taller / Mathf.Sin(view.fieldOfView * 0.5f * Mathf.Deg2Rad) * 0.66f;
            height = Mathf.Max(bounds.size.y * 0.5f, 0.65f);
            target = new Vector3(0, bounds.size.y * 0.4f, 0);
            carBounds = bounds;
            Frame();
            // The new car is left off until the garage camera's next render switches it on.
            Lit(false);
        }

        void Paint(int paint, PaintFinish finish, CarPattern pattern, CarDecal decal, Color accent)
        {
            shownPaint = paint;
            shownFinish = finish;
            shownLivery = (pattern, decal, accent);
            if (car == null) return;
            // The previous paint's materials are destroyed only after the paint call has replaced
            // them.
            foreach (var made in finished) Destroy(made);
            finished.Clear();
            // The same call the arena makes.
            var worn = CarShowpiece.Paint(arena, car, shownId, ownMaterials, paint, finish,
                pattern, decal, accent, finished, (RimFinish)shownExtras.Rim);
            // The parts are sorted again after each paint, because the paint decides which
            // submeshes use the paint shader.
            MorphParts(worn);
        }

        Light Lamp(Vector3 at, Color colour, float intensity, float range, float angle, float inner)
        {
            var light = new GameObject("Light", typeof(Light)).GetComponent<Light>();
            light.transform.SetParent(set, false);
            light.transform.localPosition = at;
            light.type = LightType.Spot;
            light.color = colour;
            light.intensity = intensity;
            light.range = range;
            light.spotAngle = angle;
            light.innerSpotAngle = inner;
            light.shadows = LightShadows.None;
            light.transform.LookAt(set.TransformPoint(new Vector3(0, 0.5f, 0)));
            lights.Add(light);
            return light;
        }
    }
}
