/*
 * Handles several arena behaviours: the drag-race status line, the horde's events and knockbacks,
 * the bot boost check, and the ball mode's simulation loop. Horde events come into EliteHappened
 * and fan out to Bounce, Blast, Stomp and BossDown; these knock cars, shake the local screen
 * through Felt and explain each kind once through First. Blast records blastAt and blastFrame so
 * that FlungFrom, called later in the same frame, can credit a bounce to the explosion. Ball mode
 * must run SetUpBall before DressBall and TickBall, because those fill and read per-slot arrays
 * indexed by position in vehicles. Unity positions convert to System.Numerics pitch space by
 * subtracting PitchOrigin (OnPitch), and convert back by adding it (OnStreet).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyviro.Core;
using Cyviro.Net;
using UnityEngine;

namespace Cyviro
{
    public sealed partial class PrototypeArena : MonoBehaviour
    {
        /// <summary>
        /// The checks run in order: countdown first, then a finished result, then live speed and
        /// gear. Speed times 3.6 is shown as KM/H, so 25 becomes "25 × 3.6 = 90 KM/H".
        /// </summary>
        string DragLine(string time)
        {
            int id = LocalParticipant;
            if (Session.Phase == MatchPhase.Countdown) { return Cyviro.Core.Loc.T("WAIT FOR GO · DON'T JUMP IT"); }
            if (Racing.Finished(id)) { return PlaceName(Racing.PlaceOf(id)) + " · " + RaceTime(Racing.FinishTime(id)); }
            string speed = Cyviro.Core.Loc.F("{0:0} KM/H", vehicles[id].Motor.Speed * 3.6f);
            if (gears == null) { return speed + " · " + time; }
            // In top gear there is nothing left to wait for.
            if (gears.Gear >= gears.Gears) { return Cyviro.Core.Loc.F("TOP GEAR · {0} · {1}", speed, time); }
            float revs = gears.Revs;
            // Below 0.88 revs there is no shift prompt. At revs 0.9 the line reads "GEAR 2 · REVS
            // 90% · SHIFT! · time".
            if (revs < 0.88f) { return Cyviro.Core.Loc.F("GEAR {0} · REVS {1:0}% · {2}", gears.Gear, revs * 100f, time); }
            return Cyviro.Core.Loc.F("GEAR {0} · REVS {1:0}% · SHIFT! · {2}", gears.Gear, revs * 100f, time);
        }

        /// <summary>
        /// Looked up again on every access, and callers go through ?. when using it.
        /// </summary>
        PrototypeHud HuntHud => GetComponent<PrototypeHud>();

        /// <summary>
        /// True only when the local participant is driven by a local human controller and not by a
        /// bot.
        /// </summary>
        bool AtTheWheel => Session.Participants[LocalParticipant].Controller == ControllerType.LocalHuman;

        /// <summary>
        /// Cues are at full volume for the local car and at half volume otherwise. Bumped and
        /// Wounded do nothing when no car is given.
        /// </summary>
        void EliteHappened(HordeEvent e, VehicleActor car, Vector3 at, bool local)
        {
            switch (e.Kind)
            {
                case HordeEventKind.Bumped:
                    if (car == null) { return; }
                    Bounce(car, at);
                    // A wall that hits what was about to hit the walker knocks the chain loose.
                    ChainBroken(car, e.Kind, e.Of);
                    // The last argument is set lower for a Behemoth than for a Brute.
                    Feedback?.PlayCueAt(at, ProceduralSounds.Impact, local ? 1f : 0.5f, e.Of == WalkerKind.Behemoth ? 0.45f : 0.65f);
                    if (local) { Felt(car, 0.3f, 0.3f); }
                    if (local) { First(e.Kind, e.Of == WalkerKind.Behemoth ? Cyviro.Core.Loc.T("BEHEMOTH") : Cyviro.Core.Loc.T("BRUTE"), e.Of == WalkerKind.Behemoth ? BossColor : BruteColor, Cyviro.Core.Loc.T("TOO TOUGH TO RUN DOWN · BOOST INTO IT")); }
                    break;
                case HordeEventKind.Wounded:
                    if (car == null) { return; }
                    Bounce(car, at);
                    hordeView.Burst(at + Vector3.up * 2f, 1f, Vector3.zero, 22);
                    Feedback?.PlayCueAt(at, ProceduralSounds.SeekerBurst, local ? 1f : 0.5f, 0.7f);
                    // Scoring happens only on the machine that owns the car (not Remote), only
                    // while play is live and only during a hunt, so each wound is counted once.
                    if (Hunting != null && Session.InPlay && !car.Remote)
                    {
                        var outcome = Hunting.Wound(car.ParticipantId, Session.Elapsed);
                        Counted(car, e.Kind, e.Of, outcome.Points);
                        HordeKilled?.Invoke(car, outcome);
                    }
                    if (local)
                    {
                        Felt(car, BounceBack, BounceBack);
                        // How many hits it still takes, read from the walker as it is now.
                        int left = e.Walker >= 0 ? Horde.Walkers[e.Walker].Health : 0;
                        HuntHud?.ShowCallout(Cyviro.Core.Loc.F("{0, plural, one {ONE MORE HIT} other {# MORE HITS}}", left), BossColor, false, Cyviro.Core.Loc.T("COME ROUND AND BOOST INTO IT AGAIN"));
                    }
                    break;
                case HordeEventKind.Lit:
                    Feedback?.PlayCueAt(at + Vector3.up * LookAhead, ProceduralSounds.TurboBlowOff, local ? 0.8f : ScrumAtEdge, 0.7f);
                    if (local) { First(e.Kind, Cyviro.Core.Loc.T("BOMBER"), BomberColor, Cyviro.Core.Loc.T("RUN IT DOWN FAST · ITS BLAST IS YOURS")); }
                    break;
                case HordeEventKind.Blasted:
                    Blast(e, car, at);
                    break;
                case HordeEventKind.Stomped:
                    Stomp(at);
                    break;
                case HordeEventKind.Emerged:
                    hordeView.Burst(at, 1f, Vector3.zero, PathSteps);
                    hordeView.Ring(at, 8f, new Color(2.8f, 0.07f, 0.66f));
                    Feedback?.PlayCueAt(at, ProceduralSounds.Explosion, 0.8f, ScrumAtEdge);
                    // The callout names three hits and the Behemoth's tally worth.
                    if (Hunting != null) { HuntHud?.ShowCallout(Cyviro.Core.Loc.T("A BEHEMOTH IS OUT"), BossColor, true, Cyviro.Core.Loc.F("BOOST INTO IT {0} TIMES · {1} POINTS", 3, HordeTally.Worth(WalkerKind.Behemoth))); }
                    break;
            }
        }

        /// <summary>
        /// The ring, burst and sound play for everyone; the callout, slow motion and achievement
        /// need a hunt. Slow motion also needs the local car to be under human control.
        /// </summary>
        void BossDown(VehicleActor car, Vector3 at, bool local)
        {
            hordeView.Ring(at, 14f, new Color(2.8f, 0.07f, 0.66f));
            hordeView.Burst(at + Vector3.up * 2f, 1f, Vector3.zero, 80);
            Feedback?.PlayCueAt(at, ProceduralSounds.Explosion, 1f, 0.8f);
            if (Hunting == null) { return; }
            // Said to everyone, worded for whoever brought it down.
            HuntHud?.ShowCallout(local ? Cyviro.Core.Loc.T("BEHEMOTH DOWN") : Cyviro.Core.Loc.T("THE BEHEMOTH IS DOWN"), BossColor, local);
            if (local && AtTheWheel) { Feedback?.SlowMotion(BounceBack, 0.6f); }
            if (local) { Cyviro.Net.SteamAchievements.Unlock("BEHEMOTH"); }
        }

        // The blow reaches only those caught near it, and throws each one from the centre.
        // Being caught by the blast is what breaks a chain.
        void Blast(HordeEvent e, VehicleActor rammer, Vector3 at)
        {
            // At the tank, not the walker's centre.
            Vector3 tank = hordeView.TankOf(e.Walker, at);
            // Remembered so that FlungFrom, in this same frame, can attribute bounces near the
            // tank to the blast.
            blastAt = tank;
            blastFrame = Time.frameCount;
            Feedback?.Fx?.Play(MatchFx.Kind.TankBlast, tank);
            hordeView.Ring(at, 6f, new Color(2.6f, 0.9f, 0.12f));
            Feedback?.PlayCueAt(tank, ProceduralSounds.Explosion, 1f, 0.95f);
            const float reach = 9f;
            foreach (VehicleActor car in vehicles)
            {
                Vector3 away = car.Motor.Body.position - at;
                float up = away.y; away.y = 0f;
                // Reach is a flat 9 m radius, combined with a height band of 4 m either way.
                if (away.sqrMagnitude > reach * reach || Mathf.Abs(up) > 4f) { continue; }
                bool local = car.ParticipantId == LocalParticipant;
                if (car == rammer)
                {
                    // The one that set it off is only lifted.
                    if (!car.Remote) { car.Motor.Knock(Vector3.up * 2.5f); }
                    if (local) { Felt(car, 0.2f, ScrumAtEdge); }
                    continue;
                }
                ChainBroken(car, e.Kind, e.Of);
                if (!car.Remote)
                {
                    Vector3 from = away.sqrMagnitude > 0.0001f ? away.normalized : car.transform.forward;
                    // The push is 8 at the centre and falls linearly to 4 at the 9 m edge; at 4.5
                    // m it is 8 × (1 − 0.25) = 6 outward, plus 3.5 up. A car sitting exactly on
                    // the centre is pushed along its own forward.
                    car.Motor.Knock(from * (8f * (1f - 0.5f * away.magnitude / reach)) + Vector3.up * 3.5f);
                }
                if (local)
                {
                    Felt(car, 0.45f, 0.6f);
                    First(HordeEventKind.Blasted, Cyviro.Core.Loc.T("BLOWN UP"), BomberColor, Cyviro.Core.Loc.T("RUN BOMBERS DOWN BEFORE THEY REACH YOU"));
                }
            }
        }

        Vector3 FlungFrom(Vector3 at, Vector3 from, out bool blown)
        {
            // The reach of the blast; outside it the bounce is the car's own.
            const float reach = 7f;
            // Counts only in the frame the blast happened and within 7 m of the tank. A bounce one
            // frame later keeps its own origin.
            blown = blastFrame == Time.frameCount && (at - blastAt).sqrMagnitude < reach * reach;
            return blown ? blastAt : from;
        }

        /// <summary>
        /// Pushes the car away from the walker horizontally, cancelling only the part of its speed
        /// that points back towards the walker.
        /// </summary>
        void Bounce(VehicleActor car, Vector3 at)
        {
            // Its own car echoed back; the host has it and does the same.
            if (car.Remote) { return; }
            Rigidbody body = car.Motor.Body;
            Vector3 away = body.position - at;
            away.y = 0f;
            // With no horizontal offset, the car is pushed backwards relative to its own facing.
            away = away.sqrMagnitude > 0.0001f ? away.normalized : -(body.rotation * Vector3.forward);
            // Whatever is left of the car's own walk-away: a car already going that way is not
            // fought, and a walker walked through is no backstop at all.
            float already = Mathf.Min(0f, Vector3.Dot(body.linearVelocity, away));
            // Example: driving into the walker at 10 m/s gives a Dot of −10, so the knock is 13.5
            // outward plus 1.2 up. A car already moving away gets only the 1.2 lift.
            car.Motor.Knock(away * (-already * 1.35f) + Vector3.up * 1.2f);
        }

        // Brute and Behemoth alike: the squash clears a radius around its feet.
        void Stomp(Vector3 at)
        {
            hordeView.Ring(at, 11f, new Color(2.8f, 0.07f, 0.66f));
            Feedback?.PlayCueAt(at, ProceduralSounds.Explosion, 0.8f, 0.55f);
            const float reach = 11f;
            foreach (VehicleActor car in vehicles)
            {
                Vector3 away = car.Motor.Body.position - at;
                float up = away.y; away.y = 0f;
                if (away.sqrMagnitude > reach * reach || Mathf.Abs(up) > 4f) { continue; }
                // ChainBroken is always passed Behemoth here, whichever walker stomped.
                ChainBroken(car, HordeEventKind.Stomped, WalkerKind.Behemoth);
                if (!car.Remote)
                {
                    Vector3 from = away.sqrMagnitude > 0.0001f ? away.normalized : car.transform.forward;
                    // The push is 9 at the feet and falls to 4.5 at the 11 m edge, plus 3 up.
                    car.Motor.Knock(from * (9f * (1f - 0.5f * away.magnitude / reach)) + Vector3.up * 3f);
                }
                if (car.ParticipantId != LocalParticipant) { continue; }
                Felt(car, 0.45f, 0.5f);
                First(HordeEventKind.Stomped, Cyviro.Core.Loc.T("STOMPED"), BossColor, Cyviro.Core.Loc.T("KEEP CLEAR OF ITS FEET · BOOST IN AND OUT"));
            }
        }

        void Felt(VehicleActor car, float punch, float shake)
        {
            // Only the screen of the one at the wheel moves.
            if (ChaseCamera == null || !AtTheWheel) { return; }
            // The punch points backwards from the car's facing.
            ChaseCamera.Punch(-car.transform.forward, punch);
            ChaseCamera.Shake(shake);
        }

        // Once per kind, and only when there is a hunt to be explained.
        void First(HordeEventKind kind, string headline, Color colour, string subline)
        {
            // Add reports false for a kind already called out, which stops repeats. Without a
            // hunt, the kind is not recorded at all, so it can still be called out once a hunt
            // starts.
            if (Hunting == null || !calledOut.Add(kind)) { return; }
            HuntHud?.ShowCallout(headline, colour, true, subline);
        }

        // Whether a bot should boost: a walker has latched on, or a seeker or Behemoth is
        // close ahead of it during a hunt.
        public bool HordeBoost(VehicleActor bot)
        {
            if (Horde == null) { return false; }
            // Any walker latched on is reason enough, even outside a hunt.
            if (Horde.LatchedOn(bot.ParticipantId) > 0) { return true; }
            if (Hunting == null) { return false; }
            Rigidbody body = bot.Motor.Body;
            Vector3 travel = body.rotation * Vector3.forward;
            foreach (var walker in Horde.Walkers)
            {
                // A Brute is never a target: pressing on one is the same mistake as letting a seeker
                // run it down.
                if (!walker.Alive || walker.Kind != WalkerKind.Bomber && walker.Kind != WalkerKind.Behemoth) { continue; }
                float dx = walker.X - body.position.x, dz = walker.Z - body.position.z;
                float range = Mathf.Sqrt(dx * dx + dz * dz);
                // Targets within 25 m whose flat projection onto the car's forward exceeds 0.9 of
                // their range count, a cone of about 26°. For example, a walker 20 m dead ahead
                // gives 20 > 18, so the bot boosts.
                if (range < 25f && dx * travel.x + dz * travel.z > 0.9f * range) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Set up by SetUpBall and left null outside ball mode.
        /// </summary>
        public StreetPitch Pitch { get; private set; }
        public Vector3 PitchOrigin { get; private set; }
        public BallSim Ball { get; private set; }
        public BallTally BallSheet { get; private set; }
        internal BallBrain BallMinds { get; private set; }
        /// <summary>
        /// Each pad is a pitch-space position paired with a flag; the flag picks the longer respawn
        /// and the wider pickup radius.
        /// </summary>
        public IReadOnlyList<(System.Numerics.Vector3, bool)> BallPads { get; private set; }
        /// <summary>
        /// The Session.Elapsed time at which each pad was last taken. It starts at negative
        /// infinity, so every pad begins ready.
        /// </summary>
        public double[] BallPadTaken { get; private set; }

        // Big pads come back after ten seconds, small ones after four.
        public bool PadReady(int pad)
        {
            // Example: a small pad taken at 12.0 s is ready again from 16.0 s.
            return Session.Elapsed - BallPadTaken[pad] >= (BallPads[pad].Item2 ? 10f : 4f);
        }

        /// <summary>
        /// Raised with the scoring team, then the scorer and assist from BallSheet.Goal, either of
        /// which may be null.
        /// </summary>
        public event Action<int, int?, int?> GoalScored;

        /// <summary>
        /// These three factors are neutral (1) outside ball mode and take the listed values inside
        /// it.
        /// </summary>
        float BallPace => Ball == null ? 1f : 0.6f;
        float BallPull => Ball == null ? 1f : 2.5f;
        float BallGrip => Ball == null ? 1f : 3f;

        // A car that touched the ball in the last two seconds is held back a little.
        float BallSlow(VehicleActor actor)
        {
            // ballTouchedAt is indexed like vehicles, so the car's index is found by a linear
            // search. An untouched slot holds negative infinity and never slows.
            if (Ball == null || ballTouchedAt == null) { return 1f; }
            for (int i = 0; i < vehicles.Count && i < ballTouchedAt.Length; i++)
            {
                if (vehicles[i] != actor) { continue; }
                return Session.Elapsed - ballTouchedAt[i] < 2d ? 0.7f : 1f;
            }
            return 1f;
        }

        float BallRecharge => Ball == null ? 1f : 0f;

        bool BallMatch(NetSession.MatchSetup online)
        {
            if (Cruising) { return false; }
            // An online setup's mode takes precedence; offline, the override wins over saved
            // settings. Cruising is never a ball match.
            GameMode mode = online == null ? (ModeOverride ?? Settings.Mode) : online.Mode;
            return MatchRules.IsBall(mode);
        }

        /// <summary>
        /// Loaded from Resources on each access.
        /// </summary>
        static TextAsset BallFile => Resources.Load<TextAsset>("Places/HitballBoulevard");

        void SetUpBall()
        {
            // Does nothing unless the rules enable balls. An existing Pitch is reused.
            if (!Session.Rules.Balls) { return; }
            if (Pitch == null) { Pitch = new StreetPitch(320f, 40f, 26f, 30f); }
            // Starts at the lowest road height; BuildPitch later snaps it to the ground by
            // raycast.
            PitchOrigin = new Vector3(0f, Arena != null ? lowestRoad : 0f, 0f);
            Ball = new BallSim(Pitch);
            BallSheet = new BallTally(Session.Participants.Select(p => p.ParticipantId));
            BallMinds = new BallBrain(Pitch);
            BallPads = Pitch.Pads();
            BallPadTaken = Enumerable.Repeat(double.NegativeInfinity, BallPads.Count).ToArray();
            // Every per-car array is sized to the participant count and indexed by slot, in step
            // with vehicles.
            int n = Session.Participants.Count;
            ballCars = new BallCar[n];
            ballContacts = new BallContact[n];
            ballViews = new BallBotView[n];
            ballTouching = new bool[n];
            // Negative infinity means never touched, so BallSlow starts at full pace.
            ballTouchedAt = Enumerable.Repeat(double.NegativeInfinity, n).ToArray();
            hitboxCentre = new Vector3[n];
            hitboxHalf = new Vector3[n];
        }

        bool KickoffSpot(int id, float lift, out Vector3 start, out Quaternion facing)
        {
            start = default;
            facing = Quaternion.identity;
            if (Ball == null) { return false; }
            int team = Session.TeamOf(id);
            // A car's slot is its order among teammates in the participant list. It fails if there
            // is no ball or there are more teammates than the pitch offers spots.
            List<int> mates = Session.Participants.Where(p => p.TeamId == team).Select(p => p.ParticipantId).ToList();
            var spots = Pitch.Kickoff(team, mates.Count);
            int slot = mates.IndexOf(id);
            if (slot < 0 || slot >= spots.Count) { return false; }
            start = OnStreet(spots[slot].Item1) + Vector3.up * lift;
            facing = Quaternion.LookRotation(U(spots[slot].Item2));
            return true;
        }

        /// <summary>
        /// Relies on SetUpBall having sized hitboxHalf and hitboxCentre. It also arms aerials and
        /// fills boost for every car.
        /// </summary>
        void DressBall()
        {
            if (Ball == null) { return; }
            for (int i = 0; i < vehicles.Count; i++)
            {
                VehicleMotor motor = vehicles[i].Motor;
                motor.Aerials = true;
                motor.BoostEnergy = 1f;
                BoxCollider box = motor.GetComponent<BoxCollider>();
                Vector3 size = box != null ? box.size : motor.Tuning.BodySize;
                Vector3 centre = box != null ? box.center : Vector3.zero;
                // The hitbox stands taller than the body, grown upwards.
                float extra = size.y * (HitboxTaller - 1f);
                hitboxHalf[i] = new Vector3(size.x, size.y + extra, size.z) / 2f;
                hitboxCentre[i] = centre + Vector3.up * (extra / 2f);
            }
            if (Arena != null) { BuildPitch(); }
            ballView = new GameObject("Ball").AddComponent<BallView>();
            ballView.transform.SetParent(transform, false);
            ballView.transform.localPosition = PitchOrigin;
            ballView.Initialize(this);
        }

        void BuildPitch()
        {
            // Casts down from 30 m above over 60 m, ignoring layer 6 and triggers, and lowers or
            // raises the origin to the ground hit.
            if (Physics.Raycast(PitchOrigin + Vector3.up * 30f, Vector3.down, out RaycastHit hit, 60f, ~(1 << 6), QueryTriggerInteraction.Ignore))
            {
                PitchOrigin = new Vector3(PitchOrigin.x, hit.point.y, PitchOrigin.z);
            }
            pitchView = new GameObject("Pitch").AddComponent<PitchView>();
            pitchView.transform.SetParent(transform, false);
            pitchView.transform.localPosition = PitchOrigin;
            pitchView.Build(this);
        }

        void FinishBall()
        {
            if (Ball == null) { return; }
            Breakables?.Clear(PitchOrigin + Vector3.up * 5f, Quaternion.identity, new Vector3(Pitch.HalfWidth, 10f, Pitch.End));
        }

        // The nearest free spot on the pitch, facing the ball.
        bool RecoverOnPitch(VehicleActor actor)
        {
            Vector3 current = actor.Motor.Body.position;
            foreach (Vector3 spot in Pitch.Spots(20f).Select(OnStreet).OrderBy(s => (s - current).sqrMagnitude))
            {
                Vector3 position = spot + Vector3.up;
                // Faces the ball unless it is within 1 m flat, and then faces world forward.
                Quaternion facing = Quaternion.LookRotation(Flat(BallDrawn - position).sqrMagnitude > 1f ? Flat(BallDrawn - position) : Vector3.forward);
                if (vehicles.Any(other => other != actor && (other.Motor.Body.position - position).sqrMagnitude < 64f)) { continue; }
                if (Physics.CheckBox(position, new Vector3(1.2f, 0.45f, 2.2f), facing, ~(1 << 6))) { continue; }
                actor.Motor.Recover(position, facing);
                actor.LastRecovery = Clock;
                Recovered?.Invoke(actor, current);
                CarDissolve.BackOnRoad(actor);
                return true;
            }
            return false;
        }

        void TickBall()
        {
            if (Ball == null) { return; }
            float step = Time.fixedDeltaTime;
            // Before play the ball keeps stepping with no cars. A due kickoff fires once the
            // countdown reaches 3 s or less.
            if (!Session.InPlay)
            {
                if (kickoffDue && Session.Phase == MatchPhase.Countdown && Session.CountdownRemaining <= 3d) { Kickoff(); }
                Ball.Step(step, null, null);
                BallLookAhead();
                return;
            }
            for (int i = 0; i < vehicles.Count; i++)
            {
                VehicleMotor motor = vehicles[i].Motor;
                Rigidbody body = motor.Body;
                // The dodge rotation, lift and spin are folded in so the sim sees the hitbox as it
                // currently is, offset by its raised centre.
                Quaternion dodge = motor.DodgeTurn(Time.fixedTime);
                Quaternion turned = body.rotation * dodge;
                ballCars[i] = new BallCar
                {
                    Id = vehicles[i].ParticipantId,
                    Team = Session.TeamOf(vehicles[i].ParticipantId),
                    Position = OnPitch(body.position + Vector3.up * motor.DodgeLift(dodge) + turned * hitboxCentre[i]),
                    Rotation = Q(turned),
                    HalfSize = N(hitboxHalf[i]),
                    Velocity = N(body.linearVelocity),
                    Spin = N(body.angularVelocity + motor.DodgeSpinAt(Time.fixedTime)),
                    Mass = body.mass,
                };
            }
            // Read from the previous look-ahead, so Touch gets the predicted goal both before and
            // after this step.
            int goingBefore = BallGoingInto;
            Ball.Step(step, ballCars, ballContacts);
            BallLookAhead();
            for (int i = 0; i < vehicles.Count; i++)
            {
                BallContact contact = ballContacts[i];
                if (contact.Touched) { vehicles[i].Motor.Body.AddForceAtPosition(U(contact.Impulse), OnStreet(contact.Point), ForceMode.Impulse); }
                if (contact.Touched) { ballTouchedAt[i] = Session.Elapsed; }
                // Only the first step of a contact counts as a touch, so a ball held against a car
                // is one touch.
                if (contact.Touched && !ballTouching[i]) { BallSheet.Touch(ballCars[i].Id, ballCars[i].Team, Session.Elapsed, goingBefore, BallGoingInto); }
                ballTouching[i] = contact.Touched;
            }
            int goal = Ball.Scored;
            if (goal >= 0)
            {
                // A goal in one end counts for the other team.
                int team = 1 - goal;
                var (scorer, assist) = BallSheet.Goal(team, Session.Elapsed);
                if (Session.Goal(team, scorer, 5.5))
                {
                    // A kickoff is scheduled only when the session has gone back into countdown
                    // after the goal.
                    kickoffDue = Session.Phase == MatchPhase.Countdown;
                    GoalScored?.Invoke(team, scorer, assist);
                }
            }
            else if (Session.Phase == MatchPhase.SuddenDeath && Session.Elapsed > Session.Rules.Duration + 180d)
            {
                Session.Finish();
            }
            TakePads();
        }

        void BallLookAhead()
        {
            // Fills BallPath with PathSteps predicted points. BallGoingInto is the first goal
            // crossed segment by segment from the current position, or −1.
            Ball.Predict(PathStep, PathSteps, BallPath);
            BallGoingInto = -1;
            System.Numerics.Vector3 from = Ball.Position;
            foreach (System.Numerics.Vector3 point in BallPath)
            {
                if ((BallGoingInto = Pitch.GoalCrossed(from, point)) >= 0) { break; }
                from = point;
            }
            for (int i = 0; i < vehicles.Count; i++)
            {
                Rigidbody body = vehicles[i].Motor.Body;
                ballViews[i] = new BallBotView
                {
                    Id = vehicles[i].ParticipantId,
                    Team = Session.TeamOf(vehicles[i].ParticipantId),
                    Position = OnPitch(body.position),
                    Forward = N(body.rotation * Vector3.forward),
                    Velocity = N(body.linearVelocity),
                    Grounded = vehicles[i].Motor.IsGrounded,
                };
            }
            // A ball no one has touched that moves slower than 0.1 (squared below 0.01) is treated
            // like the countdown for the bots.
            bool untouched = Ball.LastTouch < 0 && Ball.Velocity.LengthSquared() < 0.01f;
            BallMinds.Look(Session.Elapsed, ballViews, Ball.Position, BallPath, PathStep, Session.Phase == MatchPhase.Countdown || untouched, BallGoingInto);
        }

        // Rebuilt only when the countdown second, team, camera or language changes.
        public string BallLine()
        {
            if (Ball == null) { return null; }
            // Countdown keys start at 1000, so 2.3 s left gives ceil 3, key 1003 and "KICKOFF IN
            // 3". Otherwise the key is team × 2 plus the camera bit, so team 1 on ball cam gives
            // 3.
            int key = kickoffDue
                ? 1000 + Mathf.CeilToInt((float)Session.CountdownRemaining)
                : Session.TeamOf(LocalParticipant) * 2 + (Cyviro.ChaseCamera.BallCam ? 1 : 0);
            // A language change bumps Loc.Version, so the text is rebuilt even when the key is
            // unchanged.
            if (key == ballLineKey && ballLineLanguage == Cyviro.Core.Loc.Version) { return ballLine; }
            ballLineKey = key;
            ballLineLanguage = Cyviro.Core.Loc.Version;
            string team = PrototypeHud.BallTeam(Session.TeamOf(LocalParticipant));
            ballLine = kickoffDue
                ? Cyviro.Core.Loc.F("KICKOFF IN {0}", key - 1000)
                : Cyviro.Core.Loc.F("YOU: {0} · {1}", team, Cyviro.ChaseCamera.BallCam ? Cyviro.Core.Loc.T("BALL CAM") : Cyviro.Core.Loc.T("CAR CAM"));
            return ballLine;
        }

        /// <summary>
        /// Uses the view's drawn position when the view exists, and otherwise the sim position
        /// lifted onto the street.
        /// </summary>
        public Vector3 BallDrawn => ballView != null ? ballView.Drawn : OnStreet(Ball.Position);

        internal BallAim BallAimFor(int index) => BallMinds.Aim(index);

        void Kickoff()
        {
            // Cleared first so TickBall calls this only once per countdown. Remote cars are left
            // to their owners.
            kickoffDue = false;
            Ball.Spot();
            for (int i = 0; i < vehicles.Count; i++)
            {
                VehicleActor car = vehicles[i];
                if (car.Remote) { continue; }
                float lift = car.Motor.Tuning.BodySize.y / 2f + 0.5f;
                if (!KickoffSpot(car.ParticipantId, lift, out Vector3 start, out Quaternion facing)) { continue; }
                car.Motor.Recover(start, facing);
                car.Motor.BoostEnergy = 1f;
                // Touch state is reset so the first contact after kickoff counts as a new touch.
                ballTouching[i] = false;
                ballTouchedAt[i] = double.NegativeInfinity;
            }
        }

        void TakePads()
        {
            foreach (VehicleActor car in vehicles)
            {
                VehicleMotor motor = car.Motor;
                // Cars already within 0.01 of full boost pass over pads without using them.
                if (car.Remote || motor.BoostEnergy >= motor.Tuning.BoostCapacity - 0.01f) { continue; }
                Vector3 onPitch = U(OnPitch(motor.Body.position));
                // More than 3 m above the pitch is airborne and takes nothing.
                if (onPitch.y > 3f) { continue; }
                for (int i = 0; i < BallPads.Count; i++)
                {
                    var pad = BallPads[i];
                    float radius = pad.Item2 ? 4.5f : 3f;
                    if (!PadReady(i)) { continue; }
                    // Pickup uses horizontal distance only; radius is 4.5 m for a big pad and 3 m
                    // for a small one.
                    if (new Vector2(onPitch.x - pad.Item1.X, onPitch.z - pad.Item1.Z).sqrMagnitude > radius * radius) { continue; }
                    if (pad.Item2) { motor.RefillBoost(); }
                    else { motor.AddBoost(SmallPadBoost); }
                    BallPadTaken[i] = Session.Elapsed;
                    // A car takes at most one pad per step.
                    break;
                }
            }
        }

        internal Material PitchSurface(Color colour) => Material(colour);

        internal void Own(UnityEngine.Object resource) => ownedResources.Add(resource);

        /// <summary>
        /// N and U copy components between Unity and System.Numerics vectors unchanged.
        /// </summary>
        internal static System.Numerics.Vector3 N(Vector3 v) => new System.Numerics.Vector3(v.x, v.y, v.z);

        internal static Vector3 U(System.Numerics.Vector3 v) => new Vector3(v.X, v.Y, v.Z);

        /// <summary>
        /// OnStreet and OnPitch are inverses: for example, with the origin at y = 2, a pitch point
        /// at height 0 lies on the street at height 2.
        /// </summary>
        internal Vector3 OnStreet(System.Numerics.Vector3 p) => U(p) + PitchOrigin;

        internal System.Numerics.Vector3 OnPitch(Vector3 p) => N(p - PitchOrigin);

        static System.Numerics.Quaternion Q(Quaternion q) => new System.Numerics.Quaternion(q.x, q.y, q.z, q.w);

        public void ReportHit(VehicleActor attacker, VehicleActor victim, float closingSpeed, Vector3 direction, float impulse, Vector3 point)
        {
            // A HitFilter that returns true swallows the hit before ResolveHit sees it.
            if (HitFilter != null && HitFilter(attacker, victim, closingSpeed, direction, impulse, point)) { return; }
            ResolveHit(attacker, victim, closingSpeed, direction, impulse, point);
        }
    }
}
