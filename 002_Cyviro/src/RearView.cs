/*
 * Keeps a strip of car markers, one per seat, indexed like arena.Vehicles. Show works out each
 * other vehicle's offset in the followed car's frame and hides the seats that should not appear.
 * For the rest, Seat uses Place to position and size the marker, colours its line by Mark, and
 * pulses the lights when Rams reports a fast approach. Fading keeps the whole wrapper visible for
 * 1 s after any car was placed, easing in or out over 0.2 s.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Cyviro
{
    public sealed class RearView
    {
        /// <summary>
        /// Range is the farthest distance shown in metres; Wide is the largest angle either side of
        /// straight behind, in degrees.
        /// </summary>
        public const float Range = 80f;
        public const float Wide = 75f;

        const float Near = 4f;
        const float Linger = 1f;
        const float Fade = 0.2f;
        const float RamSpeed = 5f;
        const float RamTime = 2.5f;
        const float Pulse = 14f;

        /// <summary>
        /// Window layout units: angles of ±75° map to x from 34 to 426 across the 460-wide strip.
        /// </summary>
        const float Width = 460f;
        const float Height = 64f;
        const float Horizon = 22f;
        const float PairWidth = 56f;
        const float PairHeight = 22f;
        const float Edge = 34f;
        const float Largest = 1.15f;
        const float Lowest = 38.45f;

        static readonly Color Light = new Color(1f, 0.96f, 0.86f);
        static readonly Color Ram = new Color(1f, 0.16f, 0.2f);
        static readonly Color[] MarkColors = { new Color(1f, 0.165f, 0.52f), new Color(0f, 0.94f, 1f), new Color(1f, 0.72f, 0f), new Color(0.55f, 0.82f, 1f) };

        public enum Mark
        {
            Pink,
            Cyan,
            Gold,
            Ghost,
        }

        readonly VisualElement wrapper;
        readonly VisualElement[] cars;
        readonly VisualElement[] lights;
        readonly VisualElement[] lines;
        readonly int[] marks;
        readonly bool[] ramming;
        /// <summary>
        /// -1 means not yet set, so the first Fading call jumps straight to its goal instead of
        /// easing.
        /// </summary>
        float opacity = -1f;
        /// <summary>
        /// Negative infinity keeps the goal at 0 until a car has been placed.
        /// </summary>
        float lastSeen = float.NegativeInfinity;

        public RearView(VisualElement wrapper, int seats = 8)
        {
            this.wrapper = wrapper;
            // Markers go into the descendant named rear-view, or into the wrapper itself when
            // there is none.
            VisualElement window = wrapper.Q("rear-view") ?? wrapper;
            cars = new VisualElement[seats];
            lights = new VisualElement[seats];
            lines = new VisualElement[seats];
            marks = new int[seats];
            ramming = new bool[seats];
            for (int seat = 0; seat < seats; seat++)
            {
                cars[seat] = new VisualElement { pickingMode = PickingMode.Ignore, visible = false };
                cars[seat].AddToClassList("rear-car");
                lights[seat] = new VisualElement { pickingMode = PickingMode.Ignore };
                lights[seat].AddToClassList("rear-lights");
                lights[seat].style.unityBackgroundImageTintColor = Light;
                lines[seat] = new VisualElement { pickingMode = PickingMode.Ignore };
                lines[seat].AddToClassList("rear-line");
                cars[seat].Add(lights[seat]);
                cars[seat].Add(lines[seat]);
                window.Add(cars[seat]);
                // -1 matches no Mark, so the first Seat call always applies colour and opacity.
                marks[seat] = -1;
            }
            // Opacity starts at -1, so this snaps the wrapper to transparent at construction.
            Fading(false);
        }

        /// <summary>Every live car reachable from the one this view follows, each in its seat.</summary>
        public void Show(VehicleActor me, Cyviro.Core.MatchSession session)
        {
            PrototypeArena arena = me.Arena;
            Rigidbody body = me.Motor.Body;
            // The inverse rotation turns world offsets into the followed body's frame, where
            // behind is -z.
            Quaternion look = Quaternion.Inverse(body.rotation);
            bool seen = false;
            for (int seat = 0; seat < cars.Length; seat++)
            {
                // A seat shows the vehicle at the same index; vehicles past the seat count are
                // never shown.
                VehicleActor other = arena != null && seat < arena.Vehicles.Count ? arena.Vehicles[seat] : null;
                int id = other != null ? other.ParticipantId : -1;
                bool wrecked = other != null && arena.Wrecking != null && arena.Wrecking.IsWrecked(id);
                // Wrecked cars stay on only when arena.LastCar is true; they are then drawn as
                // ghosts.
                if (other == null || other == me || !session.IsActive(id) || (wrecked && !arena.LastCar))
                {
                    Hide(seat);
                    continue;
                }
                Vector3 to = other.Motor.Body.position - body.position;
                float distance = to.magnitude;
                // Relative velocity along the line from the other car to this one: positive while
                // it is approaching, and zero within 0.1 m.
                float closing = distance > 0.1f ? Vector3.Dot(other.Motor.PrePhysicsVelocity - me.Motor.PrePhysicsVelocity, -to / distance) : 0f;
                // Priority order: wrecked, then carrier, then team 0 in team play, else pink.
                Mark mark = wrecked ? Mark.Ghost
                    : Equals(session.CarrierId, id) ? Mark.Gold
                    : session.Rules.TeamPlay && session.TeamOf(id) == 0 ? Mark.Cyan
                    : Mark.Pink;
                seen |= Seat(seat, look * to, closing, mark);
            }
            Fading(seen);
        }

        /// <summary>Put one seat's pair in the window - its colour, its width, its pulse - or clear it.</summary>
        public bool Seat(int seat, Vector3 local, float closing, Mark mark)
        {
            if (!Place(local, out Vector2 at, out float scale))
            {
                Hide(seat);
                return false;
            }
            VisualElement car = cars[seat];
            if (!car.visible)
            {
                car.visible = true;
            }
            car.style.translate = new StyleTranslate(new Translate(at.x - PairWidth / 2f, at.y - PairHeight / 2f));
            car.style.scale = new StyleScale(new Scale(new Vector3(scale, scale, 1f)));
            // Colour and opacity are rewritten only when the seat's mark changes.
            if (marks[seat] != (int)mark)
            {
                marks[seat] = (int)mark;
                lines[seat].style.backgroundColor = MarkColors[(int)mark];
                car.style.opacity = mark == Mark.Ghost ? 0.45f : 1f;
            }
            // Ghosts never flash; the distance is horizontal, ignoring height.
            bool closest = mark != Mark.Ghost && Rams(new Vector2(local.x, local.z).magnitude, closing);
            if (closest)
            {
                // The sine runs at 14 rad/s (about 0.45 s per pulse), moving the tint between pure
                // red and 35% of the way toward the normal light.
                lights[seat].style.unityBackgroundImageTintColor = Color.Lerp(Ram, Light, 0.35f * (0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * Pulse)));
            }
            else if (ramming[seat])
            {
                lights[seat].style.unityBackgroundImageTintColor = Light;
            }
            ramming[seat] = closest;
            return true;
        }

        /// <summary>Where a car reads in the window, and how large: a car at 4m is as large as it gets, one at 80m where it began.</summary>
        public static bool Place(Vector3 local, out Vector2 at, out float scale)
        {
            at = default;
            scale = 0f;
            float distance = new Vector2(local.x, local.z).magnitude;
            // Zero degrees is straight behind, and positive angles are to the right (+x).
            float angle = Mathf.Atan2(local.x, -local.z) * Mathf.Rad2Deg;
            // Rejects cars less than 1 m behind, farther than 80 m, or more than 75° off the rear
            // axis.
            if (local.z > -1f || distance > Range || Mathf.Abs(angle) > Wide)
            {
                return false;
            }
            // Example: at 42 m, InverseLerp gives 0.5 and near ≈ 0.354, so y ≈ 30.4 and scale ≈
            // 0.60; at 37.5° x = 230 + 0.5 × 196 = 328.
            float near = Mathf.Pow(Mathf.InverseLerp(Range, Near, distance), 1.5f);
            at = new Vector2(Width / 2f + angle / Wide * (Width / 2f - Edge), Mathf.Lerp(26f, Lowest, near));
            scale = Mathf.Lerp(0.3f, Largest, near);
            return true;
        }

        public static bool Rams(float distance, float closing)
        {
            // True when the car closes faster than 5 m/s and would arrive within 2.5 s; for
            // example, at 10 m/s it must be under 25 m away.
            return closing > RamSpeed && distance < closing * RamTime;
        }

        void Hide(int seat)
        {
            if (cars[seat].visible)
            {
                cars[seat].visible = false;
            }
        }

        void Fading(bool shown)
        {
            float now = Time.unscaledTime;
            if (shown)
            {
                lastSeen = now;
            }
            // The wrapper aims to stay fully visible until 1 s after a car was last placed.
            float goal = now - lastSeen < Linger ? 1f : 0f;
            // Each step covers deltaTime/0.2, so a full fade takes 0.2 s.
            float step = opacity < 0f ? goal : Mathf.MoveTowards(opacity, goal, Time.unscaledDeltaTime / Fade);
            // Once settled, the wrapper's style is left untouched.
            if (step == opacity)
            {
                return;
            }
            opacity = step;
            wrapper.style.opacity = opacity;
        }
    }
}
