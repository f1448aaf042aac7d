/*
 * Turns collisions into wear on this car's CarWear and redraws the car from that wear. Initialize
 * must run first: until it sets the arena, the collision handler and Update do nothing. Initialize
 * finds the mesh panels, lamps, hinged parts and paint slots under "Model". Collisions and
 * recoveries feed Wear.Hit and Wear.Repair, and Update repairs on each new flag capture. Whenever
 * Wear.Version moves, Show rebuilds the dents, lamps, mirrors, bumpers, grille and paint in one
 * pass, while Smoke runs every frame. Hits and repairs are skipped for cars marked Remote.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Cyviro.Core;

namespace Cyviro
{
    /// <summary>
    /// How one car looks after it has been knocked about in a derby.
    ///
    /// Every knock is recorded against the zones of the body it struck (<see cref="CarWear"/>).
    /// The car then shows that record: the body panels are pushed in around the struck zones,
    /// the headlights break, a mirror snaps off, a bumper sags from its struck corner and falls
    /// once both corners have given way, the grille is pushed back, the paint loses its gloss,
    /// and smoke comes out of the nose once the car has had enough.
    /// </summary>
    [RequireComponent(typeof(VehicleActor))]
    public sealed class CarDamage : MonoBehaviour
    {
        // How deep into the wear each piece of the car gives way.
        public const float HeadlightBreaks = 0.3f;
        public const float MirrorSnaps = 0.4f;
        // A hard enough hit on a front corner takes the mirror on that side as well.
        public const float MirrorFromFront = 0.65f;
        /// <summary>
        /// A bumper sags from 0 degrees when its worse corner reaches BumperSags to SagDegrees at
        /// BumperFalls. For example, a worse corner of 0.475 gives InverseLerp 0.5, so 9 degrees.
        /// </summary>
        public const float BumperSags = 0.25f;
        /// <summary>
        /// The bumper drops off once the average of its two corners reaches this value.
        /// </summary>
        public const float BumperFalls = 0.7f;
        // The nose starts smoking here, puffing faster the worse the car is.
        public const float SmokeStarts = 0.55f;
        private const float DarkSmoke = 0.75f;
        /// <summary>
        /// Seconds between puffs: 0.45 at the start of smoking and 0.05 when Smashed reaches 1.
        /// Halfway, at Smashed 0.775, that is 0.25 seconds.
        /// </summary>
        private const float SlowestPuff = 0.45f;
        private const float QuickestPuff = 0.05f;
        // How far a panel is pushed in, and how far from a zone's centre the crumple reaches.
        private const float CrumpleDepth = 0.28f;
        private const float CrumpleReach = 1.3f;
        private const float SagDegrees = 18f;
        /// <summary>
        /// The car that drives harder into a car-to-car hit records half of it, and the other car
        /// records all of it.
        /// </summary>
        internal const float StrikerShare = 0.5f;
        internal const float WallShare = 0.6f;
        /// <summary>
        /// Slowed therefore runs from 1 on an untouched car down to 0.88.
        /// </summary>
        public const float MostSlowed = 0.12f;
        /// <summary>
        /// CrumpleReach squared and its reciprocal, so Dent can compare distances without a square
        /// root.
        /// </summary>
        private const float CrumpleReachSq = 1.6899998f;
        private const float InvCrumpleReach = 0.7692308f;

        /// <summary>The wear that decides everything on this component, and where another script
        /// can take a reading of it.</summary>
        public CarWear Wear { get; } = new CarWear();

        /// <summary>
        /// Set by Initialize; the arena stays null until then, and that is what the handlers test.
        /// </summary>
        private VehicleActor actor;
        private PrototypeArena arena;
        private VehiclePresentation presentation;
        private DamageEffects effects;
        /// <summary>
        /// The Wear.Version last drawn. Both start at 0, so nothing is drawn until the wear first
        /// changes.
        /// </summary>
        private int shownVersion;
        /// <summary>
        /// The session's RecordedEvents count already examined by Update.
        /// </summary>
        private int seenEvents;
        /// <summary>
        /// Time.time before which no new puff is emitted.
        /// </summary>
        private float nextPuff;
        private Renderer headlightLeft, headlightRight;
        /// <summary>
        /// The lamp state last passed to BreakLamp, so each lamp is switched only when its state
        /// flips.
        /// </summary>
        private bool brokenLeft, brokenRight;
        private Hinged mirrorLeft, mirrorRight, frontBumper, rearBumper, grille;
        private Material paint;
        /// <summary>
        /// A copy of the paint made on the first scuffing; this component destroys it in OnDestroy.
        /// </summary>
        private Material dulled;
        /// <summary>
        /// The paint's own smoothness, or 0 when the shader has no _Smoothness.
        /// </summary>
        private float gloss;

        private readonly List<Panel> panels = new List<Panel>();
        /// <summary>
        /// Each renderer slot that holds the paint material, so Dull can swap that slot between
        /// paint and dulled.
        /// </summary>
        private readonly List<(Renderer renderer, int slot)> painted = new List<(Renderer renderer, int slot)>();
        /// <summary>
        /// Scratch lists of zones with wear above zero, reused by every Dent. They are sized to the
        /// zone count, so they cannot overflow.
        /// </summary>
        private readonly int[] activeZones = new int[CarWear.Zones];
        private readonly float[] activeLevels = new float[CarWear.Zones];

        /// <summary>
        /// The point in the car's own space where smoke comes out.
        /// </summary>
        private static readonly Vector3 Nose = new Vector3(0f, 0.35f, 1.45f);

        // Which way each zone's crumple pushes the body, in the same order as CarWear.Zone.
        private static readonly Vector3[] ZonePushDirections =
        {
            new Vector3(0.75f, 0f, -1.75f).normalized,
            new Vector3(-0.75f, 0f, -1.75f).normalized,
            new Vector3(1.04f, 0f, 0f).normalized,
            new Vector3(-1.04f, 0f, 0f).normalized,
            new Vector3(0.75f, 0f, 1.75f).normalized,
            new Vector3(-0.75f, 0f, 1.75f).normalized,
        };

        /// <summary>
        /// Must be called once before the car reacts to anything. It subscribes to Recovered, which
        /// OnDestroy undoes. It starts seenEvents at the current count, so events recorded earlier
        /// cause no repair.
        /// </summary>
        public void Initialize(PrototypeArena owner, VehiclePresentation shown)
        {
            arena = owner;
            presentation = shown;
            actor = GetComponent<VehicleActor>();
            effects = owner.GetComponent<DamageEffects>();
            seenEvents = owner.Session.RecordedEvents;
            owner.Recovered += OnRecovered;

            Transform model = transform.Find("Model");
            if (model == null)
            {
                // Without a Model the car still records wear and smokes, but there is nothing to
                // dent, break or repaint.
                return;
            }

            // Inactive children are included, so parts already hidden are still found. Named
            // returns the first part with that exact name, or null.
            Transform[] parts = model.GetComponentsInChildren<Transform>(true);
            Transform Named(string partName) => Array.Find(parts, part => part.name == partName);

            foreach (string panelName in new[] { "Body", "Cabin" })
            {
                Transform part = Named(panelName);
                MeshFilter filter = part != null ? part.GetComponent<MeshFilter>() : null;
                // Dent reads and writes vertices, so a panel whose mesh is not readable is left
                // undented.
                if (filter != null && filter.sharedMesh != null && filter.sharedMesh.isReadable)
                {
                    panels.Add(PanelOf(filter));
                }
            }

            headlightLeft = Named("HeadlightL")?.GetComponent<Renderer>();
            headlightRight = Named("HeadlightR")?.GetComponent<Renderer>();
            mirrorLeft = HingedOf(Named("MirrorL"));
            mirrorRight = HingedOf(Named("MirrorR"));
            frontBumper = HingedOf(Named("FrontBumper"));
            rearBumper = HingedOf(Named("RearBumper"));
            grille = HingedOf(Named("Grille"));

            // Slots are matched by reference, so only renderers using this exact material instance
            // get scuffed.
            paint = owner.PaintMaterial(owner.ColorOf(actor.ParticipantId));
            gloss = paint.HasProperty("_Smoothness") ? paint.GetFloat("_Smoothness") : 0f;
            foreach (Renderer candidate in model.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = candidate.sharedMaterials;
                for (int slot = 0; slot < materials.Length; slot++)
                {
                    if (materials[slot] == paint)
                    {
                        painted.Add((candidate, slot));
                    }
                }
            }
        }

        /// <summary>
        /// Only the dented meshes and the dulled material were made here. The original meshes and
        /// the paint are left alone.
        /// </summary>
        private void OnDestroy()
        {
            if (arena != null)
            {
                arena.Recovered -= OnRecovered;
            }

            foreach (Panel panel in panels)
            {
                if (panel.Dented != null)
                {
                    Destroy(panel.Dented);
                }
            }

            if (dulled != null)
            {
                Destroy(dulled);
            }
        }

        /// <summary>
        /// Keeps each vertex both in mesh space (Rest) and in the car's space (Car). Distances to
        /// zone centres are measured in car space, and CarToMesh turns the push back into mesh
        /// space.
        /// </summary>
        private Panel PanelOf(MeshFilter filter)
        {
            Mesh mesh = filter.sharedMesh;
            Vector3[] rest = mesh.vertices;
            // Taken once here, so the dents line up only while the panel keeps this pose relative
            // to the car.
            Matrix4x4 meshToCar = transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
            Vector3[] car = new Vector3[rest.Length];
            float[] grain = new float[rest.Length];
            for (int i = 0; i < rest.Length; i++)
            {
                car[i] = meshToCar.MultiplyPoint3x4(rest[i]);
                Vector3 p = car[i];
                // A fixed per-vertex grain, so the same spot always dents the same amount.
                float hash = Mathf.Sin(
                    Mathf.Round(p.x * 50f) * 12.9898f
                    + Mathf.Round(p.y * 50f) * 78.233f
                    + Mathf.Round(p.z * 50f) * 37.719f) * 43758.547f;
                // The fractional part lies in [0, 1), so the grain lies in [0.6, 1.4). Positions
                // are rounded to fiftieths before hashing, so nearby duplicate vertices get the
                // same grain.
                grain[i] = 0.6f + 0.8f * (hash - Mathf.Floor(hash));
            }

            return new Panel
            {
                Filter = filter,
                Original = mesh,
                Rest = rest,
                Car = car,
                Grain = grain,
                Work = new Vector3[rest.Length],
                Normals = mesh.normals.Length == rest.Length ? mesh.normals : new Vector3[rest.Length],
                Shading = RoundMeshes.Shading.Of(mesh),
                CarToMesh = meshToCar.inverse,
            };
        }

        /// <summary>
        /// Returns null when the part or its mesh is missing, and every caller skips a null. The
        /// mesh bounds are carried into car space through their eight corners to get a car-aligned
        /// box.
        /// </summary>
        private Hinged HingedOf(Transform part)
        {
            MeshFilter filter = part != null ? part.GetComponent<MeshFilter>() : null;
            if (filter == null || filter.sharedMesh == null)
            {
                return null;
            }

            Matrix4x4 partToCar = transform.worldToLocalMatrix * part.localToWorldMatrix;
            Bounds bounds = filter.sharedMesh.bounds;
            Vector3 min = Vector3.positiveInfinity;
            Vector3 max = Vector3.negativeInfinity;
            // Bits 0, 1 and 2 of corner pick the minus or plus side on x, y and z. For example,
            // corner 5 (binary 101) is +x, -y, +z.
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 at = partToCar.MultiplyPoint3x4(bounds.center + Vector3.Scale(
                    bounds.extents,
                    new Vector3(
                        (corner & 1) == 0 ? -1f : 1f,
                        (corner & 2) == 0 ? -1f : 1f,
                        (corner & 4) == 0 ? -1f : 1f)));
                min = Vector3.Min(min, at);
                max = Vector3.Max(max, at);
            }

            Vector3 middle = (min + max) / 2f;
            // The hinge points and directions are stored in the part's parent space, the same
            // space as localPosition. That lets Hang rotate the part's rest position about them
            // directly.
            Matrix4x4 carToParent = part.parent.worldToLocalMatrix * transform.localToWorldMatrix;
            return new Hinged
            {
                Part = part,
                Position = part.localPosition,
                Rotation = part.localRotation,
                Left = carToParent.MultiplyPoint3x4(new Vector3(min.x, middle.y, middle.z)),
                Right = carToParent.MultiplyPoint3x4(new Vector3(max.x, middle.y, middle.z)),
                Axis = carToParent.MultiplyVector(Vector3.forward).normalized,
                Down = carToParent.MultiplyVector(Vector3.down).normalized,
                Back = carToParent.MultiplyVector(Vector3.back),
            };
        }

        /// <summary>
        /// Only the first contact point is used.
        /// </summary>
        private void OnCollisionEnter(Collision collision)
        {
            if (arena == null || actor.Remote || collision.contactCount == 0)
            {
                return;
            }

            ContactPoint contact = collision.GetContact(0);
            VehicleActor other = collision.gameObject.GetComponentInParent<VehicleActor>();
            float closing, share;
            if (other != null)
            {
                // The car driving harder into the other takes the smaller share of the hit.
                Vector3 into = -contact.normal;
                Vector3 mine = actor.Motor.PrePhysicsVelocity;
                Vector3 theirs = other.Motor.PrePhysicsVelocity;
                // Example: mine (0,0,10), theirs (0,0,-4), into (0,0,1). Closing is 14, and 10 >
                // 4, so this car takes StrikerShare. The other car sees into reversed, gets 4 <
                // 10, and takes the full share.
                closing = Vector3.Dot(mine - theirs, into);
                share = Vector3.Dot(mine, into) > Vector3.Dot(theirs, -into) ? StrikerShare : 1f;
            }
            else
            {
                // Floors and ramps are not walls.
                if (Mathf.Abs(contact.normal.y) > 0.6f)
                {
                    return;
                }

                // The relative velocity along the contact normal, with its sign dropped.
                closing = Mathf.Abs(Vector3.Dot(collision.relativeVelocity, contact.normal));
                share = WallShare;
            }

            // The screen effect plays only on the local participant's car, and only when some zone
            // actually got worse. Example: closing 14 at share 0.5 gives (14 - 5) / 60 × 0.5 =
            // 0.075.
            if (Wear.Hit(transform.InverseTransformPoint(contact.point), closing, share)
                && actor.ParticipantId == arena.LocalParticipant)
            {
                ScreenFx.Damaged(CarWear.Amount(closing) * share);
            }
        }

        /// <summary>
        /// Raised for every car, so only a matching car that is not remote repairs.
        /// </summary>
        private void OnRecovered(VehicleActor car, Vector3 from)
        {
            if (car == actor && !actor.Remote)
            {
                Wear.Repair();
            }
        }

        private void Update()
        {
            if (arena == null)
            {
                return;
            }

            MatchSession session = arena.Session;
            // Cap the count of new events at the history length, so the start index cannot go
            // below zero. Example: RecordedEvents 12, seenEvents 9 and a history of 20 scan the
            // last 3 entries.
            int caught = Mathf.Min(session.RecordedEvents - seenEvents, session.History.Count);
            for (int i = session.History.Count - caught; i < session.History.Count; i++)
            {
                if (session.History[i].Kind == MatchEventKind.FlagCaptured && !actor.Remote)
                {
                    Wear.Repair();
                }
            }

            seenEvents = session.RecordedEvents;
            // The rebuild runs only when the wear changes, not every frame.
            if (Wear.Version != shownVersion)
            {
                Show();
            }

            Smoke();
        }

        /// <summary>
        /// Example: Smashed 0.5 gives 1 - 0.12 × 0.5 = 0.94. Smashed can exceed 1 through Average ×
        /// 1.2, and the clamp holds the result at 0.88.
        /// </summary>
        public float Slowed => 1f - MostSlowed * Mathf.Clamp01(Smashed(Wear));

        /// <summary>How much of this car is knocked about: the worse front corner, or the
        /// whole car's average wear pulled up a little, whichever is more.</summary>
        public static float Smashed(CarWear wear) => Mathf.Max(wear.Front, wear.Average * 1.2f);

        private void Smoke()
        {
            // Smashed at or below 0.55 gives 0, so there is no smoke.
            float amount = Mathf.InverseLerp(SmokeStarts, 1f, Smashed(Wear));
            if (amount <= 0f || effects == null || !presentation.Seen || Time.time < nextPuff)
            {
                return;
            }

            nextPuff = Time.time + Mathf.Lerp(SlowestPuff, QuickestPuff, amount);
            // Puffs darken from Smashed 0.6 up to 1.
            float darkness = Mathf.InverseLerp(0.6f, 1f, Smashed(Wear));
            effects.Smoke(transform.TransformPoint(Nose), actor.Motor.Body.linearVelocity, darkness);
        }

        /// <summary>
        /// Records the version first, then redraws every part from the current wear.
        /// </summary>
        private void Show()
        {
            shownVersion = Wear.Version;
            foreach (Panel panel in panels)
            {
                Dent(panel);
            }

            // Parts that break off are launched with the car's current velocity.
            Vector3 body = actor.Motor.Body.linearVelocity;
            Lamp(headlightLeft, Wear[CarWear.Zone.FrontLeft] >= HeadlightBreaks, ref brokenLeft, body);
            Lamp(headlightRight, Wear[CarWear.Zone.FrontRight] >= HeadlightBreaks, ref brokenRight, body);
            Snap(
                mirrorLeft,
                Wear[CarWear.Zone.Left] >= MirrorSnaps || Wear[CarWear.Zone.FrontLeft] >= MirrorFromFront,
                body,
                -1f);
            Snap(
                mirrorRight,
                Wear[CarWear.Zone.Right] >= MirrorSnaps || Wear[CarWear.Zone.FrontRight] >= MirrorFromFront,
                body,
                1f);
            // The bumper is held by two corners: the one struck sags, and only when both corners
            // are gone does it fall off.
            Hang(frontBumper, Wear[CarWear.Zone.FrontLeft], Wear[CarWear.Zone.FrontRight], body, 1f);
            Hang(rearBumper, Wear[CarWear.Zone.RearLeft], Wear[CarWear.Zone.RearRight], body, -1f);

            if (grille != null)
            {
                // Both front corners fully worn push the grille 0.28 × 0.8 = 0.224 along Back.
                float front = (Wear[CarWear.Zone.FrontLeft] + Wear[CarWear.Zone.FrontRight]) / 2f;
                grille.Part.localPosition = grille.Position + grille.Back * (front * CrumpleDepth * 0.8f);
            }

            Dull();
        }

        /// <summary>
        /// Always starts from the rest vertices, so dents never pile up between redraws, and an
        /// untouched car gets its original mesh back.
        /// </summary>
        private void Dent(Panel panel)
        {
            if (Wear.Pristine)
            {
                panel.Filter.sharedMesh = panel.Original;
                return;
            }

            if (panel.Dented == null)
            {
                // One dented copy per panel, made on first need and reused afterwards.
                panel.Dented = Instantiate(panel.Original);
                panel.Dented.name = panel.Original.name + " (dented)";
            }

            int active = 0;
            for (int zone = 0; zone < CarWear.Zones; zone++)
            {
                float level = Wear.Level(zone);
                if (level > 0f)
                {
                    activeZones[active] = zone;
                    activeLevels[active] = level;
                    active++;
                }
            }

            if (active == 0)
            {
                panel.Filter.sharedMesh = panel.Original;
                return;
            }

            // Each vertex is pushed by every worn zone within CrumpleReach on the x-z plane,
            // weighted by level times falloff squared. Example: a vertex 0.65 from a centre has
            // falloff 0.5 and takes a quarter of that zone's level.
            for (int v = 0; v < panel.Car.Length; v++)
            {
                Vector3 at = panel.Car[v];
                Vector3 push = Vector3.zero;
                for (int i = 0; i < active; i++)
                {
                    int zone = activeZones[i];
                    Vector2 centre = CarWear.Centres[zone];
                    float dx = at.x - centre.x;
                    float dz = at.z - centre.y;
                    float distanceSq = dx * dx + dz * dz;
                    if (distanceSq < CrumpleReachSq)
                    {
                        float falloff = 1f - Mathf.Sqrt(distanceSq) * InvCrumpleReach;
                        push += ZonePushDirections[zone] * (activeLevels[i] * (falloff * falloff));
                    }
                }

                if (push.x != 0f || push.z != 0f)
                {
                    // The roof line gives less than the lower body.
                    float height = Mathf.Lerp(1f, 0.35f, Mathf.InverseLerp(0.45f, 0.85f, at.y));
                    panel.Work[v] = panel.Rest[v]
                        + panel.CarToMesh.MultiplyVector(push * (CrumpleDepth * height * panel.Grain[v]));
                }
                else
                {
                    panel.Work[v] = panel.Rest[v];
                }
            }

            // Normals come from Shading on the moved vertices, and the bounds are refreshed to fit
            // the dented shape.
            panel.Dented.vertices = panel.Work;
            panel.Shading.Normals(panel.Work, panel.Normals);
            panel.Dented.normals = panel.Normals;
            panel.Dented.RecalculateBounds();
            panel.Filter.sharedMesh = panel.Dented;
        }

        /// <summary>
        /// Acts only when the broken state flips. Glass flies only when a lamp breaks, not when it
        /// is mended.
        /// </summary>
        private void Lamp(Renderer lamp, bool broken, ref bool was, Vector3 carried)
        {
            if (lamp == null || broken == was)
            {
                return;
            }

            was = broken;
            presentation.BreakLamp(lamp, broken);
            if (broken && effects != null)
            {
                effects.Glass(lamp.bounds.center, 7);
            }
        }

        /// <summary>
        /// On snapping, hands the part to effects.Detach with the car's velocity plus a sideways
        /// and upward throw, then hides it. The part is shown again once the wear clears.
        /// </summary>
        private void Snap(Hinged part, bool off, Vector3 carried, float side)
        {
            if (part == null || off == part.Off)
            {
                return;
            }

            part.Off = off;
            if (off && effects != null)
            {
                effects.Detach(part.Part, carried * 0.85f + transform.right * (side * 3.5f) + Vector3.up * 2.5f);
            }

            part.Part.gameObject.SetActive(!off);
        }

        private void Hang(Hinged bumper, float left, float right, Vector3 carried, float end)
        {
            if (bumper == null)
            {
                return;
            }

            // Example: corners 0.9 and 0.5 average 0.7, so the bumper falls. Corners 0.9 and 0.1
            // keep it on, sagging the full 18 degrees.
            bool off = (left + right) / 2f >= BumperFalls;
            if (off != bumper.Off)
            {
                bumper.Off = off;
                if (off && effects != null)
                {
                    effects.Detach(bumper.Part, carried * 0.8f + transform.forward * (end * 2.5f) + Vector3.up * 2f);
                }

                bumper.Part.gameObject.SetActive(!off);
            }

            if (off)
            {
                return;
            }

            float worst = Mathf.Max(left, right);
            float degrees = Mathf.InverseLerp(BumperSags, BumperFalls, worst) * SagDegrees;
            if (degrees <= 0f)
            {
                bumper.Part.localPosition = bumper.Position;
                bumper.Part.localRotation = bumper.Rotation;
                return;
            }

            // The bumper hangs from the corner that still holds, and the struck end drops.
            Vector3 pivot = left >= right ? bumper.Right : bumper.Left;
            Vector3 loose = left >= right ? bumper.Left : bumper.Right;
            Quaternion sag = Quaternion.AngleAxis(degrees, bumper.Axis);
            // The sign of the rotation is chosen so that the loose end moves down, not up.
            if (Vector3.Dot(sag * (loose - pivot) - (loose - pivot), bumper.Down) < 0f)
            {
                sag = Quaternion.AngleAxis(-degrees, bumper.Axis);
            }

            // Rotates the rest pose about the pivot, so the sag never accumulates between redraws.
            bumper.Part.localPosition = pivot + sag * (bumper.Position - pivot);
            bumper.Part.localRotation = sag * bumper.Rotation;
        }

        /// <summary>
        /// Below an average wear of 0.02 the original paint is put back. Example: at an average of
        /// 0.5, the colour moves 17.5% toward grey, is scaled by 0.85, and smoothness becomes 0.65
        /// of gloss.
        /// </summary>
        private void Dull()
        {
            if (painted.Count == 0)
            {
                return;
            }

            float average = Wear.Average;
            Material shown = paint;
            if (average > 0.02f)
            {
                if (dulled == null)
                {
                    dulled = new Material(paint) { name = paint.name + " (scuffed)" };
                }

                Color colour = paint.color;
                float grey = colour.grayscale;
                dulled.color = Color.Lerp(colour, new Color(grey, grey, grey, colour.a), 0.35f * average)
                    * Mathf.Lerp(1f, 0.7f, average);
                if (dulled.HasProperty("_Smoothness"))
                {
                    dulled.SetFloat("_Smoothness", gloss * Mathf.Lerp(1f, 0.3f, average));
                }

                shown = dulled;
            }

            foreach ((Renderer renderer, int slot) in painted)
            {
                // The array is written back only when the slot holds the wrong material.
                Material[] materials = renderer.sharedMaterials;
                if (materials[slot] != shown)
                {
                    materials[slot] = shown;
                    renderer.sharedMaterials = materials;
                }
            }
        }

        /// <summary>
        /// Rest and Car are the same vertices in mesh space and in car space. Work is the output
        /// buffer, and Dented is this car's own mesh.
        /// </summary>
        private sealed class Panel
        {
            public MeshFilter Filter;
            public Mesh Original;
            public Mesh Dented;
            public Vector3[] Rest;
            public Vector3[] Car;
            public Vector3[] Work;
            public Vector3[] Normals;
            public RoundMeshes.Shading Shading;
            public float[] Grain;
            public Matrix4x4 CarToMesh;
        }

        /// <summary>
        /// Position and Rotation are the rest pose in parent space. Left and Right are the hinge
        /// ends, and Off is the last state applied.
        /// </summary>
        private sealed class Hinged
        {
            public Transform Part;
            public Vector3 Position;
            public Vector3 Left;
            public Vector3 Right;
            public Vector3 Axis;
            public Vector3 Down;
            public Vector3 Back;
            public Quaternion Rotation;
            public bool Off;
        }
    }
}
