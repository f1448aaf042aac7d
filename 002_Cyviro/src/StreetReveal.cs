/*
 * Animates a street map from a StreetSketch on a UI Toolkit element. A Tick scheduled every 16 ms
 * starts streets in index order at a rate tied to the Progress callback. It traces each street
 * over a time based on its length, lets it glow briefly, then settles it. Streets in flight and
 * freshly settled ones are painted on a live layer. Settled ones go to a separate layer that
 * repaints at most eight times a second, so the whole map is not redrawn each tick. As a street
 * finishes, meeting road ends spawn rings, its name may pop up in one of eight label slots, and
 * the name joins a scrolling feed of pooled rows. Once all streets have settled, two markers chase
 * along the route on a repeating cycle.
 */
using System;
using System.Collections.Generic;
using Cyviro.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Cyviro
{
    /// <summary>
    /// Draws a city's streets being traced in, with their names beside them, a feed of named streets
    /// down one edge, and a chase around the route once every street has settled.
    /// </summary>
    public sealed class StreetReveal : VisualElement
    {
        /// <summary>
        /// Stroke passes for a street; which pass draws a street is decided by In and its width and
        /// colour by Style.
        /// </summary>
        enum Pass { Glow, Service, Minor, Path, Core, Bridge }

        static readonly Color Magenta = new Color32(0xFF, 0x2A, 0x85, 0xFF);
        static readonly Color Amber = new Color32(0xFF, 0xB8, 0x00, 0xFF);
        static readonly Color Green = new Color32(0x39, 0xFF, 0x14, 0xFF);
        static readonly Color GridLine = new Color(0.627f, 0.549f, 1.0f, 0.022f);
        static readonly Color Minor = new Color32(0x57, 0x4B, 0x8F, 0xFF);
        static readonly Color Service = new Color32(0x31, 0x29, 0x57, 0xFF);
        static readonly Color Path = new Color32(0x71, 0x16, 0x46, 0xFF);
        static readonly Color Glow = new Color(0f, 0.941f, 1f, 0.035f);
        static readonly Color Core = new Color32(0x6D, 0xD5, 0xE8, 0xFF);
        static readonly Color Bridge = new Color32(0xE8, 0xFD, 0xFF, 0xFF);
        static readonly Color Cyan = new Color(0f, 0.941f, 1f);
        static readonly Color Spark = new Color(0f, 0.941f, 1f, 0.30f);

        /// <summary>
        /// Passes are painted in this order, so later passes cover earlier ones: the wide faint
        /// glow sits under everything and bridges end on top.
        /// </summary>
        static readonly Pass[] Passes = { Pass.Glow, Pass.Service, Pass.Minor, Pass.Path, Pass.Core, Pass.Bridge };

        /// <summary>
        /// Chase timing in seconds within one repeating cycle: the chaser takes the lead at Steal,
        /// the markers reach the end by Arrive, and RouteIn is how long the dashed route takes to
        /// grow in first.
        /// </summary>
        const float RoundTime = 8f;
        const float Steal = 3f;
        const float Arrive = 6f;
        const float RouteIn = 0.8f;

        /// <summary>
        /// Enter is the fade-in time for feed rows and the chase. It is also the delay after Done
        /// before the chase begins.
        /// </summary>
        const float Enter = 0.3f;
        const float MinorLife = 3.2f;
        const float MajorLife = 4.6f;
        /// <summary>
        /// Leave is the fade-out time for feed rows and call flashes. The same value also serves as
        /// the minimum ring stroke width and as the starting scale of a popping map name.
        /// </summary>
        const float Leave = 0.6f;
        const float LeaveRise = 18f;

        /// <summary>
        /// Container for the feed rows. While it is null the feed is off, and every name, minor
        /// ones included, may appear on the map instead.
        /// </summary>
        public VisualElement Feed;
        /// <summary>
        /// Returns load progress. Dividing by Drawn means every street has been started by the time
        /// it reports 0.5.
        /// </summary>
        public Func<float> Progress;
        public Label Stats;
        const int Slots = 8;
        const float PopTime = 0.22f;
        const float HoldTime = 1.6f;
        const float FadeTime = 0.5f;
        const float Stale = 3f;
        const float Rise = 6f;
        const float MajorSize = 14f;
        const float MinorSize = 11f;
        /// <summary>
        /// Progress value at which the street target reaches the full count.
        /// </summary>
        const float Drawn = 0.5f;
        /// <summary>
        /// Trace speed in pixels per second, before clamping to Shortest..Longest seconds.
        /// </summary>
        const float Speed = 700f;
        const float Shortest = 0.28f;
        const float Longest = 1.1f;
        /// <summary>
        /// Most streets that may be mid-trace at once.
        /// </summary>
        const int AtOnce = 60;
        /// <summary>
        /// Start budget refills at count / Quickest streets per second, so a full map could start
        /// in about this many seconds.
        /// </summary>
        const float Quickest = 1.2f;
        /// <summary>
        /// Seconds a finished street stays in its white-hot fade before it settles.
        /// </summary>
        const float Hot = 0.35f;
        const float Margin = 26f;
        /// <summary>
        /// Segments added to one path before it is stroked and a new one begun.
        /// </summary>
        const int LinesAStroke = 400;
        const float RingTime = 0.45f;
        const int MostRings = 18;

        const int FeedRows = 16;
        const float FeedEvery = 0.11f;
        const string Noise = "ABCDEFGHJKLMNPRSTUVXYZ0123456789#/+";
        const float Decode = 0.28f;
        /// <summary>
        /// Feed row heights in pixels by importance. FeedTop is the band near the top of the feed
        /// in which rows fade out.
        /// </summary>
        const float MajorRow = 38f, MinorRow = 29f, FeedTop = 70f;

        readonly VisualElement grid, settled, live, names;
        /// <summary>
        /// Packed 4 m grid cells that already hold a street end, used by Link to spot ends that
        /// meet.
        /// </summary>
        readonly HashSet<long> ends = new HashSet<long>();
        /// <summary>
        /// Junction rings with the time they appeared. There are at most MostRings of them, and
        /// Ringing prunes them once they are older than RingTime.
        /// </summary>
        readonly List<(Vector2 Where, float At)> rings = new List<(Vector2, float)>();
        /// <summary>
        /// Rows on screen, oldest first; TickFeed lays them out from the newest upward.
        /// </summary>
        readonly List<Row> rows = new List<Row>();
        readonly List<Row> spare = new List<Row>();
        readonly List<int> feedWaiting = new List<int>();
        /// <summary>
        /// Fixed seed, so the scramble characters come out in the same sequence for each new
        /// instance.
        /// </summary>
        readonly System.Random noise = new System.Random(31);
        bool[] fed = new bool[0];
        /// <summary>
        /// Total metres and street indices for each name, rebuilt by ForgetFeed when a sketch is
        /// assigned.
        /// </summary>
        float[] nameMetres = new float[0];
        List<int>[] nameStreets = new List<int>[0];
        /// <summary>
        /// Time of the last feed push; starting well in the past lets the first row go out at once.
        /// </summary>
        float fedAt = -9f;
        readonly Label[] slots = new Label[Slots];
        readonly int[] slotName = new int[Slots];
        readonly float[] slotFrom = new float[Slots];
        readonly Rect[] slotBox = new Rect[Slots];
        /// <summary>
        /// Names waiting for a free map slot, with the time they were queued. Majors are kept ahead
        /// of minors.
        /// </summary>
        readonly List<(int Name, float At)> pending = new List<(int, float)>();
        /// <summary>
        /// Names already shown on the map, so each appears at most once per sketch.
        /// </summary>
        bool[] named = new bool[0];
        StreetSketch sketch;
        Vector2[][] screen;
        Vector2 centre;
        float scale = 1f;
        /// <summary>
        /// Per-street start time and trace duration in seconds, indexed like sketch.Streets.
        /// </summary>
        float[] began, takes;
        /// <summary>
        /// ended means the trace reached its end; still means the street has settled and belongs to
        /// the settled layer.
        /// </summary>
        bool[] ended, still;
        /// <summary>
        /// drawing holds streets being traced or glowing. waiting holds settled streets the settled
        /// layer has not yet repainted, so the live layer keeps drawing them meanwhile.
        /// </summary>
        readonly List<int> drawing = new List<int>(), waiting = new List<int>();
        /// <summary>
        /// Streets start in index order, so exactly the indices below started have begun.
        /// settledDrawn is settledCount as of the last settled-layer repaint.
        /// </summary>
        int started, settledCount, settledDrawn;
        int litNames;
        /// <summary>
        /// budget is a token bucket of street starts, capped at 12. ticked and repainted are the
        /// times of the last tick and the last settled repaint.
        /// </summary>
        float litMetres, budget, ticked, repainted;
        /// <summary>
        /// moving remembers that the live layer was busy last tick, so it gets one more repaint to
        /// clear the final frame.
        /// </summary>
        bool done, moving;
        /// <summary>
        /// Last text written to Stats, so an unchanged string is not set again.
        /// </summary>
        string told;

        /// <summary>
        /// Route in screen pixels, and the cumulative pixel distance to each point. route is null
        /// when there is nothing worth chasing.
        /// </summary>
        Vector2[] route;
        float[] routeAlong;
        float routeLength;
        /// <summary>
        /// Negative until the chase starts; Chasing tests this.
        /// </summary>
        float chaseFrom = -1f;
        /// <summary>
        /// Set by Done. Until then the Enter delay in TickChase is always met, because now minus
        /// negative infinity is infinite.
        /// </summary>
        float doneAt = float.NegativeInfinity;

        bool Chasing => chaseFrom >= 0f;

        /// <summary>
        /// A pooled feed row: its elements, when it was pushed, its eased top position and which
        /// name it shows.
        /// </summary>
        sealed class Row
        {
            public VisualElement Root;
            public VisualElement Dash;
            public Label Name;
            public Label Metres;
            public float At;
            public float Y;
            public bool Major;
            public bool Decoded;
            /// <summary>
            /// -1 while the row sits unused in the spare pool; DrawCalls skips such rows.
            /// </summary>
            public int Of = -1;
        }

        /// <summary>
        /// Children are stacked in the order added: grid at the bottom, then settled streets, live
        /// strokes, and name labels on top. None of them take pointer input.
        /// </summary>
        public StreetReveal()
        {
            pickingMode = PickingMode.Ignore;
            style.position = Position.Absolute;
            style.left = style.top = style.right = style.bottom = 0f;
            grid = Layer(DrawGrid);
            settled = Layer(DrawSettled);
            live = Layer(DrawLive);
            names = Layer(null);
            MakeNames();
            // Every size change recomputes screen positions, because scale and centre depend on
            // contentRect.
            RegisterCallback<GeometryChangedEvent>(_ => Lay());
            schedule.Execute(Tick).Every(16);
        }

        /// <summary>
        /// Adds a full-size, non-picking child that paints through the given callback; null gives a
        /// plain container.
        /// </summary>
        VisualElement Layer(Action<MeshGenerationContext> draw)
        {
            var layer = new VisualElement { pickingMode = PickingMode.Ignore };
            layer.style.position = Position.Absolute;
            layer.style.left = layer.style.top = layer.style.right = layer.style.bottom = 0f;
            if (draw != null) layer.generateVisualContent += draw;
            Add(layer);
            return layer;
        }

        public StreetSketch Sketch
        {
            get => sketch;
            set
            {
                // A null or identical sketch keeps the current reveal running untouched.
                if (value == null || ReferenceEquals(value, sketch)) return;
                sketch = value;
                int count = sketch.Streets.Count;
                // All per-street arrays are sized to the new street count so indices stay in step
                // with sketch.Streets.
                began = new float[count];
                takes = new float[count];
                ended = new bool[count];
                still = new bool[count];
                drawing.Clear();
                waiting.Clear();
                ends.Clear();
                rings.Clear();
                done = false;
                chaseFrom = -1f;
                started = settledCount = settledDrawn = litNames = 0;
                litMetres = budget = 0f;
                // Both calls size their arrays from sketch.Names, so they must run after sketch is
                // assigned.
                ForgetNames();
                ForgetFeed();
                Lay();
            }
        }

        /// <summary>Finishes the reveal at once: every street drawn and settled, the main names shown.</summary>
        public void Done()
        {
            // Backdates unstarted streets by Longest + Hot, so their trace and glow already count
            // as over. Ends them quietly, so no rings, map names or feed rows burst out at once,
            // then settles everything.
            if (sketch == null) return;
            done = true;
            float now = doneAt = Time.unscaledTime;
            for (int i = 0; i < sketch.Streets.Count; i++)
            {
                if (i >= started) Begin(i, now - Longest - Hot);
                if (!ended[i]) End(i, now, true);
                if (!still[i]) Settle(i);
            }
            // With started at the count, Tick stops starting streets. waiting is emptied and
            // settledDrawn updated because the settled layer repaints right here with every
            // street.
            started = sketch.Streets.Count;
            drawing.Clear();
            waiting.Clear();
            Tell();
            ShowMainNames(now);
            settled.MarkDirtyRepaint();
            settledDrawn = settledCount;
            live.MarkDirtyRepaint();
        }

        /// <summary>
        /// Fits the sketch bounds into contentRect less Margin on each side with one uniform scale.
        /// For example, an 800×600 box and 2000×1000 m bounds give min(748/2000, 548/1000) = 0.374
        /// px per metre.
        /// </summary>
        void Lay()
        {
            if (sketch == null) return;
            var box = contentRect;
            // Skips a box no larger than twice the margin, and also a NaN size, since a negated
            // greater-than test fails for NaN.
            if (!(box.width > Margin * 2f) || !(box.height > Margin * 2f)) return;
            var size = sketch.Max - sketch.Min;
            scale = Mathf.Min((box.width - Margin * 2f) / Mathf.Max(1f, size.x), (box.height - Margin * 2f) / Mathf.Max(1f, size.y));
            centre = box.center;
            screen = new Vector2[sketch.Streets.Count][];
            for (int i = 0; i < screen.Length; i++)
            {
                var points = sketch.Streets[i].Points;
                var onScreen = new Vector2[points.Length];
                for (int k = 0; k < points.Length; k++) onScreen[k] = ToScreen(points[k]);
                screen[i] = onScreen;
            }
            LayChase();
            // After Done, labels are placed again at the new positions.
            if (done) ShowMainNames(Time.unscaledTime);
            grid.MarkDirtyRepaint();
            settled.MarkDirtyRepaint();
            live.MarkDirtyRepaint();
        }

        /// <summary>
        /// Maps sketch metres to pixels around the box centre. Y is negated because screen y grows
        /// downward while sketch y grows upward.
        /// </summary>
        Vector2 ToScreen(Vector2 metres)
        {
            var middle = sketch.Middle;
            return new Vector2(centre.x + (metres.x - middle.x) * scale, centre.y - (metres.y - middle.y) * scale);
        }

        void Tick()
        {
            float now = Time.unscaledTime;
            // Clamped to at most 0.1 s, so a stall cannot flood the start budget or jump the feed
            // easing.
            float step = Mathf.Clamp(now - ticked, 0f, 0.1f);
            ticked = now;
            if (sketch == null || screen == null) return;
            int count = sketch.Streets.Count;
            if (!done && started < count)
            {
                // Progress is eased by a power below 1 so early progress starts streets faster.
                // For example, with 1000 streets and progress 0.25, the value becomes 0.5 and the
                // target is ceil(1000 × 0.5^0.85) = 555.
                float progress = Mathf.Clamp01((Progress?.Invoke() ?? 0f) / Drawn);
                int target = Mathf.Max(1, Mathf.CeilToInt(count * Mathf.Pow(progress, 0.85f)));
                // Refills at count / Quickest per second but no less than 30, capped at 12. With
                // 1000 streets a 16 ms step adds about 13.3, so the cap of 12 applies.
                budget = Mathf.Min(budget + step * Mathf.Max(count / Quickest, 30f), 12f);
                // The further behind the target, the shorter each trace. Being 60 streets behind
                // gives hurry 3, so traces take a third as long.
                float hurry = 1f + Mathf.Max(0, target - started) / 30f;
                while (started < target && drawing.Count < AtOnce && budget >= 1f)
                {
                    Begin(started, now, hurry);
                    drawing.Add(started++);
                    budget--;
                }
            }
            // Walks backward so RemoveAt does not skip the next entry. A street ends when its
            // trace time runs out and settles Hot seconds later.
            for (int i = drawing.Count - 1; i >= 0; i--)
            {
                int street = drawing[i];
                if (!ended[street] && now >= began[street] + takes[street]) End(street, now);
                if (ended[street] && now >= began[street] + takes[street] + Hot)
                {
                    Settle(street);
                    drawing.RemoveAt(i);
                }
            }
            // Settled repaints are throttled to eight a second. Once repainted, the settled layer
            // draws every still street, so waiting can be emptied.
            if (settledCount != settledDrawn && now - repainted >= 0.125f)
            {
                settled.MarkDirtyRepaint();
                waiting.Clear();
                settledDrawn = settledCount;
                repainted = now;
            }
            TickNames(now);
            TickFeed(now, step);
            TickChase(now);
            bool busy = drawing.Count > 0 || waiting.Count > 0 || Ringing(now) || Chasing || Calling(now);
            // Repaints while anything animates, and once more on the tick after it stops so the
            // last frame is cleared.
            if (busy || moving) live.MarkDirtyRepaint();
            moving = busy;
        }

        /// <summary>
        /// Trace time is the pixel length over Speed, clamped, then divided by hurry. For example,
        /// 350 px gives 0.5 s, and 0.25 s with hurry 2.
        /// </summary>
        void Begin(int i, float now, float hurry = 1f)
        {
            began[i] = now;
            float length = sketch.Streets[i].Length * scale;
            takes[i] = Mathf.Clamp(length / Speed, Shortest, Longest) / hurry;
        }

        /// <summary>
        /// Quiet ends, used by Done, still count toward the stats but spawn no rings, map names or
        /// feed rows.
        /// </summary>
        void End(int i, float now, bool quiet = false)
        {
            ended[i] = true;
            var street = sketch.Streets[i];
            Link(i, now, quiet);
            if (street.Name >= 0)
            {
                if (!quiet)
                {
                    Queue(street.Name, now);
                    FeedQueue(street.Name);
                }
                // Counts each named street as it ends. A name split over several streets is
                // counted once per street.
                litNames++;
            }
            litMetres += street.Length;
            Tell();
        }

        /// <summary>
        /// The street moves to waiting so the live layer keeps drawing it until the next settled
        /// repaint picks it up.
        /// </summary>
        void Settle(int i)
        {
            still[i] = true;
            settledCount++;
            waiting.Add(i);
        }

        /// <summary>
        /// Shows a street count and kilometres when the sketch has names, otherwise only
        /// kilometres.
        /// </summary>
        void Tell()
        {
            float km = litMetres / 1000f;
            string text = sketch.Names.Count > 0
                ? Loc.F("{0, plural, other {# STREETS}} · {1:0.0} KM", litNames, km)
                : Loc.F("{0:0.0} KM OF STREETS", km);
            if (Stats == null || text == told) return;
            Stats.text = told = text;
        }

        /// <summary>
        /// Converts the route to pixels and accumulates the distance along it. Routes with fewer
        /// than two points or under 40 px get no chase.
        /// </summary>
        void LayChase()
        {
            route = null;
            if (sketch == null || sketch.Route.Length < 2) return;
            route = new Vector2[sketch.Route.Length];
            routeAlong = new float[route.Length];
            for (int i = 0; i < route.Length; i++)
            {
                route[i] = ToScreen(sketch.Route[i]);
                if (i > 0) routeAlong[i] = routeAlong[i - 1] + Vector2.Distance(route[i - 1], route[i]);
            }
            routeLength = routeAlong[route.Length - 1];
            if (routeLength < 40f) route = null;
        }

        /// <summary>
        /// Starts only once every street has settled, and after Done only when Enter seconds have
        /// passed. Once started it runs until another sketch is assigned.
        /// </summary>
        void TickChase(float now)
        {
            if (Chasing || route == null || sketch == null || settledCount < sketch.Streets.Count ||
                now - doneAt < Enter) return;
            chaseFrom = now;
        }

        /// <summary>
        /// Over RouteIn seconds the route grows as a wide faint stroke plus amber dashes. The
        /// dashes crawl because their offset shifts 25 px a second within a 17 px period.
        /// </summary>
        void DrawChase(Painter2D painter, float now)
        {
            if (!Chasing || route == null) return;
            float t = now - chaseFrom;
            float grow = routeLength * Mathf.Clamp01(t / RouteIn);

            painter.lineWidth = 9f;
            painter.strokeColor = new Color(Amber.r, Amber.g, Amber.b, 0.05f);
            painter.BeginPath();
            painter.MoveTo(route[0]);
            for (int i = 1; i < route.Length && routeAlong[i - 1] < grow; i++) painter.LineTo(PointAt(Mathf.Min(routeAlong[i], grow)));
            painter.Stroke();

            painter.lineWidth = 2.6f;
            painter.strokeColor = Amber;
            painter.BeginPath();
            Dashes(painter, route, routeAlong, 1f, grow, 10f, 7f, -(now * 25f) % 17f);
            painter.Stroke();
            Vector2 home = route[route.Length - 1];
            // The green goal marker appears at the route end once the route has fully grown.
            if (grow >= routeLength) Zone(painter, home, now);

            if (t < RouteIn) return;

            // After the grow-in, the chase repeats every RoundTime seconds. c is the time within
            // the current cycle.
            float c = (t - RouteIn) % RoundTime;
            // The chaser starts this far behind: 18% of the route, but never more than 120 px.
            float gap = Mathf.Min(routeLength * 0.18f, 0.12f * 1000);
            bool steal = c >= 3f;
            float ahead = Along(c, false, gap), away = Along(c, true, gap);
            // Fades in over Enter at the start of each cycle and out over Leave after Arrive.
            float fade = Mathf.Clamp01(c / Enter) * (1f - Mathf.Clamp01((c - Arrive) / Leave));
            // Draws nine dots per marker, oldest first so the head lands on top. Each earlier dot
            // samples 0.045 s further back, smaller and dimmer, forming a trail. The two markers
            // swap colours once their time passes 3 s.
            for (int i = 8; i >= 0; i--)
            {
                float trail = Mathf.Max(0f, c - i * 0.045f);
                float bright = i == 0 ? 1f : (1f - i / 9f) * 0.45f;
                Car(painter, PointAt(Along(trail, false, gap)), trail >= 3f ? Cyan : Magenta, fade * bright, i == 0 ? 5f : 4f - i * 0.3f, i == 0);
                Car(painter, PointAt(Along(trail, true, gap)), trail >= 3f ? Magenta : Cyan, fade * bright, i == 0 ? 5f : 4f - i * 0.3f, i == 0);
            }
            // The amber tag floats above whichever marker leads: the runner before the steal and
            // the chaser after.
            Vector2 head = PointAt(steal ? away : ahead);
            Dot(painter, head + new Vector2(0f, -11f), 3f, new Color(Amber.r, Amber.g, Amber.b, fade));

            // A white-to-cyan burst spreads from the route midpoint for half a second after the
            // steal.
            if (c >= 3f && c < 3.5f)
            {
                float q = (c - Steal) / 0.5f;
                Ring(painter, PointAt(routeLength * 0.5f), 6f + 24f * q, Color.Lerp(Color.white, Cyan, q) * new Color(1, 1, 1, 1f - q), 2.4f * (1f - q) + Leave);
            }
            // A green ring spreads from the end for 0.7 s after arrival.
            if (c >= Arrive && c < 6.7f)
            {
                float q = (c - Arrive) / 0.7f;
                Ring(painter, home, 10f + 50f * q, new Color(Green.r, Green.g, Green.b, (1f - q) * 0.9f), 2.6f * (1f - q) + Leave);
            }
        }

        /// <summary>
        /// Before Steal, the runner goes linearly from the start to the route midpoint. The chaser
        /// starts gap behind and closes to the same point. For example, at c = 1.5 the runner is at
        /// half/2 and the chaser at half/2 − gap/2. A negative distance is clamped to the start by
        /// PointAt.
        /// </summary>
        float Along(float c, bool chaser, float gap)
        {
            float half = routeLength * 0.5f;
            if (c < Steal)
            {
                float grow = c / Steal;
                return chaser ? half * grow - gap * (1f - grow) : half * grow;
            }
            // After the steal, the chaser runs on to the end by Arrive while the runner reaches
            // only 91% of the route. Both then stay put until the cycle restarts.
            float go = Mathf.Clamp01((c - Steal) / (Arrive - Steal));
            return chaser ? half + half * go : half + half * go * 0.82f;
        }

        /// <summary>
        /// Linear scan of the cumulative distances, then interpolation within the matching segment.
        /// A zero-length segment returns its end point.
        /// </summary>
        Vector2 PointAt(float distance)
        {
            distance = Mathf.Clamp(distance, 0f, routeLength);
            for (int i = 1; i < route.Length; i++)
            {
                if (routeAlong[i] >= distance)
                {
                    float span = routeAlong[i] - routeAlong[i - 1];
                    return Vector2.Lerp(route[i - 1], route[i], span > 0 ? (distance - routeAlong[i - 1]) / span : 1f);
                }
            }
            return route[route.Length - 1];
        }

        /// <summary>
        /// Skips near-invisible dots. The leading dot gets an extra 11 px halo.
        /// </summary>
        static void Car(Painter2D painter, Vector2 at, Color colour, float alpha, float radius, bool head)
        {
            if (alpha <= 0.01f) return;
            if (head) Dot(painter, at, 11f, new Color(colour.r, colour.g, colour.b, 0.2f * alpha));
            Dot(painter, at, radius, new Color(colour.r, colour.g, colour.b, alpha));
        }

        /// <summary>
        /// A ring pulses out from 14 to 40 px every 1.4 s around a filled green diamond of 8 px
        /// half-size.
        /// </summary>
        static void Zone(Painter2D painter, Vector2 at, float now)
        {
            float pulse = (now % 1.4f) / 1.4f;
            Ring(painter, at, 14f + Margin * pulse, new Color(Green.r, Green.g, Green.b, (1f - pulse) * 0.7f), 1.8f);
            painter.fillColor = Green;
            painter.BeginPath();
            painter.MoveTo(at + new Vector2(0f, -8f));
            painter.LineTo(at + new Vector2(8f, 0f));
            painter.LineTo(at + new Vector2(0f, 8f));
            painter.LineTo(at + new Vector2(-8f, 0f));
            painter.ClosePath();
            painter.Fill();
        }

        /// <summary>
        /// Lifted streets (Layer above 0) are drawn only in the Bridge pass. Majors also get the
        /// glow unless they are below ground.
        /// </summary>
        static bool In(StreetSketch.Street street, Pass pass)
        {
            bool lifted = street.Layer > 0;
            switch (pass)
            {
                case Pass.Glow: return street.Kind == StreetSketch.Kind.Major && street.Layer >= 0;
                case Pass.Service: return street.Kind == StreetSketch.Kind.Service && !lifted;
                case Pass.Minor: return street.Kind == StreetSketch.Kind.Minor && !lifted;
                case Pass.Path: return street.Kind == StreetSketch.Kind.Path && !lifted;
                case Pass.Core: return street.Kind == StreetSketch.Kind.Major && !lifted;
                default: return lifted;
            }
        }

        static (float Width, Color Colour) Style(Pass pass)
        {
            switch (pass)
            {
                case Pass.Glow: return (8f, Glow);
                case Pass.Service: return (0.9f, Service);
                case Pass.Minor: return (1.3f, Minor);
                case Pass.Path: return (Longest, Path);
                case Pass.Core: return (2.1f, Core);
                default: return (2.3f, Bridge);
            }
        }

        /// <summary>
        /// Paths are dashed 3 px on and 3.5 off. Other streets below ground are dashed 6 on and 4
        /// off. Everything else is solid, which a zero dash signals.
        /// </summary>
        static (float Dash, float Gap) Dashing(StreetSketch.Street street) => street.Kind switch
        {
            StreetSketch.Kind.Path => (3f, 3.5f),
            _ when street.Layer < 0 => (6f, 4f),
            _ => (0f, 0f),
        };

        /// <summary>
        /// Draws faint lines every 100 m, starting at the first multiple of 100 inside the bounds
        /// and spanning only the sketch's box, in one stroke.
        /// </summary>
        void DrawGrid(MeshGenerationContext context)
        {
            if (sketch == null || screen == null) return;
            var g = context.painter2D;
            g.lineWidth = 1f;
            g.strokeColor = GridLine;
            g.BeginPath();
            var a = ToScreen(sketch.Min);
            var b = ToScreen(sketch.Max);
            for (float x = Mathf.Ceil(sketch.Min.x / 100f) * 100f; x <= sketch.Max.x; x += 100f)
            {
                float sx = ToScreen(new Vector2(x, 0f)).x;
                g.MoveTo(new Vector2(sx, b.y)); g.LineTo(new Vector2(sx, a.y));
            }
            for (float y = Mathf.Ceil(sketch.Min.y / 100f) * 100f; y <= sketch.Max.y; y += 100f)
            {
                float sy = ToScreen(new Vector2(0f, y)).y;
                g.MoveTo(new Vector2(a.x, sy)); g.LineTo(new Vector2(b.x, sy));
            }
            g.Stroke();
        }

        /// <summary>
        /// Draws every settled street pass by pass. Strokes are split every LinesAStroke segments
        /// so no single path grows too large.
        /// </summary>
        void DrawSettled(MeshGenerationContext context)
        {
            if (sketch == null || screen == null || still == null) return;
            var g = context.painter2D;
            Round(g);
            for (int p = 0; p < Passes.Length; p++)
            {
                var (width, colour) = Style(Passes[p]);
                g.lineWidth = width;
                g.strokeColor = colour;
                g.BeginPath();
                int batched = 0;
                for (int i = 0; i < screen.Length; i++)
                {
                    if (!still[i] || !In(sketch.Streets[i], Passes[p])) continue;
                    // The glow is always solid, even under dashed streets.
                    var (dash, gap) = Passes[p] == Pass.Glow ? (0f, 0f) : Dashing(sketch.Streets[i]);
                    batched += Trace(g, i, float.MaxValue, dash, gap);
                    if (batched >= LinesAStroke) { g.Stroke(); g.BeginPath(); batched = 0; }
                }
                g.Stroke();
            }
        }

        /// <summary>
        /// Just-settled streets awaiting the settled repaint are drawn whole. Streets in flight are
        /// drawn up to their trace distance.
        /// </summary>
        void DrawLive(MeshGenerationContext context)
        {
            if (sketch == null || screen == null) return;
            var g = context.painter2D;
            Round(g);
            float now = Time.unscaledTime;

            for (int p = 0; p < Passes.Length; p++)
            {
                var (width, colour) = Style(Passes[p]);
                foreach (int i in waiting)
                    if (In(sketch.Streets[i], Passes[p])) Line(g, i, float.MaxValue, width, colour, Passes[p]);
                foreach (int i in drawing)
                {
                    if (!In(sketch.Streets[i], Passes[p])) continue;
                    float full = sketch.Streets[i].Length * scale;
                    float upTo = ended[i] ? full : full * Mathf.Clamp01((now - began[i]) / takes[i]);
                    // lit climbs from 0 to 1 over Hot after a street ends. The stroke eases from
                    // 55% white back to its own colour, and its extra 0.4 px of width fades away.
                    float lit = ended[i] ? Mathf.Clamp01((now - began[i] - takes[i]) / Hot) : 0f;

                    Color tint = Passes[p] == Pass.Glow ? colour : Color.Lerp(Color.Lerp(colour, Color.white, 0.55f), colour, lit);
                    Line(g, i, upTo, Passes[p] == Pass.Glow ? width : width + 0.4f * (1f - lit), tint, Passes[p]);
                }
            }

            // The white lead head of each road still being traced.
            foreach (int i in drawing)
            {
                if (ended[i]) continue;
                var street = sketch.Streets[i];
                Vector2 head = At(i, street.Length * scale * Mathf.Clamp01((now - began[i]) / takes[i]));
                bool major = street.Kind == StreetSketch.Kind.Major;
                if (major) Dot(g, head, 6.5f, Spark);
                Dot(g, head, major ? 2.4f : 1.4f, major ? Color.white : Bridge);
            }
            // Rings, feed call flashes and the chase are drawn last, so they sit over the streets.
            DrawRings(g, now);
            DrawCalls(g, now);
            DrawChase(g, now);
        }

        /// <summary>
        /// Strokes one street on its own path, used where each street needs its own width or
        /// colour.
        /// </summary>
        void Line(Painter2D painter, int i, float upTo, float width, Color colour, Pass pass)
        {
            painter.lineWidth = width;
            painter.strokeColor = colour;
            painter.BeginPath();
            var (dash, gap) = pass == Pass.Glow ? (0f, 0f) : Dashing(sketch.Streets[i]);
            Trace(painter, i, upTo, dash, gap);
            painter.Stroke();
        }

        /// <summary>Adds a road to the path, through every point the survey resolved, and stops it
        /// partway when the reveal has only reached that far along it. Returns how many segments it drew.</summary>
        int Trace(Painter2D painter, int i, float upTo, float dash, float gap)
        {
            // along holds cumulative metres for each point. Multiplying by scale turns it into
            // pixels comparable with upTo.
            var points = screen[i];
            var along = sketch.Streets[i].Along;
            if (dash > 0f) return Dashes(painter, points, along, scale, upTo, dash, gap, 0f);
            painter.MoveTo(points[0]);
            for (int k = 1; k < points.Length; k++)
            {
                float from = along[k - 1] * scale, to = along[k] * scale;
                if (to < upTo) { painter.LineTo(points[k]); continue; }
                // Stops at the fraction of the crossing segment that upTo reaches and reports k
                // segments drawn; float.MaxValue therefore draws the whole street.
                painter.LineTo(Vector2.Lerp(points[k - 1], points[k], to > from ? (upTo - from) / (to - from) : 1f));
                return k;
            }
            return points.Length - 1;
        }

        /// <summary>Where a road stands the given distance along, in screen pixels.</summary>
        Vector2 At(int i, float distance)
        {
            var points = screen[i];
            var along = sketch.Streets[i].Along;
            for (int k = 1; k < points.Length; k++)
            {
                float from = along[k - 1] * scale, to = along[k] * scale;
                if (to >= distance)
                    return Vector2.Lerp(points[k - 1], points[k], to > from ? (distance - from) / (to - from) : 1f);
            }
            return points[points.Length - 1];
        }

        /// <summary>
        /// Dashes continue across vertices because each segment's first dash is aligned to the same
        /// period grid. For example, with dash 6, gap 4 and offset 0, a segment from 23 to 41 gives
        /// start 20 and dashes 23–26, 30–36 and 40–41.
        /// </summary>
        static int Dashes(Painter2D painter, Vector2[] points, float[] along, float factor,
                          float upTo, float dash, float gap, float offset)
        {
            float period = dash + gap;
            int drawn = 0;
            for (int k = 1; k < points.Length; k++)
            {
                float from = along[k - 1] * factor, to = along[k] * factor;
                float end = Mathf.Min(to, upTo);
                float span = to - from;
                // Segments of near-zero length are skipped to avoid dividing by their span.
                if (span > 1e-3f && end > from)
                {
                    float start = offset + Mathf.Floor((from - offset) / period) * period;
                    for (; start < end; start += period)
                    {
                        float a = Mathf.Max(start, from), b = Mathf.Min(start + dash, end);
                        if (b <= a) continue;
                        painter.MoveTo(Vector2.Lerp(points[k - 1], points[k], (a - from) / span));
                        painter.LineTo(Vector2.Lerp(points[k - 1], points[k], (b - from) / span));
                        drawn++;
                    }
                }
                // Stops after the segment that reaches upTo. Returns the count of dashes added.
                if (to >= upTo) break;
            }
            return drawn;
        }

        static void Round(Painter2D painter)
        {
            painter.lineCap = LineCap.Round;
            painter.lineJoin = LineJoin.Round;
        }

        static void Dot(Painter2D painter, Vector2 at, float radius, Color colour)
        {
            painter.fillColor = colour;
            painter.BeginPath();
            painter.Arc(at, radius, 0f, 360f);
            painter.Fill();
        }

        static void Ring(Painter2D painter, Vector2 at, float radius, Color colour, float width)
        {
            painter.lineWidth = width;
            painter.strokeColor = colour;
            painter.BeginPath();
            painter.Arc(at, radius, 0f, 360f);
            painter.Stroke();
        }

        // === ROAD ENDS THAT MEET === ;
        void Link(int i, float now, bool quiet)
        {
            var points = sketch.Streets[i].Points;
            foreach (var end in new[] { points[0], points[points.Length - 1] })
            {
                int cx = Mathf.FloorToInt(end.x / 4f), cz = Mathf.FloorToInt(end.y / 4f);
                bool near = false;
                for (int dx = -1; dx <= 1 && !near; dx++)
                    for (int dz = -1; dz <= 1 && !near; dz++) near = ends.Contains(Cell(cx + dx, cz + dz));
                // The cell is recorded even on quiet ends, so later streets still detect meetings
                // with them.
                ends.Add(Cell(cx, cz));
                if (!near || quiet) continue;
                // At most MostRings rings exist; the oldest is dropped to make room.
                if (rings.Count >= MostRings) rings.RemoveAt(0);
                rings.Add((ToScreen(end), now));
            }
        }

        /// <summary>
        /// x fills the high 32 bits. z is cast to uint so a negative z does not sign-extend over x.
        /// </summary>
        static long Cell(int x, int z) => ((long)x << 32) | (uint)z;

        /// <summary>
        /// Also prunes expired rings, so calling it each tick keeps the list short.
        /// </summary>
        bool Ringing(float now)
        {
            rings.RemoveAll(ring => now - ring.At > RingTime);
            return rings.Count > 0;
        }

        void DrawRings(Painter2D painter, float now)
        {
            foreach (var ring in rings)
            {
                float age = Mathf.Clamp01((now - ring.At) / RingTime);
                // Grows from 2 to 11 px over RingTime while alpha falls with the square of the
                // remaining life.
                Ring(painter, ring.Where, 2f + 9f * age, new Color(Cyan.r, Cyan.g, Cyan.b, 0.7f * (1f - age) * (1f - age)), 1.6f * (1f - age) + Leave);
            }
        }

        // === STREETS, IN BRACKETS, AS THEY FINISH === ;
        void ForgetFeed()
        {
            foreach (var row in rows) Recycle(row);
            rows.Clear(); feedWaiting.Clear();
            fed = new bool[sketch.Names.Count];
            nameMetres = new float[sketch.Names.Count];
            nameStreets = new List<int>[sketch.Names.Count];
            for (int i = 0; i < sketch.Streets.Count; i++)
            {
                int n = sketch.Streets[i].Name;
                if (n < 0 || n >= nameMetres.Length) continue;
                nameMetres[n] += sketch.Streets[i].Length;
                (nameStreets[n] ?? (nameStreets[n] = new List<int>())).Add(i);
            }
        }

        void FeedQueue(int name)
        {
            // Each name is fed once. A name already waiting is not queued twice.
            if (Feed == null || name < 0 || name >= fed.Length || fed[name] || feedWaiting.Contains(name)) return;
            if (!sketch.Names[name].Major) feedWaiting.Add(name);
            else
            {
                int minor = feedWaiting.FindIndex(n => !sketch.Names[n].Major);
                // Majors go after the majors already waiting but ahead of every minor.
                feedWaiting.Insert(minor < 0 ? feedWaiting.Count : minor, name);
            }
            // Above 14 waiting, minors are dropped from the back until 14 remain or no minors are
            // left. Majors are never dropped.
            for (int i = feedWaiting.Count - 1; i >= 0 && feedWaiting.Count > 14; i--)
                if (!sketch.Names[feedWaiting[i]].Major) feedWaiting.RemoveAt(i);
        }

        void TickFeed(float now, float step)
        {
            if (Feed == null || sketch == null) return;
            // Pushes at most one row per tick, at least FeedEvery apart, and only while fewer than
            // FeedRows rows are on screen.
            if (feedWaiting.Count > 0 && now - fedAt >= FeedEvery && rows.Count < FeedRows)
            {
                int name = feedWaiting[0];
                feedWaiting.RemoveAt(0);
                Push(name, now);
                fedAt = now;
            }
            // Falls back to 600 px before the feed has a resolved height.
            float screenH = Feed.resolvedStyle.height > 0 ? Feed.resolvedStyle.height : 600f;
            float accrued = 0f;
            // Frame-rate independent easing: a 16 ms step moves each row about 19% of the way to
            // its target.
            float k = 1f - Mathf.Exp(-step * 13f);
            // Walks from newest to oldest, so the newest row sits at the bottom and each older row
            // stacks above by its own height.
            for (int i = rows.Count - 1; i >= 0; i--)
            {
                var row = rows[i];
                float age = now - row.At;
                float life = row.Major ? MajorLife : MinorLife;
                if (age > life + Leave) { Recycle(row); rows.RemoveAt(i); continue; }
                accrued += row.Major ? MajorRow : MinorRow;
                float target = screenH - accrued;
                row.Y = Mathf.Lerp(row.Y, target, k);
                float leaving = Mathf.Clamp01((age - life) / Leave);
                float tt = Mathf.Clamp01(age / Enter);
                // Cubic ease-out for the slide-in from 26 px left.
                float showing = 1f - (1f - tt) * (1f - tt) * (1f - tt);
                int fromNewest = rows.Count - 1 - i;
                // Rows fade as they near the top: fully visible at 88 px or more, half at 53 px.
                float onScreen = Mathf.Clamp01((row.Y - LeaveRise) / FeedTop);
                row.Root.style.top = row.Y - LeaveRise * leaving * leaving;
                row.Root.style.translate = new Translate(-26f * (1f - showing), 0f);
                // Each step older dims a row by 8.5%, down to a floor of 32%.
                row.Root.style.opacity = showing * (1f - leaving) * onScreen * Mathf.Max(0.32f, 1f - fromNewest * 0.085f);
                if (!row.Decoded)
                {
                    // The name unscrambles over Decode seconds and is then left alone.
                    row.Name.text = Decoded(sketch.Names[row.Of].Text, age / Decode);
                    row.Decoded = age >= Decode;
                }
            }
        }

        /// <summary>
        /// Reuses a pooled row when one is free. The dash colour follows the labelled street's
        /// kind, with bridges and unknown streets in the bridge colour.
        /// </summary>
        void Push(int name, float now)
        {
            fed[name] = true;
            var label = sketch.Names[name];
            var row = spare.Count > 0 ? spare[spare.Count - 1] : Make();
            if (spare.Count > 0) spare.RemoveAt(spare.Count - 1);
            row.Of = name; row.At = now; row.Major = label.Major; row.Decoded = false;
            var street = label.Street >= 0 && label.Street < sketch.Streets.Count ? sketch.Streets[label.Street] : null;
            Color dash = street == null ? Bridge : street.Layer > 0 ? Bridge
                : street.Kind == StreetSketch.Kind.Major ? Cyan
                : (Color)(street.Kind == StreetSketch.Kind.Path ? new Color32(255, 70, 160, 255) : new Color32(150, 132, 230, 255));
            row.Dash.style.backgroundColor = dash;
            row.Root.EnableInClassList("feed-major", label.Major);
            row.Name.text = Decoded(label.Text, 0f);
            // Lengths of 1000 m and up show as kilometres with one decimal, shorter ones as whole
            // metres.
            row.Metres.text = nameMetres[name] >= 1000f ? Loc.Format("{0:0.0} KM", nameMetres[name] / 1000f) : Loc.Format("{0} M", Mathf.RoundToInt(nameMetres[name]));
            // Starts just below the feed's bottom edge, invisible, then eases up into place.
            row.Y = (Feed.resolvedStyle.height > 0 ? Feed.resolvedStyle.height : 600f) + 6f;
            row.Root.style.top = row.Y;
            row.Root.style.opacity = 0f;
            row.Root.style.display = DisplayStyle.Flex;
            rows.Add(row);
        }

        /// <summary>
        /// Reveals a prefix that grows with t to the power 0.8 and scrambles the rest, keeping
        /// spaces. For example, a 10-letter name at t = 0.5 shows 5 real letters.
        /// </summary>
        string Decoded(string text, float t)
        {
            if (t >= 1f) return text;
            int known = Mathf.FloorToInt(text.Length * Mathf.Pow(Mathf.Clamp01(t), 0.8f));
            var chars = text.ToCharArray();
            for (int i = known; i < chars.Length; i++)
                if (chars[i] != ' ') chars[i] = Noise[noise.Next(Noise.Length)];
            return new string(chars);
        }

        /// <summary>
        /// Builds the row's elements with its USS classes and appends them to Feed. Only called
        /// while Feed is set.
        /// </summary>
        Row Make()
        {
            var root = new VisualElement { pickingMode = PickingMode.Ignore };
            root.AddToClassList("feed-row");
            var dash = new VisualElement { pickingMode = PickingMode.Ignore };
            dash.AddToClassList("feed-dash");
            root.Add(dash);
            var name = new Label { pickingMode = PickingMode.Ignore };
            name.AddToClassList("feed-name"); name.AddToClassList("f-bi");
            root.Add(name);
            var metres = new Label { pickingMode = PickingMode.Ignore };
            metres.AddToClassList("feed-metres"); metres.AddToClassList("f-b");
            root.Add(metres);
            Feed.Add(root);
            return new Row { Root = root, Dash = dash, Name = name, Metres = metres };
        }

        /// <summary>
        /// Hides the row and returns it to the pool.
        /// </summary>
        void Recycle(Row row)
        {
            row.Root.style.display = DisplayStyle.None;
            row.Of = -1;
            spare.Add(row);
        }

        /// <summary>
        /// For Leave seconds after a row appears, every street with that name flashes white. The
        /// flash thins from 5 to 2.4 px and fades quadratically. It is drawn as Core so dashed
        /// streets stay dashed.
        /// </summary>
        void DrawCalls(Painter2D painter, float now)
        {
            foreach (var row in rows)
            {
                float age = (now - row.At) / Leave;
                if (age >= 1f || row.Of < 0 || nameStreets[row.Of] == null) continue;
                var bright = new Color(1f, 1f, 1f, (1f - age) * (1f - age) * 0.95f);
                foreach (int i in nameStreets[row.Of]) Line(painter, i, float.MaxValue, 2.4f + 2.6f * (1f - age), bright, Pass.Core);
            }
        }

        /// <summary>
        /// A fresh row keeps the live layer repainting for its flash.
        /// </summary>
        bool Calling(float now)
        {
            foreach (var row in rows) if (now - row.At < Leave) return true;
            return false;
        }

        // === MAP NAMES === ;
        void MakeNames()
        {
            for (int i = 0; i < Slots; i++)
            {
                var label = new Label { pickingMode = PickingMode.Ignore };
                label.AddToClassList("reveal-name"); label.AddToClassList("f-bi");
                label.style.position = Position.Absolute;
                label.style.translate = new Translate(Length.Percent(-50), Length.Percent(-50));
                label.style.display = DisplayStyle.None;
                names.Add(label);
                slots[i] = label;
                slotName[i] = -1;
            }
        }

        /// <summary>
        /// Clears queued names, the shown flags and every slot for a new sketch.
        /// </summary>
        void ForgetNames()
        {
            pending.Clear();
            named = new bool[sketch.Names.Count];
            for (int i = 0; i < Slots; i++) Free(i);
        }

        void Queue(int name, float now)
        {
            // Skips names already shown. With a feed present, minor names go only to the feed and
            // never to the map.
            if (name < 0 || name >= named.Length || named[name] || Feed != null && !sketch.Names[name].Major) return;

            // A line's own name comes one at a time: majors first, beyond everything
            // already waiting, and minors after, so a busy block's labels arrive in order.
            if (!sketch.Names[name].Major) { pending.Add((name, now)); return; }
            int minor = pending.FindIndex(p => !sketch.Names[p.Name].Major);
            pending.Insert(minor < 0 ? pending.Count : minor, (name, now));
        }

        // Grows the streets' own names in front of the sketch while the hunt runs.
        void TickNames(float now)
        {
            if (sketch == null) return;
            for (int s = 0; s < Slots; s++)
            {
                if (slotName[s] < 0) continue;
                float age = now - slotFrom[s];
                if (age > PopTime + HoldTime + FadeTime) { Free(s); continue; }
                float grow = 1f, lift = 0f, alpha = 1f;
                if (age < PopTime)
                {
                    grow = Mathf.LerpUnclamped(Leave, 1f, OutBack(age / PopTime));
                    alpha = Mathf.Clamp01(age / 0.15f);
                }
                else if (age > PopTime + HoldTime)
                {
                    float away = (age - PopTime - HoldTime) / 0.5f;
                    alpha = 1f - away;
                    lift = Rise * away;
                }
                var label = slots[s];
                label.style.scale = new Scale(new Vector3(grow, grow, 1f));
                label.style.opacity = alpha;
                // Only the vertical position is refreshed each tick; left stays where Show put it.
                label.style.top = ToScreen(sketch.Names[slotName[s]].At).y - lift;
            }
            pending.RemoveAll(p => now - p.At > (sketch.Names[p.Name].Major ? 9f : 3f));
            for (int i = 0; i < pending.Count; i++)
            {
                int slot = FreeSlot();
                if (slot < 0) break;
                // A name that does not fit stays queued, and the next one is tried in the same
                // free slot.
                if (Show(slot, pending[i].Name, now)) pending.RemoveAt(i--);
            }
        }

        /// <summary>
        /// Places major names until the slots run out. They are backdated by PopTime so they appear
        /// already at full size.
        /// </summary>
        void ShowMainNames(float now)
        {
            pending.Clear();
            for (int i = 0; i < sketch.Names.Count; i++)
            {
                int slot = FreeSlot();
                if (slot < 0) return;
                if (sketch.Names[i].Major) Show(slot, i, now - PopTime);
            }
        }

        /// <summary>
        /// Returns true for an already shown name so callers drop it from the queue. Returns false
        /// when the label would leave the element or overlap a shown label.
        /// </summary>
        bool Show(int s, int name, float from)
        {
            if (named[name]) return true;
            var label = sketch.Names[name];
            var at = ToScreen(label.At);
            float size = label.Major ? MajorSize : MinorSize;
            // Width is estimated from character count and font size. For example, 10 major letters
            // give 84.4 × 18.9 px, which at 90° becomes an 18.9 × 84.4 px upright box.
            float half = label.Text.Length * size * 0.56f + 6f, high = size * 1.35f;
            float radians = label.Angle * Mathf.Deg2Rad;
            float cos = Mathf.Abs(Mathf.Cos(radians)), sin = Mathf.Abs(Mathf.Sin(radians));
            var box = new Rect(0, 0, half * cos + high * sin, half * sin + high * cos) { center = at };
            if (!contentRect.Contains(box.min) || !contentRect.Contains(box.max)) return false;
            for (int i = 0; i < Slots; i++)
                if (slotName[i] >= 0 && slotBox[i].Overlaps(box)) return false;
            named[name] = true;
            slotName[s] = name;
            slotFrom[s] = from;
            slotBox[s] = box;
            var slot = slots[s];
            slot.text = label.Text;
            slot.EnableInClassList("reveal-name--major", label.Major);
            slot.style.left = at.x;
            slot.style.top = at.y;
            slot.style.rotate = new Rotate(label.Angle);
            slot.style.opacity = 0f;
            slot.style.display = DisplayStyle.Flex;
            return true;
        }

        int FreeSlot()
        {
            for (int i = 0; i < Slots; i++) if (slotName[i] < 0) return i;
            return -1;
        }

        void Free(int s)
        {
            slotName[s] = -1;
            slots[s].style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Eases 0 to 1 with an overshoot. At 0.8 it gives 1.075, so a label scaled from 0.6 peaks
        /// near 1.03.
        /// </summary>
        static float OutBack(float t)
        {
            t = Mathf.Clamp01(t) - 1f;
            return 1f + 3.6f * t * t * t + 2.6f * t * t;
        }
    }
}
