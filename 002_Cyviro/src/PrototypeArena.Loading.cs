/*
 * Turns vehicle collisions into flag hand-offs, steals, parries and knock-backs, publishing each
 * hit at once and also queuing it, one entry per pair, for a later flush. In wrecking play it
 * moves the hot zone between objective nodes, shrinks the last-car ring, and damages and scores
 * cars against that ring. Map loading disables the behaviour, shows a loading screen, and parses
 * and builds the streets on a worker thread while the main thread polls a shared LoadProgress each
 * frame. Shader warm-up and the caller's set-up routine then run behind the same screen.
 */
namespace Cyviro
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using UnityEngine;
    using Cyviro.Core;
    using Cyviro.World;

    public sealed partial class PrototypeArena : MonoBehaviour
    {
        /// <summary>Call this from the collision pipeline instead of Session.ReportHit when you want scoring.</summary>
        public void ResolveHit(VehicleActor attacker, VehicleActor victim, float closingSpeed,
                               Vector3 direction, float impulse, Vector3 point)
        {
            // HordeCrash sees every hit first; wrecking and racing then take the hit over
            // completely and return, so the flag rules below run only when neither mode is active.
            HordeCrash(attacker, victim, closingSpeed);
            if (Wrecking != null) { WreckHit(attacker, victim, closingSpeed, direction, point); return; }
            if (Racing != null) { RaceHit(attacker, victim, closingSpeed, direction, point); return; }
            // Taken before any drop or steal below, so reports show whether the victim carried the
            // flag at the moment of contact.
            bool victimCarried = Session.CarrierId == victim.ParticipantId;
            // Same-team carrier hits are allowed to transfer the flag through normal collision math.
            if (victimCarried && Session.InPlay
                && Session.Rules.Mode == GameMode.Teams && !Session.CarrierImmune
                && Session.AreTeammates(attacker.ParticipantId, victim.ParticipantId)
                && closingSpeed > 2f && Session.DropFlag(victim.ParticipantId))
            {
                // DropFlag sits last in the condition, so it only runs once every other test has
                // passed; if the teammate cannot then take the flag, it rests at the road node
                // nearest the victim.
                if (!Session.TryAcquire(attacker.ParticipantId))
                {
                    // The flag stays on the ground where the carrier lost it.
                    FlagPosition = NodePosition(NearestNode(victim.Motor.Body.position));
                    return;
                }
                // Both cars are boosted only on a completed hand-off, the receiver more than the
                // giver.
                attacker.Motor.AddBoost(0.45f); victim.Motor.AddBoost(0.25f);
                MatchFeedback fb = GetComponent<MatchFeedback>();
                if (fb != null) fb.TeamHandoff(point);
                // The callout is shown only when the local player is one of the two cars.
                if (attacker.ParticipantId == LocalParticipant || victim.ParticipantId == LocalParticipant)
                    GetComponent<PrototypeHud>()?.ShowCallout(Loc.T("FLAG HAND-OFF!"), new Color(0.2f, 0.95f, 1f), true, Loc.T("TEAM PASS"));
                return;
            }

            // Every hit that was not a team hand-off is scored by the session here.
            HitOutcome outcome = Session.ReportHit(new VehicleCollisionData(attacker.ParticipantId, victim.ParticipantId, closingSpeed));
            // An immune hit shows how long the attacker stays locked out of stealing; every other
            // result shows the session's general immunity.
            double immunity = outcome.Result == HitResult.Immune
                ? Session.StealLockFor(attacker.ParticipantId) : Session.ImmunityRemaining;
            var presentation = new HitReport(attacker, victim, closingSpeed, outcome, point, (float)immunity, victimCarried);
            // Listeners hear the hit at once, and Remember also queues it for HitResolved when
            // FlushHits runs.
            HitReported?.Invoke(presentation);
            Remember(presentation);

            Vector3 attackerNose = attacker.Motor.Body.rotation * Vector3.forward;
            Vector3 victimNose = victim.Motor.Body.rotation * Vector3.forward;
            // The angle runs from 0 for cars facing the same way to 180 for noses pointing at each
            // other.
            float oppose = Vector3.Angle(attackerNose, victimNose);
            if (outcome.Result == HitResult.Stolen)
            {
                if (Settings != null && Settings.StealBoost > 0) attacker.Motor.AddBoost(Settings.StealBoost);
                Vector3 away = Vector3.ProjectOnPlane(victim.Motor.Body.position - attacker.Motor.Body.position, Vector3.up);
                // When the victim sits almost straight above or below the attacker the flattened
                // vector nearly vanishes, so the victim is pushed along the attacker's right side
                // instead.
                if (away.sqrMagnitude < 0.01f) away = attacker.Motor.Body.rotation * Vector3.right;
                victim.Motor.Knock(away.normalized * GoalPause);
                victim.Motor.Slide = 0.65f;
                ClearScrum(attacker, victim);
                // A T-bone: roughly perpendicular noses.
                bool tBone = oppose is >= 55f and <= 125f;
                // P.I.T.: noses roughly aligned, contact from behind and side-on.
                Vector3 localContact = Quaternion.Inverse(victim.Motor.Body.rotation) * (point - victim.Motor.Body.position);
                // The contact is measured in the victim's own frame: a point at local (1.2, 0,
                // -1.0) counts as behind because -1.0 < -0.3, and as side-on whenever BounceBack
                // is below 1.2.
                bool pit = oppose < RespawnClear && localContact.z < -0.3f && Mathf.Abs(localContact.x) > BounceBack;
                // The T-bone test runs first, so a hit that passes both tests is treated as a
                // T-bone.
                if (tBone)
                {
                    attacker.Motor.AddBoost(0.45f);
                    if (ChaseCamera != null && (attacker.ParticipantId == LocalParticipant || victim.ParticipantId == LocalParticipant)) ChaseCamera.Shake(0.3f);
                    if (attacker.ParticipantId == LocalParticipant)
                        GetComponent<PrototypeHud>()?.ShowCallout(Loc.T("T-BONE STEAL!"), new Color(1f, 0.8f, 0.15f), true, Loc.T("INTERSECTION STRIKE"));
                    else if (victim.ParticipantId == LocalParticipant)
                        GetComponent<PrototypeHud>()?.ShowCallout(Loc.T("T-BONED!"), new Color(1f, 0.3f, 0.25f), true, Loc.T("INTERSECTION HIT"));
                }
                else if (pit)
                {
                    attacker.Motor.AddBoost(ScrumAtEdge);
                    victim.Motor.Slide = 0.9f;
                    // The sign of the side hit sets the spin direction, and VelocityChange applies
                    // the spin regardless of the car's mass.
                    victim.Motor.Body.AddTorque(Vector3.up * (Mathf.Sign(localContact.x) * 12f), ForceMode.VelocityChange);
                    if (attacker.ParticipantId == LocalParticipant)
                        GetComponent<PrototypeHud>()?.ShowCallout(Loc.T("P.I.T. MANEUVER!"), new Color(0.2f, 1f, 0.85f), true, Loc.T("REAR QUARTER STRIKE"));
                    else if (victim.ParticipantId == LocalParticipant)
                        GetComponent<PrototypeHud>()?.ShowCallout(Loc.T("SPUN OUT!"), new Color(1f, BounceBack, 0.2f), true, Loc.T("P.I.T. STRIKE"));
                }
            }
            else if (outcome.Result == HitResult.Reflected)
            {
                // The attacker is thrown back from the victim; a Blocked hit uses 24 where a
                // Reflected one uses 14.
                Fling(attacker.Motor, victim.Motor.Body.position, 10f, 14f);
                attacker.Motor.Slide = 0.6f;
                victim.Motor.AddBoost(ScrumAtEdge);
                // Reflected and Blocked hits both add to the victim's parry count.
                victim.ParriesLanded++;
                if (victim.ParticipantId == LocalParticipant)
                    GetComponent<PrototypeHud>()?.ShowCallout(Loc.T("PARRIED!"), new Color(0.2f, 0.95f, 1f), true, Loc.T("SHIELD DEFLECTION"));
                else if (attacker.ParticipantId == LocalParticipant)
                    GetComponent<PrototypeHud>()?.ShowCallout(Loc.T("DEFLECTED!"), new Color(1f, BounceBack, 0.25f), true, Loc.T("SHIELD BLOCKED"));
            }
            else if (outcome.Result == HitResult.Blocked)
            {
                Fling(attacker.Motor, victim.Motor.Body.position, 10f, 24f);
                victim.Motor.AddBoost(ScrumAtEdge);
                victim.ParriesLanded++;
            }

            // Parried hits and hits with Impact of 1 or less get no knock-back.
            if (outcome.Result is HitResult.Reflected or HitResult.Blocked || outcome.Impact <= 1) return;
            // Only the impact above 1 pushes the car: Impact 1.5, impulse 800 and mass 1000 give
            // 0.5 × 800 / 1000 = 0.4.
            float knock = (float)(outcome.Impact - 1) * impulse / victim.Motor.Body.mass;
            Vector3 flat = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
            // The upward part is a fifth of the knock and is capped at 2, a cap reached once the
            // knock is 10 or more; with knock 0.4 the lift is 0.08.
            victim.Motor.Knock(flat * knock + Vector3.up * Mathf.Min(2f, knock * 0.2f));
            // Impacts above 1.8 also make the victim slide fully and shake the camera when the
            // local player is involved.
            if (outcome.Impact > 1.8f)
            {
                victim.Motor.Slide = 1f;
                if (ChaseCamera != null && (attacker.ParticipantId == LocalParticipant || victim.ParticipantId == LocalParticipant)) ChaseCamera.Shake(BounceBack);   // a real hit, not a tap
            }
        }

        /// <summary>
        /// Reports a hit that has already been scored elsewhere, without asking the session; a
        /// steal also counts as the victim having carried, and the immunity shown is always the
        /// session's.
        /// </summary>
        public void PresentHit(VehicleActor attacker, VehicleActor victim, float closingSpeed,
                               HitOutcome outcome, Vector3 point)
        {
            var report = new HitReport(attacker, victim, closingSpeed, outcome, point,
                (float)Session.ImmunityRemaining,
                Session.CarrierId == victim.ParticipantId || outcome.Result == HitResult.Stolen);
            HitReported?.Invoke(report);
            Remember(report);
        }

        /// <summary>
        /// The flag moves only if the session accepts the drop, and it lands on the road node
        /// nearest the given point.
        /// </summary>
        public void DropFlagAt(int id, Vector3 from)
        {
            if (!Session.DropFlag(id)) return;
            FlagPosition = NodePosition(NearestNode(from));
        }

        /// <summary>
        /// With no distinct secondary, DestinationSecondary mirrors the primary so it always holds
        /// a usable point; a secondary at the origin equals default and so counts as absent.
        /// </summary>
        public void SetObjectives(Vector3 flag, Vector3 destination, bool revealed, Vector3 destinationSecondary = default)
        {
            FlagPosition = flag;
            Destination = destination;
            DestinationRevealed = revealed;
            if (destinationSecondary != default && destinationSecondary != destination)
            { DestinationSecondary = destinationSecondary; HasSecondaryDestination = true; }
            else { DestinationSecondary = destination; HasSecondaryDestination = false; }
        }

        /// <summary>
        /// At most one entry per attacker and victim pair is queued, matched in either order.
        /// </summary>
        private void Remember(HitReport report)
        {
            // The same contact reported twice, either way round, keeps the richer facts.
            for (int i = 0; i < pendingHits.Count; i++)
            {
                HitReport seen = pendingHits[i];
                bool same = (seen.Attacker == report.Attacker && seen.Victim == report.Victim)
                         || (seen.Attacker == report.Victim && seen.Victim == report.Attacker);
                if (!same) continue;
                // The higher HitResult value wins, then having the carrier as victim, then the
                // higher closing speed; a Stolen report against a queued Blocked one wins if
                // Stolen is declared later in the enum.
                bool richer = report.Outcome.Result != seen.Outcome.Result
                    ? report.Outcome.Result > seen.Outcome.Result
                    : report.VictimCarried != seen.VictimCarried ? report.VictimCarried
                    : report.ClosingSpeed > seen.ClosingSpeed;
                // A report that is exactly as rich as the queued one leaves the queued one in
                // place.
                if (richer) pendingHits[i] = report;
                return;
            }
            pendingHits.Add(report);
        }

        private void FlushHits()
        {
            if (pendingHits.Count == 0) return;
            // The list is copied and cleared before any handler runs, so a hit reported from
            // inside a handler joins the next flush rather than this loop.
            HitReport[] reports = pendingHits.ToArray();
            pendingHits.Clear();
            foreach (HitReport report in reports) HitResolved?.Invoke(report);
        }

        public bool InHotZone(Vector3 point)
        {
            if (Wrecking == null || !DestinationRevealed) return false;
            Vector3 d = point - Destination;
            // Only the horizontal distance counts: 625 is 25 squared, so a point 24 units away in
            // x and z is inside at any height.
            return d.x * d.x + d.z * d.z < 625f;
        }

        private void TickHotZone()
        {
            // hotMovesAt is an elapsed-time deadline; nothing happens until the session clock
            // reaches it.
            if (Session.Elapsed < hotMovesAt) return;
            // The first placement picks the node nearest the cars; later ones hop away from the
            // current zone.
            Destination = NodePosition(HotNode(first: !DestinationRevealed));
            DestinationRevealed = true;
            HasSecondaryDestination = false;
            // The zone moves again after 45 to 60 seconds, but in last-car play it stays put for
            // the rest of the match.
            hotMovesAt = LastCar ? double.PositiveInfinity : Session.Elapsed + 45 + random.NextDouble() * 15;
            ShowHotZone();
        }

        private void ShowHotZone()
        {
            // The pad and the beacon material are built only once; fresh also picks between the
            // first and the moved callout.
            bool fresh = hotPad == null;
            hotShown = Destination;
            if (fresh)
            {
                float glow = Look != null ? Look.MarkerGlow : 1f;
                hotPad = Pad("Hot zone", 25f, 0.8f, Marker(HotColor, glow), Fill(HotColor));
                destinationBeacon.GetComponent<Renderer>().sharedMaterial = Look != null ? GlowMaterial(HotColor, glow, Look.BeaconFog) : Marker(HotColor, glow);
            }
            hotPad.gameObject.SetActive(true);
            hotPad.Lay(Destination, roadTops, 1f);
            if (LastCar)
            { GetComponent<PrototypeHud>()?.ShowCallout(Loc.T("LAST CAR RUNNING"), HotColor, false, Loc.T("THE AREA CLOSES IN HERE")); return; }
            GetComponent<PrototypeHud>()?.ShowCallout(fresh ? Loc.T("HOT ZONE") : Loc.T("HOT ZONE MOVED"), HotColor, false, Loc.F("POINTS X{0:0} INSIDE", 2f));
        }

        private int HotNode(bool first)
        {
            Vector3 centre = Vector3.zero;
            foreach (VehicleActor car in vehicles) centre += car.Motor.Body.position;
            // With no vehicles the divisor is 1 and the centre stays at the origin.
            centre /= Mathf.Max(1, vehicles.Count);
            if (first)
            {
                // objectiveNodes needs at least one entry, or indexing it throws.
                int best = objectiveNodes[0];
                foreach (int node in objectiveNodes)
                    if ((NodePosition(node) - centre).sqrMagnitude < (NodePosition(best) - centre).sqrMagnitude) best = node;
                return best;
            }
            var near = new List<int>();
            int furthest = objectiveNodes[0];
            float most = -1f;
            foreach (int node in objectiveNodes)
            {
                float gap = Vector3.Distance(NodePosition(node), Destination);
                // Nodes within the hop band are candidates; otherwise the farthest node that is
                // still closer than HotHopMin is kept as a fallback.
                if (gap >= HotHopMin && gap <= HotHopMax) near.Add(node);
                else if (gap < HotHopMin && gap > most) { most = gap; furthest = node; }
            }
            // With neither a candidate nor a closer node, the first objective node is returned.
            return near.Count > 0 ? near[random.Next(near.Count)] : furthest;
        }

        public Vector3 WreckGoal(VehicleActor hunter, VehicleActor prey)
        {
            Vector3 from = hunter.Motor.Body.position;
            // In a throwdown the hunter always goes for its prey, or for the zone when there is
            // none.
            if (Throwdown) return prey != null ? prey.Motor.Body.position : Destination;
            // In last-car play it checks a point part-way from the zone toward the hunter, the gap
            // divided by RepairShare (with 2, the midpoint); if that point is outside the ring,
            // the hunter heads back to the zone.
            if (LastCar && DestinationRevealed && !InsideClosing(Destination + (from - Destination) / RepairShare)) return Destination;
            // Prey is chased when it is within PreyFar, or whenever the zone is still hidden.
            if (prey != null && (Vector3.Distance(from, prey.Motor.Body.position) < PreyFar || !DestinationRevealed))
                return prey.Motor.Body.position;
            // With no prey and a hidden zone the hunter's own position comes back, which leaves it
            // where it is.
            return DestinationRevealed ? Destination : from;
        }

        private float Toughness => LastCar ? 5 : 1;

        public bool LastCar => Wrecking != null && Session.Rules.Mode == GameMode.LastCarRunning;

        public float ClosingRadius
        {
            get
            {
                if (Throwdown) return EdgeNow;
                // A negative startRadius means the ring has not been measured yet, so nothing is
                // closed.
                if (LastCar && DestinationRevealed && !(startRadius < 0f))
                    return Mathf.Lerp(startRadius, 25f, Mathf.InverseLerp(20f, CloseBy, (float)Session.Elapsed));
                return float.PositiveInfinity;
            }
        }

        public bool InsideClosing(Vector3 point)
        {
            float radius = ClosingRadius;
            // An infinite radius puts every point inside.
            if (float.IsPositiveInfinity(radius)) return true;
            Vector3 d = point - Destination;
            // Only horizontal distance is compared, and a point exactly on the ring counts as
            // inside.
            return d.x * d.x + d.z * d.z <= radius * radius;
        }

        private void TickLastCar()
        {
            if (!DestinationRevealed) return;
            MeasureClosing();
            foreach (VehicleActor car in vehicles)
            {
                int id = car.ParticipantId;
                if (Wrecking.IsWrecked(id) || InsideClosing(car.Motor.Body.position)) continue;
                // Each fixed step outside the ring costs 6 × fixedDeltaTime health, which is 6
                // health per second, and the result goes to Score for that car.
                Score(Wrecking.Hurt(id, 6f * Time.fixedDeltaTime, Session.Elapsed, 1), car);
            }
            // The timeAwarded latch and the two-step window give one point to the healthiest car
            // near the end of sudden death.
            if (!timeAwarded && Session.Phase == MatchPhase.SuddenDeath && Session.Remaining < Time.fixedDeltaTime * 2f)
            {
                timeAwarded = true;                                // credited once, at the limit
                VehicleActor best = null;
                foreach (VehicleActor car in vehicles)
                    if (!Wrecking.IsWrecked(car.ParticipantId)
                        && (best == null || Wrecking.HealthOf(car.ParticipantId) > Wrecking.HealthOf(best.ParticipantId))) best = car;
                if (best != null) Session.AddPoints(best.ParticipantId, 1);
            }
            DrawRing();
        }

        private void MeasureClosing()
        {
            // The radius is measured once: it starts negative, becomes the farthest objective
            // node's distance from the zone, and then adds 20.
            if (startRadius >= 0f) return;
            foreach (int node in objectiveNodes) startRadius = Mathf.Max(startRadius, Vector3.Distance(NodePosition(node), Destination));
            startRadius += 20f;
        }

        private void MakeGhost(VehicleActor car)
        {
            if (ghostMaterial == null)
            {
                // Without Look no shader is loaded, so the ghost material is only built when Look
                // exists, which also covers its use below.
                Shader ghostShader = Look != null ? Resources.Load<Shader>("Shaders/PickupGlow") : null;
                if (ghostShader == null) return;                                            // no shader to glow with
                ghostMaterial = new Material(ghostShader) { name = "Ghost" };
                Color glow = new Color(0.55f, 0.82f, 1f).linear * Look.MarkerGlow * 0.9f;
                ghostMaterial.SetVector("_Color", new Vector4(glow.r, glow.g, glow.b, 1f));
                ghostMaterial.SetFloat("_Opacity", BounceBack);
                // The material is shared by all ghosts and listed in ownedResources.
                ownedResources.Add(ghostMaterial);
            }
            // Damage is switched off before any material changes.
            if (car.Damage != null) car.Damage.enabled = false;
            if (car.TryGetComponent(out VehiclePresentation model)) model.Ghost(ghostMaterial);

            foreach (Renderer body in car.GetComponentsInChildren<Renderer>())
            {
                // Particles, trails and lines keep their own materials.
                if (body is ParticleSystemRenderer or TrailRenderer or LineRenderer) continue;
                if (body.name == "Light shell") continue;
                // Those renderers are hidden rather than ghosted.
                if (body.name is "Contact shadow" or "Headlight volume" or "Headlight rain") { body.enabled = false; continue; }     // fake darkness otherwise reads as black paint
                Material[] mats = body.sharedMaterials;
                for (int i = 0; i < mats.Length; i++) mats[i] = ghostMaterial;
                // Unity's sharedMaterials getter returns a copy, so the edited array must be
                // assigned back.
                body.sharedMaterials = mats;
                body.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        /// <summary>
        /// Whenever a car is wrecked, each car still running gains a point, and the match finishes
        /// once one or no cars remain.
        /// </summary>
        private void LastCarWrecked()
        {
            foreach (VehicleActor car in vehicles)
                if (!Wrecking.IsWrecked(car.ParticipantId)) Session.AddPoints(car.ParticipantId, 1);
            if (Wrecking.Running <= 1) Session.Finish();                        // it ends the instant the last car does
        }

        private void DrawRing()
        {
            // After the first build the ring is redrawn at most every 0.2 seconds.
            if (ring != null && Time.time < nextRing) return;
            nextRing = Time.time + 0.2f;
            if (ring == null)
            {
                ring = new GameObject("Closing area", typeof(LineRenderer)).GetComponent<LineRenderer>();
                ring.transform.SetParent(transform);
                ring.loop = true;
                ring.positionCount = RingPoints;
                ring.widthMultiplier = 1.2f;
                ring.alignment = LineAlignment.View;
                ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                ring.receiveShadows = false;
                ring.sharedMaterial = Look != null ? GlowMaterial(ClosingColor, Look.MarkerGlow, Look.BeaconFog) : Marker(ClosingColor, 1f);
            }
            float radius = ClosingRadius;
            for (int i = 0; i < RingPoints; i++)
            {
                // The points are spaced 1/96 of a turn apart.
                float angle = i * Mathf.PI * 2f / 96f;
                Vector3 point = Destination + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                // The ring reads on a deck at another height only if it follows the ground, not the y of the last set-up.
                point.y = Physics.Raycast(new Vector3(point.x, Destination.y + PreyFar, point.z), Vector3.down, out RaycastHit hit, HealthPerWear, ~(1 << 6), QueryTriggerInteraction.Ignore) ? hit.point.y : Destination.y;
                // Each point sits 1.5 units above the ground hit.
                ring.SetPosition(i, point + Vector3.up * 1.5f);
            }
        }

        /// <summary>
        /// The built-in map file is used only when no custom arena is given.
        /// </summary>
        private bool Loads(ArenaData custom) => custom == null && ArenaFile != null && RoadModel;

        /// <summary>
        /// Returns true when a loading coroutine has started; false tells the caller nothing was
        /// started.
        /// </summary>
        private bool UnderScreen(ArenaData custom, Func<IEnumerator<string>> setUp)
        {
            if (Loads(custom)) StartCoroutine(Load(setUp));
            else if (custom != null && !Cruising) StartCoroutine(Hold(custom, setUp));
            else return false;
            return true;
        }

        private IEnumerator Load(Func<IEnumerator<string>> setUp)
        {
            // Disabling the behaviour stops its update calls while loading, and the coroutine
            // keeps running.
            enabled = false;

            var screen = new GameObject("Loading screen").AddComponent<LoadingScreen>();
            screen.transform.SetParent(transform);
            screen.Show(Loc.T("reading the map"));

            // The map file is read here, on the main thread: Unity forbids asset and resource access
            // anywhere else. The build itself only reads memory, so it runs on a worker thread and the
            // bar underneath moves while the streets are put together.
            string text = ArenaFile.text;
            // Every value the worker needs is read on the main thread before the task starts.
            bool ground = Stage != ArenaWorld.BuildStage.Roads;
            string kept = PlaceStore.KeptFolder;
            string shipped = PlaceStore.ShippedPath;
            string stamp = PlaceStore.Stamp;
            string forgotten = System.IO.Path.Combine(Application.temporaryCachePath, "places");
            string name = ArenaFile.name;
            var progress = new LoadProgress();
            bool buildings = Stage == ArenaWorld.BuildStage.Everything;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            Task work = Task.Run(() =>
            {
                // Clearing the temporary place cache is best effort: IO and permission errors are
                // ignored and the build goes ahead.
                try { if (System.IO.Directory.Exists(forgotten)) System.IO.Directory.Delete(forgotten, true); }
                catch (System.IO.IOException) { }
                catch (UnauthorizedAccessException) { }
                MakePlace(text, ground, buildings, kept, shipped, stamp, name, progress, screen);
            });
            // Each frame the progress written by the worker is copied to the screen until the task
            // ends.
            while (!work.IsCompleted)
            {
                (float value, string phase, float worldValue) = progress.Read();
                screen.Report(value, Loc.T(phase), worldValue);
                yield return null;
            }
            // On failure the map state is cleared and set-up still runs, leaving an empty arena.
            if (work.IsFaulted)
            {
                UnityEngine.Debug.LogException(work.Exception);
                // Better an empty road than a frozen menu.
                modelFailed = true;
                Arena = null;
                network = null;
                roadMesh = null;
            }
            UnityEngine.Debug.Log($"[Cyviro] {name} made in {watch.Elapsed.TotalSeconds:0.0} s.");

            // The bar share still free after the build comes from progress.World, which Light
            // sets; with World 0.1 the bar is at 0.9.
            float at = 1f - progress.World;
            if (!ShaderWarmup.Done)
            {
                // Shader warm-up gets the first half of the remaining share; with at 0.9 and World
                // 0.1 the bar moves from 0.9 to 0.95 as warm-up progresses.
                float warmed = at + progress.World / 2f;
                while (!ShaderWarmup.Done)
                {
                    screen.Report(at + (warmed - at) * ShaderWarmup.Progress, Loc.T("preparing the shaders"), warmed);
                    yield return null;
                }
                at = warmed;
            }
            // Finish is called whether or not the warm-up was already done.
            ShaderWarmup.Finish();
            yield return SetUpBehind(at, screen, setUp);
        }

        private IEnumerator Hold(ArenaData place, Func<IEnumerator<string>> setUp)
        {
            enabled = false;
            var screen = new GameObject("Loading screen").AddComponent<LoadingScreen>();
            screen.transform.SetParent(transform);
            screen.Show(Loc.T("building the city"));
            screen.Place = place.Name;
            // A custom arena is already in memory, so only its sketch is drawn and set-up starts
            // from an empty bar.
            Sketch(place, screen);
            yield return SetUpBehind(0f, screen, setUp);
        }
        private void ReleaseHeldWorld()
        {
            // heldPhysics is set only while the world is held; clearing it makes a second release
            // do nothing.
            if (heldPhysics is not { } physics) return;
            GiveWorldBack(physics);
            heldPhysics = null;
        }

        /// <summary>Holds the world still under the screen.</summary>
        private static SimulationMode HoldWorld()
        {
            // The previous mode is returned for GiveWorldBack; Script mode stops Unity stepping
            // physics on its own.
            SimulationMode was = Physics.simulationMode;
            Physics.simulationMode = SimulationMode.Script;
            AudioListener.pause = true;
            return was;
        }

        /// <summary>Give it back as it was.</summary>
        private static void GiveWorldBack(SimulationMode physics)
        {
            Physics.simulationMode = physics;
            // Sound stays paused afterwards only if time is stopped, whatever its earlier state.
            AudioListener.pause = Time.timeScale <= 0f;
        }

        private static void LetSoundGo()
        {
            // Something re-paused it while time ran.
            if (!AudioListener.pause || Time.timeScale <= 0f) return;
            AudioListener.pause = false;
            // The static flag limits the warning to once per run, while the unpausing happens
            // every time.
            if (saidSoundLeft) return;
            saidSoundLeft = true;
            UnityEngine.Debug.LogWarning("[Cyviro] The sound was left paused with the game running: let go (PrototypeArena.LetSoundGo).");
        }

        private void MakePlace(string text, bool ground, bool buildings, string folder, string shipped,
            string stamp, string name, LoadProgress progress, LoadingScreen screen)
        {
            // MakePlace runs on the worker thread started by Load.
            ArenaData data = ReadPlace(text);
            screen.Place = data.Name;
            Sketch(data, screen);                        // the map's picture: the bars were all the user had to watch
            // The pack's file name is built from the name, stamp, map text and both build flags,
            // so a change to any of them selects another file.
            string pack = System.IO.Path.Combine(folder, PlaceStore.FileName(name, stamp, text, ground, buildings));
            // If the shipped data has no pack, it may still be missing after Unpack, which leads
            // on to a full build.
            if (!System.IO.File.Exists(pack))
            {
                progress.Set(0f, Loc.N("unpacking the map"), 0.05f);
                PlaceStore.Unpack(shipped, pack);
            }
            // The pack any earlier run wrote, instead of the build.
            if (System.IO.File.Exists(pack) && Kept(ref data, text, pack, progress))
            {
                // A kept pack skips the build and only lights the streets, against a 9.9 total
                // with 0.8 already done.
                Light(data, progress, 9.9f, 0.8f);
                return;
            }

            // These are estimated seconds used only to split the bar: without ground, made is 24.9
            // and total is 24.9 + LightsSeconds + 4.
            float made = 24.9f + (ground ? GroundSeconds : 0f);
            float total = made + LightsSeconds + 4f;
            progress.Set(0f / total, Loc.N("laying out the streets"), 2.6f / total);
            // Mesh progress is already in seconds and is divided by total; ground progress runs 0
            // to 1 and fills 10 seconds starting at made.
            var (net, roads, levels) = MakeNew(data, ground, buildings,
                (value, status) => progress.Set(value / total, Loc.N(status), value / total),
                value => progress.Set((made + 10 * value) / total, Loc.N("running the traffic lights"),
                                      (made + 10) / total));

            progress.Set(made / total, Loc.N("keeping the map for next time"), made / total);
            // The result is written out for the next run, and Trim then tidies the folder around
            // the new pack.
            Keep(roads, levels, net.Opened, net.CoveredUnder, folder, name, pack);
            PlaceStore.Trim(folder, pack);
            (ArenaData, RoadNetwork, RoadMesh) made2 = (data, net, roads);
            (Arena, network, roadMesh) = made2;
            Light(data, progress, total, made);
        }

        /// <summary>
        /// Sets progress.World to 4/total, which Load then reads as the bar share still free for
        /// warm-up.
        /// </summary>
        private static void Light(ArenaData arena, LoadProgress progress, float total, float done)
        {
            progress.World = 4 / total;
            progress.Set(done / total, Loc.N("lighting the streets"), (done + LightsSeconds) / total);
            ArenaWorld.PrepareRoadways(arena);
        }

        private static void Sketch(ArenaData arena, LoadingScreen screen)
        {
            // A sketch failure is logged as a warning and the screen stays plain.
            try { screen.Sketch = StreetSketch.Of(arena); }
            catch (Exception error)
            {
                // Decoration is not the build: a section it cannot walk only leaves that screen plain.
                UnityEngine.Debug.LogWarning($"[Cyviro] The loading screen's map could not be drawn ({error.Message}).");
            }
        }
        public static (RoadNetwork network, RoadMesh roads, List<float> levels) MakeNew(ArenaData arena,
            bool ground, bool buildings, Action<float, string> meshProgress = null,
            Action<float> groundProgress = null)
        {
            (RoadNetwork network, RoadMesh roads) = RoadMesh.BuildChosen(arena, meshProgress, buildings);
            // One pass gives each road its level and remembers the level asked for.
            var levels = new List<float>();
            // Levels are recorded in the order StreetLevels visits roads, and each value is also
            // returned so it is applied.
            StreetLevels.Apply(arena, (road, segment, t) =>
            {
                float level = roads.LevelOn(road, segment, t);
                levels.Add(level);
                return level;
            });
            // Ground is built only when asked for and the arena has terrain; feet are built
            // whenever ground is requested.
            if (ground && arena.Terrain != null)
            {
                // Report 0 before the base map is written.
                groundProgress?.Invoke(0f);
                roads.BuildGround(arena.Terrain, arena.MinX, arena.MinZ, arena.MaxX, arena.MaxZ, groundProgress);
            }
            if (ground) roads.BuildFeet(arena);
            ArenaWorld.LayModelLines(roads);
            return (network, roads, levels);
        }
        /// <summary>
        /// Parses the map text and aligns its roads before returning.
        /// </summary>
        public static ArenaData ReadPlace(string text)
        {
            ArenaData data;
            using (var reader = new System.IO.StringReader(text))
                data = ArenaFormat.Read(reader);
            RoadAlignment.Apply(data);
            return data;
        }
    }
}
