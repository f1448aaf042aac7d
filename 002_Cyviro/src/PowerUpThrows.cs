/*
 * Runs the thrown power-ups of a match: homing seekers and traps left on the road behind a car.
 * Launch creates one of either kind. FixedUpdate then ages, steers and sweeps each seeker with
 * physics casts, lays further traps for any active strip, and tests every trap against the arena's
 * cars and traffic. Update only smooths the visible seeker objects, flashes and burns the trap
 * pads, and spreads and fades the oil decals. InterceptInReach and Incoming let other code pop,
 * light or query these throws. When the session leaves play, the next physics step removes every
 * seeker, strip and trap.
 */
using System;
using System.Collections.Generic;
using Cyviro.Core;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Cyviro
{
    // Thrown power-ups. A SEEKER leaves the nose of the thrower's car, picks a target in a cone ahead
    // (a decoy stands in for its car), skims the road and homes in until it hits, is dodged or times out.
    // A TRAP is a slick laid behind the car; it catches rival cars and traffic driving over it, and can
    // be set alight.
    [RequireComponent(typeof(PrototypeArena))]
    public sealed class PowerUpThrows : MonoBehaviour
    {
        /// <summary>
        /// The sweep uses this radius, so a seeker counts as hitting anything that comes within
        /// 0.45 of its path, not only what lies on the path itself.
        /// </summary>
        const float SeekerRadius = 0.45f; // radius of the seeker's swept sphere

        // A seeker glides this high above the road it's over.
        const float SkimHeight = 0.9f;

        /// <summary>
        /// Measured along the car's flattened forward. The seeker also starts 0.3 above the car's
        /// body position.
        /// </summary>
        const float LaunchAhead = 3.2f; // it leaves from the nose, not the middle of the car
        /// <summary>
        /// Half-angle, in degrees, measured on the horizontal plane. It also scales the score in
        /// Target, where a car at this angle costs twice as much as the same car dead ahead.
        /// </summary>
        const float LockAngle = 40f; // cone ahead of the thrower the target is picked from
        /// <summary>
        /// This is only the starting spot. Drop then casts down onto whatever lies under it.
        /// </summary>
        const float DropBehind = 4.5f; // how far behind the car a trap is put down

        /// <summary>
        /// Distance is measured in 3D from the car's position at the last drop, so a strip lays one
        /// trap for every 4.5 units the car travels.
        /// </summary>
        const float StripSpacing = 4.5f; // how far the car runs before the next trap of a strip goes down

        /// <summary>
        /// Only the vertical part of the target body's angular velocity is compared, and its sign
        /// is ignored.
        /// </summary>
        const float DodgeTurn = 2.2f; // rad/s of yaw that counts as a dodge - not normal steering
        const float DodgeRange = 25f; // a dodge only counts while the seeker is this close

        /// <summary>
        /// It also ends the trap early: once this runs out the trap is removed, whatever its age.
        /// </summary>
        const float BurnSeconds = 2.5f; // a lit trap's burn

        /// <summary>
        /// Applied by Knock only when the trap is burning and ThrownReach reports a Hit.
        /// </summary>
        const float BurnLift = 4f; // upward knock a burning trap gives a car it catches

        PrototypeArena arena;
        MatchFeedback feedback;

        /// <summary>
        /// All three lists are walked backwards in FixedUpdate, because entries are removed while
        /// the loop is running.
        /// </summary>
        readonly List<Seeker> seekers = new();
        readonly List<Trap> traps = new();
        readonly List<Strip> strips = new();
        /// <summary>
        /// Keyed by thrower participant id. The value is null when the last seeker locked onto
        /// nothing, or onto a decoy.
        /// </summary>
        readonly Dictionary<int, int?> lockedOn = new(); // the thrower's last lock, either a car or none
        /// <summary>
        /// Shared scratch space for the seeker sweep. A cast reports at most 16 hits, and anything
        /// beyond that is not seen.
        /// </summary>
        readonly RaycastHit[] hitBuffer = new RaycastHit[16];
        /// <summary>
        /// Fixed seed, so the sequence of random slick rotations is the same every time the
        /// component is created.
        /// </summary>
        readonly System.Random scatter = new System.Random(911);

        public int SeekerCount => seekers.Count;
        public int TrapCount => traps.Count;

        /// <summary>
        /// Null both when the user never threw a seeker and when the last throw had no real car
        /// locked.
        /// </summary>
        public int? LockedOn(int user) => lockedOn.TryGetValue(user, out var lockedTarget) ? lockedTarget : null;

        const float OilAbove = 0.6f; // how high above the road the slick's projector sits

        /// <summary>
        /// The projection box is this deep. With the pivot in Oil, it runs from the projector
        /// straight down through the road.
        /// </summary>
        const float OilDepth = 1.6f; // and how deep it projects

        const float OilSpread = 0.3f; // seconds a fresh slick takes to spread to full size

        /// <summary>
        /// A copy of the OilSlick resource, built on first use and owned by this component, which
        /// destroys it in OnDestroy.
        /// </summary>
        Material oil;
        /// <summary>
        /// Static, so it is built once and shared by every instance and every later match.
        /// </summary>
        static Texture2D oilLook;

        // The nearest seeker homing on this participant (not on a decoy), if any.
        public bool Incoming(int participant, out Vector3 at, out float distance)
        {
            // Defaults handed back when no seeker qualifies. The method then returns false.
            at = Vector3.zero;
            distance = float.PositiveInfinity;

            foreach (var seeker in seekers)
            {
                // Seekers with no target, seekers chasing bait, and seekers aimed at someone else
                // are all left out. The distance is measured to the target's body, not to a decoy.
                if (seeker.Target == null || seeker.Bait != null || seeker.Target.ParticipantId != participant)
                    continue;

                float gap = Vector3.Distance(seeker.Position, seeker.Target.Motor.Body.position);
                if (gap < distance) { distance = gap; at = seeker.Position; }
            }

            return distance < float.PositiveInfinity;
        }

        // Seekers in reach are popped; traps in reach are lit, or cleared if they are another player's Mine.
        public int InterceptInReach(Vector3 centre, float reach, int user)
        {
            // Counts seekers popped plus traps cleared or lit.
            int popped = 0;
            float reachSq = reach * reach;

            for (int i = seekers.Count - 1; i >= 0; i--)
            {
                var seeker = seekers[i];
                // The caller's own seekers are spared. Every other seeker within reach bursts in
                // the air, not on a car.
                if (seeker.User == user || (seeker.Position - centre).sqrMagnitude > reachSq) continue;
                Burst(i, seeker.Position, false);
                popped++;
            }

            for (int i = traps.Count - 1; i >= 0; i--)
            {
                var trap = traps[i];
                if ((trap.Position - centre).sqrMagnitude > reachSq) continue;

                // Mines are the one trap kind that gets removed. A rival's mine is cleared, and
                // the caller's own mine is left alone.
                if (trap.PowerUp.Id == "Mine")
                {
                    if (trap.User == user) continue;
                    Clear(trap);
                    traps.RemoveAt(i);
                    popped++;
                    continue;
                }

                // A trap that is already burning is skipped and not counted. Otherwise it is lit
                // and handed to the caller: from then on it ignores the caller's car and counts
                // hits for them.
                if (trap.Burning > 0f) continue;
                trap.Burning = BurnSeconds;
                trap.User = user;
                // Emptying the caught set lets cars that already drove over the cold slick be
                // caught again, this time by the fire.
                trap.Caught.Clear();
                if (feedback != null)
                {
                    float size = trap.Entry.TrapRadius * 1.6f;
                    feedback.BurstAt(trap.Position, size, new Color(1f, 0.45f, 0.1f));
                    feedback.Fx?.PlayFor(MatchFx.Kind.Fire, trap.Position, BurnSeconds, size);
                }
                popped++;
            }

            return popped;
        }

        void Awake()
        {
            // The arena is required by the class attribute. The feedback component is optional, so
            // every use of it is null-checked.
            arena = GetComponent<PrototypeArena>();
            feedback = GetComponent<MatchFeedback>();
        }

        public void Launch(VehicleActor user, PowerUpDefinition powerUp, PowerUpEntry entry)
        {
            // A null entry makes the call do nothing, so nothing is thrown.
            if (entry == null) return;

            var body = user.Motor.Body;
            // Flattened to the horizontal, so a car that is pitched or tilted still throws level.
            Vector3 forward = Vector3.ProjectOnPlane(body.rotation * Vector3.forward, Vector3.up).normalized;

            if (powerUp.Throws == PowerUpThrow.Seeker)
            {
                var pick = Target(user, forward, entry.SeekRange, out var bait);
                // A lock is only recorded for a real car. Picking a decoy, or nothing at all,
                // stores null.
                lockedOn[user.ParticipantId] = pick != null && bait == null ? pick.ParticipantId : null;
                var seeker = new Seeker
                {
                    User = user.ParticipantId,
                    PowerUp = powerUp,
                    Entry = entry,
                    Target = pick,
                    Bait = bait,
                    Position = body.position + forward * LaunchAhead + Vector3.up * 0.3f,
                    Direction = forward,
                    Body = new GameObject("Seeker").transform
                };
                // Body is the visible object. It follows Position in Update, while all the physics
                // runs on Position.
                seeker.Body.SetParent(transform);
                seeker.Body.position = seeker.Position;
                if (feedback != null)
                    feedback.Fx?.Follow(MatchFx.Kind.Seeker, seeker.Body, 0f, float.MaxValue, entry.Color);

                // It sounds where it's flying.
                var sound = seeker.Body.gameObject.AddComponent<AudioSource>();
                // Looped 3D source with linear falloff between 6 and 120 units. It lives on the
                // seeker's object, so it stops when Burst destroys that object.
                sound.clip = ProceduralSounds.SeekerFlight;
                sound.loop = true;
                sound.spatialBlend = 1f;
                sound.minDistance = 6f;
                sound.maxDistance = 120f;
                sound.rolloffMode = AudioRolloffMode.Linear;
                sound.volume = 0.7f;
                sound.Play();

                seekers.Add(seeker);
                if (feedback != null) feedback.Thrown(seeker.Position, false);
            }
            else if (powerUp.Throws == PowerUpThrow.Trap)
            {
                // The first trap goes down at once. A strip only adds the traps that come after
                // it.
                var at = Drop(user, powerUp, entry);

                // Last starts at the car's current position, so the first trap the strip adds goes
                // down after another 4.5 units of travel.
                if (entry.StripSeconds > 0f)
                    strips.Add(new Strip
                    {
                        User = user, PowerUp = powerUp, Entry = entry,
                        Until = Time.time + entry.StripSeconds, Last = body.position
                    });

                if (feedback != null) feedback.Thrown(at, true);
            }
        }

        // Lays a trap on the road behind the car.
        Vector3 Drop(VehicleActor user, PowerUpDefinition powerUp, PowerUpEntry entry)
        {
            var body = user.Motor.Body;
            Vector3 forward = Vector3.ProjectOnPlane(body.rotation * Vector3.forward, Vector3.up).normalized;
            Vector3 at = body.position - forward * DropBehind;
            // The ray starts 3 above the spot and reaches 7 below it, skipping layer 6 and
            // triggers. If it hits nothing, the trap stays at the unprojected point behind the
            // car.
            if (Physics.Raycast(at + Vector3.up * 3f, Vector3.down, out var ground, 10f, ~(1 << 6), QueryTriggerInteraction.Ignore))
                at = ground.point;

            float glow = arena.Look != null ? arena.Look.MarkerGlow : 1f;
            // May return null when the slick material can't be loaded. The pad then stands in as
            // the visible slick: it is thicker and brighter and gets a second material.
            var slick = Oil(at, entry.TrapRadius);
            bool hasOil = slick != null;

            var pad = new GameObject("Slick", typeof(MeshFilter), typeof(MeshRenderer)).AddComponent<GroundPad>();
            pad.transform.SetParent(transform);
            pad.Initialize(entry.TrapRadius, hasOil ? 0.15f : 0.3f,
                arena.GlowMaterial(entry.Color, glow * (hasOil ? 0.5f : 0.7f), 1f),
                hasOil ? null : arena.GlowMaterial(entry.Color * 0.5f, 0.1f, 1f));
            pad.Lay(at, arena.RoadTops, 1f);

            // The Position kept here is the one used for catching cars, for interception and for
            // the effects.
            traps.Add(new Trap
            {
                User = user.ParticipantId, PowerUp = powerUp, Entry = entry,
                Position = at, Pad = pad, Oil = slick
            });
            return at;
        }

        // The best target in the cone ahead: near and central scores best, the carrier counts double.
        VehicleActor Target(VehicleActor user, Vector3 forward, float range, out Decoy bait)
        {
            VehicleActor best = null;
            bait = null;
            float bestScore = float.PositiveInfinity;
            Vector3 from = user.Motor.Body.position;

            foreach (var vehicle in arena.Vehicles)
            {
                // Only cars the session allows the user to affect are considered. This presumably
                // rules out the user's own car, but CanAffect itself decides that.
                if (!arena.Session.CanAffect(user.ParticipantId, vehicle.ParticipantId)) continue;

                var decoy = arena.DecoyOf(vehicle.ParticipantId);
                // When the car has a decoy out, the decoy's position is aimed at and scored
                // instead of the car's. The car is still returned, and the decoy comes back
                // through bait.
                Vector3 offset = Vector3.ProjectOnPlane((decoy != null ? decoy.Position : vehicle.Motor.Body.position) - from, Vector3.up);
                float distance = offset.magnitude;
                float angle = Vector3.Angle(forward, offset);
                // Anything nearer than 1 unit is ignored, which also keeps Vector3.Angle from
                // working on a near-zero offset.
                if (distance > range || distance < 1f || angle > LockAngle) continue;

                float score = distance * (1f + angle / LockAngle)
                    * (arena.Session.CarrierId == vehicle.ParticipantId ? 0.5f : 1f);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = vehicle;
                    bait = decoy;
                }
            }

            return best;
        }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            bool inPlay = arena.Session.InPlay;

            for (int i = seekers.Count - 1; i >= 0; i--)
            {
                var seeker = seekers[i];
                seeker.Age += dt;
                // A seeker that has outlived its ThrowSeconds, or any seeker once play stops,
                // bursts where it is. Burst removes it at index i, which is safe while walking
                // backwards.
                if (!inPlay || seeker.Age > seeker.Entry.ThrowSeconds)
                    Burst(i, seeker.Position, false);
                else
                    Fly(i, seeker, dt);
            }

            for (int i = strips.Count - 1; i >= 0; i--)
            {
                var strip = strips[i];
                // strip.User is a Unity object, so this also ends the strip once the car's object
                // has been destroyed.
                if (!inPlay || strip.User == null || Time.time > strip.Until)
                {
                    strips.RemoveAt(i);
                    continue;
                }

                Vector3 now = strip.User.Motor.Body.position;
                if ((now - strip.Last).sqrMagnitude >= StripSpacing * StripSpacing)
                {
                    Drop(strip.User, strip.PowerUp, strip.Entry);
                    strip.Last = now;
                }
            }

            for (int i = traps.Count - 1; i >= 0; i--)
            {
                var trap = traps[i];
                trap.Age += dt;
                // The burn timer counts down only while the trap is lit. The test is true on the
                // step where it crosses zero.
                bool burntOut = trap.Burning > 0f && (trap.Burning -= dt) <= 0f;
                if (!inPlay || trap.Age > trap.Entry.ThrowSeconds || burntOut)
                {
                    Clear(trap);
                    traps.RemoveAt(i);
                }
                else
                {
                    // Only traps that survive this step get to catch anything.
                    Catch(trap);
                }
            }
        }

        void Fly(int index, Seeker seeker, float dt)
        {
            float speed = seeker.Entry.ThrowSpeed;
            // Once the decoy is gone, the seeker falls back to the car it was locked to, since
            // Target is still set.
            if (seeker.Bait != null && !seeker.Bait.Alive) seeker.Bait = null;

            if (seeker.Bait != null)
            {
                Vector3 toBait = seeker.Bait.Position - seeker.Position;
                // Decoys are not in the physics sweep, so contact with one is decided by this 2.2
                // distance check.
                if (toBait.magnitude < 2.2f)
                {
                    seeker.Bait.Burst(true);
                    Burst(index, seeker.Position, true);
                    return;
                }

                // The seeker aims ahead of the moving bait by the time it would take to get there,
                // capped at 0.6 s. Example: 30 away at a speed of 60 gives a 0.5 s lead.
                Vector3 lead = Vector3.ProjectOnPlane(toBait + seeker.Bait.Velocity * Mathf.Clamp(toBait.magnitude / speed, 0f, 0.6f), Vector3.up);
                if (lead.sqrMagnitude > 0.01f)
                    seeker.Direction = Vector3.RotateTowards(seeker.Direction, lead.normalized, seeker.Entry.SeekTurn * Mathf.Deg2Rad * dt, 0f);
            }
            else if (seeker.Target != null)
            {
                var body = seeker.Target.Motor.Body;
                Vector3 toTarget = body.position - seeker.Position;
                // A hard turn within dodge range records the dodge and drops the target. The
                // seeker then flies straight on along its current direction until it hits
                // something or times out.
                if (toTarget.magnitude < DodgeRange && Mathf.Abs(Vector3.Dot(body.angularVelocity, Vector3.up)) > DodgeTurn)
                {
                    arena.Session.RecordDodge(seeker.Target.ParticipantId, seeker.PowerUp.Id, seeker.User);
                    seeker.Target = null;
                }
                else
                {
                    // Same lead as for bait: up to 0.6 s of the target's velocity, flattened so
                    // the seeker steers only horizontally.
                    Vector3 lead = Vector3.ProjectOnPlane(toTarget + body.linearVelocity * Mathf.Clamp(toTarget.magnitude / speed, 0f, 0.6f), Vector3.up);
                    if (lead.sqrMagnitude > 0.01f)
                        seeker.Direction = Vector3.RotateTowards(seeker.Direction, lead.normalized, seeker.Entry.SeekTurn * Mathf.Deg2Rad * dt, 0f);
                }
            }

            Vector3 next = seeker.Position + seeker.Direction * speed * dt;
            // The ray starts 4 above the next position and reaches 10 below it. On a hit, the
            // seeker moves halfway to the skim height each step instead of snapping to it. If
            // nothing is below, its height is kept.
            if (Physics.Raycast(next + Vector3.up * 4f, Vector3.down, out var ground, 14f, ~(1 << 6), QueryTriggerInteraction.Ignore))
                next.y = Mathf.Lerp(next.y, ground.point.y + SkimHeight, 0.5f);

            Vector3 step = next - seeker.Position;
            // The sweep covers all layers except triggers. It is the only place a seeker meets
            // cars, traffic and walls.
            int count = Physics.SphereCastNonAlloc(seeker.Position, SeekerRadius, step.normalized, hitBuffer, step.magnitude, -1, QueryTriggerInteraction.Ignore);

            // Nearest hit first.
            for (int i = 1; i < count; i++)
            {
                var hit = hitBuffer[i];
                int j = i - 1;
                while (j >= 0 && hitBuffer[j].distance > hit.distance)
                {
                    hitBuffer[j + 1] = hitBuffer[j];
                    j--;
                }
                hitBuffer[j + 1] = hit;
            }

            for (int i = 0; i < count; i++)
            {
                var hit = hitBuffer[i];
                var vehicle = hit.collider.GetComponentInParent<VehicleActor>();
                if (vehicle != null)
                {
                    // The seeker passes through its own current user and through any car it isn't
                    // allowed to affect, and keeps checking further hits.
                    if (vehicle.ParticipantId == seeker.User || !arena.Session.CanAffect(seeker.User, vehicle.ParticipantId))
                        continue;

                    // In mirror mode, a car tagged Reflects sends the seeker back, but only once.
                    // TurnedBack blocks this rule for a seeker that was already reflected, though
                    // it is still passed to ThrownReach.
                    bool reflected = arena.ThrownReach(seeker.User, vehicle, seeker.PowerUp, seeker.Direction, seeker.TurnedBack) == ReachResult.Reflected
                        || (arena.Session.IsMirror && !seeker.TurnedBack && arena.Session.Has(vehicle.ParticipantId, EffectTags.Reflects));
                    if (reflected)
                    {
                        int thrower = seeker.User;
                        seeker.User = vehicle.ParticipantId;
                        // The reflected seeker is now owned by the reflecting car. It is aimed at
                        // the old thrower by using the thrower's id as an index into the arena's
                        // vehicles, and gets no target if that index is out of range.
                        seeker.Target = thrower >= 0 && thrower < arena.Vehicles.Count ? arena.Vehicles[thrower] : null;
                        seeker.Bait = null;
                        seeker.TurnedBack = true;
                        seeker.Direction = -seeker.Direction;
                        // Resetting the age gives the reflected seeker a full lifetime for the way
                        // back.
                        seeker.Age = 0f;
                        if (feedback != null) feedback.Pop(hit.point, new Color(0.6f, 1f, 0.85f), false);
                        return;
                    }

                    Burst(index, hit.point, true);
                    return;
                }

                var traffic = hit.collider.GetComponentInParent<TrafficCar>();
                if (traffic != null)
                {
                    // A traffic car hit by a seeker gets a shove along the flight direction plus a
                    // small lift.
                    traffic.Throw(seeker.Direction * 6f + Vector3.up * 2f);
                    Burst(index, hit.point, true);
                    return;
                }

                // Ground it can skim over is let through; walls stop it.
                if (hit.normal.y <= 0.6f)
                {
                    // A sweep that starts already overlapping reports a zero point, so the
                    // seeker's own position is used for the pop instead.
                    Burst(index, hit.point == Vector3.zero ? seeker.Position : hit.point, false);
                    return;
                }
            }

            // Position is moved only when nothing stopped the seeker on this step.
            seeker.Position = next;
        }

        void Catch(Trap trap)
        {
            float radius = trap.Entry.TrapRadius;

            foreach (var vehicle in arena.Vehicles)
            {
                // Each car is caught at most once per trap, tracked by Caught. A car also has to
                // be inside the trap's radius and be one the trap's user may affect.
                if (vehicle.ParticipantId == trap.User || !arena.Session.CanAffect(trap.User, vehicle.ParticipantId)
                    || trap.Caught.Contains(vehicle) || !Over(vehicle.Motor.Body.position, trap.Position, radius))
                    continue;

                trap.Caught.Add(vehicle);
                // The car's own velocity is passed as the direction of the hit.
                var reach = arena.ThrownReach(trap.User, vehicle, trap.PowerUp, vehicle.Motor.Body.linearVelocity, false);
                if (reach == ReachResult.Hit && trap.Burning > 0f)
                    vehicle.Motor.Knock(Vector3.up * BurnLift);
                if (reach != ReachResult.Missed && feedback != null)
                    feedback.Sparks(vehicle.Motor.Body.position - Vector3.up * 0.4f, trap.Burning > 0f ? 1f : 0.4f, default(Vector3), 2f);
            }

            // Traffic is only checked while a traffic system exists and is switched on.
            if (arena.Traffic == null || !arena.Traffic.On) return;

            foreach (var car in arena.Traffic.Cars)
            {
                // Inactive and wrecked traffic cars are skipped. The same Caught set holds both
                // cars and traffic, so each gets caught only once.
                if (!car.gameObject.activeSelf || car.Wrecked || trap.Caught.Contains(car) || !Over(car.Body.position, trap.Position, radius))
                    continue;

                trap.Caught.Add(car);
                car.Throw(Vector3.up * 0.5f);
            }
        }

        /// <summary>
        /// The test is a vertical cylinder. The car must be within 2.5 vertically and inside the
        /// radius horizontally, compared squared to avoid a square root.
        /// </summary>
        static bool Over(Vector3 car, Vector3 centre, float radius)
        {
            Vector3 offset = car - centre;
            return Mathf.Abs(offset.y) < 2.5f && offset.x * offset.x + offset.z * offset.z < radius * radius;
        }

        /// <summary>
        /// Removes the seeker at this index, so the caller must not use that index, or any above
        /// it, afterwards. Every exit of a seeker goes through here.
        /// </summary>
        void Burst(int index, Vector3 point, bool onCar)
        {
            var seeker = seekers[index];
            if (feedback != null) feedback.Pop(point, seeker.Entry.Color, onCar);
            UnityEngine.Object.Destroy(seeker.Body.gameObject);
            seekers.RemoveAt(index);
        }

        void Update()
        {
            foreach (var seeker in seekers)
                seeker.Body.position = Vector3.Lerp(seeker.Body.position, seeker.Position,
                    1 - Mathf.Exp(-40 * Time.deltaTime));

            foreach (var trap in traps)
            {
                // A trap flashes in its last two seconds, of burn or of life.
                float left = trap.Burning > 0f ? trap.Burning : trap.Entry.ThrowSeconds - trap.Age;
                // Within the last 2 seconds the pad blinks four times a second, shown for 60% of
                // each blink.
                trap.Pad.gameObject.SetActive(left > 2f || Mathf.Repeat(Time.time * 4f, 1f) < 0.6f);

                if (trap.Burning > 0f)
                {
                    // The noise is rounded to thirds, so the glow jumps between 2.4, 2.73, 3.07
                    // and 3.4 instead of shifting smoothly.
                    float flicker = Mathf.Round(Mathf.PerlinNoise(Time.time * 14f, trap.Position.x) * 3f) / 3f;
                    trap.Pad.SetMaterials(arena.GlowMaterial(new Color(1f, 0.42f, 0.08f), 2.4f + flicker, 1f), null);
                    // Sparks appear on about 35% of frames, somewhere within 0.8 of the radius
                    // around the trap.
                    if (feedback != null && UnityEngine.Random.value < 0.35f)
                        feedback.Sparks(trap.Position + UnityEngine.Random.insideUnitSphere * trap.Entry.TrapRadius
                            * 0.8f + Vector3.up * 0.3f,
                            0.5f, default(Vector3), 2f);
                }

                // Oil spreads out quickly after laying, then fades out with the trap.
                if (trap.Oil != null)
                {
                    float t = Mathf.Clamp01(trap.Age / OilSpread);
                    // The slick eases out from 1.155 to 2.1 times the radius over 0.3 s. Example:
                    // a radius of 3 grows from about 3.5 to 6.3.
                    float along = trap.Entry.TrapRadius * 2.1f * (0.55f + 0.45f * (1f - (1f - t) * (1f - t)));
                    trap.Oil.size = new Vector3(along, along, OilDepth);
                    // The decal fades in over the first 0.1 s and fades out over the same last 2
                    // seconds used for the pad's flashing.
                    trap.Oil.fadeFactor = Mathf.Clamp01(trap.Age / 0.1f) * Mathf.Clamp01(left / 2f);
                }
            }
        }

        void OnDestroy()
        {
            if (oil != null) UnityEngine.Object.Destroy(oil);
        }

        /// <summary>
        /// Used by every path that removes a trap. The caller still has to take the trap out of the
        /// list.
        /// </summary>
        static void Clear(Trap trap)
        {
            UnityEngine.Object.Destroy(trap.Pad.gameObject);
            if (trap.Oil != null) UnityEngine.Object.Destroy(trap.Oil.gameObject);
        }

        // A decal slick on the road, or null when the material isn't available.
        DecalProjector Oil(Vector3 at, float radius)
        {
            // The material is built lazily on the first slick. If the resource is missing, every
            // call returns null and no material is cached.
            if (oil == null)
            {
                var source = Resources.Load<Material>("Materials/OilSlick");
                if (source == null) return null;

                oil = new Material(source) { name = "Oil slick" };
                if (oilLook == null) oilLook = OilLook(256);
                // Property names of the OilSlick material. If the material has no such property,
                // these calls do nothing.
                oil.SetTexture("Base_Map", oilLook);
                oil.SetFloat("Normal_Blend", 0f);
            }

            var decal = new GameObject("Oil slick", typeof(DecalProjector)).GetComponent<DecalProjector>();
            decal.transform.SetParent(transform);
            // Pitched 90° so the projector faces straight down, with a random yaw so slicks don't
            // all look the same.
            decal.transform.SetPositionAndRotation(at + Vector3.up * OilAbove, Quaternion.Euler(90f, (float)scatter.NextDouble() * 360f, 0f));
            decal.material = oil;
            decal.size = new Vector3(radius, radius, OilDepth);
            // The pivot is shifted half the depth along the projection axis, so the box starts at
            // the projector and reaches 1.0 below the road.
            decal.pivot = new Vector3(0f, 0f, 0.8f);
            // The decal fades out on surfaces tilted between 30° and 55°, so it shows on the road
            // but not on steep faces.
            decal.startAngleFade = 30f;
            decal.endAngleFade = 55f;
            decal.drawDistance = 250f;
            // The decal starts invisible. Update sets its real size and fade from the next frame
            // on.
            decal.fadeFactor = 0f;
            return decal;
        }

        static Texture2D OilLook(int size)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "Oil slick" };
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.SetPixels32(OilPixels(size));
            // Mipmaps are generated, and making the texture non-readable frees the CPU copy of its
            // pixels.
            texture.Apply(true, true);
            return texture;
        }

        // A dark, ragged-edged puddle with an oily rainbow sheen.
        public static Color32[] OilPixels(int size)
        {
            var pixels = new Color32[size * size];

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Maps the pixel grid to −1..1 on both axes, so r is 1 at the middle of an
                    // edge. Example: with size 256, x = 0 gives −1 and x = 255 gives 1.
                    float u = x / (size - 1f) * 2f - 1f;
                    float v = y / (size - 1f) * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    float angle = Mathf.Atan2(v, u);

                    // The puddle's rim sits at about 0.8 of the half-width, moved by ±0.1 from
                    // noise sampled around a circle, so it joins up with no seam, plus a
                    // three-lobed wobble of ±0.05.
                    float edge = 0.8f + 0.2f * (Mathf.PerlinNoise(Mathf.Cos(angle) * 1.6f + 3.1f, Mathf.Sin(angle) * 1.6f + 7.3f) - 0.5f)
                        + 0.05f * Mathf.Sin(angle * 3f + 1.3f);
                    // Alpha reaches full strength 0.05 inside the rim. Pixels outside it stay
                    // fully transparent, which is the default value of the array.
                    float alpha = Mathf.Clamp01((edge - r) / 0.05f);
                    if (alpha <= 0f) continue;

                    float noise = Mathf.PerlinNoise(u * 2.3f + 11f, v * 2.3f + 5f) + 0.5f * Mathf.PerlinNoise(u * 5.1f + 2f, v * 5.1f + 9f);
                    float phase = Mathf.Repeat(noise * 1.6f + r * 0.8f, 1f) * 6.2832f;
                    // Cosines offset by a third of a turn per channel give a colour that cycles as
                    // the phase goes round.
                    var sheen = new Color(0.5f + 0.5f * Mathf.Cos(phase), 0.5f + 0.5f * Mathf.Cos(phase + 2.09f), 0.5f + 0.5f * Mathf.Cos(phase + 4.19f));
                    // The sheen shows where the noise passes 0.55, adding up to 0.55, and within
                    // 0.12 of the rim, adding up to 0.3. Everywhere else the puddle stays near
                    // black.
                    float amount = 0.55f * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((noise - 0.55f) * 2.2f))
                        + 0.3f * Mathf.Clamp01((r - edge + 0.12f) / 0.12f);

                    var colour = Color.Lerp(new Color(0.02f, 0.02f, 0.025f), sheen, amount);
                    // Even the centre keeps 5% transparency.
                    colour.a = alpha * 0.95f;
                    pixels[y * size + x] = colour;
                }
            }

            return pixels;
        }

        sealed class Seeker
        {
            /// <summary>
            /// Participant id of the seeker's current owner. It changes to the reflecting car when
            /// the seeker is reflected.
            /// </summary>
            public int User;
            public PowerUpDefinition PowerUp;
            public PowerUpEntry Entry;
            public Vector3 Position;
            public Vector3 Direction;
            public VehicleActor Target;
            public Decoy Bait;
            /// <summary>
            /// Set once a seeker has been reflected. It turns off the mirror-mode reflection rule
            /// for that seeker.
            /// </summary>
            public bool TurnedBack;
            /// <summary>
            /// Seconds since launch, or since the last reflection. It is compared to the entry's
            /// ThrowSeconds.
            /// </summary>
            public float Age;
            public Transform Body;
        }

        sealed class Strip
        {
            public VehicleActor User;
            public PowerUpDefinition PowerUp;
            public PowerUpEntry Entry;
            /// <summary>
            /// Game time at which the strip stops laying traps.
            /// </summary>
            public float Until;
            public Vector3 Last;
        }

        sealed class Trap
        {
            /// <summary>
            /// Participant id whose car the trap ignores and whose hits it counts. Lighting the
            /// trap changes it to the one who lit it.
            /// </summary>
            public int User;
            public PowerUpDefinition PowerUp;
            public PowerUpEntry Entry;
            public Vector3 Position;
            public float Age;
            public GroundPad Pad;
            public DecalProjector Oil;
            /// <summary>
            /// Seconds of burn left. Zero means the trap isn't lit.
            /// </summary>
            public float Burning;
            /// <summary>
            /// Holds both vehicles and traffic cars already caught by this trap. It is emptied when
            /// the trap is lit.
            /// </summary>
            public readonly HashSet<UnityEngine.Object> Caught = new HashSet<UnityEngine.Object>();
        }
    }
}
