using System;
using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// A helicopter with a searchlight: it waits at an anchor ahead of the runner, then
    /// circles them and keeps its spot on them until they break away.
    /// </summary>
    public sealed class ChopperFlight
    {
        /// <summary>Horizontal speed cap (m/s).</summary>
        public const float Top = 46;

        /// <summary>Acceleration cap (m/s²).</summary>
        public const float Thrust = 15;

        /// <summary>How far below it the spot starts (m).</summary>
        public const float Cruise = 36;

        /// <summary>How far ahead of the runner it holds (m).</summary>
        public const float InFront = 26;

        /// <summary>How far to the right of the runner's heading it holds (m).</summary>
        public const float Aside = 13;

        /// <summary>Range of the spot (m).</summary>
        public const float Reach = 125;

        /// <summary>How fast the lamp turns (rad/s).</summary>
        public const float Slew = 0.62f;

        /// <summary>How far ahead of the runner the spot aims, in seconds of their travel.</summary>
        public const float Lead = 0.06f;

        /// <summary>Half-angle of the cone (degrees).</summary>
        public const float Beam = 7;

        /// <summary>How long a runner may be out of the pool before the lamp lets go of them (s).</summary>
        public const float LoseAfter = 1.1f;

        /// <summary>How long it searches for a lost runner before it moves ahead of them (s).</summary>
        public const float GiveUpAfter = 2.6f;

        /// <summary>An anchor nearer than this to the runner is replaced by one twice as far
        /// along their way (m).</summary>
        public const float NearAnchor = 90;

        public const float Leap = 40;

        /// <summary>How much farther than its closest the runner may get while it waits before
        /// it moves ahead (m).</summary>
        public const float TurnedAway = 150;

        /// <summary>Below this pace the runner counts as standing still (m/s).</summary>
        public const float StandingStill = 4;

        public enum Phase
        {
            /// <summary>Over its anchor, waiting for the runner.</summary>
            Waiting,

            /// <summary>Lighting the runner.</summary>
            Holding,

            /// <summary>Let go of them; searching.</summary>
            Lost,
        }

        /// <summary>What the chopper wants to know about its runner.</summary>
        public struct Quarry
        {
            public Vector3 Position;
            public Vector3 Velocity;

            /// <summary>Where the runner is heading.</summary>
            public Vector3 Ahead;
        }

        Vector3 anchor;
        Vector3 last;
        float unlit;
        float orbit;
        float sweep;
        bool started;

        public Phase State { get; private set; }
        public Vector3 Position { get; private set; }
        public Vector3 Velocity { get; private set; }
        public Vector3 Spot { get; private set; }
        public bool Lit { get; private set; }
        public bool Outrun { get; private set; }
        public bool Caught { get; private set; }
        public bool Moved { get; private set; }
        public Vector3 Lamp { get; private set; } = Vector3.down;

        float nearest = float.MaxValue;

        public ChopperFlight(Vector3 at)
        {
            Position = anchor = at;
            Spot = at + Vector3.down * Cruise;
        }

        /// <summary>Forgets the runner's last position, so the next step takes no jump for a teleport.</summary>
        public void Retarget()
        {
            started = false;
        }

        /// <summary>Radius of the lit pool at a range (m).</summary>
        public static float PoolAt(float range)
        {
            // At range zero the pool still has a 1.5 m radius.
            return range * Mathf.Tan(Beam * Mathf.Deg2Rad) + 1.5f;
        }

        /// <summary>One step of flight and aim.</summary>
        public void Step(Quarry quarry, float dt, bool seen, float height)
        {
            // These flags report only what happened during this step.
            Caught = Moved = Outrun = false;
            // A jump of more than 40 m between steps counts as a teleport; the very first step
            // never does.
            bool fresh = started && (quarry.Position - last).sqrMagnitude > 40 * 40;
            started = true;
            last = quarry.Position;
            float from = Flat(quarry.Position - Position).magnitude;
            float pace = Flat(quarry.Velocity).magnitude;
            // After a teleport it moves ahead unless the runner is seen, in which case it starts
            // searching.
            if (fresh && !seen) GoAhead(quarry);
            else if (fresh) { State = Phase.Lost; unlit = 0; Lit = false; }
            switch (State)
            {
                case Phase.Waiting:
                    nearest = Mathf.Min(nearest, from);
                    // Once within reach, or once the runner nearly stands still, it takes them up;
                    // it only moves ahead while unseen and once they have drawn 150 m farther off
                    // than their closest.
                    if (from < Reach || pace < StandingStill) State = Phase.Holding;
                    else if (!seen && from > nearest + TurnedAway) GoAhead(quarry);
                    break;
                case Phase.Holding:
                    if (Lit) unlit = 0;
                    else if ((unlit += dt) > LoseAfter)
                    {
                        State = Phase.Lost;
                        // A loss counts as outrun only when the runner moves faster than 85% of
                        // the top speed, about 39 m/s.
                        Outrun = pace > Top * 0.85f;
                    }
                    break;
                case Phase.Lost:
                    unlit += dt;
                    // Getting the runner back into the pool while searching sets Caught for this
                    // step only.
                    if (Lit) { State = Phase.Holding; unlit = 0; Caught = true; }
                    else if (unlit > GiveUpAfter && !seen) GoAhead(quarry);
                    break;
            }
            Fly(quarry, Goal(quarry, pace, dt, height), dt);
            Aim(quarry, dt);
        }

        /// <summary>Where it wants to be: over its anchor while waiting, otherwise ahead and to
        /// the right of the runner's heading, circling when they stand still.</summary>
        Vector3 Goal(Quarry quarry, float pace, float dt, float height)
        {
            if (State == Phase.Waiting) return new Vector3(anchor.x, height, anchor.z);
            Vector3 along = pace > StandingStill
                ? Flat(quarry.Velocity).normalized
                : new Vector3(Mathf.Cos(orbit += dt * 0.14f), 0, Mathf.Sin(orbit));
            Vector3 aside = new Vector3(along.z, 0, -along.x);
            Vector3 ahead = quarry.Position + along * InFront + aside * Aside;
            return new Vector3(ahead.x, height, ahead.z);
        }

        /// <summary>Flies toward the goal: a horizontal chase (plus their own velocity, while
        /// not waiting, so it keeps up) and thrust up or down toward the height.</summary>
        void Fly(Quarry quarry, Vector3 goal, float dt)
        {
            // The horizontal chase speed is the gap times 0.9; the runner's own velocity is added
            // outside waiting, then the sum is held to the top speed and the change to Thrust ×
            // dt.
            Vector3 velocity = (goal - Position) * (Cruise / 40);
            if (State != Phase.Waiting) velocity += quarry.Velocity;
            // Climbs at up to 16 m/s but sinks at most 9 m/s.
            velocity.y = Mathf.Clamp((goal.y - Position.y) * 1.2f, -9, 16);
            Vector3 horizontal = Vector3.ClampMagnitude(Flat(velocity), Top);
            Velocity = Vector3.MoveTowards(
                Velocity,
                new Vector3(horizontal.x, velocity.y, horizontal.z),
                Thrust * dt);
            Position = Position + Velocity * dt;
        }

        /// <summary>Points the spot at the runner, sweeping ahead of them when they are out of
        /// reach, and works out whether they stand in the pool.</summary>
        void Aim(Quarry quarry, float dt)
        {
            Vector3 target = quarry.Position + quarry.Velocity * Lead;
            Vector3 want = (target - Position).normalized;
            if (Flat(target - Position).magnitude > Reach)
            {
                // Out of reach: sweep side to side, angled down toward them.
                sweep += dt;
                Quaternion turn = Quaternion.AngleAxis(Mathf.Sin(sweep * 0.9f) * 16, Vector3.up);
                Vector3 ahead = Flat(target - Position);
                want = (turn * ahead.normalized * 0.85f + Vector3.down * 0.5f).normalized;
            }
            Lamp = Vector3.RotateTowards(Lamp, want, Slew * dt, 0).normalized;
            // The lamp is kept at least a little downward so the spot's distance stays finite; a
            // near-flat beam throws the spot far away and out of Reach.
            float angled = Mathf.Min(Lamp.y, -0.08f);
            // The spot is where the beam meets the runner's height.
            Spot = Position + Lamp * ((quarry.Position.y - Position.y) / angled);
            float distance = (Spot - Position).magnitude;
            // The pool widens with range: at 100 m it is 100 × tan 7° + 1.5 ≈ 13.8 m across the
            // radius.
            Lit = distance < Reach && Flat(Spot - quarry.Position).magnitude < PoolAt(distance);
        }

        /// <summary>Lets the runner go and moves to an anchor on their way ahead, there to wait.</summary>
        void GoAhead(Quarry quarry)
        {
            // An anchor under 90 m from the runner is replaced by one 180 m along their velocity.
            anchor = Flat(quarry.Ahead - quarry.Position).magnitude < NearAnchor
                ? quarry.Position + Flat(quarry.Velocity).normalized * (NearAnchor * 2)
                : quarry.Ahead;
            // It jumps straight to the anchor at its current height, with no flight in between,
            // and Moved tells the caller.
            Position = new Vector3(anchor.x, Position.y, anchor.z);
            Velocity = Vector3.zero;
            Lamp = Vector3.down;
            State = Phase.Waiting;
            unlit = 0;
            nearest = float.MaxValue;
            Moved = true;
        }

        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0, v.z);
    }
}
