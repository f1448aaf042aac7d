using System;
using System.Collections.Generic;
using Cyviro.Core;

namespace Cyviro.World
{
    /// <summary>
    /// The road model the simulation drives on: its links, the outlines of its
    /// junctions and the level profile every height query reads.
    /// </summary>
    public sealed partial class RoadNetwork
    {
        /// <summary>
        /// The corner line between two arms: the first arm's outer edge at its cut,
        /// the fillet points if any, and the second arm's inner edge at its cut.
        /// </summary>
        private static Point2[] CornerLine(Arm a, Arm b, List<Point2> points)
        {
            List<Point2> line = new List<Point2>();
            line.Add(Edge(a, a.Cut, 1));
            if (points != null) line.AddRange(points);
            line.Add(Edge(b, b.Cut, -1));
            return line.ToArray();
        }

        /// <summary>The fillet outlines of one junction's arms, computed once.</summary>
        private static List<Point2> RoundOutline(JunctionArea area)
        {
            // Work on copies, so cutting and filleting leave the area's own arms untouched.
            List<Arm> arms = area.Arms.ConvertAll(a => new Arm
            {
                Link = a.Link, AtStart = a.AtStart, Node = a.Node,
                X = a.X, Z = a.Z, Half = a.Half, Angle = a.Angle, Cut = a.Cut, Core = a.Core, Bound = a.Bound
            });
            int count = arms.Count;
            // Corners are computed before the cap below, since Corner and Part can push each arm's
            // cut and core out.
            var corner = new (List<Point2> points, double p, double q, bool collided)[count];
            for (int i = 0; i < count; i++)
                corner[i] = Corner(arms[i].Node, arms[i], arms[(i + 1) % count]);

            // Cap each end at 40 m, the link's length and the arm's bound.
            foreach (Arm arm in arms)
                arm.Cut = (float)Math.Min(Math.Min(Math.Min(40.0, arm.Cut), arm.Link.Length), float.IsNaN(arm.Bound) ? float.MaxValue : arm.Bound);
            List<Point2> points = new List<Point2>();

            for (int i = 0; i < count; i++)
            {
                Arm arm = arms[i], next = arms[(i + 1) % count];

                // Where two arms of one node collided, their edges meet in a single point.
                Point2? meeting = corner[i].collided && ReferenceEquals(arm.Node, next.Node) ? Meeting(arm, next) : null;

                // The arm's right edge point is skipped where the previous corner already ended in
                // a meeting point of the same node, so that point is not followed by a duplicate
                // edge.
                Arm backward = arms[(i + count - 1) % count];
                if (!corner[(i + count - 1) % count].collided || !ReferenceEquals(backward.Node, arm.Node) || Meeting(backward, arm) == null)
                    points.Add(Edge(arm, arm.Cut, -1));
                points.Add(meeting ?? Edge(arm, arm.Cut, 1));
                (List<Point2> round, double pCut, double qCut, bool collided) = corner[i];
                // The fillet is kept only where it stays within both arms' cuts.
                bool fits = !(pCut > arm.Cut) && !(qCut > next.Cut);
                if (fits) points.AddRange(round);
                // Corner lines are added to the area itself, so calling this twice on one area
                // adds them twice.
                if (!meeting.HasValue && !ReferenceEquals(arm.Node, next.Node))
                    // Arms of different nodes get a corner line of their own.
                    area.Corners.Add((arm, next,
                        CornerLine(arm, next, fits ? round : null)));
            }
            return points;
        }

        /// <summary>The strip of a plain (connector) link, across its full length.</summary>
        private static Point2[] Strip(Link link)
        {
            List<Point3> line = link.Line;
            List<Point2> left = new List<Point2>(), right = new List<Point2>();
            for (int i = 0; i < line.Count; i++)
            {
                // End points use the one neighbouring point, inner points the chord across both
                // neighbours, as their heading.
                Point3 prev = line[Math.Max(0, i - 1)], next = line[Math.Min(line.Count - 1, i + 1)];
                double dx = next.X - prev.X, dz = next.Z - prev.Z;
                // The 1e-9 floor keeps coincident neighbours from dividing by zero; they give a
                // zero offset.
                double len = Math.Max(1e-9, Math.Sqrt(dx * dx + dz * dz));
                double width = link.Width / 2f;
                left.Add(new Point2((float)(line[i].X - dz / len * width), (float)(line[i].Z + dx / len * width)));
                right.Add(new Point2((float)(line[i].X + dz / len * width), (float)(line[i].Z - dx / len * width)));
            }
            // The left side is reversed so right and left join into one closed ring.
            left.Reverse();
            right.AddRange(left);
            return right.ToArray();
        }

        /// <summary>
        /// The strip of a link inside a junction. Where an end lies on other parts of
        /// the junction, each side is pulled in to the free room beside it (at least
        /// 2 m) and widened back smoothly along the link; without such an end the
        /// plain strip is returned.
        /// </summary>
        private static Point2[] Strip(Link link, JunctionArea area, Point2[][] outlines)
        {
            List<Point3> line = link.Line;
            double half = link.Width / 2, length = link.Length;
            // Ends are probed 0.1 m in from each tip, or at the midpoint on links shorter than 0.2
            // m.
            const double stop = 0.1;
            double[,] least = new double[,] { { half, half }, { half, half } };
            double[,] spans = new double[2, 2];
            double Half(double w, int side)
            {
                double h = half;
                for (int at = 0; at < 2; at++)
                {
                    // Distance measured from the start for at 0 and from the end for at 1, so each
                    // end's narrowing fades inward.
                    double aw = at == 0 ? w : length - w;
                    if (spans[at, side] > 0 && aw < spans[at, side])
                        h = Math.Min(h, least[at, side] + (half - least[at, side])
                            * StreetProfile.Smooth((float)(aw / spans[at, side])));
                }
                return h;
            }
            bool displaced = false;
            for (int at = 0; at < 2; at++)
            {
                double end = at == 0 ? Math.Min(stop, length / 2) : Math.Max(length - stop, length / 2);
                (double right, double up) = PointAlong(line, end);
                (double dx, double dz) = Heading(line, end);
                // Only an end that lies on another part is pulled in; the room kept is
                // how far out sideways that part still reaches.
                if (!Holds(area, outlines, link, right, up)) continue;
                for (int side = 0; side < 2; side++)
                {
                    double nx = side == 0 ? -dz : dz, nz = side == 0 ? dx : -dx;
                    double down = 0;
                    // Steps sideways in 0.1 m increments while the point stays on another part,
                    // stopping at the half-width.
                    while (down < half && Holds(area, outlines, link, right + nx * (down + stop), up + nz * (down + stop)))
                        down += stop;
                    // A side whose covered reach lies within 0.25 m of the full half-width is left
                    // at full width.
                    if (down > half - 0.25) continue;
                    // The narrowed half-width is never below 2 m.
                    least[at, side] = Math.Max(2.0, down);
                    // For example, a 5 m half narrowed to 2 m widens back over 12 m, or
                    // SweptIsland where that is longer.
                    spans[at, side] = Math.Max(SweptIsland, 4 * (half - least[at, side]));
                    displaced = true;
                }
            }
            if (!displaced) return Strip(link);
            List<Point2> left = new List<Point2>(), right2 = new List<Point2>();
            double n = 0;
            while (true)
            {
                (double rightN, double upN) = PointAlong(line, n);
                (double dxN, double dzN) = Heading(line, n);
                double halfLeft = Half(n, 0), halfRight = Half(n, 1);
                left.Add(new Point2((float)(rightN - dzN * halfLeft), (float)(upN + dxN * halfLeft)));
                right2.Add(new Point2((float)(rightN + dzN * halfRight), (float)(upN - dxN * halfRight)));
                // Samples every metre and once more at the exact length, so the last sample lands
                // on the link's end.
                if (n >= length) break;
                n = Math.Min(length, n + 1);
            }
            left.Reverse();
            right2.AddRange(left);
            return right2.ToArray();
        }

        /// <summary>Whether a point lies inside one of the given parts, or on another link of the same layer leaving one of the junction's nodes.</summary>
        internal static bool Holds(JunctionArea area, IReadOnlyList<Point2[]> parts, Link except, double x, double z)
        {
            Point2 point = new Point2((float)x, (float)z);
            foreach (Point2[] outline in parts)
                if (Inside(point, outline)) return true;
            foreach (Node node in area.Nodes)
                foreach (LinkEnd end in node.Ends)
                    // The straight rectangle of each other link, along its heading away from the node.
                    if (!ReferenceEquals(end.Link, except) && end.Link.Layer == except.Layer)
                    {
                        (double cos, double sin) = Away(end, 4);
                        double dx = x - node.X, dz = z - node.Z;
                        // Along and across are the point's coordinates in the other link's frame,
                        // taken from its heading away from the node.
                        double along = dx * cos + dz * sin, across = dz * cos - dx * sin;
                        if (along >= 0 && along <= end.Link.Length && Math.Abs(across) <= end.Link.Width / 2)
                            return true;
                    }
            return false;
        }


        /// <summary>The point at a distance along one arm, on its left edge (side 1) or its right edge (side -1).</summary>
        private static Point2 Edge(Arm arm, double along, int side)
        {
            return new Point2(
                (float)(arm.Node.X + arm.X * along - side * arm.Z * arm.Half),
                (float)(arm.Node.Z + arm.Z * along + side * arm.X * arm.Half));
        }

        /// <summary>Where two arms' cut lines cross, if that is within both arms' half-widths.</summary>
        private static Point2? Meeting(Arm a, Arm b)
        {
            double det = a.X * b.Z - a.Z * b.X;
            if (Math.Abs(det) < 1e-6) return null;
            // Solves a.Cut*dir_a... as a 2x2 system by Cramer's rule: the point (u, v), relative
            // to the node, whose projection on each arm's direction equals that arm's cut.
            double u = (a.Cut * b.Z - b.Cut * a.Z) / det, v = (b.Cut * a.X - a.Cut * b.X) / det;
            // da and db are the point's signed offsets across each arm; the meeting counts only
            // where it sits on a's left edge side and b's right edge side, each within the
            // half-width.
            double da = -u * a.Z + v * a.X, db = -u * b.Z + v * b.X;
            if (da < 0 || da > a.Half || -db < 0 || -db > b.Half) return null;
            return new Point2((float)(a.Node.X + u), (float)(a.Node.Z + v));
        }

        /// <summary>The parting distance in metres for an angle in radians.</summary>
        private static double Parting(double theta)
        {
            // For example, at 20° sin is about 0.342, giving roughly 14.4 m; the 1e-3 floor keeps
            // a zero angle finite.
            return 4.6f / Math.Max(1e-3, Math.Sin(theta)) + 1;
        }

        /// <summary>The fillet between the edges of two neighbouring arms, with the parameters along each edge where it ends and whether the arms were parted instead.</summary>
        private static (List<Point2> points, double p, double q, bool collided) Corner(Node node, Arm a, Arm b)
        {
            List<Point2> points = new List<Point2>();
            if (ReferenceEquals(a, b)) return (points, double.NaN, double.NaN, false);
            double det = a.X * b.Z - a.Z * b.X;
            double theta = Math.Atan2(det, a.X * b.X + a.Z * b.Z);
            // Theta is taken in (0, 2π], so a turn of zero between distinct arms reads as a full
            // turn rather than as no angle.
            if (theta <= 0) theta += 2 * Math.PI;
            double degrees = theta * 180 / Math.PI;
            Point2 start = Edge(a, 0, +1), end = Edge(b, 0, -1);
            double rx = end.X - start.X, rz = end.Z - start.Z;
            // p and q are the distances along a's left edge and b's right edge from their
            // node-side starts to where the two edges cross; they are NaN when the arms are
            // parallel.
            double p = Math.Abs(det) < 1e-9 ? double.NaN : (rx * b.Z - rz * b.X) / det;
            double q = Math.Abs(det) < 1e-9 ? double.NaN : (rx * a.Z - rz * a.X) / det;
            // Sharp angles whose edges meet far out are parted instead.
            if (degrees < 30 && (degrees < 10 || p > 15 || q > 15) && !(p < 0) && !(q < 0))
                return Part(a, b, theta);
            // Narrow angles: the single point where the edges meet, with the cuts pushed past it.
            if (degrees >= 10 && degrees < 30 && p >= 0 && q >= 0)
            {
                a.Cut = (float)Math.Max(a.Cut, p + 1);
                b.Cut = (float)Math.Max(b.Cut, q + 1);
                a.Core = (float)Math.Max(a.Core, p + 1);
                b.Core = (float)Math.Max(b.Core, q + 1);
                points.Add(new Point2((float)(start.X + a.X * p), (float)(start.Z + a.Z * p)));
                return (points, p, q, /*collided*/false);
            }
            if (degrees >= 30 && degrees <= 170)
            {
                float radius = Math.Min(a.Half, b.Half);
                // Each tangent point lies radius/tan(theta/2) beyond the edges' intersection.
                double tangent = radius / Math.Tan(theta / 2), pEnd = p + tangent, qEnd = q + tangent;
                // An arc ending more than 40 m out would pass the 40 m cap on cuts, so the arms
                // are parted instead.
                if (pEnd > 40 || qEnd > 40) return Part(a, b, theta);
                a.Cut = (float)Math.Max(a.Cut, pEnd + 1);
                b.Cut = (float)Math.Max(b.Cut, qEnd + 1);
                // The cores stop at the intersection itself.
                a.Core = (float)Math.Max(a.Core, Math.Max(0, p) + 1);
                b.Core = (float)Math.Max(b.Core, Math.Max(0, q) + 1);
                // The arc's centre lies on the bisector, radius/sin(theta/2) from the intersection.
                double arcX = start.X + a.X * p, arcZ = start.Z + a.Z * p;
                double hx = a.X + b.X, hz = a.Z + b.Z;
                double length = Math.Sqrt(hx * hx + hz * hz);
                // With radius 3 and theta 90°, the centre lies 3/sin(45°), about 4.24 m, along the
                // bisector.
                double centre = radius / Math.Sin(theta / 2);
                double cx = arcX + hx / length * centre, cz = arcZ + hz / length * centre;
                double start1 = Math.Atan2(start.Z + a.Z * pEnd - cz, start.X + a.X * pEnd - cx);
                double sweep = Math.Atan2(end.Z + b.Z * qEnd - cz, end.X + b.X * qEnd - cx) - start1;
                while (sweep > Math.PI) sweep -= 2 * Math.PI;
                while (sweep <= -Math.PI) sweep += 2 * Math.PI;
                // Steps of at most 10° each, and never fewer than two, so a 90° sweep gives 9
                // steps and 10 points.
                int steps = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 18)));
                for (int i = 0; i <= steps; i++)
                {
                    double at = start1 + sweep * i / steps;
                    points.Add(new Point2((float)(cx + Math.Cos(at) * radius), (float)(cz + Math.Sin(at) * radius)));
                }
                return (points, pEnd, qEnd, false);
            }
            // Reflex angles: the edges' intersection, where it lies near the node and
            // behind both arms.
            if (degrees > 190 && !double.IsNaN(p))
            {
                double ifx = start.X + a.X * p, ifz = start.Z + a.Z * p;
                // The crossing is used only within twice the summed half-widths plus 5 m of the
                // node and behind both arms (p and q not positive).
                if (Math.Sqrt((ifx - node.X) * (ifx - node.X) + (ifz - node.Z) * (ifz - node.Z)) <= 2 * (a.Half + b.Half) + 5
                    && p <= 0 && q <= 0)
                    points.Add(new Point2((float)ifx, (float)ifz));
            }
            return (points, double.NaN, double.NaN, false);
        }

        /// <summary>Parts two arms: pushes both cuts out to the parting distance, at most 15 m, and reports the collision.</summary>
        private static (List<Point2> points, double p, double q, bool collided) Part(Arm a, Arm b, double theta)
        {
            // Cuts and cores only grow here, so parting never shortens an arm already cut further.
            double cap = Math.Min(15, Parting(theta));
            a.Cut = (float)Math.Max(a.Cut, cap);
            b.Cut = (float)Math.Max(b.Cut, cap);
            a.Core = (float)Math.Max(a.Core, 1.0);
            b.Core = (float)Math.Max(b.Core, 1.0);
            return (new List<Point2>(), double.NaN, double.NaN, true);
        }

        /// <summary>Whether any part of one junction overlaps any part of the other.</summary>
        public static bool Overlaps(JunctionArea a, JunctionArea b)
        {
            foreach (Point2[] part in a.Parts)
                foreach (Point2[] other in b.Parts)
                    if (Overlaps(part, other)) return true;
            return false;
        }

        /// <summary>Whether two closed outlines' areas share a point, tested only where their bounding boxes overlap: any crossing edge, or one lying wholly inside the other.</summary>
        public static bool Overlaps(Point2[] a, Point2[] b)
        {
            // Fewer than three points enclose no area.
            if (a.Length < 3 || b.Length < 3) return false;
            (float minAx, float minAz, float maxAx, float maxAz) = Bounds(a);
            (float minBx, float minBz, float maxBx, float maxBz) = Bounds(b);
            if (maxAx < minBx || maxBx < minAx || maxAz < minBz || maxBz < minAz) return false;
            for (int i = 0; i < a.Length; i++)
                for (int j = 0; j < b.Length; j++)
                    if (Cross(a[i], a[(i + 1) % a.Length], b[j], b[(j + 1) % b.Length])) return true;
            // With no crossing edges, the outlines either nest or are apart, so one vertex of each
            // decides.
            return Inside(a[0], b) || Inside(b[0], a);
        }

        /// <summary>The axis-aligned box of an outline.</summary>
        private static (float, float, float, float) Bounds(Point2[] outline)
        {
            float minx = float.MaxValue, minz = float.MaxValue, maxx = float.MinValue, maxz = float.MinValue;
            foreach (Point2 p in outline)
            {
                minx = Math.Min(minx, p.X); minz = Math.Min(minz, p.Z);
                maxx = Math.Max(maxx, p.X); maxz = Math.Max(maxz, p.Z);
            }
            return (minx, minz, maxx, maxz);
        }

        /// <summary>Whether two segments cross properly — each one's endpoints strictly on opposite sides of the other.</summary>
        private static bool Cross(Point2 a, Point2 b, Point2 c, Point2 d)
        {
            double o1 = Polygon.Turn(c, d, a), o2 = Polygon.Turn(c, d, b);
            double o3 = Polygon.Turn(a, b, c), o4 = Polygon.Turn(a, b, d);
            // The 1e-6 tolerance makes touching or collinear segments count as not crossing.
            return (o1 > 1e-6 && o2 < -1e-6 || o1 < -1e-6 && o2 > 1e-6)
                && (o3 > 1e-6 && o4 < -1e-6 || o3 < -1e-6 && o4 > 1e-6);
        }

        /// <summary>Ray casting.</summary>
        public static bool Inside(Point2 p, Point2[] outline)
        {
            bool inside = false;
            for (int i = 0, j = outline.Length - 1; i < outline.Length; j = i++)
                if ((outline[i].Z > p.Z) != (outline[j].Z > p.Z)
                    && p.X < (outline[j].X - outline[i].X) * (p.Z - outline[i].Z) / (outline[j].Z - outline[i].Z) + outline[i].X)
                    inside = !inside;
            return inside;
        }

        /// <summary>Twice the signed area, positive for counter-clockwise.</summary>
        public static double Area(Point2[] outline)
        {
            double area = 0;
            for (int i = 0, j = outline.Length - 1; i < outline.Length; j = i++)
                area += (double)outline[j].X * outline[i].Z - (double)outline[i].X * outline[j].Z;
            return area;
        }

        /// <summary>
        /// The profile's <c>Moved</c> measure, or zero before the profile is built.
        /// </summary>
        public float Moved
        {
            get { return profile?.Moved ?? 0; }
        }

        /// <summary>
        /// Builds the source roads and the plan from the links and junctions, solves
        /// the profile and eases each arm against it.
        /// </summary>
        private void Level()
        {
            ArenaData source = new ArenaData();
            foreach (Link link in Links)
            {
                ArenaRoad road = new ArenaRoad(link.Kind, link.Name, link.Layer, link.Width,
                    link.Line, link.Segments, false, 0, RoadSurface.Unknown);
                source.Roads.Add(road);
                roadOf[link] = road;
            }
            StreetProfile.Plan plan = new StreetProfile.Plan();
            for (int n = 0; n < Junctions.Count; n++)
                foreach (Node node in Junctions[n].Nodes)
                {
                    // Keyed by position, like the profile's crossings.
                    (long, long) key = Key(new Point3(node.X, 0, node.Z));
                    // A node sharing a position with another overwrites its table entry.
                    plan.Tables[key] = n;
                    foreach (LinkEnd end in node.Ends)
                    {
                        // A link inside the junction reaches its whole length, any other
                        // the core of its arm, or 8 m without one.
                        float reach = end.Link.Inside ? end.Link.Length
                            : (ArmOf(end.Link, end.AtStart)?.Core ?? 8f);
                        ((long, long), ArenaRoad) reached = (key, roadOf[end.Link]);
                        // Where one link reaches a node more than once, the longest reach is kept.
                        plan.Reaches[reached] = Math.Max(plan.Reaches.TryGetValue(reached, out float prior) ? prior : 0, reach);
                    }
                }
            foreach ((Link a, double pa, Link b, double pb) in besides)
            {
                ArenaRoad road = roadOf[a];
                if (!plan.Beside.TryGetValue(road, out List<(double, ArenaRoad, double)> list))
                    plan.Beside[road] = list = new List<(double, ArenaRoad, double)>();
                list.Add((pa, roadOf[b], pb));
            }
            // Each junction with a layer-0 arm has its parts laid as surfaces of that
            // arm's road, at the arm's end.
            foreach (JunctionArea area in Junctions)
            {
                Arm join = area.Arms.Find(a => a.Link.Layer == 0);
                if (join == null) continue;
                // Surfaces sit just short of the far end, 0.01 m in, so the position stays on the
                // link.
                double end = join.AtStart ? 0 : join.Link.Length - 0.01;
                foreach (Point2[] part in area.Parts)
                    plan.Surfaces.Add((part, roadOf[join.Link], end));
            }
            profile = StreetProfile.Of(source, plan);
            // Each arm's ease, against the solved levels.
            foreach (JunctionArea area in Junctions)
                foreach (Arm arm in area.Arms)
                    arm.Ease = Ease(area, arm);
        }

        /// <summary>
        /// How far out an arm's eased end lies: its cut less the transition length the
        /// step between the link's level at the cut and the junction's table there
        /// needs, kept between zero and the core. Also sets the arm's spread.
        /// </summary>
        private float Ease(JunctionArea area, Arm arm)
        {
            // An arm whose cut barely passes its core has no room to ease.
            if (arm.Cut - arm.Core < 0.001) return arm.Core;
            float border = arm.AtStart
                ? Math.Min(arm.Cut, arm.Link.Length) : Math.Max(0, arm.Link.Length - arm.Cut);
            float deviation = Math.Abs(LevelAt(arm.Link, border)
                - TableAt(area, arm.Node.X + arm.X * arm.Cut, arm.Node.Z + arm.Z * arm.Cut));
            // The transition length the step needs.
            double thin = Math.Sqrt(6 * deviation / 0.03);
            // The spread is held between 2 and 12 m.
            arm.Spread = (float)Math.Max(2, Math.Min(12, 1.0 * thin));
            return (float)Math.Max(0, Math.Min(arm.Core, arm.Cut - thin));
        }

        /// <summary>
        /// The profile's level of a link at a distance along it, clamped to the link.
        /// </summary>
        public float LevelAt(Link link, double along)
        {
            List<Point3> line = link.Line;
            along = Math.Max(0, Math.Min(link.Length, along));
            for (int k = 0; k + 1 < line.Count; k++)
            {
                double flat = Flat(line[k], line[k + 1]);
                // along/flat is the fraction into segment k; on the last segment it can run past 1
                // from rounding.
                if (along <= flat || k + 2 == line.Count)
                    // The last segment takes any remainder.
                    return profile.HeightAt(roadOf[link], k, flat < 1e-9 ? 0 : (float)(along / flat));
                along -= flat;
            }
            // Reached only by a line with fewer than two points.
            return line[0].Y;
        }


        /// <summary>The level of a junction at a point: its table where the profile has one, otherwise the mean of its arms' end levels.</summary>
        public float TableAt(JunctionArea area, double x, double z)
        {
            return profile.OnTable(area.Nodes[0].X, area.Nodes[0].Z, (float)x, (float)z, out float level)
                ? level : Untabled(area);
        }

        /// <summary>The mean level at the junction's arm ends, cached per junction.</summary>
        private float Untabled(JunctionArea area)
        {
            if (untabled.TryGetValue(area, out float made)) return made;
            double sum = 0;
            int n = 0;
            foreach (Arm arm in area.Arms)
                { sum += LevelAt(arm.Link, arm.AtStart ? 0 : arm.Link.Length); n++; }
            // A junction without arms falls back to its first node's height.
            made = n > 0 ? (float)(sum / n) : area.Nodes[0].Y;
            untabled[area] = made;
            return made;
        }


        /// <summary>The driving surface height at a point: the junction there if any, otherwise the nearest plain layer-0 segment within its half-width.</summary>
        public bool Surface(double x, double z, out float height, Link except = null)
        {
            height = 0;
            Index();
            Point2 agent = new Point2((float)x, (float)z);
            // A junction with a layer-0 arm takes precedence over any road near it.
            if (junctionCells.TryGetValue((CellOf(x), CellOf(z)), out List<JunctionArea> near))
                foreach (JunctionArea area in near)
                    if (area.Arms.Exists(arm => arm.Link.Layer == 0) && area.Holds(agent, 0.1))
                    { height = JunctionAt(area, x, z); return true; }
            double best = double.MaxValue;
            for (int cx = CellOf(x) - cellsAround; cx <= CellOf(x) + cellsAround; cx++)
                for (int cz = CellOf(z) - cellsAround; cz <= CellOf(z) + cellsAround; cz++)
                {
                    if (!segmentCells.TryGetValue((cx, cz), out List<(Link, int, double)> cell)) continue;
                    foreach ((Link link, int k, double start) in cell)
                    {
                        // Only plain segments of layer-0 links count.
                        if (ReferenceEquals(link, except) || link.Layer != 0 || link.Segments[k] != RoadStructure.Surface) continue;
                        Point3 p = link.Line[k], q = link.Line[k + 1];
                        double dist = Distance(x, z, p.X, p.Z, q.X, q.Z, out _);
                        if (dist <= link.Width / 2 + 0.1 && dist < best)
                        {
                            best = dist;
                            double along = Along(link, k, start, x, z, out double fx, out double fz);
                            height = LevelAt(link, along) + Lean(link, along, x, z, fx, fz);
                        }
                    }
                }
            return best < double.MaxValue;
        }

        /// <summary>The level at a point of a source road's segment, read from the nearest segment of the links drawn from that road; the road's own heights where it has no links.</summary>
        public float LevelOn(ArenaRoad road, int segment, float t)
        {
            Point3 a = road.Points[segment], b = road.Points[segment + 1];
            double x = a.X + (b.X - a.X) * t, z = a.Z + (b.Z - a.Z) * t;
            // The map from source roads to links is built on first use and kept thereafter.
            if (linksOf == null)
            {
                linksOf = new Dictionary<ArenaRoad, List<Link>>();
                foreach (Link link in Links)
                    foreach (ArenaRoad source in link.Sources)
                    {
                        if (!linksOf.TryGetValue(source, out List<Link> list))
                            linksOf[source] = list = new List<Link>();
                        list.Add(link);
                    }
            }
            if (!linksOf.TryGetValue(road, out List<Link> linkList))
                return a.Y + (b.Y - a.Y) * t;
            Link best = null; double bestDist = double.MaxValue, bestStart = 0; int bestSegment = 0;
            foreach (Link link in linkList)
            {
                double start = 0;
                for (int i = 0; i + 1 < link.Line.Count; i++)
                {
                    Point3 sa = link.Line[i], sb = link.Line[i + 1];
                    double flat = Flat(sa, sb);
                    double dist = Distance(x, z, sa.X, sa.Z, sb.X, sb.Z, out _);
                    if (dist < bestDist) { bestDist = dist; best = link; bestSegment = i; bestStart = start; }
                    start += flat;
                }
            }
            double along = Along(best, bestSegment, bestStart, x, z, out double fx, out double fz);
            float lean = LevelAt(best, along);
            // Only plain segments add the lean across the road.
            return best.Segments[bestSegment] != RoadStructure.Surface ? lean : lean + Lean(best, along, x, z, fx, fz);
        }

        /// <summary>The link's level at a point, from its nearest segment, with the lean across the road.</summary>
        public float UnderAt(Link link, double x, double z)
        {
            double best = double.MaxValue, start = 0, bestStart = 0; int bestK = 0;
            for (int k = 0; k + 1 < link.Line.Count; k++)
            {
                Point3 a = link.Line[k], b = link.Line[k + 1];
                double dist = Distance(x, z, a.X, a.Z, b.X, b.Z, out _);
                if (dist < best) { best = dist; bestStart = start; bestK = k; }
                start += Flat(a, b);
            }
            double along = Along(link, bestK, bestStart, x, z, out double fx, out double fz);
            return LevelAt(link, along) + Lean(link, along, x, z, fx, fz);
        }

        /// <summary>The link's level at a point, from its nearest plain segment, with the lean across the road.</summary>
        public float LinkAt(Link link, double x, double z)
        {
            double best = double.MaxValue, start = 0, bestStart = 0; int bestK = 0;
            for (int k = 0; k + 1 < link.Line.Count; k++)
            {
                Point3 a = link.Line[k], b = link.Line[k + 1];
                double dist = Distance(x, z, a.X, a.Z, b.X, b.Z, out _);
                // Only plain segments are candidates; with none, segment 0 is used.
                if (link.Segments[k] == RoadStructure.Surface && dist < best) { best = dist; bestStart = start; bestK = k; }
                start += Flat(a, b);
            }
            double along = Along(link, bestK, bestStart, x, z, out double fx, out double fz);
            return LevelAt(link, along) + Lean(link, along, x, z, fx, fz);
        }

        /// <summary>The distance along the link of a point near segment k, moved onto the neighbouring segment whose miter parcel holds it, with the foot point on the centre line.</summary>
        private static double Along(Link link, int k, double start, double x, double z, out double fx, out double fz)
        {
            List<Point3> line = link.Line;
            // Step at most four segments towards the side the parcel test points to.
            double mitered = Miter(line, k, x, z);
            // A fraction above 1 lies past the segment's end miter, below 0 before its start
            // miter.
            int direction = mitered > 1 ? 1 : mitered < 0 ? -1 : 0;
            for (int passes = 0; passes < 4 && direction != 0; passes++)
            {
                int next = k + direction;
                if (next < 0 || next + 1 >= line.Count) break;
                double onto = Miter(line, next, x, z);
                // The start tracks the distance to the new segment's first point as the walk
                // steps.
                start += direction > 0 ? Flat(line[k], line[k + 1]) : -Flat(line[next], line[next + 1]);
                k = next; mitered = onto;
                // The walk stops as soon as the point falls within the new segment's miters.
                if (direction > 0 ? onto <= 1 : onto >= 0) break;
            }
            // The fraction is clamped so the foot point stays on the final segment.
            mitered = Math.Max(0, Math.Min(1, mitered));
            Point3 a = line[k], b = line[k + 1];
            fx = a.X + (b.X - a.X) * mitered;
            fz = a.Z + (b.Z - a.Z) * mitered;
            return start + Flat(a, b) * mitered;
        }

        /// <summary>The fraction along segment k a point falls at, between the miter lines at the segment's two ends; the perpendicular fraction where those do not apply.</summary>
        private static double Miter(List<Point3> line, int k, double x, double z)
        {
            Point3 a = line[k], b = line[k + 1];
            (double tx, double tz) = Unit(b.X - a.X, b.Z - a.Z);
            Distance(x, z, a.X, a.Z, b.X, b.Z, out double perpendicular);
            // A zero-length segment has no heading, so the plain perpendicular fraction is used.
            if (tx == 0 && tz == 0) return perpendicular;
            (double ix, double iz) = k > 0 ? Unit(a.X - line[k - 1].X, a.Z - line[k - 1].Z) : (tx, tz);
            (double jx, double jz) = k + 2 < line.Count ? Unit(line[k + 2].X - b.X, line[k + 2].Z - b.Z) : (tx, tz);
            (double sx, double sz) = Unit(ix + tx, iz + tz);
            (double ux, double uz) = Unit(tx + jx, tz + jz);
            // Miter directions that turn almost square to the segment are replaced by the segment
            // heading, keeping sharp bends from skewing the fraction.
            if (sx * tx + sz * tz < 0.1) { sx = tx; sz = tz; }
            if (ux * tx + uz * tz < 0.1) { ux = tx; uz = tz; }
            double start = (x - a.X) * sx + (z - a.Z) * sz, end = (x - b.X) * ux + (z - b.Z) * uz;
            // A point where the two miter lines converge or cross gives no usable ratio, so the
            // perpendicular fraction stands in.
            return start - end >= 1e-6 ? start / (start - end) : perpendicular;
        }

        /// <summary>The vector normalised, or the zero pair for a null one.</summary>
        private static (double, double) Unit(double x, double z)
        {
            double len = Math.Sqrt(x * x + z * z);
            return len < 1e-9 ? (0, 0) : (x / len, z / len);
        }

        /// <summary>Builds the index ahead of the first query.</summary>
        internal void Prepare()
        {
            Index();
        }
    }
}
