using System.Collections.Generic;
using UnityEngine;
using Cyviro.World;

namespace Cyviro
{
    /// <summary>Traffic signal heads at the signalled junction approaches. There is one head per
    /// stop line. It is turned to face its approach, and its lamps are lit from the junction
    /// plan's phase.</summary>
    public sealed class TrafficSignals : MonoBehaviour
    {
        // The lamp materials' names in the model: green, amber and red.
        static readonly string[] Lamps = { "L_2bf58a", "L_ffb422", "L_ff2418" };

        // The colours a lit lamp shows, in Lamps order.
        static readonly Color[] Shown =
        {
            new Color(0.05f, 1f, 0.4f), new Color(1f, 0.55f, 0.02f), new Color(1f, 0.03f, 0.02f)
        };

        // How brightly a lit lamp glows, relative to the look's car-light glow.
        const float ShownGlow = 0.85f;

        // Approaches narrower than this take the short model.
        public const float ShortBelow = 11f;

        const string ShortModel = "TrafficLightShort";

        // How often, in seconds, the lamps are re-read off the clock.
        const float Refresh = 0.1f;

        // One head at one approach.
        sealed class Head
        {
            public Junction Junction;
            public int Phase;
            public Vector3 Base;
            public Vector3 Faces;
            public Vector3 ArmEnd;
            // In Lamps order, null where the model has no such lamp.
            public MeshRenderer[] Lamps;
            public int Showing = -1;
        }

        readonly List<Head> heads = new List<Head>();
        readonly List<Mesh> meshes = new List<Mesh>();
        Material[] lit, dark;
        // Null when the arena was built without one.
        Breakables breakables;
        float nextRefresh;

        /// <summary>The shared clock every head reads.</summary>
        public static double Clock => Time.timeSinceLevelLoad;

        /// <summary>How many heads the build put up.</summary>
        public int Count => heads.Count;

        /// <summary>Every head's mounting: its pole's base, the way it faces, its arm's end, and
        /// the junction it stands at.</summary>
        public IEnumerable<(Vector3 Base, Vector3 Faces, Vector3 ArmEnd, Vector3 Junction)> Masts
        {
            get
            {
                foreach (var h in heads)
                    yield return (h.Base, h.Faces, h.ArmEnd, new Vector3(h.Junction.At.X, h.Junction.At.Y, h.Junction.At.Z));
            }
        }

        /// <summary>Where every head's pole stands.</summary>
        public IEnumerable<Vector3> Standing
        {
            get
            {
                foreach (var h in heads)
                    yield return h.Base;
            }
        }

        /// <summary>Where each signal stands and which way its head faces. Each one stands just
        /// before or past the stop line, beside the lane it governs, at the first candidate clear
        /// of the roadway. The height is read along the approach's own road.</summary>
        public static System.Collections.Generic.List<(Vector3 Base, Vector3 Faces, Junction Junction, int Phase, bool Short, float Wide)> Spots(
            ArenaData arena, float sidewalk, bool leftHand)
        {
            var spots = new System.Collections.Generic.List<(Vector3 Base, Vector3 Faces, Junction Junction, int Phase, bool Short, float Wide)>();
            // Clearance from the lane edge: closer where there is a sidewalk.
            float at = sidewalk > 0f ? 0.45f : 0.7f;
            foreach (var junction in JunctionPlan.For(arena))
            {
                if (!junction.Signalled)
                    continue;
                for (int i = 0; i < junction.Arms.Count; i++)
                {
                    var arm = junction.Arms[i];
                    if (arm.Rule != ArmRule.Signal)
                        continue;
                    // The head faces back along the approach.
                    var approach = new Vector3(arm.X, 0f, arm.Z);
                    var faces = -approach;
                    // Across is the approach's right-hand perpendicular on flat ground, flipped
                    // for left-hand traffic.
                    var across = new Vector3(faces.z, 0f, -faces.x) * (leftHand ? -1f : 1f);
                    // Tried in order: before the stop line, past it, then on the far side.
                    foreach (var (along, side) in new[] { (arm.StopLine - 1f, 1f), (arm.StopLine + 2f, 1f), (arm.StopLine - 1f, -1f) })
                    {
                        // Side -1 puts the pole on the opposite side at the same distance out. For
                        // example, half 3.5 with a sidewalk gives 3.95 m from the centre line.
                        var spot = new Vector3(junction.At.X, HeightAlong(arm.Road, junction.At, approach, along), junction.At.Z)
                            + approach * along + across * (side * (arm.Half + at));
                        // A candidate within 0.2 m of the roadway is dropped. An approach whose
                        // three candidates all fall in the roadway gets no signal.
                        if (ArenaWorld.InRoadway(arena, spot, 0.2f))
                            continue;
                        // Short flags the far-side spot. The width is the full lane pair, twice
                        // the half width.
                        spots.Add((spot, faces, junction, arm.Phase, side < 0f, arm.Half * 2f));
                        break;
                    }
                }
            }
            return spots;
        }

        // The road's height at a distance from a point on it, walked along the road's own points
        // in the given direction. It is the point's own height when the road does not pass
        // through it.
        static float HeightAlong(ArenaRoad road, Point3 from, Vector3 direction, float distance)
        {
            var points = road.Points;
            int start = -1;
            for (int i = 0; i < points.Count && start < 0; i++)
                if (Mathf.Abs(points[i].X - from.X) < 0.05f && Mathf.Abs(points[i].Z - from.Z) < 0.05f)
                    start = i;
            // The junction is found by matching a point within 5 cm in x and z. Roads that do not
            // pass through it keep the junction's own height.
            if (start < 0)
                return from.Y;
            // Walk forward through the points if the next one lies along the direction, else
            // backward. A start at the last point always walks backward.
            int step = start + 1 < points.Count && (points[start + 1].X - from.X) * direction.x + (points[start + 1].Z - from.Z) * direction.z > 0f ? 1 : -1;
            float walked = 0f;
            for (int i = start; i + step >= 0 && i + step < points.Count; i += step)
            {
                var a = points[i]; var b = points[i + step];
                float leg = Mathf.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Z - a.Z) * (b.Z - a.Z));
                // Interpolate inside the leg that reaches the distance. A zero-length leg (under 1
                // mm) takes its start height instead of dividing by zero.
                if (walked + leg >= distance)
                    return Mathf.Lerp(a.Y, b.Y, leg > 0.001f ? (distance - walked) / leg : 0f);
                walked += leg;
            }
            // Running off the end of the road gives the height of its last point in the walking
            // direction.
            return points[step > 0 ? points.Count - 1 : 0].Y;
        }

        /// <summary>Builds one head per spot. The model's pole and arm are batched with colliders.
        /// The lamps are children of their own so each can be lit.</summary>
        public void Build(PrototypeArena arena, WorldLook look, System.Collections.Generic.IReadOnlyList<(Vector3 Base, Vector3 Faces, Junction Junction, int Phase, bool Short, float Wide)> spots, bool leftHand = false)
        {
            var shape = look.Furniture != null && look.Furniture.Length > 5
                ? look.Furniture[5] : null;
            if (shape == null)
                return;
            // The short model, or the overhead one where there is none.
            var shorts = Resources.Load<GameObject>("CityProps/TrafficLightShort");
            // Without a short model, narrow approaches use the overhead one too.
            if (shorts == null)
                shorts = shape;
            var palette = StreetFurniture.Palette(arena, look);
            lit = System.Array.ConvertAll(Shown, colour => arena.GlowMaterial(colour, look.CarLightGlow * ShownGlow, 1f));
            dark = System.Array.ConvertAll(Lamps, lamp => palette(lamp, false));
            // Lamp materials are left out of the batched body. Every other material comes from the
            // palette's second argument, which is true only for non-lamp names.
            System.Func<string, Material> materialOf = name =>
                palette(name, System.Array.IndexOf(Lamps, name) < 0);
            // One mesh set per model and side, shared by every head of it.
            var variants = new System.Collections.Generic.Dictionary<(GameObject, bool), (GameObject, Mesh[])>();
            var headsAt = new System.Collections.Generic.List<(GameObject Model, Matrix4x4 Root)>();
            foreach (var (spot, faces, junctionOf, phase, short_, wide) in spots)
            {
                // A spot with no ground found within 2.5 m gets no head, no lamps and no
                // breakable.
                if (!PropBatches.Ground(spot, out var ground, 2.5f))
                    continue;
                // The choice uses the approach width, not the Short flag: under 11 m takes the
                // short model.
                var model = wide < ShortBelow ? shorts : shape;
                var face = Quaternion.LookRotation(faces, Vector3.up);
                // Mirrored so the arm reaches over the road rather than away from it.
                var (armSide, armReach) = ArmOf(model);
                bool over = ArenaWorld.InRoadway(arena.Arena, ground + face * Vector3.right * (armSide * armReach * 0.7f), 0f);
                bool away = ArenaWorld.InRoadway(arena.Arena, ground - face * Vector3.right * (armSide * armReach * 0.7f), 0f);
                // Heads on the far-side candidate (short_) take the opposite lane side, as does
                // left-hand traffic. When both hold, the two flips cancel.
                var across = -Vector3.Cross(Vector3.up, faces) * (leftHand != short_ ? -1f : 1f);
                // If exactly one of the two 70% reach probes lands in the roadway, mirror only
                // when the unmirrored arm points away from it. If both or neither do, fall back to
                // which side of the pole the lane lies on.
                bool mirror = over != away ? away : Vector3.Dot(face * Vector3.right * armSide, across) < 0f;
                // Templates and lamp meshes are made once per model and side. Later heads share
                // them, so they are not destroyed per head.
                if (!variants.TryGetValue((model, mirror), out var made))
                {
                    made = (Template(model, mirror), System.Array.ConvertAll(Lamps, lamp => LampMesh(model, lamp, mirror)));
                    foreach (var mesh in made.Item2)
                        if (mesh != null) meshes.Add(mesh);
                    variants[(model, mirror)] = made;
                }
                var (template, lampMeshes) = made;
                headsAt.Add((template, Matrix4x4.TRS(ground, face, Vector3.one)));
                // Faces is stored reversed, pointing back along the approach. ArmEnd uses the
                // arm's side after mirroring, at its full reach.
                var head = new Head { Junction = junctionOf, Phase = phase, Base = ground, Faces = -faces,
                    ArmEnd = ground + face * Vector3.right * ((mirror ? -armSide : armSide) * armReach),
                    Lamps = new MeshRenderer[Lamps.Length] };
                // One lamp per model lamp: its own GameObject, mesh and material, so it can be lit
                // and hidden on its own.
                var lamps = new GameObject("Signal lamps").transform;
                lamps.SetParent(transform, false);
                lamps.SetPositionAndRotation(ground, face);
                for (int i = 0; i < Lamps.Length; i++)
                {
                    if (lampMeshes[i] == null)
                        continue;
                    var child = new GameObject(Lamps[i], typeof(MeshFilter), typeof(MeshRenderer));
                    child.transform.SetParent(lamps, false);
                    child.GetComponent<MeshFilter>().sharedMesh = lampMeshes[i];
                    var surface = child.GetComponent<MeshRenderer>();
                    surface.sharedMaterial = dark[i];
                    surface.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    head.Lamps[i] = surface;
                }
                heads.Add(head);
            }
            if (headsAt.Count == 0)
                return;
            breakables = arena.Breakables;
            // One submesh list per batched head is filled by the batch build and handed on to the
            // breakables, in headsAt order.
            var headSubs = breakables != null ? new System.Collections.Generic.List<(Mesh Mesh, int Sub, int Count)>[headsAt.Count] : null;
            meshes.AddRange(PropBatches.Build(transform, headsAt, materialOf, headSubs, false, "Signals"));
            if (breakables != null)
            {
                for (int i = 0; i < headsAt.Count; i++)
                    breakables.Add(Breakables.Kind.Signal, headsAt[i].Root, headsAt[i].Model, materialOf, headSubs[i]);
                breakables.Broke += OnBroke;
            }
            // Forced, so every head shows its current phase right after the build.
            Show(force: true);
        }

        void Update()
        {
            if (Time.time < nextRefresh)
                return;
            // Refresh runs on Time.time, but the phase is read off Clock (time since level load),
            // so the two clocks can differ.
            nextRefresh = Time.time + Refresh;
            Show(force: false);
        }

        void Show(bool force)
        {
            double now = Clock;
            foreach (var head in heads)
            {
                // Heads knocked over hold -2 and are skipped for good; -1 means no lamp has been
                // set yet, so the first pass always writes materials.
                if (head.Showing == -2)
                    continue;
                // The phase light's value is used as an index in Lamps order: 0 green, 1 amber, 2
                // red. Any other value leaves every lamp dark.
                int shows = (int)head.Junction.Light(head.Phase, now);
                // Materials are swapped only when the shown lamp changes, unless forced, as the
                // build's first pass is.
                if (shows == head.Showing && !force)
                    continue;
                head.Showing = shows;
                for (int i = 0; i < head.Lamps.Length; i++)
                    if (head.Lamps[i] != null)
                        head.Lamps[i].sharedMaterial = i == shows ? lit[i] : dark[i];
            }
        }

        void OnBroke(Breakables.Kind kind, Vector3 at, Rigidbody by)
        {
            if (kind != Breakables.Kind.Signal)
                return;
            foreach (var head in heads)
            {
                // A broken signal is matched to its head by the pole's base: within 0.1 m (0.01
                // squared). Every head at that spot goes dark.
                if (head.Showing == -2 || (head.Base - at).sqrMagnitude > 0.01f)
                    continue;
                // Dark for good.
                head.Showing = -2;
                foreach (var surface in head.Lamps)
                    if (surface != null) surface.enabled = false;
            }
        }

        // A copy of the model without its lamp submeshes, mirrored when asked. Its renderers
        // stay off.
        GameObject Template(GameObject model, bool mirror)
        {
            var root = new GameObject(model.name + " without lamps");
            root.transform.SetParent(transform, false);
            foreach (var filter in model.GetComponentsInChildren<MeshFilter>(true))
            {
                var surface = filter.GetComponent<MeshRenderer>();
                var mesh = filter.sharedMesh;
                if (surface == null || mesh == null)
                    continue;
                var materials = surface.sharedMaterials;
                var kept = new System.Collections.Generic.List<int>();
                for (int i = 0; i < mesh.subMeshCount; i++)
                {
                    // Submeshes beyond the material count reuse the last material, as Unity
                    // renders them.
                    var material = materials[Mathf.Min(i, materials.Length - 1)];
                    // A submesh is dropped only when its material's name is one of the lamp names.
                    // Null materials stay.
                    if (material == null || System.Array.IndexOf(Lamps, material.name) < 0)
                        kept.Add(i);
                }
                // A part made only of lamps adds nothing to the template.
                if (kept.Count == 0)
                    continue;
                // A copy of the kept triangles, so the source mesh is never touched.
                var copy = Object.Instantiate(mesh);
                copy.name = mesh.name + " without lamps";
                // The triangles are read from the source before the copy's submesh count changes.
                var subs = kept.ConvertAll(i => mesh.GetTriangles(i));
                var local = PropBatches.RelativeTo(model.transform, filter.transform);
                // Mirrored copies have the part's transform baked in, which is why their
                // GameObject keeps an identity transform below. Unmirrored copies carry it on the
                // GameObject instead.
                if (mirror)
                    Mirror(copy, local);
                copy.subMeshCount = kept.Count;
                for (int i = 0; i < kept.Count; i++)
                    copy.SetTriangles(mirror ? Flipped(subs[i]) : subs[i], i);
                if (mirror)
                    copy.RecalculateBounds();
                meshes.Add(copy);
                // The template itself is never rendered.
                var shape = new GameObject(filter.name, typeof(MeshFilter), typeof(MeshRenderer));
                shape.transform.SetParent(root.transform, false);
                if (!mirror)
                {
                    shape.transform.localPosition = local.GetColumn(3);
                    shape.transform.localRotation = local.rotation;
                    shape.transform.localScale = local.lossyScale;
                }
                shape.GetComponent<MeshFilter>().sharedMesh = copy;
                var surface_ = shape.GetComponent<MeshRenderer>();
                surface_.sharedMaterials = kept.ConvertAll(i => materials[Mathf.Min(i, materials.Length - 1)]).ToArray();
                // The template only describes the shape to batch and to breakables. The batched
                // meshes are what draws.
                surface_.enabled = false;
            }
            return root;
        }

        // One lamp's triangles from every part of the model, as a mesh of its own in the model's
        // root space. Null when the model has no such lamp.
        static Mesh LampMesh(GameObject model, string lamp, bool mirror)
        {
            var vs = new System.Collections.Generic.List<Vector3>();
            var ns = new System.Collections.Generic.List<Vector3>();
            var tris = new System.Collections.Generic.List<int>();
            var scratch = new System.Collections.Generic.List<Vector3>();
            var normals = new System.Collections.Generic.List<Vector3>();
            foreach (var filter in model.GetComponentsInChildren<MeshFilter>(true))
            {
                var surface = filter.GetComponent<MeshRenderer>();
                var mesh = filter.sharedMesh;
                if (surface == null || mesh == null)
                    continue;
                var materials = surface.sharedMaterials;
                var local = PropBatches.RelativeTo(model.transform, filter.transform);
                mesh.GetVertices(scratch);
                mesh.GetNormals(normals);
                for (int i = 0; i < mesh.subMeshCount; i++)
                {
                    var material = materials[Mathf.Min(i, materials.Length - 1)];
                    if (material == null || material.name != lamp)
                        continue;
                    // The remap is per submesh, so a vertex shared by two lamp submeshes is added
                    // once for each.
                    var remap = new System.Collections.Generic.Dictionary<int, int>();
                    foreach (int index in mesh.GetTriangles(i))
                    {
                        if (!remap.TryGetValue(index, out var added))
                        {
                            remap[index] = added = vs.Count;
                            var p = local.MultiplyPoint3x4(scratch[index]);
                            // A part without normals gets an up normal for each vertex.
                            var n = index < normals.Count ? local.MultiplyVector(normals[index]).normalized : Vector3.up;
                            vs.Add(mirror ? new Vector3(-p.x, p.y, p.z) : p);
                            ns.Add(mirror ? new Vector3(-n.x, n.y, n.z) : n);
                        }
                        tris.Add(added);
                    }
                }
            }
            if (tris.Count == 0)
                return null;
            var mesh_ = new Mesh { name = "Signal lamp " + lamp };
            mesh_.SetVertices(vs);
            mesh_.SetNormals(ns);
            // Mirrored winding is flipped here, as it is in the template.
            mesh_.SetTriangles(mirror ? Flipped(tris.ToArray()) : tris.ToArray(), 0);
            mesh_.RecalculateBounds();
            return mesh_;
        }

        // Which side of the pole the model reaches furthest along x (-1 or 1), and how far.
        static (float Side, float Reach) ArmOf(GameObject model)
        {
            float most = 0f, arm = 0f;
            foreach (var filter in model.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null)
                    continue;
                var local = PropBatches.RelativeTo(model.transform, filter.transform);
                var b = filter.sharedMesh.bounds;
                for (int c = 0; c < 8; c++)
                {
                    // Bits 0, 1 and 2 of c pick the corner's sign on x, y and z. For example, c =
                    // 5 gives (1, -1, 1).
                    float along = local.MultiplyPoint3x4(b.center
                        + Vector3.Scale(b.extents, new Vector3(c & 1, (c >> 1) & 1, (c >> 2) & 1) * 2f - Vector3.one)).x;
                    most = Mathf.Min(most, along);
                    arm = Mathf.Max(arm, along);
                }
            }
            // The longer side wins, and a tie goes to +x. A model lying wholly on one side still
            // reports the pole's side at 0 reach.
            return -most > arm ? (-1f, -most) : (1f, arm);
        }

        // Bakes the part's transform into the mesh and mirrors it across x; the caller flips the
        // winding.
        static void Mirror(Mesh mesh, Matrix4x4 local)
        {
            var vs = new System.Collections.Generic.List<Vector3>();
            var ns = new System.Collections.Generic.List<Vector3>();
            mesh.GetVertices(vs);
            mesh.GetNormals(ns);
            for (int i = 0; i < vs.Count; i++)
            {
                var p = local.MultiplyPoint3x4(vs[i]);
                vs[i] = new Vector3(-p.x, p.y, p.z);
            }
            for (int i = 0; i < ns.Count; i++)
            {
                var n = local.MultiplyVector(ns[i]).normalized;
                ns[i] = new Vector3(-n.x, n.y, n.z);
            }
            mesh.SetVertices(vs);
            // Normals are written back only when every vertex has one, keeping the mesh's counts
            // consistent.
            if (ns.Count == vs.Count)
                mesh.SetNormals(ns);
        }

        static int[] Flipped(int[] triangles)
        {
            var flipped = (int[])triangles.Clone();
            // Swapping the second and third index of each triangle reverses its winding. A
            // trailing partial triangle is left as it is.
            for (int i = 0; i + 2 < flipped.Length; i += 3)
                (flipped[i + 1], flipped[i + 2]) = (flipped[i + 2], flipped[i + 1]);
            return flipped;
        }

        void OnDestroy()
        {
            if (breakables != null)
                breakables.Broke -= OnBroke;
            // Every copied and built mesh is owned here, including the batch meshes.
            foreach (var mesh in meshes)
                if (mesh != null) Destroy(mesh);
        }
    }

    /// <summary>A semi-trailer's articulation. The trailer swings about the fifth wheel, so its
    /// axles trail behind the pull and the joint closes as the pull straightens out. It is pure
    /// transform, set off the pull's own heading.</summary>
    public sealed class TrafficTrailer : MonoBehaviour
    {
        /// <summary>The most the joint turns either way.</summary>
        public const float MostSwing = 80f;

        // The distance from the fifth wheel to the trailer's own axles.
        float length;
        // Where the trailer's axles stand now.
        Vector3 axles;

        /// <summary>Called with the distance from the fifth wheel to the trailer's own axles.</summary>
        public void Initialize(float axlesBehind)
        {
            // The length is at least 1 m, so the axles always stand clear of the fifth wheel.
            length = Mathf.Max(1f, axlesBehind);
            Straighten();
        }

        /// <summary>Squares the trailer behind the pull and puts its axles back on that line.</summary>
        public void Straighten()
        {
            transform.localRotation = Quaternion.identity;
            // The axles start straight behind on the trailer's current forward line.
            axles = transform.position - transform.forward * length;
        }

        void LateUpdate()
        {
            var fifthWheel = transform.position;
            var toward = axles - fifthWheel;
            // The swing is worked out on flat ground only.
            toward.y = 0f;
            var pull = transform.parent;
            // Axles closer than 0.1 m (0.01 squared) give no usable bearing, so the trailer takes
            // one straight behind the pull.
            if (toward.sqrMagnitude < 0.01f)
                toward = -pull.forward;
            // Keeping the axles at a fixed length from the hitch makes them trail the pull's path.
            axles = fifthWheel + toward.normalized * length;
            // The angle between the pull's heading and the bearing the trailer's axles stand on
            // is the joint's opening.
            float turn = Vector3.SignedAngle(
                Vector3.ProjectOnPlane(pull.forward, Vector3.up), -toward, Vector3.up);
            transform.localRotation = Quaternion.Euler(0f, Mathf.Clamp(turn, -MostSwing, MostSwing), 0f);
            // The axles are put back on the clamped heading, so a swing past 80 degrees does not
            // carry over into the next frame.
            axles = fifthWheel - transform.forward * length;
        }
    }
}
