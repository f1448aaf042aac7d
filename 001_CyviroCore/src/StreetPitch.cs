using System;
using System.Collections.Generic;
using System.Numerics;

namespace Cyviro.Core
{
    /// <summary>
    /// The street football pitch in numbers — what the scene and the car physics both answer to.
    ///
    /// Co-ordinates are the arena's own: Y up off the asphalt, X from the middle of the road
    /// across it, Z from the middle of the whole pitch; team 0 attacks towards +Z.
    /// </summary>
    public sealed class StreetPitch
    {
        /// <summary>The pavement's height above the road.</summary>
        public const float Kerb = 0.15f;
        /// <summary>The most the nearest kickoff spots stand from the centre line.</summary>
        public const float KickoffReach = 50f;

        public float Length { get; }
        /// <summary>Edge of pavement to edge of pavement.</summary>
        public float Width { get; }
        public float RoadWidth { get; }
        /// <summary>Past each goal line to the whole arena's edge.</summary>
        public float Behind { get; }
        public float HalfLength => Length / 2f;
        public float HalfWidth => Width / 2f;
        public float HalfRoad => RoadWidth / 2f;
        public float End => HalfLength + Behind;

        public StreetPitch(float length = 320f, float width = 40f, float roadWidth = 26f, float behind = 30f)
        {
            // Written as negated comparisons so NaN fails too; the pavement strips need width
            // above the road's.
            if (!(length > 0f) || !(roadWidth > 0f) || !(width > roadWidth) || !(behind > 0f))
                throw new ArgumentOutOfRangeException(nameof(length));
            Length = length;
            Width = width;
            RoadWidth = roadWidth;
            Behind = behind;
        }

        /// <summary>Distance to the nearest face the pitch is made of — the floor, the pavement,
        /// the side walls and the end walls — negative past any of them, with the normal pointing
        /// away from the face.</summary>
        public float Clearance(Vector3 p, out Vector3 normal)
        {
            float clearance = Raw(p);
            // Central differences 2 cm either side; only the direction is kept, so the gradient's
            // scale does not matter.
            const float step = 0.02f;
            var gradient = new Vector3(
                Raw(p + new Vector3(step, 0f, 0f)) - Raw(p - new Vector3(step, 0f, 0f)),
                Raw(p + new Vector3(0f, step, 0f)) - Raw(p - new Vector3(0f, step, 0f)),
                Raw(p + new Vector3(0f, 0f, step)) - Raw(p - new Vector3(0f, 0f, step)));
            // Where the differences cancel, such as on a symmetry plane, up is used rather than
            // normalising a zero vector.
            normal = gradient.LengthSquared() > 1e-12f ? Vector3.Normalize(gradient) : Vector3.UnitY;
            return clearance;
        }

        /// <summary>The same answer without the normal — for the query that runs per rigid body
        /// per frame.</summary>
        public float Clearance(Vector3 p) => Raw(p);

        /// <summary>Signed distance to the whole pitch.</summary>
        private float Raw(Vector3 p)
        {
            float x = MathF.Abs(p.X);
            float y = p.Y;
            float z = MathF.Abs(p.Z);
            // Pitch is symmetric in X and Z, so one quadrant answers for all. At (0, 1, 0) on the
            // default pitch the floor is nearest, at 1.
            return MathF.Min(MathF.Min(y, Pavement(x, y)), MathF.Min(HalfWidth - x, End - z));
        }

        /// <summary>Signed distance from (x, y) to the pavement — negative inside it.</summary>
        private float Pavement(float x, float y)
        {
            float my = HalfRoad - x;
            float mx = y - Kerb;
            // Box-corner distance: inside the kerb the nearer face, negative; outside, the
            // Euclidean distance to the kerb's top edge.
            return my <= 0f && mx <= 0f ? MathF.Max(my, mx) : MathF.Sqrt(MathF.Max(my, 0f) * MathF.Max(my, 0f) + MathF.Max(mx, 0f) * MathF.Max(mx, 0f));
        }

        /// <summary>The team whose goal line the segment crossed, from the pitch outwards — or
        /// `-1`. Only the Z of the two points is checked.</summary>
        public int GoalCrossed(Vector3 from, Vector3 to)
        {
            for (int team = 0; team < 2; team++)
            {
                // Goal lines sit at ±HalfLength; team 0 defends -Z.
                float goalZ = -Attacks(team) * HalfLength;
                float before = (from.Z - goalZ) * -Attacks(team);
                float after = (to.Z - goalZ) * -Attacks(team);
                // Flipping the sign makes "outwards" positive for either end, so a crossing is
                // strictly inside before and on or past the line after.
                if (before < 0f && after >= 0f) return team;
            }
            return -1;
        }

        /// <summary>+1 — team 0 attacks towards +Z and defends the -Z end — or -1 for team 1.</summary>
        public static float Attacks(int team) => team == 0 ? 1f : -1f;

        /// <summary>The centre of the goal line <paramref name="team"/> defends.</summary>
        public Vector3 GoalOfTeam(int team) => new(0f, 0f, -Attacks(team) * HalfLength);

        /// <summary>Whether a point lies past either goal line.</summary>
        public bool BehindAGoal(Vector3 at) => MathF.Abs(at.Z) > HalfLength;

        /// <summary>Where a kickoff starts, standing still: <paramref name="team"/>'s first
        /// <paramref name="cars"/> spots on its own half, mirrored for the other end, each facing
        /// the centre spot.</summary>
        public IReadOnlyList<(Vector3 At, Vector3 North)> Kickoff(int team, int cars)
        {
            var spots = new List<(Vector3, Vector3)>();
            float side = Attacks(team);
            float lane = HalfRoad * 0.8f;
            // Distances from the centre line, each capped for long pitches.
            float near = MathF.Min(HalfLength * 0.5f, KickoffReach);
            float far = MathF.Min(HalfLength * 0.75f, 70f);
            float centre = MathF.Min(HalfLength * 0.9f, 100f);
            var layout = new[]
            {
                new Vector3(-lane, 0f, -near), new Vector3(lane, 0f, -near),
                new Vector3(-HalfRoad * 0.2f, 0f, -far), new Vector3(HalfRoad * 0.2f, 0f, -far),
                new Vector3(0f, 0f, -centre),
            };
            // One car takes the back-centre spot, two the front pair, three add the back centre,
            // and four or five fill in order; more than five get five spots.
            int[] offsets = cars == 1 ? new[] { 4 } : cars == 2 ? new[] { 0, 1 }
                : cars == 3 ? new[] { 0, 1, 4 } : new[] { 0, 1, 2, 3, 4 };
            for (int i = 0; i < Math.Min(cars, offsets.Length); i++)
            {
                // Layout is written for team 0's -Z half; multiplying by side mirrors X and Z for
                // team 1.
                var at = new Vector3(layout[offsets[i]].X * side, 0f, layout[offsets[i]].Z * side);
                // Faces the centre spot; no layout spot is at the origin, so the vector never has
                // zero length.
                spots.Add((at, Vector3.Normalize(-new Vector3(at.X, 0f, at.Z))));
            }
            return spots;
        }

        /// <summary>Every pad: high ones near the road's edges at midfield and by each goal line,
        /// and a grid of low ones across the road.</summary>
        public IReadOnlyList<(Vector3 At, bool High)> Pads()
        {
            var pads = new List<(Vector3 At, bool High)>();
            float pavement = HalfRoad - 3f;
            float line = HalfLength - 12f;
            foreach (float sign in new[] { -1f, 1f })
            {
                pads.Add((new Vector3(sign * pavement, 0f, 0f), true));
                foreach (float across in new[] { -1f, 1f })
                    pads.Add((new Vector3(sign * (pavement - 2f), 0f, across * line), true));
            }
            foreach (float z in new[] { -0.75f, -0.45f, -0.15f, Kerb, 0.45f, 0.75f })
                foreach (float x in new[] { -0.7f, -0.25f, 0.25f, 0.7f })
                    pads.Add((new Vector3(x * HalfRoad, 0f, z * HalfLength), false));
            return pads;
        }

        /// <summary>A loop of spots about <paramref name="step"/> apart: down one side of the road
        /// and back up the other.</summary>
        public IReadOnlyList<Vector3> Spots(float step = 20f)
        {
            var spots = new List<Vector3>();
            // Default pitch: End = 190, run = 360, so 18 steps and 19 spots per side, with ends 10
            // short of each wall.
            int perSide = Math.Max(2, (int)MathF.Ceiling((2f * End - 20f) / step));
            float across = HalfRoad * 0.5f;
            float start = -End + 10f;
            float run = 2f * End - 20f;
            for (int i = 0; i <= perSide; i++) spots.Add(new Vector3(-across, 0f, start + run * i / perSide));
            for (int i = perSide; i >= 0; i--) spots.Add(new Vector3(across, 0f, start + run * i / perSide));
            return spots;
        }
    }
}
