using UnityEngine;

namespace Cyviro
{
    /// <summary>The small map, as plain arithmetic: where a road point lands,
    /// which way the player faces, and the same point dragged inside by its own
    /// distance. Kept beside the drawing so both can be tested the way they are
    /// used.</summary>
    public readonly struct MinimapView
    {
        public readonly Vector2 Centre;
        public readonly Vector2 Anchor;
        public readonly float Heading;
        public readonly float MetresAcross;
        private readonly Vector2 forward, right;

        public MinimapView(Vector2 centre, Vector2 anchor, float heading, float metresAcross)
        {
            Centre = centre;
            Anchor = anchor;
            Heading = heading;
            // At least one metre across, so ToMap never divides by zero.
            MetresAcross = Mathf.Max(1f, metresAcross);
            float radians = heading * Mathf.Deg2Rad;
            forward = new Vector2(Mathf.Sin(radians), Mathf.Cos(radians));
            // right is forward turned a quarter turn clockwise; at heading 0, forward is (0,1),
            // north, and right is (1,0), east.
            right = new Vector2(forward.y, -forward.x);
        }

        /// <summary>North stays up whatever the car does; the whole place shows.</summary>
        public static MinimapView NorthUp(Rect bounds)
        {
            return new MinimapView(bounds.center, new Vector2(0.5f, 0.5f), 0f,
                Mathf.Max(bounds.width, bounds.height));
        }

        /// <summary>The car's own way reads as straight up the card, so where the
        /// road goes around you is the direction you steer.</summary>
        public static MinimapView HeadingUp(Vector3 player, Vector3 direction, float metresAcross)
        {
            // The anchor sits below the centre, so more of the road ahead than behind shows.
            return new MinimapView(new Vector2(player.x, player.z), new Vector2(0.5f, 0.6f),
                HeadingOf(direction), metresAcross);
        }

        /// <summary>The car's way in degrees, with north as zero so a map that
        /// turns by it keeps its own up pointed at north.</summary>
        public static float HeadingOf(Vector3 direction)
        {
            // x comes first so zero points along +z and angles grow clockwise; facing +x gives 90.
            return Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
        }

        public Vector2 ToMap(Vector3 world)
        {
            Vector2 offset = new Vector2(world.x - Centre.x, world.z - Centre.y);
            // y is subtracted because map y runs downward; a point 10 m ahead on a 100 m map lands
            // 0.1 above the anchor.
            return new Vector2(Anchor.x + Vector2.Dot(offset, right) / MetresAcross,
                               Anchor.y - Vector2.Dot(offset, forward) / MetresAcross);
        }

        /// <summary>Where north points on the card.</summary>
        public Vector2 North => new Vector2(-forward.x, -forward.y);

        /// <summary>Whether a point leaves at least an inset's gap from the edge.</summary>
        public static bool Inside(Vector2 point, float inset) =>
            point.x >= inset && point.x <= 1f - inset && point.y >= inset && point.y <= 1f - inset;

        /// <summary>The same point dragged back towards the player along the line
        /// between them, as far as the edge will let it go. North keeps its
        /// bearing; distance is lost, which is the trade for never being
        /// off-screen.</summary>
        public Vector2 ClampToEdge(Vector2 point, float inset)
        {
            Vector2 step = point - Anchor;
            float scale = 1f;
            // The shortest fraction of the step that reaches an inset edge wins; a point already
            // inside keeps scale 1 and is unchanged.
            if (step.x > 0f) scale = Mathf.Min(scale, (1f - inset - Anchor.x) / step.x);
            else if (step.x < 0f) scale = Mathf.Min(scale, (inset - Anchor.x) / step.x);
            if (step.y > 0f) scale = Mathf.Min(scale, (1f - inset - Anchor.y) / step.y);
            else if (step.y < 0f) scale = Mathf.Min(scale, (inset - Anchor.y) / step.y);
            // Clamped at zero so an anchor outside the inset box returns the anchor instead of
            // flipping the point.
            return Anchor + step * Mathf.Max(0f, scale);
        }
    }
}
