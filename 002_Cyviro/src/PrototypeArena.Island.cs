using System;
using System.Collections.Generic;
using System.Linq;
using Cyviro.Core;
using Cyviro.Net;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Cyviro
{
    public sealed partial class PrototypeArena : MonoBehaviour
    {
        public IslandMelt Melt { get; private set; }

        public bool Throwdown => Melt != null;

        private float IslandPace => Melt == null ? 1f : 0.55f;

        #region Islands
        /// <summary>Whether the match is one of the throwdown family: an online setup's mode, else the
        /// local override, else the settings.</summary>
        private bool IslandMatch(NetSession.MatchSetup online)
            => !Cruising && MatchRules.IsThrowdown(online?.Mode ?? ModeOverride ?? Settings.Mode);

        /// <summary>The map file for the mode that plays on its own island; null where the built-in
        /// island is used.</summary>
        private TextAsset IslandFile(NetSession.MatchSetup online)
            => IslandMatch(online) && (online?.Mode ?? ModeOverride ?? Settings.Mode) == GameMode.ThrowdownCity
                ? Resources.Load<TextAsset>("Places/NeonIsland") : null;

        private bool SetUpIsland(NetSession.MatchSetup online)
        {
            // The keepaway mode loads its own map file, so only the other throwdown modes use the
            // built-in island graph.
            if (!IslandMatch(online) || IslandFile(online) != null) return false;
            Graph = ThrowdownIsland.Graph(out spawnNodes);

            // Every node is an objective on the built-in island; no drop nodes.
            objectiveNodes = Enumerable.Range(0, Graph.Nodes.Count).ToArray();
            dropNodes = Array.Empty<int>();
            MapBounds = Rect.MinMaxRect(-85, -85, 85, 85);
            return true;
        }

        /// <summary>Sets the match up as a throwdown: a shrinking island around the centre.</summary>
        private void SetUpMelt()
        {
            if (!MatchRules.IsThrowdown(Session.Rules.Mode)) return;
            bool arena = Arena != null;
            IslandRadius = arena ? 138f : 75f;
            islandCentre = arena ? new Vector3(MapBounds.center.x, lowestRoad, MapBounds.center.y) : Vector3.zero;
            Melt = new IslandMelt(IslandRadius, Session.Rules.Duration);
            Destination = islandCentre;
            DestinationRevealed = true;
            // Sized by participant count, so participant ids index it directly.
            fallsOf = new int[Session.Participants.Count];
            // On a map arena, objectives only count if they lie more than 10 inside the island's
            // radius.
            if (arena) objectiveNodes = Enumerable.Range(0, Graph.Nodes.Count)
                .Where(n => Away(NodePosition(n)) < IslandRadius - 10).ToArray();
        }

        /// <summary>Distance from the centre, over the flat of the deck.</summary>
        private float Away(Vector3 at)
        {
            Vector2 apart = new(at.x - islandCentre.x, at.z - islandCentre.z);
            return apart.magnitude;
        }

        /// <summary>Straight out from the centre, flat: the edge, and the way off it.</summary>
        private Vector3 Outward(Vector3 at)
        {
            Vector3 far = new(at.x - islandCentre.x, 0, at.z - islandCentre.z);
            return far.normalized;
        }
        private void BuildIsland()
        {
            var shader = Resources.Load<Shader>("Shaders/Island");
            // Without the shader there is still an island, lit like the scene.
            var stone = IslandMaterial(shader, 0, null);
            var edge = IslandMaterial(shader, 2, new Color(0.05f, 0.04f, 0.09f));
            var water = IslandMaterial(shader, 3, new Color(0.02f, 0.05f, 0.07f));

            View("Island deck", ThrowdownIsland.Deck(75f, 192, 1.2f, null), stone, Vector3.zero, Quaternion.identity, false);
            deckColliderMesh = new Mesh { name = "Island deck collider" };
            ownedResources.Add(deckColliderMesh);
            deckCollider = new GameObject("Island deck collider").AddComponent<MeshCollider>();
            deckCollider.transform.SetParent(transform, false);
            // The first collider is built at once, because colliderRadius and nextCollider are
            // still unset and neither gate holds it back.
            UpdateIslandCollider(75f);
            View("Island rail", ThrowdownIsland.Rail(1.1f, 75f, 160), edge, Vector3.zero, Quaternion.identity, true);

            var ramp = ThrowdownIsland.Ramp(8, 9f, 2.4f);
            var tiny = ThrowdownIsland.Ramp(6, 6f, 1.5f);
            foreach (var (toy, kicker) in ThrowdownIsland.Ramps())
            {
                var mesh = kicker ? tiny : ramp;
                // Buried a hair, so the lip comes straight out of the deck.
                var collider = View(kicker ? "Kicker" : "Ramp", mesh,
                    edge, toy.At - Vector3.up * 0.15f, Quaternion.Euler(0, toy.Yaw, 0), true)
                    .AddComponent<MeshCollider>();
                collider.sharedMesh = mesh;
                collider.convex = true;
                toys.Add((collider, toy.Reach));
            }

            var pillar = ThrowdownIsland.Pillar(1.3f, 3.2f, 20);
            // The shove itself is the component's; this file is only told where to spawn it.
            var bounce = new PhysicsMaterial("Bumper") { bounciness = 0.9f, bounceCombine = PhysicsMaterialCombine.Maximum,
                dynamicFriction = 0.1f, staticFriction = 0.1f };
            ownedResources.Add(bounce);
            foreach (var toy in ThrowdownIsland.Pillars())
            {
                var lit = View("Bumper pillar", pillar, edge, toy.At - Vector3.up * 0.3f, Quaternion.identity, true);
                var collider = lit.AddComponent<CapsuleCollider>();
                collider.radius = 1.3f;
                collider.height = 4f;
                collider.center = Vector3.up * 1.7f;
                collider.sharedMaterial = bounce;
                lit.AddComponent<IslandBumper>();
                toys.Add((collider, toy.Reach));
            }

            var pad = ThrowdownIsland.Pad(5.2f, 8f);
            foreach (var toy in ThrowdownIsland.Pads())
            {
                View("Boost pad", pad, water, toy.At + Vector3.up * 0.04f, Quaternion.Euler(0, toy.Yaw, 0), false);
                pads.Add(toy);
            }
            // Indexed by participant id; Pads skips ids of 8 or more.
            padUsed = new float[8];

            Shader.SetGlobalVector(ShapeId, new Vector4(75, 40, 9, 4));
            var rings = new float[12];
            for (var i = 0; i < rings.Length; i++)
                rings[i] = i < Melt.Pulses ? (float)Melt.RadiusAfter(i + 1) + 1.5f : 0f;
            Shader.SetGlobalFloatArray(RingsId, rings);
            DressIsland();
        }

        /// <summary>The environment round an island: rock under the deck, shards beyond it, and the
        /// field's edge collider.</summary>
        private void DressIsland()
        {
            var shader = Resources.Load<Shader>("Shaders/Island");
            var rockLit = IslandMaterial(shader, 1, new Color(0.09f, 0.06f, 0.12f));

            // The rock parents onto one holder positioned with the deck, so scaling the holder moves the
            // whole piece.
            islandRock = new GameObject("Island rock holder").transform;
            islandRock.SetParent(transform, false);
            islandRock.position = islandCentre;
            var rockView = View("Island rock", ThrowdownIsland.Rock(96), rockLit, islandCentre, Quaternion.identity, false);
            rockView.transform.SetParent(islandRock, true);
            rockView.transform.localScale = Vector3.one * (IslandRadius / 75f);

            // Scattered deterministically around the deck, below the water, and out in the sea.
            var rng = new System.Random(1028);
            for (var i = 0; i < 14; i++)
            {
                var angle = i * 360f / 14f + (float)rng.NextDouble() * 18f;
                // The shards lie between 1.9 and 3.5 island radii out; e.g. on a radius of 75 that
                // is 142.5 to 262.5.
                var far = IslandRadius * 1.9f + (float)rng.NextDouble() * IslandRadius * 1.6f;
                var at = islandCentre + new Vector3(Mathf.Cos(angle * Mathf.Deg2Rad) * far,
                    -30f - (float)rng.NextDouble() * 45f, Mathf.Sin(angle * Mathf.Deg2Rad) * far);
                View("Island shard", ThrowdownIsland.Shard(i), rockLit, at, Quaternion.Euler(0, angle * 3f, 0), false).transform.localScale
                    = Vector3.one * (3f + (float)rng.NextDouble() * 6f);
            }

            // The field edge's collider keeps the arena's radius for the whole match.
            var barrier = new GameObject("Island field").AddComponent<MeshCollider>();
            barrier.transform.SetParent(transform, false);
            barrier.transform.position = islandCentre;
            barrier.sharedMesh = ThrowdownIsland.Rail(7f, IslandRadius, 160);
            ownedResources.Add(barrier.sharedMesh);
            // Listed with its full radius as reach, so the field edge is switched off only once
            // the edge drops below the island's radius.
            toys.Add((barrier, IslandRadius));

            // Layer 30 is set to collide with nothing, itself included, for the falling cars;
            // ForgetIsland undoes this, because the matrix is project-wide and lasts past this
            // scene.
            for (var m = 0; m < 32; m++)
                if (m != 30) Physics.IgnoreLayerCollision(30, m, true);
            Shader.SetGlobalFloat(OnId, 1);
            ShowMelt();
        }

        /// <summary>Material for a piece of the island. With our shader, the kind selects what it
        /// draws; without it every piece is a plain copy of the road material, so the place still reads.</summary>
        private Material IslandMaterial(Shader shader, float kind, Color? baseColour)
        {
            Material material = shader != null
                ? new Material(shader) { name = $"Island {kind}" }
                : new Material(road);
            material.SetFloat("_Kind", kind);
            if (baseColour.HasValue) material.SetColor("_BaseColor", baseColour.Value);
            ownedResources.Add(material);
            return material;
        }

        private GameObject View(string name, Mesh mesh, Material material, Vector3 at, Quaternion rotation, bool shadows)
        {
            var lit = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            lit.transform.SetParent(transform, false);
            lit.transform.SetPositionAndRotation(at, rotation);
            lit.GetComponent<MeshFilter>().sharedMesh = mesh;
            var size = lit.GetComponent<MeshRenderer>();
            size.sharedMaterial = material;
            size.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            if (!ownedResources.Contains(mesh)) ownedResources.Add(mesh);
            return lit;
        }

        /// <summary>Restores the edge's layer matrix when the ring goes: it is shared project state, not
        /// scene-local decoration.</summary>
        private void ForgetIsland()
        {
            if (Melt == null) return;
            Shader.SetGlobalFloat(OnId, 0);
            for (var m = 0; m < 32; m++)
                if (m != 30) Physics.IgnoreLayerCollision(30, m, false);
        }

        /// <summary>Current edge: a little outside the melt's radius, capped at the island's.
        /// Infinity on the open map.</summary>
        private float EdgeNow
        {
            get
            {
                if (Melt == null) return float.PositiveInfinity;
                var around = Melt.RadiusAt(Session.Elapsed);
                // A melt at zero puts the edge at -10, so every car is past it; otherwise the edge
                // sits 1.5 outside the melt radius but never beyond the island.
                return around <= 0 ? -10f : Mathf.Min(IslandRadius, (float)around + 1.5f);
            }
        }
        /// <summary>Where the deck's surface is cut: the edge itself, except on the island before the melt
        /// has moved in, where the whole deck shows.</summary>
        private float CutNow => Melt == null || Arena != null || Melt.RadiusAt(Session.Elapsed) < IslandRadius
            ? EdgeNow : IslandRadius + 8f;
        public float SafeRadius
        {
            get
            {
                if (Melt == null) return float.PositiveInfinity;
                var (to, _, progress) = Melt.WarningAt(Session.Elapsed);
                // While a pulse is warned, the safe radius is the pulse's target rather than the
                // current edge, minus 8 as a margin; e.g. a target of 40 gives 40 + 1.5 - 8 =
                // 33.5.
                return (progress > 0 ? (float)to + 1.5f : EdgeNow) - 8f;
            }
        }
        private void ShowMelt()
        {
            if (Melt == null) return;
            var now = Session.Elapsed;
            var (to, from, progress) = Melt.WarningAt(now);
            // On at the instant the edge moves in, off after 1.5s.
            glow = Melt.RadiusAt(now) < Melt.RadiusAt(now - 0.3) ? 1 : Mathf.MoveTowards(glow, 0, Time.deltaTime / 1.5f);
            Shader.SetGlobalVector(MeltId, new Vector4(CutNow, (float)to + 1.5f, (float)from + 1.5f, (float)progress));
            Shader.SetGlobalVector(CentreId, new Vector4(islandCentre.x, islandCentre.y, islandCentre.z, glow));
            // The shard ring sits outside this holder, so it stays put as the rock shrinks.
            if (islandRock == null) return;
            var scale = Mathf.Clamp01(EdgeNow / IslandRadius);
            // Height shrinks by the square root, so the rock thins more slowly than it narrows;
            // e.g. a scale of 0.25 gives a height of 0.5.
            islandRock.localScale = new Vector3(scale, Mathf.Sqrt(scale), scale);
            // Hidden once nearly gone, so a sliver of rock is not drawn.
            islandRock.gameObject.SetActive(scale > 0.02f);
        }
        /// <summary>Rebuilds the deck collider for a new radius, at most ten times a second: a mesh
        /// rebuild and cook every frame would be wasted work.</summary>
        private void UpdateIslandCollider(float radius)
        {
            // Changes under 0.25 are skipped along with rebuilds within 0.1s, so one cook at most
            // ten times a second.
            if (deckCollider == null || Mathf.Abs(radius - colliderRadius) < 0.25f || Time.time < nextCollider) return;
            nextCollider = Time.time + 0.1f;
            colliderRadius = radius;
            // At a radius of 1 or less the deck cannot be built, so the collider is switched off;
            // it stays off, since nothing here enables it again.
            if (radius <= 1f) { deckCollider.enabled = false; return; }
            // The collider only cooks the mesh again when it is assigned anew.
            deckCollider.sharedMesh = null;
            ThrowdownIsland.Deck(radius, 64, 3f, deckColliderMesh);
            deckCollider.sharedMesh = deckColliderMesh;
        }
        private void TickThrowdown()
        {
            var now = Session.Elapsed;
            var edge = EdgeNow;
            UpdateIslandCollider(edge);
            foreach (var (collider, reach) in toys)
                if (collider.enabled && reach > edge) collider.enabled = false;

            if (Pickups != null)
                // Pickups the edge has passed are taken off the map.
                for (var p = 0; p < Pickups.Pickups.Count; p++)
                {
                    if (!Pickups.Pickups[p].Available) continue;
                    // A pickup 2 or more past the edge is collected at once, so nobody can drive
                    // out to it.
                    if (Away(NodePosition(Pickups.Pickups[p].Node)) > edge - 2) Pickups.Collect(p, now);
                }
            HideMeltedProps(edge);

            CreditPowerUpHits();
            foreach (var car in vehicles)
            {
                var id = car.ParticipantId;
                if (Wrecking.IsWrecked(id)) continue;
                var at = car.Motor.Body.position;
                // A body fallen 14 below the deck, or one whose height is no longer finite, counts
                // as off; the NaN check keeps a broken body from lingering forever.
                bool off = !float.IsFinite(at.y) || at.y < islandCentre.y - 14;
                if (off)
                {
                    // A fallen car gets exactly one comeback: fallsOf starts at zero, Comeback
                    // raises it to one, and the next fall eliminates.
                    if (fallsOf[id] < 1) Comeback(car);
                    else KnockedOff(car);
                    continue;
                }
                // Past the edge the car falls; well inside it and back up on the deck, it stands again.
                var far = Away(at);
                // The gap between edge + 0.5 and edge - 1 is hysteresis, so a car sitting on the
                // rim does not flip layers every frame; standing again also needs the car back
                // above deck height minus 1.
                if (far > edge + 0.5f) Falling(car, true);
                else if (far < edge - 1 && at.y > islandCentre.y - 1)
                    Falling(car, false);

                if (padUsed != null) Pads(car, at);
            }

            AnnouncePulse(now);
        }

        /// <summary>A car past the island's edge: its objects move to layer 30, which collides with
        /// nothing else, so it is left to gravity; back on the deck they get their own layers back.</summary>
        private void Falling(VehicleActor car, bool fall)
        {
            // Returns early when the state already matches, so the saved layers are captured once
            // per fall and never overwritten by the layer-30 values.
            if (fall == falling.ContainsKey(car)) return;
            if (fall)
            {
                // Walked once per fall, not once a frame.
                falling[car] = ((Component)car).GetComponentsInChildren<Transform>(true)
                    .Select(t => (t.gameObject, t.gameObject.layer)).ToArray();
                foreach (var (child, _) in falling[car]) child.layer = 30;
            }
            else
            {
                // Children destroyed while falling are skipped; the rest get back the layer they
                // had before the fall.
                foreach (var (child, layer) in falling[car])
                    if (child != null) child.layer = layer;
                falling.Remove(car);
            }
        }

        /// <summary>Hides the map's props the edge has passed, farthest first, five times a second. The
        /// list is built on first use.</summary>
        private void HideMeltedProps(float edge)
        {
            if (Arena == null || Clock < nextProps) return;
            nextProps = Clock + 0.2f;
            // The materials are swapped before the list is built, and both happen on the first
            // tick that runs.
            if (props == null) { MeltableMaterials(); props = ListProps(); }
            // The props are sorted farthest first, so propsGone only moves forward, and each tick
            // stops at the first prop still inside the edge.
            while (propsGone < props.Count && props[propsGone].far > edge)
            {
                // The null tests catch Unity objects that have been destroyed since the list was
                // built.
                if (props[propsGone].what is GameObject go && go != null) go.SetActive(false);
                else if (props[propsGone].what is Light light && light != null) light.enabled = false;
                propsGone++;
            }
        }

        /// <summary>Gives the map's lit surfaces a copy of the city shader, primed with their own colours,
        /// so a surface the melt reaches can fade. A shared material gets one shared copy.</summary>
        private void MeltableMaterials()
        {
            var shader = Resources.Load<Shader>("Shaders/CitySolid");
            if (shader == null) return;
            var made = new Dictionary<Material, Material>();
            foreach (var built in GetComponentsInChildren<Renderer>(true))
            {
                // Particle effects and cars keep their own materials; only the map melts.
                if (built is ParticleSystemRenderer || built.GetComponentInParent<VehicleActor>() != null) continue;
                var from = built.sharedMaterials;
                var dressed = false;
                for (var i = 0; i < from.Length; i++)
                    if (from[i] != null && from[i].shader != null
                        && from[i].shader.name.StartsWith("Universal Render Pipeline/")
                        && !from[i].shader.name.Contains("Particles"))
                    {
                        // One copy per source material, so renderers that shared a material still
                        // share its copy.
                        if (!made.TryGetValue(from[i], out var copy))
                        {
                            copy = new Material(shader) { name = from[i].name + " (melts)" };
                            copy.SetColor("_BaseColor", from[i].HasProperty("_BaseColor") ? from[i].GetColor("_BaseColor") : from[i].color);
                            copy.SetFloat("_Smoothness", from[i].HasProperty("_Smoothness") ? from[i].GetFloat("_Smoothness") : 0.3f);
                            ownedResources.Add(copy);
                            made[from[i]] = copy;
                        }
                        from[i] = copy;
                        dressed = true;
                    }
                // sharedMaterials hands back a copy of the array, so the edits only take effect
                // once it is assigned back.
                if (dressed) built.sharedMaterials = from;
            }
        }

        /// <summary>The map's lights and small props, with how far each is from the centre, farthest first.</summary>
        private List<(Object what, float far)> ListProps()
        {
            var props = new List<(Object what, float far)>();
            // Every light by type, wherever it is mounted. A vehicle's light is not the map's.
            foreach (var lamp in GetComponentsInChildren<Light>(true))
            {
                if (lamp.type == LightType.Directional || lamp.GetComponentInParent<VehicleActor>() != null) continue;
                props.Add((lamp, Away(lamp.transform.position)));
            }
            var furnishings = new[] { "Street lights", "Trees", "Roadside clutter", "Street furniture", "Traffic signals",
                "Building dressing", "City props", "Facade pieces", "Door stairs", "Aviation lights", "Neon signs", "Sky beams" };
            foreach (Transform group in transform)
            {
                if (Array.IndexOf(furnishings, group.name) < 0) continue;
                foreach (Transform built in group)
                {
                    // A whole piece, measured over all its renderers.
                    var parts = built.GetComponentsInChildren<Renderer>(true);
                    if (parts.Length == 0) continue;
                    var area = parts[0].bounds;
                    foreach (var part in parts) area.Encapsulate(part.bounds);
                    // Small pieces only: anything wider stays standing.
                    if (area.extents.x > 12f || area.extents.z > 12f) continue;
                    props.Add((built.gameObject, Away(area.center)));
                }
            }
            props.Sort((a, b) => b.far.CompareTo(a.far));
            return props;
        }

        #endregion

        /// <summary>Credits the wrecker collisions recorded since the last tick as hits.</summary>
        private void CreditPowerUpHits()
        {
            var history = Session.History;
            // Only the events recorded since the last tick are new; the count is capped at the
            // history length, so a history that has dropped old entries cannot index below zero.
            var fresh = Mathf.Min(Session.RecordedEvents - throwdownEvents, history.Count);
            for (var i = history.Count - fresh; i < history.Count; i++)
            {
                var hit = history[i];
                if (hit.Kind == MatchEventKind.PowerUpHit && hit.ParticipantId.HasValue && hit.OtherParticipantId.HasValue)
                    Wrecking.Hit(hit.OtherParticipantId.Value, hit.ParticipantId.Value, 0, Session.Elapsed, 1);
            }
            // Stored after crediting, so each collision is credited exactly once.
            throwdownEvents = Session.RecordedEvents;
        }

        /// <summary>A car on a boost pad: pushed along the pad's heading, then the pads rest for that car
        /// a moment.</summary>
        private void Pads(VehicleActor car, Vector3 at)
        {
            var id = car.ParticipantId;
            // Cooldown per car: 1.5s after any pad, none of them pushes it.
            if (id >= padUsed.Length || Clock < padUsed[id]) return;
            foreach (var toy in pads)
            {
                var local = Quaternion.Inverse(Quaternion.Euler(0, toy.Yaw, 0)) * (at - toy.At);
                // The car is tested in the pad's own frame against a box of 2.6 by 4 by 2.5; a pad
                // beyond the edge does nothing.
                if (Mathf.Abs(local.x) > 2.6f || Mathf.Abs(local.z) > 4 || Mathf.Abs(local.y) > 2.5f || Away(toy.At) > EdgeNow)
                    continue;
                car.Motor.Knock(Quaternion.Euler(0, toy.Yaw, 0) * Vector3.forward * 10f);
                padUsed[id] = Clock + 1.5f;
                if (TryGetComponent<MatchFeedback>(out var feedback))
                    feedback.PlayCueAt(at, ProceduralSounds.PowerRestored, id == LocalParticipant ? 0.7f : 0.35f, 1.4f);
                return;
            }
        }

        /// <summary>Off the island with a life left: back onto the deck, and whoever last touched the car
        /// scores.</summary>
        private void Comeback(VehicleActor car)
        {
            var id = car.ParticipantId;
            // The toucher is read before Untouched clears it, or the push that caused the fall
            // would score nobody.
            var last = Wrecking.ToucherOf(id, Session.Elapsed);
            // Layers are restored before Recover so the car lands on the deck colliding normally;
            // if no spot is found it is put back to falling and the comeback is not spent, unless
            // no road is left where a car may land (the city island's middle is a park): then the
            // fall is its last.
            Falling(car, false);
            // Cleared so Recover does not reject this move as too soon after the last one.
            car.LastRecovery = float.NegativeInfinity;
            if (!Recover(car, ComebackNode(car)))
            {
                Falling(car, true);
                if (!Enumerable.Range(0, Graph.Nodes.Count).Any(MayLand)) KnockedOff(car);
                return;
            }
            fallsOf[id]++;
            Wrecking.Untouched(id);
            if (last >= 0) Session.AddPoints(last, 3);
            var hud = GetComponent<PrototypeHud>();
            // Sounded at the local car's position, so the cue plays at full presence whichever car
            // fell.
            GetComponent<MatchFeedback>()?.PlayCueAt(vehicles[LocalParticipant].Motor.Body.position,
                id == LocalParticipant ? ProceduralSounds.FlagLost : ProceduralSounds.OthersTraded, 0.6f, 1);
            if (hud == null) return;
            hud.KnockedOff(id, last, false);
            if (id == LocalParticipant)
                hud.ShowCallout(last >= 0 ? Loc.T("THROWN OFF") : Loc.T("YOU FELL"),
                    OutColour, true, Loc.T("BACK ON THE ISLAND · LAST LIFE"));
            else if (last == LocalParticipant)
                hud.ShowCallout(Loc.T("THROWN OFF!"), new Color(1f, 0.72f, 0), true, Loc.F("+{0} · {1} HAS ONE LIFE LEFT", 3, hud.NameOf(id)));
        }

        /// <summary>The node nearest the centre, inside the safe ring, with no other car close by; null
        /// when there is none.</summary>
        private int? ComebackNode(VehicleActor car)
        {
            int? best = null;
            var bestFar = float.MaxValue;
            // Never less than 6, so a comeback is still tried when the safe ring is tiny or
            // negative.
            var limit = Mathf.Max(6f, SafeRadius - 4);
            for (var node = 0; node < Graph.Nodes.Count; node++)
            {
                var at = NodePosition(node);
                var far = Away(at);
                if (far > limit || far >= bestFar) continue;
                var clear = true;
                foreach (var other in vehicles)
                    if (other != car && other.gameObject.activeInHierarchy
                        && (other.Motor.Body.position - at).sqrMagnitude < 100f) { clear = false; break; }
                if (clear) { best = node; bestFar = far; }
            }
            return best;
        }

        /// <summary>Out on the spot: the toucher scores, every car still running scores a point, the last
        /// one standing a bonus; the round ends when one car or none is left.</summary>
        private void KnockedOff(VehicleActor car)
        {
            var id = car.ParticipantId;
            var wreck = Wrecking.Hurt(id, 100, Session.Elapsed, 1);
            // Self-inflicted wrecks and wrecks with no scorer credit no one.
            var by = wreck.Scorer >= 0 && wreck.Scorer != id ? wreck.Scorer : -1;
            if (by >= 0) Session.AddPoints(by, 3);
            VehicleActor last = null;
            foreach (var other in vehicles)
                if (!Wrecking.IsWrecked(other.ParticipantId)) { Session.AddPoints(other.ParticipantId, 1); last = other; }
            var left = Wrecking.Running;
            // The bonus goes only when exactly one car is left; last is then the survivor.
            if (left == 1 && last != null) Session.AddPoints(last.ParticipantId, 3);
            ShowKnockOff(car, by, left, last);
            CarDissolve.Away(car, 0.7f, MeltColour, () => ((Component)car).gameObject.SetActive(false));
            // With no cars left, or just one, the match ends.
            if (left <= 1) Session.Finish();
        }

        /// <summary>The sound and the HUD callouts for a car knocked out.</summary>
        private void ShowKnockOff(VehicleActor car, int by, int left, VehicleActor last)
        {
            var id = car.ParticipantId;
            GetComponent<MatchFeedback>()?.PlayCueAt(vehicles[LocalParticipant].Motor.Body.position,
                id == LocalParticipant ? ProceduralSounds.FlagLost : ProceduralSounds.OthersScored, id == LocalParticipant ? 1f : 0.6f, 1);
            var hud = GetComponent<PrototypeHud>();
            if (hud == null) return;
            hud.KnockedOff(id, by, true);
            if (left == 1 && last != null && last.ParticipantId == LocalParticipant)
                hud.ShowCallout(Loc.T("LAST ONE STANDING"), new Color(1f, 0.72f, 0), true, Loc.F("+{0} · THE ISLAND IS YOURS", 3));
            else if (id == LocalParticipant)
            {
                hud.ShowCallout(by >= 0 ? Loc.T("THROWN OFF") : Loc.T("YOU FELL"), OutColour, true,
                    by >= 0 ? Loc.F("BY {0} · OUT · WATCHING THE REST", hud.NameOf(by))
                            : Loc.T("OUT · WATCHING THE REST"));
                // Set to 0 so the local player's spectator view switches straight away.
                nextSpectate = 0;
            }
            else if (by == LocalParticipant)
                hud.ShowCallout(Loc.T("THROWN OUT!"), new Color(1f, 0.72f, 0), true, Loc.F("+{0} · {1} LEFT ON THE ISLAND", 3, left));
            else hud.ShowCallout(Loc.F("{0} IS OUT", hud.NameOf(id)), OutColour, false, Loc.F("{0} LEFT ON THE ISLAND", left));
        }
    }
}
