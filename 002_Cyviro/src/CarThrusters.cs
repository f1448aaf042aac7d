using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cyviro
{
    // The thrusters power-up: a leap off the road, held lift and forward drive in the air, a cushion
    // before landing and air steering. Each of the eight jets exposes its level for a gauge.
    public sealed class CarThrusters : MonoBehaviour
    {
        public const string PowerUp = "Thrusters";
        /// <summary>
        /// Full tank in seconds of gas; a leap costs 0.8 of it, so a full tank covers four leaps.
        /// </summary>
        public const float Tank = 3.5f;
        public const float LeapSeconds = 0.3f;
        public const float LeapLift = 40f;
        public const float LeapCost = 0.8f;
        const float HoldRate = 3f;
        const float HoverMost = 2f;
        /// <summary>
        /// Used both as the belly gap that counts as on the road and as the lowest body-up y that
        /// still allows the hold.
        /// </summary>
        const float FlatEnough = 0.35f;
        const float HoverCost = 0.5f;
        const float CushionSpeed = 2.2f;
        const float CushionBrake = 18f;
        const float CushionCost = 0.9f;
        const float Refill = 0.6f;
        // Hold and drive stop with this much left, so the landing cushion still has gas to spend
        public const float Reserve = 0.6f;
        const float Drive = 9f;
        const float DriveCost = 0.7f;
        const float CushionReach = 8f;
        const float GasLife = 3.2f;
        const float GasSize = 3.5f;
        const float GasReach = 8f;
        const float PitchRate = 6.5f;
        const float RollRate = 7f;
        const float YawRate = 3f;
        const float LevelRate = 2.5f;
        const float TrimGain = 10f;
        const float BurnGain = 3f;
        const float Gravity = 9.81f;

        VehicleMotor motor;
        VehicleActor actor;
        Quaternion lastTurn = Quaternion.identity;
        Vector3 seenSpin;
        PrototypeArena arena;
        Bounds body;
        ParticleSystem gas;
        AudioSource hiss;
        int groundMask;
        /// <summary>
        /// Counts every thrusters ever set up, so each car gets its own random seed.
        /// </summary>
        static int made;

        System.Random random;
        readonly Nozzle[] nozzles = new Nozzle[8];
        readonly float[] levels = new float[8];
        float lift;
        float drive;
        // A light shimmer shared by every lit jet
        float flicker;
        float leap = -1f;
        bool flying;
        bool left;
        bool wasThrust;
        /// <summary>
        /// Height under the belly from the last physics step; 99 until the first ground cast.
        /// </summary>
        float above = 99f;
        bool built;
        bool leapAsked;
        Vector3 asked;

        public float Gas { get; set; }
        public bool Flying => flying;

        // One number a gauge above the car can read per jet: 0 is idle, up to 1 at full thrust
        public IReadOnlyList<float> Levels => levels;

        public void Initialize(PrototypeArena owner)
        {
            arena = owner;
            // Loads the shared effects before the first Build needs them.
            Jets.Exhaust();
            motor = GetComponent<VehicleMotor>();
            actor = GetComponent<VehicleActor>();
            lastTurn = transform.rotation;
            body = VehicleActor.BodyBox(this, motor.Tuning.BodySize);
            random = new System.Random(++made * 7919);
            // The ray ignores the car's own layer and the wheel collider layer, so it only hits
            // the ground.
            groundMask = Physics.DefaultRaycastLayers &
                         ~(1 << gameObject.layer);
            var shell = LayerMask.NameToLayer("RCCP_WheelCollider");
            if (shell >= 0)
            {
                groundMask &= ~(1 << shell);
            }
        }

        // The power-up hands the thrusters over instead of carrying out its own lift
        public void Arm()
        {
            if (!built) { Build(); }
            // A remote car gets no gas or leap here; it is driven by what its owner does.
            if (actor != null && actor.Remote) { return; }
            Gas = Tank;
            leapAsked = true;
        }

        // Whether the session wears this thrusters powerup right now, the one question its owner needs
        public bool Armed
        {
            get
            {
                if (arena == null || arena.Session == null) { return false; }
                // Assumes actor is present once an arena and session exist.
                var effects = arena.Session.ActiveEffects(actor.ParticipantId);
                for (var i = 0; i < effects.Count; i++)
                {
                    if (effects[i].Definition.Id == PowerUp) { return true; }
                }
                return false;
            }
        }

        Bounds Body => body;

        // Eight nozzles placed off the body box rather than the render bounds: four underneath that lift,
        // four on the flanks that push sideways.
        void Build()
        {
            built = true;
            var bounds = Body;
            var low = bounds.min.y + 0.04f;
            // Lift nozzles sit 0.16 in from each side and 0.04 above the base of the body box.
            var near = bounds.extents.x - 0.16f;
            var middle = bounds.center.y - bounds.extents.y * 0.25f;
            var ahead = new[] { 0.3f, -0.3f };
            var index = 0;
            // The first four slots are the lifters at 30% of the length forward and back, the last
            // four the flanks at 42%; the gauge follows this order.
            foreach (var side in new[] { -near, near })
            {
                foreach (var step in ahead)
                {
                    nozzles[index++] = new Nozzle
                    {
                        At = new Vector3(side, low, bounds.center.z + step * bounds.size.z),
                        Push = Vector3.down,
                        Lifts = true
                    };
                }
            }
            foreach (var step in new[] { 0.42f, -0.42f })
            {
                foreach (var side in new[] { -1f, 1f })
                {
                    nozzles[index++] = new Nozzle
                    {
                        At = new Vector3(side * bounds.extents.x, middle, bounds.center.z + step * bounds.size.z),
                        Push = new Vector3(side, 0f, 0f)
                    };
                }
            }

            var dark = arena.SharedMaterial(new Color(0.08f, 0.09f, 0.11f));
            var prefab = Jets.Prefab();
            var anchor = new GameObject(PowerUp).transform;
            anchor.SetParent(transform, false);
            for (var i = 0; i < nozzles.Length; i++)
            {
                var bell = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                // The bell is only a visual, so its collider is taken off to keep it out of
                // physics and the ground ray.
                Destroy(bell.GetComponent<Collider>());
                bell.name = "Nozzle";
                bell.transform.SetParent(anchor, false);
                bell.transform.localPosition = nozzles[i].At;
                // The bell's open end points opposite the push; the jet beside it is turned along
                // the push.
                bell.transform.localRotation = Quaternion.FromToRotation(Vector3.up, -nozzles[i].Push);
                bell.transform.localScale = new Vector3(0.11f, 0.025f, 0.11f);
                var shown = bell.GetComponent<MeshRenderer>();
                shown.sharedMaterial = dark;
                shown.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

                // Without the effect prefab each jet is an empty object and its Flame stays null.
                var jet = prefab != null ? Instantiate(prefab, anchor, false) : new GameObject();
                jet.name = "Jet";
                jet.transform.localPosition = nozzles[i].At + nozzles[i].Push * 0.02f;
                jet.transform.localRotation = Quaternion.FromToRotation(Vector3.up, nozzles[i].Push);
                nozzles[i].Jet = jet.transform;
                nozzles[i].Flame = jet.GetComponentInChildren<ParticleSystem>(true);
            }

            // The gas lives under the arena, so a trail already emitted stays behind the car
            gas = Jets.Gas(arena.transform);
            hiss = gameObject.AddComponent<AudioSource>();
            hiss.clip = ProceduralSounds.Thruster;
            hiss.loop = true;
            hiss.spatialBlend = 0.6f;
            hiss.volume = 0f;
            hiss.playOnAwake = false;
        }

        void OnDestroy()
        {
            // The gas sits under the arena, not the car, so it must be removed here.
            if (gas != null)
            {
                Destroy(gas.gameObject);
            }
        }

        // Whether the belly is close enough to the ground to count as on the road; height is the gap below it
        bool OnRoad(out float height)
        {
            // Casts from the bottom centre of the body box.
            var bottom = transform.TransformPoint(new Vector3(Body.center.x, Body.min.y, Body.center.z));
            // The ray reaches 18 m below the belly; a miss reports that whole distance.
            height = CushionBrake;
            // Cast from a little above the belly, so a body resting on the ground still finds it
            if (!Physics.Raycast(
                    bottom + Vector3.up * LeapSeconds,
                    Vector3.down,
                    out var hit,
                    height + LeapSeconds,
                    groundMask,
                    QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            height = hit.distance - LeapSeconds;
            return height < FlatEnough;
        }

        void FixedUpdate()
        {
            if (motor == null || motor.Body == null) { return; }
            var remote = actor != null && actor.Remote;
            if (!built)
            {
                // Until built, a local car waits for Arm and a remote one waits to be seen armed.
                if (!remote || !Armed) { return; }
            }
            if (!built) { Build(); }
            var dt = Time.fixedDeltaTime;
            var commands = motor.Commands;
            var road = OnRoad(out var height);
            above = height;
            var armed = Armed;

            // A remote car is moved by its owner, so its jets only follow what it is seen to do
            if (remote)
            {
                Watch(armed, road, height, dt);
                return;
            }

            // Armed while already off the ground counts as flying, with no leap
            if (leapAsked && !road)
            {
                leapAsked = false;
                flying = true;
                left = true;
            }
            // A fresh press leaps, and so does being armed while on the road
            var pressed = armed && commands.Thrust && !wasThrust || leapAsked;
            wasThrust = commands.Thrust;
            if (!armed && !flying && !leapAsked)
            {
                // Gas left over after the power-up ends is thrown away.
                Gas = 0f;
            }
            if (armed && !flying && road)
            {
                Gas = Mathf.Min(Tank, Gas + Refill * dt);
            }
            // A leap needs the ground, no flight or leap already running, and 0.8 gas; a waiting
            // request that fails stays waiting.
            if (pressed && road && !flying && leap < 0f && Gas >= LeapCost)
            {
                leapAsked = false;
                leap = 0f;
                flying = true;
                left = false;
                Gas -= LeapCost;
                Blast();
            }

            lift = drive = 0f;
            var firing = Vector3.up;
            if (leap >= 0f)
            {
                // For 0.3 s the lift is gravity plus 40 on top, net upward 40 m/s².
                lift = Gravity + LeapLift;
                leap += dt;
                if (leap >= LeapSeconds) { leap = -1f; }
            }
            else if (flying)
            {
                if (!road) { left = true; }
                // Landing ends the flight even mid-hover; the leap phase above never checks this.
                if (road)
                {
                    // Landed, the flight ends
                    flying = false;
                }
                else if (Gas > 0f)
                {
                    // Held thrust lifts along the body's up, braking a fall
                    var up = motor.Body.rotation * Vector3.up;
                    if (armed && commands.Thrust && Gas > Reserve && up.y > FlatEnough)
                    {
                        // Holds gravity and damps climb or fall at rate 3, divided by up.y so the
                        // vertical part matches while tilted; capped at twice gravity. Falling at
                        // 2 m/s upright gives 9.81 + 6 = 15.81.
                        lift = Mathf.Clamp((Gravity - HoldRate * motor.Body.linearVelocity.y) / up.y, 0f, Gravity * HoverMost);
                        firing = up;
                        Gas -= HoverCost * dt;
                    }
                    // Boost drives forward along the flattened heading
                    var forward = Vector3.ProjectOnPlane(
                        motor.Body.rotation * Vector3.forward, Vector3.up);
                    if (armed && commands.Boost && Gas > Reserve && forward.sqrMagnitude > 0.01f)
                    {
                        motor.Body.AddForce(forward.normalized * Drive, ForceMode.Acceleration);
                        drive = 1f;
                        Gas -= DriveCost * dt;
                    }
                    // Falling fast within braking distance of the ground, the cushion fires to slow the
                    // landing. Listed after the hold so it wins over it.
                    var falling = -motor.Body.linearVelocity.y;
                    // Fires when the gap is within stopping distance from the current fall down to
                    // 2.2 m/s at 18 m/s², plus 0.3. Falling 10 m/s: (100 - 4.84) / 36 + 0.3 ≈ 2.94
                    // m.
                    if (falling > CushionSpeed && height <= (falling * falling - CushionSpeed * CushionSpeed) / (2f * CushionBrake) + LeapSeconds)
                    {
                        // The cushion fires even below the reserve and straight up, overriding the
                        // tilted hold.
                        lift = Mathf.Max(lift, Gravity + CushionBrake);
                        firing = Vector3.up;
                        Gas -= CushionCost * dt;
                    }
                    // Spending can push gas under zero, so it is floored here.
                    Gas = Mathf.Max(0f, Gas);
                }
            }

            motor.Hovering = flying && !road && Gas > 0f;

            if (lift > 0f)
            {
                motor.Body.AddForce(firing * lift, ForceMode.Acceleration);
            }
            Attitude(commands, road);
        }

        // A remote car is moved by what arrives from its owner, so its jets are worked out from what it
        // is seen to do: its climb starts a leap, its fall near the ground reads as the cushion, and its
        // spin stands in for the steering.
        private void Watch(bool armed, bool road, float height, float dt)
        {
            // The turn since the last step, smoothed
            var turn = transform.rotation;
            (turn * Quaternion.Inverse(lastTurn)).ToAngleAxis(out var angle, out var axis);
            // ToAngleAxis gives 0 to 360 degrees; angles past 180 become the shorter turn in the
            // other direction.
            if (angle > 180f) { angle -= 360f; }
            // With no turn the axis may not be finite, which would poison the smoothed spin.
            var spin = float.IsFinite(axis.x) ? axis * (angle * Mathf.Deg2Rad / dt) : Vector3.zero;
            seenSpin = Vector3.Lerp(seenSpin, spin, 0.25f);
            lastTurn = turn;
            var rising = motor.PrePhysicsVelocity.y;
            // A climb above 5 m/s while armed reads as a leap; it counts as already left if it
            // began off the road.
            if (!flying && armed && rising > 5f)
            {
                flying = true;
                left = !road;
                leap = 0f;
                Blast();
            }
            if (flying && !road)
            {
                left = true;
            }
            // Landing only ends a flight once the car has been off the road.
            if (flying && left && road)
            {
                flying = false;
            }

            lift = 0f;
            asked = Vector3.zero;
            if (leap >= 0f)
            {
                // The same short rocket the owner flies, so the glow appears with the climb instead of a beat late
                lift = Gravity + LeapLift;
                leap += dt;
                if (leap >= LeapSeconds) { leap = -1f; }
            }
            else if (flying && !road)
            {
                // Climbing or falling slowly reads as a held burn
                if (armed && rising > -1.5f) { lift = Gravity; }
                // Falling near the ground reads as the cushion
                if (rising < -CushionSpeed && height < 3f) { lift = Mathf.Max(lift, Gravity + CushionBrake); }
            }
            // In the air the jets show the spin the car was seen to make
            if (flying && !road)
            {
                // Scaled by a quarter and capped at length 1 to fit the steering gauge.
                asked = Vector3.ClampMagnitude(transform.InverseTransformDirection(seenSpin) * 0.25f, 1f);
            }
        }

        // Air steering while flying: with trim, throttle pitches and steering rolls; without it,
        // steering yaws. What the turn asked for is kept for the jets to show.
        void Attitude(VehicleCommands commands, bool road)
        {
            asked = Vector3.zero;
            // No gas, no flight or being on the road means no air steering and no asked turn.
            if (!flying || road || Gas <= 0f) { return; }
            var trim = commands.Trim;
            var pitched = Mathf.Clamp(commands.Steering, -1f, 1f);
            var pushed = trim ? Mathf.Clamp(commands.Throttle, -1f, 1f) : 0f;
            var rolled = trim ? pitched : 0f;
            var turned = trim ? 0f : pitched;
            // Full gain with trim or a real yaw input; otherwise only a gentle levelling while
            // burning or with air control, and none at all without either.
            var rate = trim || Mathf.Abs(turned) > 0.1f ? TrimGain
                       : lift > 0f || commands.AirControl ? YawRate : 0f;
            if (rate <= 0f) { return; }
            var spin = transform.InverseTransformDirection(VehicleMotor.TurnInAir(
                motor.Body, pushed * PitchRate, rolled * RollRate, turned * YawRate, LevelRate,
                rate, 1f - motor.Slide));
            // Divided by each axis rate so the jets see the turn as roughly -1 to 1.
            asked = new Vector3(spin.x / PitchRate, spin.y / YawRate, spin.z / RollRate);
        }

        // A ring of gas bursting out under the belly, with the leap's sound
        void Blast()
        {
            var at = transform.TransformPoint(new Vector3(Body.center.x, Body.min.y, Body.center.z));
            if (arena != null && arena.TryGetComponent(out MatchFeedback feedback))
            {
                feedback.PlayCueAt(at, ProceduralSounds.ThrusterLeap, CushionCost, 1f);
            }
            const int burst = 14;
            for (var i = 0; i < burst; i++)
            {
                var angle = (i / (float)burst) * Mathf.PI * 2f;
                var heading = new Vector3(Mathf.Cos(angle), 0.15f, Mathf.Sin(angle));
                // Puffs start 0.8 out from the belly, carrying 0.3 of the car's velocity plus an
                // outward 5 to 8 m/s.
                Emit(at + heading * LeapCost, motor.Body.linearVelocity * LeapSeconds + heading * (5f + 3f * (float)random.NextDouble()), 0.5f);
            }
        }

        // One puff of the shared gas; its lifetime and size vary together
        void Emit(Vector3 at, Vector3 velocity, float life)
        {
            if (gas == null) { return; }
            // Scales lifetime and size together between 0.7 and 1.3.
            var spread = DriveCost + 0.6f * (float)random.NextDouble();
            gas.Emit(new ParticleSystem.EmitParams
            {
                position = at,
                velocity = velocity,
                applyShapeToPosition = false,
                startLifetime = life * GasLife * spread,
                startSize = life * GasSize * spread,
                rotation = (float)random.NextDouble() * 360f
            }, 1);
        }

        void LateUpdate()
        {
            if (!built || motor == null) { return; }
            var dt = Time.deltaTime;
            // Any lift shows at least 0.35; a leap's full lift shows 1.
            var hover = lift <= 0f ? 0f : Mathf.Clamp01(FlatEnough + (1f - FlatEnough) * lift / (Gravity + LeapLift));
            flicker = 0.9f + 0.1f * Mathf.PerlinNoise(Time.time * 23f, 0f);
            var heaving = 0f;
            for (var i = 0; i < nozzles.Length; i++)
            {
                ref var nozzle = ref nozzles[i];
                float asking;
                if (nozzle.Lifts)
                {
                    // Lifting nozzles add the asked pitch and roll on top of the hover
                    asking = hover + (asked.x * -Mathf.Sign(nozzle.At.z - body.center.z) + asked.z * Mathf.Sign(nozzle.At.x)) * CushionCost;
                }
                else
                {
                    // Flank nozzles show the asked yaw in opposite pairs; the rear pair also shows the drive
                    asking = asked.y * -Mathf.Sign(nozzle.At.x) * Mathf.Sign(nozzle.At.z - body.center.z) * 1.4f +
                             hover * 0.2f + (nozzle.At.z < body.center.z ? drive : 0f);
                }
                asking = Mathf.Clamp01(asking);
                nozzle.Level = Mathf.MoveTowards(
                    nozzle.Level, asking, dt * (asking > nozzle.Level ? 14f : 6f));
                levels[i] = nozzle.Level;
                heaving += nozzle.Level;

                var lit = nozzle.Level > 0.02f;
                // Flames start or stop only on a change of state, not every frame.
                if (lit != nozzle.Lit && nozzle.Flame != null)
                {
                    if (lit) { nozzle.Flame.Play(true); } else { nozzle.Flame.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); }
                }
                nozzle.Lit = lit;
                if (!lit) { continue; }
                var flicker = nozzle.Level * this.flicker;
                nozzle.Jet.localScale = new Vector3(0.9f + 1.1f * flicker, 0.4f + 1.7f * flicker, 0.9f + 1.1f * flicker);

                // Puffs come faster the harder a jet fires
                nozzle.Puff += dt * (nozzle.Lifts ? 40f : 12f) * nozzle.Level;
                // Puff keeps the fractional part, so slow rates still emit every few frames.
                while (nozzle.Puff >= 1f)
                {
                    nozzle.Puff -= 1f;
                    // Out the end of the jet, through the car's turn
                    var push = transform.TransformDirection(nozzle.Push);
                    var seat = transform.TransformPoint(nozzle.At);
                    // Near the ground, a lifting jet's gas spreads out along the ground below it
                    if (nozzle.Lifts && above < CushionReach)
                    {
                        var aim = Quaternion.AngleAxis((float)random.NextDouble() * 360f, Vector3.up) * Vector3.forward;
                        var tail = Vector3.up * (LeapSeconds + LeapSeconds * (float)random.NextDouble())
                                   + aim * LeapSeconds;
                        Emit(seat + Vector3.down * above + tail,
                            aim * (0.6f + CushionCost * flicker) * (1f - 0.5f * above / CushionReach) + Vector3.up * LeapSeconds,
                            0.5f);
                    }
                    else
                    {
                        var scatter = new Vector3(
                            (float)random.NextDouble() - 0.5f,
                            (float)random.NextDouble() - 0.5f,
                            (float)random.NextDouble() - 0.5f) * 1.2f;
                        Emit(seat + push * (0.15f + 0.5f * flicker),
                            motor.Body.linearVelocity + push * (5f + 7f * flicker) + scatter,
                            FlatEnough);
                    }
                }
            }

            if (hiss != null)
            {
                // Six jets at full level give full volume; the volume eases toward its target at 4
                // per second.
                var wanted = PrototypeArena.Muted ? 0f : Mathf.Clamp01(heaving / 6f);
                hiss.volume = Mathf.MoveTowards(hiss.volume, wanted * 0.55f, dt * 4f);
                hiss.pitch = 0.85f + FlatEnough * wanted;
                // The source only plays while audible.
                if (hiss.volume > 0.01f && !hiss.isPlaying) { hiss.Play(); }
                else if (hiss.volume <= 0.01f && hiss.isPlaying) { hiss.Stop(); }
            }
        }

        // One nozzle of the eight, its level and its jet together
        struct Nozzle
        {
            public Vector3 At;
            public Vector3 Push;
            public bool Lifts;
            public Transform Jet;
            public ParticleSystem Flame;
            public float Level;
            public float Puff;
            public bool Lit;
        }

        // The jet and smoke effects, loaded from resources once and cloned per car
        static class Jets
        {
            static ParticleSystem exhaust;
            static GameObject jet;
            static bool looked;

            public static GameObject Prefab()
            {
                Exhaust();
                return jet;
            }

            public static ParticleSystem Exhaust()
            {
                // Loads once even if loading failed, so missing resources are not searched for
                // again.
                if (looked) { return exhaust; }
                looked = true;
                jet = Resources.Load<GameObject>("FX/Jet");
                var smoke = Resources.Load<GameObject>("FX/Smoke");
                exhaust = smoke != null ? smoke.GetComponentInChildren<ParticleSystem>(true) : null;
                return exhaust;
            }

            // A copy of the smoke stripped down to its own particle system, emitted only by hand
            public static ParticleSystem Gas(Transform parent)
            {
                var source = Exhaust();
                if (source == null) { return null; }
                var holder = new GameObject("Thruster gas holder");
                // Inactive while the clone is stripped, so nothing on it wakes first
                holder.SetActive(false);
                var copy = Instantiate(source.gameObject, holder.transform);
                copy.name = "Thruster gas";
                foreach (var behaviour in copy.GetComponents<MonoBehaviour>())
                {
                    // Destroyed at once so no copied script ever runs on the clone.
                    DestroyImmediate(behaviour);
                }
                for (var i = copy.transform.childCount - 1; i >= 0; i--)
                {
                    DestroyImmediate(copy.transform.GetChild(i).gameObject);
                }

                var system = copy.GetComponent<ParticleSystem>();
                var main = system.main;
                // Emitted in world space, so particles already made stay where they were spawned rather than
                // moving on with the car.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.playOnAwake = false;
                main.maxParticles = 400;
                var emission = system.emission;
                // Emission is off; particles come only from Emit.
                emission.enabled = false;
                var inherit = system.inheritVelocity;
                inherit.enabled = false;
                // Dragged so the puffs slow down and settle behind the car
                var limit = system.limitVelocityOverLifetime;
                limit.enabled = true;
                limit.drag = 3f;
                limit.multiplyDragByParticleSize = false;
                limit.multiplyDragByParticleVelocity = false;

                copy.transform.SetParent(parent, false);
                copy.transform.localPosition = Vector3.zero;
                // The copy was moved out first, so only the empty holder goes.
                Destroy(holder);
                system.Play();
                return system;
            }
        }
    }
}
