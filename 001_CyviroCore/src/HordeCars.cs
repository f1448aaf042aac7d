/*
 * Immutable per-frame value types for the horde simulation. A car snapshot holds its position,
 * height, velocity, facing, shake, half-size and two flags. An event ties a walker to a car, with
 * a walker kind and a world point. Hives are points with a radius, and pods are points with route
 * and hive indices. HordeKill is what HordeTally's Kill and Wound return. Nothing here holds
 * shared state: each struct is filled once in its constructor and only read afterwards.
 */
using System;

namespace Cyviro.Core {
    /// <summary>A car's immutable state for one sim frame.</summary>
    public readonly struct HordeCar {
        public readonly int Id;
        public readonly float X;
        public readonly float Z;
        public readonly float Height;
        public readonly float VX;
        public readonly float VZ;
        public readonly float ForwardX;
        public readonly float ForwardZ;
        public readonly float Shake;
        public readonly float HalfWidth;
        public readonly float HalfLength;
        public readonly bool Boosting;
        public readonly bool Grabbable;

        /// <summary>
        /// Computed on every read from the horizontal velocity alone; VX 3 and VZ 4 give a speed of
        /// 5.
        /// </summary>
        public float Speed => (float)Math.Sqrt(VX * VX + VZ * VZ);

        public HordeCar(int id, float x, float z, float height, float vx, float vz,
                        float forwardX, float forwardZ, float shake = 0f, float halfWidth = 1f,
                        float halfLength = 2.2f, bool boosting = false, bool grabbable = true) {
            Id = id; X = x; Z = z; Height = height; VX = vx; VZ = vz;
            Shake = shake; HalfWidth = halfWidth; HalfLength = halfLength;
            Boosting = boosting; Grabbable = grabbable;
            // The facing is normalised, so (3, 4) is stored as (0.6, 0.8). A length at or below
            // 0.0001 has no usable direction and falls back to (0, 1), which avoids dividing by a
            // near-zero length; NaN input also takes the fallback, because the comparison is
            // false.
            float l = (float)Math.Sqrt(forwardX * forwardX + forwardZ * forwardZ);
            ForwardX = l > 0.0001f ? forwardX / l : 0f;
            ForwardZ = l > 0.0001f ? forwardZ / l : 1f;
        }
    }

    public readonly struct HordeEvent {
        public readonly HordeEventKind Kind;
        public readonly int Walker;
        public readonly int Car;
        public readonly WalkerKind Of;
        public readonly float X;
        public readonly float Z;
        public readonly float Height;

        public HordeEvent(HordeEventKind kind, int walker, int car, WalkerKind of,
                          float x, float z, float height) {
            Kind = kind; Walker = walker; Car = car; Of = of;
            X = x; Z = z; Height = height;
        }
    }

    public readonly struct Hive {
        public readonly float X;
        public readonly float Z;
        public readonly float Height;
        public readonly float Radius;

        public Hive(float x, float z, float height, float radius) {
            X = x; Z = z; Height = height; Radius = radius;
        }
    }

    public readonly struct Pod {
        public readonly float X;
        public readonly float Z;
        public readonly float Height;
        public readonly float Along;
        public readonly float Side;
        public readonly int From;
        public readonly int To;
        public readonly int Hive;

        public Pod(float x, float z, float height, int from, int to, float along, float side, int hive) {
            X = x; Z = z; Height = height;
            From = from; To = to; Along = along; Side = side; Hive = hive;
        }
    }

    /// <summary>What a settled kill is worth.</summary>
    public readonly struct HordeKill {
        /// <summary>
        /// Points already include the multiplier: a Runner worth 30 at chain 6 gets
        /// MultiplierFor(6) = min(5, 1 + 5/5) = 2, so Points is 60. A car the tally does not know
        /// yields 0 points, chain 0 and multiplier 1.
        /// </summary>
        public readonly int Car;
        public readonly int Points;
        public readonly int Chain;
        public readonly int Multiplier;
        public readonly WalkerKind Of;

        public HordeKill(int car, WalkerKind of, int points, int chain, int multiplier) {
            Car = car; Of = of; Points = points; Chain = chain; Multiplier = multiplier;
        }
    }
}
