/*
 * Builds the arena's visible world and runs the wreck and horde match modes. BuildWorld makes the
 * shared materials, flag, pads, beacons and light, then builds one layout: an arena, a pitch, an
 * island or a default grid city. Car, wall and mine hits go through the Wrecking tally. Score
 * turns each resulting WreckHit into points and effects, and ShowWreckHit plays the visuals. On
 * the host, TickWreck respawns cars that are due; a mirror machine instead recovers its own car
 * once the host clears it. SetUpHorde and BuildHorde prepare the walker hunt and pass its hive
 * circles to shaders.
 */
using System;
using System.Collections.Generic;
using Cyviro.Core;
using Cyviro.World;
using UnityEngine;

namespace Cyviro
{
    public sealed partial class PrototypeArena
    {
        /// <summary>
        /// Materials are made first because the flag, pads, beacons and every layout below use
        /// them. Exactly one layout is built, in priority order: Arena, then Ball, then Throwdown,
        /// then the default city.
        /// </summary>
        private void BuildWorld()
        {
            road = Material(new Color(0.12f, 0.15f, 0.20f));
            building = Material(new Color(0.22f, 0.27f, 0.34f));
            // With no Look, marker glow falls back to 1, and the pole gets half of whatever glow
            // is used.
            float glow = Look != null ? Look.MarkerGlow : 1f;
            yellow = Marker(new Color(1f, 0.85f, 0.12f), glow);
            green = Marker(new Color(0.2f, 1f, 0.55f), glow);
            pole = Marker(new Color(0.85f, 0.87f, 0.9f), glow * 0.5f);
            immune = Marker(new Color(0.85f, 0.95f, 1f), glow);
            // Without a Look the beacons share the plain marker materials instead of getting a
            // fogged glow material.
            beaconYellow = Look != null
                ? GlowMaterial(new Color(1f, 0.85f, 0.12f), glow, Look.BeaconFog)
                : yellow;
            beaconGreen = Look != null
                ? GlowMaterial(new Color(0.2f, 1f, 0.55f), glow, Look.BeaconFog)
                : green;
            // This runs after the default colours are set, so a Look's asphalt and structure
            // colours replace them.
            if (Look != null) { road.color = Look.Asphalt; building.color = Look.Structures; }
            // The contact material is created here and added to ownedResources along with the
            // other created resources.
            carPhysics = VehicleTuning.CreateContactMaterial();
            ownedResources.Add(carPhysics);
            BuildFlag();
            // Both delivery zones share size 7 and the green marker, so the second zone looks like
            // the first.
            flagPad = Pad("Flag pickup area", 4f, 0.3f, yellow, Fill(new Color(1f, 0.85f, 0.12f)));
            flagZone = flagPad.transform;
            destinationPad = Pad("Delivery zone", 7f, 0.4f, green, Fill(new Color(0.2f, 1f, 0.55f)));
            destinationMarker = destinationPad.transform;
            destinationSecondaryPad = Pad("Delivery zone B", 7f, 0.4f, green, Fill(new Color(0.2f, 1f, 0.55f)));
            destinationSecondaryMarker = destinationSecondaryPad.transform;
            // Beacons are created at the origin; nothing in this method positions them.
            flagBeacon = Primitive("Flag beacon", PrimitiveType.Cylinder, Vector3.zero, FlagBeaconSize, beaconYellow, false).transform;
            destinationBeacon = Primitive("Delivery beacon", PrimitiveType.Cylinder, Vector3.zero, DestinationBeaconSize, beaconGreen, false).transform;
            destinationSecondaryBeacon = Primitive("Delivery beacon B", PrimitiveType.Cylinder, Vector3.zero, DestinationBeaconSize, beaconGreen, false).transform;
            GameObject light = new GameObject("Key light", typeof(Light));
            light.transform.SetParent(transform);
            light.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
            light.GetComponent<Light>().type = LightType.Directional;
            light.GetComponent<Light>().intensity = 1.5f;
            RenderSettings.ambientLight = new Color(0.4f, 0.45f, 0.55f);

            if (Arena != null)
            {
                // With a road mesh the arena is built from the model; otherwise it is built from
                // the arena data alone. Both calls add what they create to ownedResources.
                if (roadMesh != null)
                    ArenaWorld.BuildFromModel(Arena, roadMesh, transform, Palette(), ownedResources);
                else
                    ArenaWorld.Build(Arena, transform, Palette(), ownedResources);
                // roadTops exists only on the arena path. The island dressing is added on top of
                // the arena when Throwdown is set.
                roadTops = new ArenaWorld.RoadTops(Arena);
                if (Throwdown) DressIsland();
                return;
            }
            if (Ball != null)
            {
                BuildPitch();
                return;
            }
            if (Throwdown)
            {
                BuildIsland();
                return;
            }

            // The slab is centred at y -0.3 with thickness 0.6, so its top surface sits exactly at
            // y 0.
            Primitive("Road surface", PrimitiveType.Cube, new Vector3(0f, -0.3f, 0f),
                new Vector3(210f, 0.6f, 210f), road);
            // The grid is 4 by 4, with block centres from -67.5 to 67.5 in steps of 45. Heights
            // run from 6 to 15. For example, block 1 and block2 2 give (14 + 3) % 10 = 7, so the
            // height is 13, centred at 6.5 so the base rests on y 0.
            for (int block = 0; block < 4; block++)
            {
                for (int block2 = 0; block2 < 4; block2++)
                {
                    int height = 6 + (block2 * 7 + block * 3) % 10;
                    Primitive("City block", PrimitiveType.Cube,
                        new Vector3(-67.5f + block2 * 45f, height / 2f, -67.5f + block * 45f),
                        new Vector3(29f, height, 29f), building);
                }
            }
            // Skipping From > To means an edge listed in both directions is painted only once. A
            // line is 31 long and runs along x when the endpoints differ in x by more than 1,
            // otherwise along z. It sits 0.015 above the road to avoid z-fighting.
            foreach (RoadEdge edge in Graph.Edges)
            {
                if (edge.From > edge.To) continue;
                Vector3 start = NodePosition(edge.From);
                Vector3 end = NodePosition(edge.To);
                Primitive("Road line", PrimitiveType.Cube, (start + end) / 2f + Vector3.up * 0.015f,
                    Mathf.Abs(start.x - end.x) > 1f ? new Vector3(31f, 0.02f, 0.15f) : new Vector3(0.15f, 0.02f, 31f),
                    yellow, false);
            }
            // Walls 0 and 1 sit at x -105 and 105, and walls 2 and 3 at z -105 and 105. These
            // match the edges of the 210-wide slab. Each wall is 3 tall and centred at 1.5, so it
            // stands on the ground.
            for (int wall = 0; wall < 4; wall++)
            {
                Primitive("Arena barrier", PrimitiveType.Cube, wall < 2
                    ? new Vector3(wall == 0 ? -105f : 105f, 1.5f, 0f)
                    : new Vector3(0f, 1.5f, wall == 2 ? -105f : 105f),
                    wall < 2 ? new Vector3(1f, 3f, 210f) : new Vector3(210f, 3f, 1f), building);
            }
        }

        public TrafficSignals Signals { get; private set; }

        /// <summary>
        /// Returns early unless the signals layer is on and Look.Furniture has a sixth entry. The
        /// spots are chosen for London when the arena's city is London. The positions the signals
        /// occupy are added to the caller's list.
        /// </summary>
        private void BuildSignals(List<Vector3> standing)
        {
            if (!GraphicsLayers.On(GraphicsLayers.Layer.Signals) ||
                Look.Furniture == null || Look.Furniture.Length <= 5 || Look.Furniture[5] == null)
                return;
            Signals = new GameObject("Traffic signals").AddComponent<TrafficSignals>();
            Signals.transform.SetParent(transform);
            bool london = ArenaWorld.CityOf(Arena) == ArenaWorld.City.London;
            Signals.Build(this, Look, TrafficSignals.Spots(Arena, Look.SidewalkWidth, london), london);
            standing.AddRange(Signals.Standing);
        }

        /// <summary>
        /// Builds the flag as a marker transform that holds a pole and a waving cloth. A Unity
        /// cylinder is two units tall at y-scale 1, so lifting it by its own y-scale puts the
        /// pole's base at the marker origin. The cloth hangs 2.65 above that origin.
        /// </summary>
        private void BuildFlag()
        {
            flagMarker = new GameObject("Flag").transform;
            flagMarker.SetParent(transform);
            Transform pole = Primitive("Flag pole", PrimitiveType.Cylinder, Vector3.zero,
                new Vector3(0.12f, StandingFlagScale, 0.12f), this.pole, false).transform;
            pole.SetParent(flagMarker, false);
            pole.localPosition = Vector3.up * StandingFlagScale;
            flagCloth = new GameObject("Flag cloth").transform;
            flagCloth.SetParent(flagMarker, false);
            flagCloth.localPosition = Vector3.up * 2.65f;
            GameObject cloth = new GameObject("Cloth", typeof(MeshFilter), typeof(MeshRenderer));
            cloth.transform.SetParent(flagCloth, false);
            Color yellow = new Color(1f, 0.85f, 0.12f);
            cloth.GetComponent<MeshRenderer>().sharedMaterial = MarkedMaterial(
                yellow, Look != null ? Look.MarkerGlow : 1f, new Vector4(0.5f, 0.5f, -0.45f, 0.18f), 1f);
            waving = cloth.AddComponent<WavingCloth>();
        }

        // The flag's carrier gets a pulsing overlay, tinted for immunity.
        private void MarkCarrier(Transform carrier)
        {
            // A null carrier gives a null mark, so the previous mark is hidden and no new pulse
            // starts.
            CarOverlay mark = carrier != null ? CarOverlay.For(carrier, "Carrier") : null;
            // A new carrier, or none at all: retire the previous mark.
            if (carrierMark != null && carrierMark != mark) carrierMark.Hide();
            carrierMark = mark;
            if (mark == null) return;
            // The local driver's own car gets 0.25 rather than 0.6 in the Pulse call.
            bool local = carrier == vehicles[LocalParticipant].transform;
            mark.Pulse(Session.CarrierImmune ? ImmuneMarkColour : CarrierMarkColour,
                local ? 0.25f : 0.6f, carrier.forward);
        }

        public WreckTally Wrecking { get; private set; }

        // A car took a wreck hit: the car and the hit.
        public event Action<VehicleActor, WreckHit> WreckDamaged;

        private void SetUpWreck()
        {
            // Without wreck rules, Wrecking stays null, and TickWreck, WreckScenery, WreckWall and
            // WreckPrey return early on that null.
            if (!Session.Rules.Wrecks) return;
            var names = new List<int>();
            foreach (Participant participant in Session.Participants) names.Add(participant.ParticipantId);
            // The tally's flag is true for last-car-running and throwdown modes, which are the
            // modes this file treats as elimination or island play.
            Wrecking = new WreckTally(names, Session.Rules.Mode == GameMode.LastCarRunning || MatchRules.IsThrowdown(Session.Rules.Mode));
            SetUpMelt();
            Session.Know(WreckedEffect);
            Session.Know(GhostEffect);
            // With no power-up catalog, the tally and effects are still set up; only the eased
            // catalog is skipped.
            if (PowerUps == null) return;
            // Copied, not edited, so a match never writes through to the menu.
            PowerUpCatalog eased = Instantiate(PowerUps);
            eased.PowerUps = Throwdown ? PowerUpCatalog.ForThrowdown(PowerUps.PowerUps)
                                       : PowerUpCatalog.ForWreck(PowerUps.PowerUps);
            // Throwdown keeps more pickups in play, respawns them faster and allows focus
            // distances up to 400.
            if (Throwdown)
            {
                eased.ActivePickups = 6;
                eased.RespawnSeconds = 3f;
                eased.LifetimeSeconds = 30f;
                eased.MinSpacing = 16f;
                eased.MinFocusDistance = 0f;
                eased.MaxFocusDistance = 400f;
                eased.ClearRadius = 9f;
            }
            ownedResources.Add(eased);
            PowerUps = eased;
        }

        /// <summary>
        /// In wreck mode this returns true exactly once, latched by wreckPlaced, and never in
        /// throwdown. Without a tally, a round is due whenever the flag phase is Unavailable.
        /// Cruising, races, hunts and ball games never have a round due.
        /// </summary>
        private bool RoundDue()
        {
            if (Cruising || Session.Rules.Races || Session.Rules.Hunts || Session.Rules.Balls) return false;
            if (Wrecking == null) return Session.Flag == FlagPhase.Unavailable;
            if (wreckPlaced || Throwdown) return false;
            wreckPlaced = true;
            return true;
        }

        /// <summary>
        /// The hit is reported to the session first, so an outcome exists and is remembered even
        /// outside play.
        /// </summary>
        private void WreckHit(VehicleActor attacker, VehicleActor victim, float closingSpeed, Vector3 direction, Vector3 point)
        {
            var data = new VehicleCollisionData(attacker.ParticipantId, victim.ParticipantId, closingSpeed);
            HitOutcome outcome = Session.ReportHit(data);
            if (!Session.InPlay)
            {
                Remember(new HitReport(attacker, victim, closingSpeed, outcome, point, 0f, false));
                return;
            }
            // arrived is true when the attacker's pre-physics speed along the hit direction is
            // greater than the victim's speed toward it, meaning the attacker did the closing.
            bool arrived = Vector3.Dot(attacker.Motor.PrePhysicsVelocity, direction) >
                           Vector3.Dot(victim.Motor.PrePhysicsVelocity, -direction);
            if (Throwdown)
            {
                // Nobody to wreck in an island scrap; it runs on score.
                if (arrived) Wrecking.Hit(attacker.ParticipantId, victim.ParticipantId, 0f, Session.Elapsed, 1);
                Remember(new HitReport(attacker, victim, closingSpeed, outcome, point, 0f, false));
                return;
            }
            // Damage is the wear for the closing speed, halved when the attacker did not arrive.
            // It is multiplied by outcome.Impact when that is positive and divided by Toughness.
            // For example, wear 10, HealthPerWear 2, Impact 3 and Toughness 2 give 30 when arrived
            // and 15 when not.
            float damage = CarWear.Amount(closingSpeed) * (arrived ? 1f : 0.5f) * HealthPerWear
                           * (outcome.Impact > 0 ? (float)outcome.Impact : 1f) / Toughness;
            // A reflected hit swaps the roles: the victim scores against the attacker, who is
            // flung away. The attacker takes no wear if it is a ghost.
            if (outcome.Result == HitResult.Reflected)
            {
                float wear = Session.Has(attacker.ParticipantId, EffectTags.Ghost) ? 0f
                    : CarWear.Amount(closingSpeed) * HealthPerWear * (float)outcome.Impact / Toughness;
                Score(Wrecking.Hit(victim.ParticipantId, attacker.ParticipantId, wear, Session.Elapsed, InHotZone(point) ? 2 : 1), attacker);
                Fling(attacker.Motor, victim.Motor.Body.position, 10f, 24f);
                Remember(new HitReport(attacker, victim, closingSpeed, outcome, point, 0f, false));
                return;
            }
            // Because && binds tighter than ||, a ghost victim always takes zero damage. A
            // sledgehammer victim takes zero only when the contact is on its front. An attacker's
            // front sledgehammer hit multiplies damage by 4 before that check.
            if (Session.Has(attacker.ParticipantId, EffectTags.Sledgehammer) &&
                Front(attacker, point))
                damage *= 4f;
            if (Session.Has(victim.ParticipantId, EffectTags.Ghost) ||
                Session.Has(victim.ParticipantId, EffectTags.Sledgehammer) && Front(victim, point))
                damage = 0f;
            // Hits inside the hot zone count with a weight of 2 instead of 1.
            Score(Wrecking.Hit(attacker.ParticipantId, victim.ParticipantId, damage, Session.Elapsed, InHotZone(point) ? 2 : 1), victim);
            Remember(new HitReport(attacker, victim, closingSpeed, outcome, point, 0f, false));
        }

        // A car hit a building, barrier or street furniture.
        public void WreckScenery(VehicleActor car, Collision collision)
        {
            // Only locally driven cars in a non-throwdown match in play report scenery hits.
            if (Wrecking == null || Throwdown || car.Remote || !Session.InPlay) return;
            ContactPoint contact = collision.GetContact(0);
            if (Mathf.Abs(contact.normal.y) > 0.6f) return;     // sliding over paint is not a wall
            if (lastWall == null)
            {
                // The timestamps are allocated on first use, one per vehicle, and are indexed by
                // ParticipantId.
                lastWall = new float[vehicles.Count];
                for (int i = 0; i < lastWall.Length; i++) lastWall[i] = float.NegativeInfinity;
            }
            if (Time.fixedTime - lastWall[car.ParticipantId] < 0.1f) return;     // one wall, one hit
            lastWall[car.ParticipantId] = Time.fixedTime;
            // Closing speed is the relative velocity along the contact normal, so a glancing
            // scrape counts for less than a head-on hit.
            float closing = Mathf.Abs(Vector3.Dot(collision.relativeVelocity, contact.normal));
            // A mirror machine only raises WallReport; the wear is applied by the host through
            // WreckWall.
            if (Session.IsMirror) { WallReport?.Invoke(car, closing, contact.point); return; }
            WreckWall(car, closing, contact.point);
        }

        // The host's half: a wall hit a player reported.
        public void WreckWall(VehicleActor car, float closing, Vector3 point)
        {
            // Wall wear is 0.6 of the rate a car hit gives for the same closing speed.
            if (Wrecking == null || Session.IsMirror || !Session.InPlay) return;
            if (Session.Has(car.ParticipantId, EffectTags.Ghost)) return;   // no outline, no wall wear
            Score(Wrecking.Hurt(car.ParticipantId, CarWear.Amount(closing) * 0.6f * HealthPerWear / Toughness,
                                Session.Elapsed, InHotZone(point) ? 2 : 1), car);
        }

        /// <summary>
        /// With Points of 0.4 three times, the carried value goes 0.4, then 0.8, then 1.2. One
        /// whole point is added and 0.2 is carried forward. In last-car mode no points are added at
        /// all.
        /// </summary>
        private void Score(WreckHit hit, VehicleActor victim)
        {
            // Points stay whole; the fraction rides in between hits, so nothing is lost to the floor.
            if (hit.Scorer >= 0 && !LastCar)
            {
                pointsCarried.TryGetValue(hit.Scorer, out double carried);
                carried += hit.Points;
                int whole = (int)carried;
                pointsCarried[hit.Scorer] = carried - whole;
                if (whole > 0) Session.AddPoints(hit.Scorer, whole);
            }
            // On the last car a wrecked car comes back as a ghost.
            if (hit.Wrecked) Session.ApplyEffect(victim.ParticipantId, LastCar ? GhostEffect : WreckedEffect);
            ShowWreckHit(hit, victim);
            if (hit.Wrecked && LastCar) LastCarWrecked();
        }

        // Another machine's wreck hit, shown on this one.
        public void MirrorWreckHit(int victim, WreckHit hit)
        {
            // Out-of-range victim indexes from another machine are ignored.
            if (Wrecking != null && victim >= 0 && victim < vehicles.Count)
                ShowWreckHit(hit, vehicles[victim]);
        }

        /// <summary>
        /// WreckDamaged fires for every hit; the knock, explosion, dissolve and callouts happen
        /// only when the hit wrecked the car.
        /// </summary>
        private void ShowWreckHit(WreckHit hit, VehicleActor victim)
        {
            WreckDamaged?.Invoke(victim, hit);
            if (!hit.Wrecked) return;
            // The sideways part of the knock is 2 to the right for even participant ids and 2 to
            // the left for odd ones.
            victim.Motor.Knock(Vector3.up * 6f + victim.transform.right * (victim.ParticipantId % 2 == 0 ? 2f : -2f));
            Vector3 at = victim.Motor.Body.position;
            WreckEffects.For(this).Explode(at, Vector3.Distance(at, vehicles[LocalParticipant].Motor.Body.position));
            if (LastCar)
                CarDissolve.Away(victim, 0.5f, new Color(0.55f, 0.82f, 1f), () =>
                {
                    if (Wrecking == null || !Wrecking.IsWrecked(victim.ParticipantId)) return;
                    MakeGhost(victim);
                    GlowAppear.Play(victim, 0.6f);
                });
            else
                CarDissolve.Wrecked(this, victim, 3.75f);
            PrototypeHud hud = GetComponent<PrototypeHud>();
            if (hud == null) return;
            if (victim.ParticipantId == LocalParticipant)
				hud.ShowCallout(Loc.T("WRECKED"), new Color(1f, 0.35f, 0.15f), true, LastCar ? Loc.T("A GHOST NOW: PUSH THEM OUT") : Loc.F("BACK IN {0:0} S", 5d));
            else if (hit.Scorer == LocalParticipant)
                hud.ShowCallout(Loc.C("event", "WRECK"), new Color(1f, 0.72f, 0f), true, LastCar ? Loc.F("{0} LEFT RUNNING", Wrecking.Running - (Wrecking.IsWrecked(victim.ParticipantId) ? 0 : 1)) : Loc.F("+{0:0} FINAL BLOW", 25d));
        }

        // True when a point on this car's body is over the front half of it.
        private static bool Front(VehicleActor car, Vector3 point)
        {
            // The point must lie more than a quarter of BodySize.z ahead of the body centre along
            // its forward axis. For a body length of 4, that means more than 1 unit ahead.
            return Vector3.Dot(point - car.Motor.Body.position, car.Motor.Body.rotation * Vector3.forward) > car.Motor.Tuning.BodySize.z * 0.25f;
        }

        private void WreckPowerUp(VehicleActor actor, PowerUpDefinition powerUp, Vector3 centre)
        {
            // Repair calls the tally's Repair with 0.75. Magnet pulls each car listed in inReach
            // that the user is allowed to affect.
            if (powerUp.Id == "Repair")
            {
                Wrecking.Repair(actor.ParticipantId, 0.75d);
                if (actor.ParticipantId == LocalParticipant) Repaired();
            }
            else if (powerUp.Id == "Magnet")
            {
                foreach (int defender in inReach)
                    if (Session.CanAffect(actor.ParticipantId, defender))
                        Pull(vehicles[defender].Motor, centre, (float)powerUp.Reach);
            }
        }

        private void Repaired()
        {
			GetComponent<PrototypeHud>()?.ShowCallout(Loc.T("REPAIRED"),
                new Color(0.3f, 1f, 0.45f), false, Loc.T("THREE QUARTERS OF THE DAMAGE MENDED"));
        }

        // Draws a car toward the centre, harder the closer it is.
        private static void Pull(VehicleMotor car, Vector3 centre, float reach)
        {
            // Height is ignored, and cars within 0.5 are skipped so the division by distance stays
            // well defined. The strength drops from 24 at the centre toward 9.6 at reach; Lerp
            // clamps, so cars beyond reach still get 9.6. For example, distance 10 with reach 20
            // gives 24 * 0.7 = 16.8, plus a 0.5 lift.
            Vector3 toward = centre - car.Body.position; toward.y = 0f;
            float distance = toward.magnitude;
            if (distance < 0.5f) return;
            car.Knock(toward / distance * (24f * Mathf.Lerp(1f, 0.4f, distance / reach)) + Vector3.up * 0.5f);
        }

        /// <summary>
        /// Only ever moves or notifies the local car. It responds to its own Repair, to another
        /// car's Magnet within reach, and to its own Mine hit.
        /// </summary>
        private void FeelWreckPowerUp(MatchEvent e, PowerUpDefinition powerUp)
        {
            int id = e.ParticipantId.Value;
            VehicleActor local = vehicles[LocalParticipant];
            if (e.Kind == MatchEventKind.PowerUpActivated && id == LocalParticipant && powerUp.Id == "Repair")
            {
                Repaired(); return;
            }
            if (e.Kind == MatchEventKind.PowerUpActivated && id != LocalParticipant && powerUp.Id == "Magnet" &&
                InReach(vehicles[id].Motor.Body.position, local.Motor.Body.position, (float)powerUp.Reach) &&
                Session.CanAffect(id, LocalParticipant))
                Pull(local.Motor, vehicles[id].Motor.Body.position, (float)powerUp.Reach);
            else if (e.Kind == MatchEventKind.PowerUpHit && id == LocalParticipant && powerUp.Id == "Mine")
                local.Motor.Knock(Vector3.up * 9f);
        }

        // A car drove over someone's mine.
        private void MineHit(int user, VehicleActor car)
        {
            // In throwdown a mine scores a zero-damage hit and throws the car up and outward.
            // Elsewhere it deals 60 / Toughness unless the car is a ghost, and always gives the
            // upward knock.
            Vector3 at = car.Motor.Body.position;
            if (Throwdown)
            {
                Wrecking.Hit(user, car.ParticipantId, 0f, Session.Elapsed, 1);
                car.Motor.Knock(Vector3.up * 9f + Outward(at) * 9f * 0.8f);
                GetComponent<MatchFeedback>()?.BurstAt(at, 6f, new Color(1f, 0.15f, 0.1f));
                return;
            }
            if (!Session.Has(car.ParticipantId, EffectTags.Ghost))
                Score(Wrecking.Hit(user, car.ParticipantId, 60f / Toughness, Session.Elapsed, InHotZone(at) ? 2 : 1), car);
            car.Motor.Knock(Vector3.up * 9f);
            GetComponent<MatchFeedback>()?.BurstAt(at, 6f, new Color(1f, 0.15f, 0.1f));
        }

        /// <summary>
        /// The host path: it ticks the mode first, then respawns every car whose wreck time is
        /// over.
        /// </summary>
        private void TickWreck()
        {
            if (Wrecking == null || !Session.InPlay) return;
            if (Session.IsMirror) { TickWreckMirror(); return; }
            if (Throwdown) TickThrowdown(); else TickHotZone();
            if (LastCar) TickLastCar();

            foreach (int name in Wrecking.Due(Session.Elapsed))
            {
                VehicleActor car = vehicles[name];
                if (!car.Remote)
                {
                    // Negative infinity makes any time-since-last-recovery check see the last
                    // recovery as infinitely long ago.
                    car.LastRecovery = float.NegativeInfinity;
                    // Remote cars are not moved here but are still marked respawned. If a local
                    // car fails to recover, it is not marked respawned this tick.
                    if (!Recover(car, RespawnNode(car))) continue;
                }
                Wrecking.Respawned(name, Session.Elapsed);
                // Respawning lifts BlocksSteal from the car.
                Session.CancelEffect(name, EffectTags.BlocksSteal);
                if (name == LocalParticipant)
                    GetComponent<MatchFeedback>()?.PlayCueAt(car.Motor.Body.position, ProceduralSounds.PowerRestored, 0.8f);
            }
        }

        // What a watching machine's wrecking world looks like: the hot zone, and the way back in once
        // the host clears this car.
        private void TickWreckMirror()
        {
            if (DestinationRevealed && Destination != hotShown) ShowHotZone();

            if (LastCar && DestinationRevealed) { MeasureClosing(); DrawRing(); }

            bool wrecked = Wrecking.IsWrecked(LocalParticipant);
            // respawnDue latches on the change from wrecked to not wrecked and stays set until
            // Recover succeeds, so a failed attempt retries on the next tick.
            respawnDue |= wasWrecked && !wrecked;
            wasWrecked = wrecked;
            VehicleActor player = vehicles[LocalParticipant];
            if (!respawnDue) return;
            player.LastRecovery = float.NegativeInfinity;
            if (!Recover(player, RespawnNode(player))) return;
            respawnDue = false;
            GetComponent<MatchFeedback>()?.PlayCueAt(player.Motor.Body.position, ProceduralSounds.PowerRestored, 0.8f);
        }

        // The objective node nearest the other cars' middle with none of them close by; none when
        // the car is alone or nothing is clear.
        private int? RespawnNode(VehicleActor car)
        {
            // Returns null when the car is alone, or when every objective node has another car
            // within RespawnClear. For example, others at (0,0,0) and (20,0,0) give a centre of
            // (10,0,0). The nearest node to that centre with no car close by wins.
            Vector3 centre = Vector3.zero;
            int others = 0;
            foreach (VehicleActor other in vehicles)
            {
                if (other == car) continue;
                centre += other.Motor.Body.position;
                others++;
            }
            if (others == 0) return null;
            centre /= others;
            int? best = null;
            float bestDistance = float.MaxValue;
            foreach (int node in objectiveNodes)
            {
                Vector3 at = NodePosition(node);
                bool clear = true;
                foreach (VehicleActor other in vehicles)
                {
                    if (other == car) continue;
                    // Squared distances are compared on both sides, so no square roots are taken.
                    if ((other.Motor.Body.position - at).sqrMagnitude < RespawnClear * RespawnClear)
                    {
                        clear = false;
                        break;
                    }
                }
                float distance = (at - centre).sqrMagnitude;
                if (clear && distance < bestDistance)
                {
                    bestDistance = distance;
                    best = node;
                }
            }
            return best;
        }

        // The car a computer driver should go after: close, worn and in the hot zone count for more.
        // A choice sticks for a couple of seconds while it stays fair game.
        public VehicleActor WreckPrey(VehicleActor hunter)
        {
            // Returns null without a tally. A car is fair game if it is not the hunter, not
            // wrecked and not protected right now.
            if (Wrecking == null) return null;
            double now = Session.Elapsed;
            bool Fair(VehicleActor car) =>
                car != null && car != hunter && !Wrecking.IsWrecked(car.ParticipantId) &&
                !Wrecking.IsProtected(car.ParticipantId, now);
            // The previous choice is kept while it is under 2.5 seconds old and still fair game.
            if (prey.TryGetValue(hunter.ParticipantId, out (VehicleActor, float) last) &&
                Clock - last.Item2 < 2.5f && Fair(last.Item1))
                return last.Item1;
            VehicleActor best = null;
            float bestScore = float.MaxValue;
            Vector3 from = hunter.Motor.Body.position;
            foreach (VehicleActor car in vehicles)
            {
                if (!Fair(car)) continue;
                Vector3 at = car.Motor.Body.position;
                // A lower score is better. For example, distance 40 with health 50 gives 40 * 0.75
                // = 30, and 18 if the car is in the hot zone. In throwdown, cars farther out
                // relative to EdgeNow are scaled down toward 0.6.
                float score = Vector3.Distance(from, at)
                              * (0.5f + (float)(Wrecking.HealthOf(car.ParticipantId) / 100d) * 0.5f)
                              * (InHotZone(at) ? 0.6f : 1f)
                              * (Throwdown ? Mathf.Lerp(1.3f, 0.6f, Away(at) / Mathf.Max(1f, EdgeNow)) : 1f);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = car;
                }
            }
            // The choice is stored even when it is null, so an empty search is also remembered
            // with the current time.
            prey[hunter.ParticipantId] = (best, Clock);
            return best;
        }

        public Cyviro.Core.Horde Horde { get; private set; }

        public HordeTally Hunting { get; private set; }

        public event Action<VehicleActor, HordeKill> HordeKilled;

        // The first look that has walkers in it.
        public WorldLook ZombieLook =>
            Looks != null ? Array.Find(Looks, look => look != null && look.Walkers > 0) : null;

        /// <summary>
        /// Only hunts set this up. If no look has walkers, a warning is logged and Look is left
        /// unchanged.
        /// </summary>
        private void SetUpHorde()
        {
            if (!Session.Rules.Hunts) return;
            WorldLook zombies = ZombieLook;
            if (zombies != null) Look = zombies;
            else Debug.LogWarning("[Cyviro] No look has walkers; Hitzom has nobody to run down.");
            var names = new List<int>();
            foreach (Participant participant in Session.Participants) names.Add(participant.ParticipantId);
            Hunting = new HordeTally(names);
        }

        private void BuildHorde()
        {
            // The hive count is zeroed first, so shaders see no hives when this method returns
            // early.
            Shader.SetGlobalFloat(HiveCountId, 0f);
            if (Look == null || Look.Walkers <= 0 || Graph == null) return;
            bool hunting = Hunting != null;
            var cars = new List<(float, float)>();
            // The local car's position leads the list, and the loop then adds every vehicle,
            // including the local one.
            if (LocalParticipant < vehicles.Count)
                cars.Add((vehicles[LocalParticipant].transform.position.x, vehicles[LocalParticipant].transform.position.z));
            foreach (VehicleActor car in vehicles)
                cars.Add((car.transform.position.x, car.transform.position.z));
            // The seed is offset by 101 from the match seed, and sidewalk width is at least 1.2.
            // While hunting, the walker count can rise to WalkersMost.
            Horde = new Cyviro.Core.Horde(Graph, Settings.Seed + 101,
                Arena != null ? ArenaWorld.HalfWidths(Arena) : null,
                Mathf.Max(1.2f, Look.SidewalkWidth), Look.Walkers,
                hunting ? Mathf.Max(Look.Walkers, Look.WalkersMost) : Look.Walkers,
                14, hunting, cars) { Focus = LocalParticipant };
            // At most 16 hives are passed to shaders. Each is packed as (x, z, radius, 1), and
            // unused slots stay zero.
            var hives = new Vector4[16];
            int count = Mathf.Min(hives.Length, Horde.Hives.Count);
            for (int i = 0; i < count; i++)
            {
                Hive hive = Horde.Hives[i];
                hives[i] = new Vector4(hive.X, hive.Z, hive.Radius, 1f);
            }
            Shader.SetGlobalVectorArray(HivesId, hives);
            Shader.SetGlobalFloat(HiveCountId, count);
            hordeVelocity = new Vector3[vehicles.Count];
            hordeView = HordeView.For(this, Horde);
        }
    }
}
