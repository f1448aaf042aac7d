using System.Collections.Generic;
using Cyviro.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Cyviro.WorldMap
{
    /// <summary>
    /// The visual layer of a map surface: the road network of the whole map, the race on top
    /// of it, and the points the user placed.
    ///
    /// It resizes with the map (absolute, filling the map), so its mesh always spans the map
    /// and just a redraw repositions everything. The network is drawn piece by piece and
    /// broken into `Stroke()`-groups of <see cref="PiecesAStroke"/>, so no single stroke
    /// grows past the vertex cap of a UIElements mesh.
    /// </summary>
    public sealed class RouteLayer : VisualElement
    {
        // A stroke is one mesh-job, and Unity caps a UIElements mesh at 65,535 verts, so
        // long paths are stroked 400 pieces at a time.
        private const int PiecesAStroke = 400;

        public MapSurface Surface;
        public RoadGraph Graph;

        /// <summary>The nodes' coordinates, as flat arrays.</summary>
        public double[] Lat, Lon;

        /// <summary>The route to draw, if there is one.</summary>
        public RaceRoute Route;

        /// <summary>A route the planner has just made that is not accepted yet, drawn faint.</summary>
        public int[] Preview;

        /// <summary>Whether the handles the user places should show — only the editing surface shows them.</summary>
        public bool Handles;

        /// <summary>
        /// The cross that stands at the focus — lives here so it shares one repaint with
        /// everything else.
        /// </summary>
        public bool Cross
        {
            get => cross;
            set { if (value != cross) { cross = value; changed = true; } }
        }
        private bool cross;

        /// <summary>
        /// Placement and drawing keep separate stands, so placing for a hit test does not swallow a
        /// redraw that Repaint still owes.
        /// </summary>
        private (double, double, float, Vector2) placedFor;
        private (double, double, float, Vector2) drawnFor;
        private double[] placedLat;

        /// <summary>
        /// Something this layer draws has changed — a point placed, a route made, the network
        /// moved. The next <see cref="Repaint"/> redraws.
        /// </summary>
        public void Changed() => changed = true;

        /// <summary>Draw if anything that could change the picture has since the last time.</summary>
        public void Repaint()
        {
            var stand = Stand();
            // Lat is compared by reference, so assigning a new array forces a redraw, and keeps
            // forcing one until Place records it as placedLat.
            if (!changed && stand == drawnFor && Lat == placedLat) return;
            changed = false;
            drawnFor = stand;
            MarkDirtyRepaint();
        }

        private (double lat, double lon, float zoom, Vector2 focus) Stand() =>
            Surface != null && Surface.State != null
                ? (Surface.State.CenterLat, Surface.State.CenterLon, Surface.State.Zoom, Surface.Focus)
                : default;

        /// <summary>The nodes the user clicked, in order.</summary>
        public readonly List<int> Points = new();

        /// <summary>A node drawn as if hovered (not the one that will be clicked — that is chosen live).</summary>
        public int Hover = -1;

        /// <summary>A placed point drawn as grabbed — lifted, so the drag follows the cursor.</summary>
        public int Grab = -1;

        public Color Colour = new Color(1f, 0.16f, 0.52f);

        private Vector2[] screen = new Vector2[0];
        private readonly HashSet<long> drawn = new();
        private bool changed = true;

        public RouteLayer()
        {
            // The layer never takes the pointer, so events fall through to the map under it.
            pickingMode = PickingMode.Ignore;
            style.position = Position.Absolute;
            // All four edges at zero make the layer fill the map, so its contentRect is the map's
            // size.
            style.left = style.top = style.right = style.bottom = 0;
            generateVisualContent += Draw;
        }

        /// <summary>Where a node sits on this surface right now. Parked off-screen while nothing is yet.</summary>
        public Vector2 At(int node) =>
            node < 0 || node >= screen.Length ? new Vector2(-100000f, -100000f) : screen[node];

        /// <summary>
        /// The node nearest the pointer within <paramref name="reach"/> that has a way out — a
        /// point you route from is one a street runs from, and the ones that do not are left
        /// out of the test rather than counted and refused.
        /// </summary>
        public int NearestNode(Vector2 point, float reach)
        {
            Place();
            var best = -1;
            // The radius is compared squared to avoid a square root; for example, a reach of 20
            // gives a bound of 400.
            var d2 = reach * reach;
            for (var i = 0; i < screen.Length; i++)
            {
                var s = (screen[i] - point).sqrMagnitude;
                // A distance equal to the reach misses, and on a tie the lower-numbered node wins.
                // Nodes with no outgoing edge are skipped entirely.
                if (s >= d2 || Graph.Outgoing(i).Count <= 0) continue;
                d2 = s;
                best = i;
            }

            return best;
        }

        /// <summary>The placed point under the pointer, if there is one — newest first.</summary>
        public int NearestPoint(Vector2 point, float reach)
        {
            Place();
            var best = -1;
            var d2 = reach * reach;
            // The walk runs backwards with a strict compare, so on a tie the most recently placed
            // point wins.
            for (var i = Points.Count - 1; i >= 0; i--)
            {
                var s = (At(Points[i]) - point).sqrMagnitude;
                if (s >= d2) continue;
                d2 = s;
                best = i;
            }

            // This is an index into Points, not a node number.
            return best;
        }

        /// <summary>
        /// The segment of the route nearest the pointer within <paramref name="reach"/> — by
        /// distance to the segment itself, not to either node, so a long street is grabbable
        /// anywhere along it.
        /// </summary>
        public int NearestSegment(Vector2 point, float reach)
        {
            if (Route == null) return -1;
            Place();
            var best = -1;
            var d2 = reach * reach;
            for (var i = 1; i < Route.Nodes.Length; i++)
            {
                var a = At(Route.Nodes[i - 1]);
                var ab = At(Route.Nodes[i]) - a;
                // A segment shorter than 0.01px counts as its start point, which avoids dividing
                // by nearly zero. Clamping t keeps the foot of the perpendicular on the segment.
                var t = ab.sqrMagnitude < 1e-4f ? 0f : Mathf.Clamp01(Vector2.Dot(point - a, ab) / ab.sqrMagnitude);
                var s = (a + ab * t - point).sqrMagnitude;
                if (s >= d2) continue;
                d2 = s;
                // The result is the index of the segment's first node in Route.Nodes.
                best = i - 1;
            }

            return best;
        }

        // The network's screen position changes once per pan frame and not at all between
        // them, so everything place-shaped is computed here once per frame rather than per event.
        private void Place()
        {
            if (Graph == null || Surface == null || Lat == null) return;
            var stand = Stand();
            // Nothing is recomputed unless the node count, the pan, zoom or focus, or the Lat
            // array has changed.
            if (screen.Length == Graph.Nodes.Count && stand == placedFor && Lat == placedLat) return;
            // The array is only reallocated when the node count changes.
            if (screen.Length != Graph.Nodes.Count) screen = new Vector2[Graph.Nodes.Count];
            // Lat and Lon must hold at least as many entries as the graph has nodes.
            for (var i = 0; i < screen.Length; i++) screen[i] = Surface.ToScreen(Lat[i], Lon[i]);
            placedFor = stand;
            placedLat = Lat;
        }

        private static readonly Color Street = new Color(0.36f, 0.94f, 1f, 0.62f);
        private static readonly Color White = new Color(1f, 1f, 1f, 0.95f);
        private static readonly Color Veil = new Color(0.024f, 0.016f, 0.047f, 0.62f);

        private void Draw(MeshGenerationContext context)
        {
            // Without a graph or a map state, nothing is drawn, not even the veil.
            if (Graph == null || Surface == null || Surface.State == null) return;
            Place();
            var box = contentRect.size;
            var painter = context.painter2D;

            // The whole map goes under a veil.
            painter.fillColor = Veil;
            painter.BeginPath();
            painter.MoveTo(Vector2.zero);
            painter.LineTo(new Vector2(box.x, 0));
            painter.LineTo(box);
            painter.LineTo(new Vector2(0, box.y));
            painter.ClosePath();
            painter.Fill();

            painter.lineCap = LineCap.Round;
            painter.lineJoin = LineJoin.Round;
            var zoom = Surface.State.Zoom;
            // Streets thicken with zoom. Zoom 14 gives 1.2 (the floor), zoom 15 gives 2.2, and
            // zoom 16.2 or more gives 3.4 (the cap).
            painter.lineWidth = Mathf.Clamp(zoom - 12.8f, 1.2f, 3.4f);
            painter.strokeColor = Street;
            painter.BeginPath();
            drawn.Clear();
            var inside = new Rect(-40, -40, box.x + 80, box.y + 80); // a little off-screen both sides is fine
            var pieces = 0;
            for (var edge = 0; edge < screen.Length; edge++)
                foreach (var props in Graph.Outgoing(edge))
                {
                    // The key packs the smaller node into the high 32 bits and the larger into the
                    // low, so a two-way street is drawn once. Nodes 7 and 3 give (3 << 32) | 7
                    // either way round.
                    var key = ((long)Mathf.Min(edge, props.To) << 32) | (uint)Mathf.Max(edge, props.To);
                    if (!drawn.Add(key)) continue;
                    var from = screen[edge];
                    var to = screen[props.To];
                    // Only pieces with at least one end within 40px of the visible area are drawn.
                    if (!inside.Contains(from) && !inside.Contains(to)) continue;
                    painter.MoveTo(from);
                    painter.LineTo(to);
                    // After every 400 pieces the path is stroked and a fresh one is begun, which
                    // keeps each mesh under the vertex cap.
                    if (++pieces % PiecesAStroke == 0)
                    {
                        painter.Stroke();
                        painter.BeginPath();
                    }
                }

            // This strokes whatever remains after the last full group of 400, even when nothing
            // remains.
            painter.Stroke();

            // A preview needs two nodes to form a line.
            if (Preview != null && Preview.Length > 1)
                Line(painter, Preview, 0, Preview.Length - 1, 2.2f, new Color(1, 1, 1, 0.55f));

            if (Route != null)
            {
                // A faint wide glow under the route, then the route itself in its colour.
                Line(painter, Route.Nodes, 0, Route.Nodes.Length - 1, 12f, new Color(Colour.r, Colour.g, Colour.b, 0.22f));
                Line(painter, Route.Nodes, 0, Route.Nodes.Length - 1, 4f, Colour);
                Arrows(painter);
                // A ring stands on each checkpoint (not the finish); on a surface the user is
                // still shaping, the rings are fainter and thinner under the handles.
                var passageway = Handles ? new Color(1, 1, 1, 0.70f) : White;
                // The last checkpoint is left out because it is the finish. Checkpoints hold
                // indices into Route.Nodes, not node numbers.
                for (var i = 0; i < Route.Checkpoints.Length - 1; i++)
                    Ring(painter, screen[Route.Nodes[Route.Checkpoints[i]]], Handles ? 6.5f : 8f, passageway, Handles ? 1.6f : 2.2f);
            }

            // The points the user placed — and on the surface they are being placed on, those
            // are handles. Drawn after the street, so one that lands on a junction is still seen.
            foreach (var node in Points)
            {
                // Points hold node numbers, so each one is looked up in screen directly.
                Dot(painter, screen[node], Handles ? 5.5f : 4.5f, White);
                if (Handles) Dot(painter, screen[node], 2.5f, Colour);
            }

            // The placed point under the finger stands up while it is dragged — drawn on top
            // of the street and of every other point, so the move is seen and not buried.
            if (Grab >= 0 && Grab < Points.Count)
            {
                var lifted = screen[Points[Grab]];
                Ring(painter, lifted, 12.5f, White, 2.6f);
                Dot(painter, lifted, 7.5f, White);
                Dot(painter, lifted, 3.5f, Colour);
            }

            // The hovered node — drawn after, so it covers a point.
            if (Hover >= 0 && Hover < screen.Length) Ring(painter, screen[Hover], 11f, White, 2f);

            // The cross (a `+` with a gap at its centre), drawn last so nothing covers it — it
            // stands on the focus (Surface.Focus).
            if (Cross)
            {
                var cross = Surface.Focus;
                painter.lineWidth = 2f;
                painter.strokeColor = White;
                painter.BeginPath();
                painter.MoveTo(cross + new Vector2(-14, 0)); painter.LineTo(cross + new Vector2(-5, 0));
                painter.MoveTo(cross + new Vector2(5, 0)); painter.LineTo(cross + new Vector2(14, 0));
                painter.MoveTo(cross + new Vector2(0, -14)); painter.LineTo(cross + new Vector2(0, -5));
                painter.MoveTo(cross + new Vector2(0, 5)); painter.LineTo(cross + new Vector2(0, 14));
                painter.Stroke();
            }
        }

        /// <summary>
        /// This draws nodes[from] through nodes[to] inclusive. It needs to &gt; from to draw
        /// anything beyond a bare MoveTo.
        /// </summary>
        private void Line(Painter2D painter, int[] nodes, int from, int to, float width, Color colour)
        {
            painter.lineWidth = width;
            painter.strokeColor = colour;
            painter.BeginPath();
            painter.MoveTo(screen[nodes[from]]);
            for (var i = from + 1; i <= to; i++)
            {
                painter.LineTo(screen[nodes[i]]);
                // After every 400 segments the path is stroked and restarted at the same node, so
                // the line stays unbroken. With from at 0, the breaks fall at 400 and 800. There
                // is no break on the last node, since the final Stroke covers it.
                if ((i - from) % PiecesAStroke == 0 && i != to)
                {
                    painter.Stroke();
                    painter.BeginPath();
                    painter.MoveTo(screen[nodes[i]]);
                }
            }

            painter.Stroke();
        }

        /// <summary>
        /// Chevrons along the route, the first 45px in and then every 90px — enough to read
        /// the direction of travel at a glance. The whole set is added to one path and
        /// stroked once, rather than one stroke per chevron.
        /// </summary>
        private void Arrows(Painter2D painter)
        {
            painter.lineWidth = 2.4f;
            painter.strokeColor = White;
            painter.BeginPath();
            const float Step = 90f;
            const float Wing = 5f;
            // Distances are in screen pixels, so the chevron spacing stays the same at every zoom.
            var walked = 0f;          // how far along the route the legs drawn so far run
            var next = 45f;
            for (var i = 1; i < Route.Nodes.Length; i++)
            {
                var a = screen[Route.Nodes[i - 1]];
                var b = screen[Route.Nodes[i]];
                var length = (b - a).magnitude;
                // Zero-length legs are skipped, both to avoid dividing by zero and because they
                // add nothing to the distance walked.
                if (length < 0.01f) continue;
                var direction = (b - a) / length;
                var normal = new Vector2(-direction.y, direction.x);
                // A single long leg can hold several chevrons. On a 200px first leg they land at
                // 45 and 135; the next one, at 225, falls on a later leg.
                while (walked + length >= next)
                {
                    var at = a + direction * (next - walked);
                    // Each chevron points along travel. Its tip sits 2px ahead of the spot, and
                    // its wings sit 5px back and 5px to either side.
                    painter.MoveTo(at - direction * Wing + normal * Wing);
                    painter.LineTo(at + direction * 2f);
                    painter.LineTo(at - direction * Wing - normal * Wing);
                    next += Step;
                }

                walked += length;
            }
            painter.Stroke();
        }

        private static void Ring(Painter2D painter, Vector2 at, float radius, Color colour, float width)
        {
            painter.lineWidth = width;
            painter.strokeColor = colour;
            painter.BeginPath();
            // A full 360 degrees closes the circle; the same call fills the disc in Dot.
            painter.Arc(at, radius, 0f, 360f);
            painter.Stroke();
        }

        private static void Dot(Painter2D painter, Vector2 at, float radius, Color colour)
        {
            painter.fillColor = colour;
            painter.BeginPath();
            painter.Arc(at, radius, 0f, 360f);
            painter.Fill();
        }
    }
}
