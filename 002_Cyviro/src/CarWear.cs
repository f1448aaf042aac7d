using System;
using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// The car's record of itself since it was last repaired: one level per zone of the body,
    /// each stored as a byte from 0 (untouched) to 255 (wrecked).
    /// </summary>
    public sealed class CarWear
    {
        public const int Zones = 6;

        /// <summary>How far from a zone's centre a hit still reaches it, in metres.</summary>
        private const float Reach = 1.6f;

        // What a hit weighs is the closing speed: nothing below Soft, then a share per metre per
        // second past it, up to MostPerHit.
        private const float Soft = 5f;
        private const float PerMetrePerSecond = 1f / 60f;
        private const float MostPerHit = 0.3f;

        public enum Zone
        {
            FrontLeft = 0,
            FrontRight = 1,
            Left = 2,
            Right = 3,
            RearLeft = 4,
            RearRight = 5,
        }

        /// <summary>Where each zone sits on the car, as x and z in the car's own space.</summary>
        public static readonly Vector2[] Centres =
        {
            new Vector2(-0.75f, 1.75f),
            new Vector2(0.75f, 1.75f),
            new Vector2(-1.04f, 0f),
            new Vector2(1.04f, 0f),
            new Vector2(-0.75f, -1.75f),
            new Vector2(0.75f, -1.75f),
        };

        private readonly byte[] levels = new byte[Zones];

        /// <summary>Goes up every time the record changes.</summary>
        public int Version { get; private set; }

        /// <summary>
        /// Levels come out as 0..1; the byte keeps the record small enough to send as six bytes.
        /// </summary>
        public float this[Zone zone] => levels[(int)zone] / 255f;

        public float Level(int zone) => levels[zone] / 255f;

        public bool Pristine
        {
            get
            {
                foreach (byte level in levels)
                {
                    if (level > 0)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        public float Front => Mathf.Max(this[Zone.FrontLeft], this[Zone.FrontRight]);

        public float Rear => Mathf.Max(this[Zone.RearLeft], this[Zone.RearRight]);

        public float Average
        {
            get
            {
                int total = 0;
                foreach (byte level in levels)
                {
                    total += level;
                }

                // Six zones at 255 each is 1530, so this is the mean level in 0..1.
                return total / 1530f;
            }
        }

        public static float Amount(float closingSpeed)
        {
            // With 20 m/s closing speed: (20 - 5) / 60 = 0.25. Anything from 23 m/s up gives the
            // cap of 0.3, and 5 m/s or less gives nothing.
            return Mathf.Clamp((closingSpeed - Soft) * PerMetrePerSecond, 0f, MostPerHit);
        }

        /// <summary>Record a hit at a point in the car's own space, spread over the zones it
        /// reaches by how close it landed to each. True when any zone got worse.</summary>
        public bool Hit(Vector3 local, float closingSpeed, float share = 1f)
        {
            float amount = Amount(closingSpeed) * Mathf.Clamp01(share);
            if (amount <= 0f)
            {
                return false;
            }

            Vector2 at = new Vector2(local.x, local.z);
            float total = 0f;
            for (int zone = 0; zone < Zones; zone++)
            {
                total += Weight(at, zone);
            }

            // A hit further than Reach from every centre, such as one on the roof away from them,
            // adds nothing.
            if (total <= 0f)
            {
                return false;
            }

            bool changed = false;
            for (int zone = 0; zone < Zones; zone++)
            {
                // Weights are normalised over the zones reached, so the whole amount is shared
                // among them however far the hit landed.
                int added = Mathf.RoundToInt(255f * amount * Weight(at, zone) / total);
                if (added > 0 && levels[zone] != 255)
                {
                    // Caps at 255 so the byte does not wrap round to a low level.
                    levels[zone] = (byte)Mathf.Min(255, levels[zone] + added);
                    changed = true;
                }
            }

            if (changed)
            {
                Version++;
            }

            return changed;
        }

        private static float Weight(Vector2 at, int zone)
        {
            float near = 1f - Vector2.Distance(at, Centres[zone]) / Reach;
            // Written this way so a NaN distance also counts as no weight.
            if (!(near > 0f))
            {
                return 0f;
            }

            return near * near;
        }

        public void Repair()
        {
            // Leaves Version alone when nothing was worn, so repairing a clean car does not redraw
            // it.
            if (Pristine)
            {
                return;
            }

            for (int zone = 0; zone < Zones; zone++)
            {
                levels[zone] = 0;
            }

            Version++;
        }

        /// <summary>One byte per zone, written from <paramref name="at"/>.</summary>
        public void Write(byte[] into, int at)
        {
            Array.Copy(levels, 0, into, at, Zones);
        }

        /// <summary>Take the record from bytes written by <see cref="Write"/>. True when it
        /// changed.</summary>
        public bool Read(byte[] from, int at)
        {
            // Short or missing input is refused and leaves the record as it was.
            if (from == null || at < 0 || at + Zones > from.Length)
            {
                return false;
            }

            bool changed = false;
            for (int zone = 0; zone < Zones; zone++)
            {
                if (levels[zone] != from[at + zone])
                {
                    levels[zone] = from[at + zone];
                    changed = true;
                }
            }

            if (changed)
            {
                Version++;
            }

            return changed;
        }
    }
}
