using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace Cyviro.World
{
    public sealed partial class RoadMesh
    {
        // -- Joins through nodes -------------------------------------------
        // Two links meeting by a degree-two node are one road. Where they
        // turn or change width, the gap between their cross-sections is
        // filled with one asphalt strip from left to right across both and,
        // where both kinds carry sidewalks, one pavement band per side.
        private void JoinThrough()
        {
            foreach (RoadNetwork.Node node in network.Nodes)
            {
                if (node.Junction != null || node.Ends.Count != 2) continue;
                RoadNetwork.LinkEnd a = node.Ends[0];
                RoadNetwork.LinkEnd b = node.Ends[1];
                if (a.Link == b.Link || !Joinable(a) || !Joinable(b)) continue;
                var A = End(a);
                var B = End(b);
                // A straight continuation at equal widths has nothing to close.
                double dot = A.AlongX * B.AlongX + A.AlongZ * B.AlongZ;
                // A dot product near one means the two outward headings point almost the same way,
                // so the measure is in terms of turn, not of angle; widths must also match within
                // 0.1 on both sides.
                if (1.0 - dot < JoinTurn && Math.Abs(A.L - B.L) < 0.1 && Math.Abs(A.R - B.R) < 0.1) continue;
                // The strip is painted as the wider link, so its lane channels continue across the
                // gap instead of the narrower road's.
                int owner = network.Links.IndexOf(a.Link.Width >= b.Link.Width ? a.Link : b.Link);
                // The four corners are the two carriageway edges at each end; since B is reversed,
                // A's left meets B's right and the hull spans the whole gap.
                Path64 strip = Hull(new[] { A.At(A.L), A.At(-A.R), B.At(B.L), B.At(-B.R) });
                // Slivers under 10000 square units of Point64 are skipped so near-straight joins
                // add no degenerate faces.
                if (strip.Count >= 3 && Math.Abs(Clipper.Area(strip)) > 10000)
                {
                    AddAsphalt(strip, owner);
                    joins++;
                }

                if (!StreetGround.HasSidewalks(a.Link.Kind) || !StreetGround.HasSidewalks(b.Link.Kind)) continue;
                foreach (int side in new[] { 1, -1 })           // 1 left, -1 right
                {
                    // On the left side A runs outward from its left edge by its left sidewalk, and
                    // B by its right, because B's left and right are swapped relative to A.
                    double aFrom = side > 0 ? A.L : -A.R;
                    double aTo = side > 0 ? A.L + A.SideL : -A.R - A.SideR;
                    double bFrom = side > 0 ? -B.R : B.L;
                    double bTo = side > 0 ? -B.R - B.SideR : B.L + B.SideL;

                    Path64 band = Hull(new[] { A.At(aFrom), A.At(aTo), B.At(bFrom), B.At(bTo) });
                    if (band.Count >= 3 && Math.Abs(Clipper.Area(band)) > 10000)
                        Add(sidewalk, band);
                }
            }

            // Runs whose two ends are free ends: the near end's side from its
            // median out to its edge is bridged to the far end's full width.
            foreach (var run in network.RunsOn)
            {
                Point3 a = run.Item1;
                Point3 b = run.Item2;
                RoadNetwork.LinkEnd? maybeA = FreeEnd(a);
                RoadNetwork.LinkEnd? maybeB = FreeEnd(b);
                if (maybeA == null || maybeB == null) continue;
                RoadNetwork.LinkEnd endA = maybeA.Value;
                RoadNetwork.LinkEnd endB = maybeB.Value;

                var A = End(endA);
                var B = End(endB);
                // The sign of the cross product of A's heading with the vector to B tells which
                // side of A the far end lies on; only the near end's half facing it is bridged.
                bool faceLeft = (B.X - A.X) * -A.AlongZ + (B.Z - A.Z) * A.AlongX > 0;
                double kerb = endA.Link.Median / 2.0;
                double span = faceLeft ? A.L : A.R;
                // When that side is no wider than half the median, there is no carriageway beyond
                // the median to bridge.
                if (span <= kerb) continue;
                int s = faceLeft ? 1 : -1;
                Path64 strip = Hull(new[] { A.At(s * kerb), A.At(s * span), B.At(B.L), B.At(-B.R) });
                if (strip.Count >= 3 && Math.Abs(Clipper.Area(strip)) > 10000)
                {
                    AddAsphalt(strip, network.Links.IndexOf(endA.Link));
                    joins++;
                }
            }
            Gates["P8 streets joined through a node"] = joins;
        }

        /// <summary>The single end at a dead-end node on this point, if there is one.</summary>
        private RoadNetwork.LinkEnd? FreeEnd(Point3 p)
        {
            foreach (RoadNetwork.Node n in network.Nodes)
                if (n.Ends.Count == 1 && Math.Abs(n.X - p.X) < 0.2 && Math.Abs(n.Z - p.Z) < 0.2)
                    return n.Ends[0];
            return null;
        }

        private static bool Joinable(RoadNetwork.LinkEnd end)
        {
            RoadNetwork.Link l = end.Link;
            if (l.Inside || l.Layer != 0 || l.HalfLeft == null) return false;
            double along = end.AtStart ? 0 : l.Length;
            // An end is joinable only if its station, within 0.05, falls in a stretch that lies on
            // the ground.
            foreach (var (from, to) in OnGround(l))
                if (along >= from - 0.05 && along <= to + 0.05) return true;
            return false;
        }

        /// <summary>Measured from the end, so the two ends join up reversed.</summary>
        private static (double X, double Z, double AlongX, double AlongZ,
                        double L, double R, double SideL, double SideR, Func<double, Point64> At) End(RoadNetwork.LinkEnd end)
        {
            RoadNetwork.Link l = end.Link;
            double along = end.AtStart ? 0 : l.Length;
            var (x, z) = RoadNetwork.PointAlong(l.Line, along);
            var (ax, az) = RoadNetwork.Heading(l.Line, along);
            double L = Profile(l.HalfLeft, along);
            double R = Profile(l.HalfRight, along);
            double sl = l.SideLeft != null ? Profile(l.SideLeft, along) : 0;
            double sr = l.SideRight != null ? Profile(l.SideRight, along) : 0;
            // At the far end the link is walked backwards, so the heading flips and left and right
            // trade places; both ends then face outward from the node, which is why a join pairs
            // A's left with B's right.
            if (!end.AtStart) { ax = -ax; az = -az; (L, R) = (R, L); (sl, sr) = (sr, sl); }
            double nx = -az, nz = ax;
            // At places a point at lateral offset o along the end's left normal; positive offsets
            // are left, negative right.
            return (x, z, ax, az, L, R, sl, sr, o => At(x + nx * o, z + nz * o));
        }

        /// <summary>The convex hull of a handful of points, wound positive.</summary>
        private static Path64 Hull(IList<Point64> points)
        {
            // Andrew's monotone chain: sorting by X then Y lets one pass build the lower hull and
            // the reversed pass the upper hull.
            var p = new List<Point64>(points);
            p.Sort((a, b) => a.X != b.X ? a.X.CompareTo(b.X) : a.Y.CompareTo(b.Y));
            Func<Point64, Point64, Point64, double> cross = (o, a, b) =>
                (a.X - o.X) * (double)(b.Y - o.Y) - (a.Y - o.Y) * (double)(b.X - o.X);
            var hull = new List<Point64>();
            for (int pass = 0; pass < 2; pass++)
            {
                int start = hull.Count;
                foreach (Point64 v in p)
                {
                    // A non-left turn pops the last point, so collinear points are dropped as well
                    // as inward ones; the products are taken in double so large coordinates cannot
                    // overflow long.
                    while (hull.Count >= start + 2 && cross(hull[hull.Count - 2], hull[hull.Count - 1], v) <= 0)
                        hull.RemoveAt(hull.Count - 1);
                    hull.Add(v);
                }
                // The last point of each pass is the first point of the next, so it is removed to
                // avoid listing it twice.
                hull.RemoveAt(hull.Count - 1);
                p.Reverse();
            }
            var path = new Path64(hull);
            // Callers add the hull as a surface, which needs one winding; the order of the four
            // input corners therefore does not matter.
            return Clipper.IsPositive(path) ? path : Clipper.ReversePath(path);
        }

        /// <summary>Whether the walk lies on either side of the edge from
        /// <paramref name="a"/> to <paramref name="b"/> at the fraction
        /// <paramref name="t"/> along it.</summary>
        private static bool Beside(Paths64 walk, Point64 a, Point64 b, double t)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double l = Math.Sqrt(dx * dx + dy * dy);
            // Edges shorter than one unit have no usable normal, so they count as having no walk
            // beside them.
            if (l < 1) return false;
            double x = a.X + dx * t, y = a.Y + dy * t;
            double nx = -dy / l * Hold, ny = dx / l * Hold;
            return Inside(walk, new Point64((long)(x + nx), (long)(y + ny)))
                || Inside(walk, new Point64((long)(x - nx), (long)(y - ny)));
        }

        // The kerb is one prism from the asphalt's own surface up by
        // KerbRise, along every outline edge that has walk beside it. In a
        // gore, where the walk beside it stands higher than the kerb's top,
        // a wall closes the step up to the walk.
        private void Kerbs(RoadMesh.Piece kerb, RoadMesh.Piece wall, Paths64 part,
            Rect64 cell, Paths64 road, Paths64 walk, List<(double X, double Z, double H, double Cross)> near)
        {
            void Face(Point64 a, Point64 y)
            {
                double dx = y.X - a.X, dy = y.Y - a.Y;
                double l = Math.Sqrt(dx * dx + dy * dy);
                if (l < 1) return;
                double cx = (a.X + y.X) / 2, cy = (a.Y + y.Y) / 2;
                double nx = -dy / l * Hold, ny = dx / l * Hold;
                var pos = new Point64((long)(cx + nx), (long)(cy + ny));
                var neg = new Point64((long)(cx - nx), (long)(cy - ny));
                // A walk is probed at Hold units either side of the edge's midpoint; the first
                // side that is inside gives which way the kerb faces.
                Point64? inside = Inside(walk, pos) ? pos
                    : Inside(walk, neg) ? neg : (Point64?)null;
                if (inside == null) return;
                int p = kerb.Vertex(a, Asphalt(a), 0);
                int q = kerb.Vertex(y, Asphalt(y), 0);
                int r = kerb.Vertex(a, Asphalt(a) + KerbRise, 1);
                int s = kerb.Vertex(y, Asphalt(y) + KerbRise, 1);
                // The winding is picked so the kerb's face turns away from the walk and toward the
                // road.
                bool faceLeft = (inside.Value.X - cx) * -dy + (inside.Value.Y - cy) * dx > 0;
                if (faceLeft) kerb.Triangles.AddRange(new[] { p, r, s, p, s, q });
                else kerb.Triangles.AddRange(new[] { p, s, r, p, q, s });
                kerbLength += l / Scale;

                bool gore = InGore(inside.Value);
                if (!gore) return;
                float th = WalkOn(a, near), tk = WalkOn(y, near);
                float top = Asphalt(a) + KerbRise, tip = Asphalt(y) + KerbRise;
                // The wall is only needed when the walk stands at least 0.02 above the kerb top at
                // one end or the other.
                if (th - top < 0.02 && tk - tip < 0.02) return;
                Quad(wall, new Point3((float)(a.X / Scale), top, (float)(a.Y / Scale)),
                    new Point3((float)(y.X / Scale), tip, (float)(y.Y / Scale)),
                    new Point3((float)(y.X / Scale), Math.Max(tip, tk), (float)(y.Y / Scale)),
                    new Point3((float)(a.X / Scale), Math.Max(top, th), (float)(a.Y / Scale)),
                    faceLeft ? -nx : nx, 0, faceLeft ? -ny : ny);
            }

            if (walk.Count == 0) return;
            foreach (Path64 path in (List<Path64>)part)
            {
                for (int k = 0; k < path.Count; k++)
                {
                    // An edge along the cell's own bound that lies within the
                    // road is only the clip, not a kerb.
                    Point64 a = path[k], b = path[(k + 1) % path.Count];
                    // Only axis-aligned edges lying exactly on the cell rectangle can be a clip
                    // seam; other edges always get a kerb test.
                    bool onCell = (a.X == b.X && (a.X == cell.left || a.X == cell.right))
                        || (a.Y == b.Y && (a.Y == cell.top || a.Y == cell.bottom));
                    if (onCell && Within(road, a, b)) continue;
                    double dx = b.X - a.X, dy = b.Y - a.Y;
                    double len = Math.Sqrt(dx * dx + dy * dy);
                    if (len < 1) continue;                              // same point after rounding
                    // One sample unless the walk beside the edge changes
                    // along it; then pieces of at most 250 units each.
                    int steps = Beside(walk, a, b, 0.02) == Beside(walk, a, b, 0.98)
                        && Beside(walk, a, b, 0.02) == Beside(walk, a, b, 0.5)
                        ? 1 : Math.Max(1, (int)Math.Ceiling(len / 250.0));
                    for (int s = 0; s < steps; s++)
                    {
                        Point64 ca = new Point64(a.X + (long)(dx * s / steps), a.Y + (long)(dy * s / steps));
                        // The last piece ends exactly on b, so truncation in the division leaves
                        // no gap.
                        Point64 cb = s == steps - 1 ? b : new Point64(a.X + (long)(dx * (s + 1) / steps), a.Y + (long)(dy * (s + 1) / steps));
                        Face(ca, cb);
                    }
                }
            }
        }

        // -- Lines -----------------------------------------------------

        /// <summary>The white lines, as two pieces: edge lines (insets from the
        /// carriageway itself, and either side of a raised median) and centre
        /// lines (the divider on wide roads without a raised median).</summary>
        public void BuildLines(float edgeInset, float edgeHalf, float lift)
        {
            foreach (RoadMesh.Piece p in new[] { CentreLines, EdgeLines })
            { p.Vertices.Clear(); p.Triangles.Clear(); }

            foreach (RoadNetwork.Link link in network.Links)
            {
                if (link.Inside || link.Layer != 0) continue;
                double from = link.CutFrom, to = link.Length - link.CutTo;
                // Links shorter than 2 between their cuts get no lines.
                if (to - from < 2) continue;

                if (RaisedMedianOf(link))
                {
                    double inset = link.Median / 2 + edgeInset;
                    Line(EdgeLines, link, from, to, _ => inset, edgeHalf, lift);
                    Line(EdgeLines, link, from, to, _ => -inset, edgeHalf, lift);
                }
                else if (link.Width >= 8)
                {
                    Line(CentreLines, link, from, to, _ => 0, CentreHalf, lift);
                }

                // The edge lines sit edgeInset in from each carriageway edge, following the width
                // profile along the link; their normal here is the opposite of End's, so right is
                // positive.
                Line(EdgeLines, link, from, to, s => Profile(link.HalfRight, s) - edgeInset, edgeHalf, lift);
                Line(EdgeLines, link, from, to, s => -(Profile(link.HalfLeft, s) - edgeInset), edgeHalf, lift);
            }
        }

        private void Line(RoadMesh.Piece piece, RoadNetwork.Link link, double from, double to,
            Func<double, double> offset, double half, float lift)
        {
            int baseIdx = piece.Vertices.Count;
            // A quad every 2 units at most, so the stripe follows curves and the ground; a run of
            // length 5 gives 3 steps.
            int steps = Math.Max(1, (int)Math.Ceiling((to - from) / 2.0));

            for (int i = 0; i <= steps; i++)
            {
                double s = from + (to - from) * i / steps;
                var (x, z) = RoadNetwork.PointAlong(link.Line, s);
                var (ax, az) = RoadNetwork.Heading(link.Line, s);
                double nx = az, nz = -ax;
                double o = offset(s);
                foreach (double side in new[] { -half, half })
                {
                    double wx = x + nx * (o + side), wz = z + nz * (o + side);
                    // The surface's own height plus the stripe's lift.
                    float surface = network.Surface(wx, wz, out float sh) ? sh : 0;
                    // Where HeightAt finds a lower surface, that one is used, so stripes lie on
                    // what is actually drawn.
                    float lh = HeightAt(wx, wz, surface, out float lowH) ? lowH : surface;
                    piece.Vertices.Add(new Point3((float)wx, lh + lift, (float)wz));
                }
            }
            for (int i = 0; i < steps; i++)
            {
                int a = baseIdx + 2 * i;
                // Vertex pairs are laid out as (−half, +half) per station, so a, a+2, a+3, a+1
                // form one quad.
                piece.Triangles.AddRange(new[] { a, a + 2, a + 3, a, a + 3, a + 1 });
            }
        }

        // -- Paint ------------------------------------------------------

        /// <summary>The paint channels of every piece of one chunk, computed
        /// rather than baked.</summary>
        private void Paint(RoadMesh.ChunkMesh chunk)
        {
            if (paintLinks == null) PaintIndex();

            // A little beyond the chunk, so a region ending on its bound is
            // still found.
            double margin = 1.0;
            // The cell starts one unit before the chunk and is 32 plus twice the margin wide, so
            // it overhangs by the margin on every side.
            double x = chunk.X * Chunk - 1, z = chunk.Z * Chunk - 1;
            Rect64 cell = Square(x, z, x + 32 + 2 * margin, z + 32 + 2 * margin);
            var asphaltHere = new List<(Paths64, int)>();
            for (int i = 0; i < asphalt.Count; i++)
            {
                if (!Touch(asphalt[i].Item2, cell)) continue;
                Paths64 part = Clipper.RectClip(cell, asphalt[i].Item1);
                if (part.Count > 0) asphaltHere.Add((part, owners[i]));
            }

            var underHere = new List<(Paths64, int)>();
            foreach ((Path64 path, Rect64 bounds, int owner) in under)
            {
                if (!Touch(bounds, cell)) continue;
                Paths64 part = Clipper.RectClip(cell, path);
                if (part.Count > 0) underHere.Add((part, owner));
            }
            Paint(chunk.Asphalt, false, Painted.Asphalt, asphaltHere);
            Paint(chunk.Under, true, Painted.Asphalt, underHere);
            Paint(chunk.Sidewalk, false, Painted.Sidewalk, null);
            Paint(chunk.Kerb, false, Painted.Kerb, null);
        }

        private void Paint(Piece piece, bool under, Painted painted,
            List<(Paths64 Paths, int Owner)> owned)
        {
            piece.Paint.Clear();
            piece.Marks.Clear();
            if (piece.Triangles.Count == 0) return;

            bool asphalt = painted == Painted.Asphalt;
            bool hasNormals = piece.Normals.Count == piece.Vertices.Count;
            // Vertices are split per owner and arm, so a corner shared by two
            // owners carries each one's paint.
            var painting = new List<Point3>(piece.Vertices.Count);
            var normals = new List<Point3>(hasNormals ? piece.Vertices.Count : 0);
            var remap = new List<int>(piece.Triangles.Count);
            // The key is source vertex, owner and arm, so a vertex shared by faces with different
            // owners is copied once per owner and each copy carries its own paint.
            var kept = new Dictionary<(int Tri, int Owner, int Arm), int>();
            for (int t = 0; t + 2 < piece.Triangles.Count; t += 3)
            {
                // A face is wholly one owner, so its middle asks once.
                Point3 v0 = piece.Vertices[piece.Triangles[t]];
                Point3 v1 = piece.Vertices[piece.Triangles[t + 1]];
                Point3 v2 = piece.Vertices[piece.Triangles[t + 2]];
                // The centroid decides the owner for the whole face, which works because a face
                // lies within one owner.
                double fx = (v0.X + v1.X + v2.X) / 3f, fz = (v0.Z + v1.Z + v2.Z) / 3f;
                int owner = Owner(fx, fz, under, owned);
                // Negative owners other than Nobody are junction areas stored as -1 - index.
                RoadNetwork.Arm arm = asphalt && owner < 0 && owner != Nobody
                    ? ArmUnder(network.Junctions[-1 - owner], fx, fz) : null;
                bool rear = asphalt && owner >= 0 && nearPlates.Count > 0
                    && NearPlate(fx, fz);
                // The arm tag is the arm link's index, -2 for faces near a plate, or -1 otherwise,
                // so these cases never share a vertex.
                int arms = arm != null ? linkIndex[arm.Link] : rear ? -2 : -1;
                for (int c = 0; c < 3; c++)
                {
                    int src = piece.Triangles[t + c];
                    if (!kept.TryGetValue((src, owner, arms), out int kept3))
                    {
                        kept[(src, owner, arms)] = kept3 = painting.Count;
                        Point3 pos = piece.Vertices[src];
                        painting.Add(pos);
                        if (hasNormals) normals.Add(piece.Normals[src]);
                        var (paint, mark) = Coordinates(pos, owner, painted,
                            hasNormals ? piece.Normals[src] : new Point3(0, 1, 0),
                            arm, plain: rear);
                        piece.Paint.Add(paint);
                        piece.Marks.Add(mark);
                    }
                    remap.Add(kept3);
                }
            }
            // The piece is rebuilt from the split vertices; the triangles keep their order and now
            // index the copies.
            piece.Replace(painting, normals, remap);
        }

        // ---- Coordinates -------------------------------------------------

        /// <summary>Which record a face answers: the nearest link among the
        /// owned regions that contain it, a junction area's own strip
        /// outright, or otherwise whatever <see cref="Locate"/> finds.</summary>
        private int Owner(double x, double z, bool under, List<(Paths64 Paths, int Owner)> owned)
        {
            if (owned != null)
            {
                Point64 p = At(x, z);
                int best = Nobody; double bestDist = double.MaxValue;
                bool shoulder = !under && unmarked.Count > 0 && OnUnmarked(p);
                foreach ((Paths64 paths, int owner) in owned)
                {
                    bool surface = false;
                    foreach (Path64 part in (List<Path64>)paths)
                        if (Clipper.PointInPolygon(p, part) != PointInPolygonResult.IsOutside)
                            { surface = true; break; }
                    // Negative owners in the owned list are skipped here; junction strips are
                    // recorded with indices past the link count instead.
                    if (!surface || owner < 0) continue;
                    // When unmarked regions exist, a link counts only if whether it is unmarked
                    // matches whether the point lies on an unmarked region; under pieces skip this
                    // test.
                    if (under || unmarked.Count == 0 || UnmarkedOwner(owner) == shoulder)
                    {
                        // An owned index at or past the link count is a junction strip and returns
                        // at once, encoded as -1 - (owner - link count).
                        if (owner >= network.Links.Count)
                            return -1 - (owner - network.Links.Count);
                        double dist = Project(network.Links[owner], x, z, out _, out _);
                        if (dist < bestDist) { best = owner; bestDist = dist; }
                    }
                }
                if (best != Nobody) return best;
            }
            // When no owned region contains the point, the answer comes from Locate, or Nobody.
            return Locate(x, z, under, out int index) ? index : Nobody;
        }

        /// <summary>The two RGBA channels a vertex at this position carries:
        /// its paint and its marks.</summary>
        private (
            (float C0, float C1, float C2, float C3) Paint,
            (float C0, float C1, float C2, float C3) Marks) Coordinates(Point3 v, int owner,
            Painted painted, Point3 normal,
            RoadNetwork.Arm arm = null, bool plain = false)
        {
            bool asphalt = painted == Painted.Asphalt;
            (float, float, float, float) active = painted == Painted.Sidewalk ? (1f, normal.X, normal.Y, normal.Z)
                : (asphalt ? 0f : 1f, 0f, 0f, 0f);
            if (painted == Painted.Sidewalk && islandPlanes.Count + goreTops.Count > 0
                && IslandPaint(v, out var island))
                return (island, active);

            // A region no link's outline marks: world XZ on plain ground.
            if (owner == Nobody) return ((v.X, v.Z, 20f, asphalt ? 1f : 0f), active);

            if (asphalt)
            {
                float stone = StoneMark(owner);
                if (stone > 0) return StonePaint(v, owner, stone);
            }

            if (owner < 0)
            {
                RoadNetwork.JunctionArea chain = network.Junctions[-1 - owner];
                if (asphalt && arm != null)
                {
                    // The arm's own strip, its marks flagged as a junction's.
                    RoadNetwork.Link armLink = arm.Link;
                    Project(armLink, v.X, v.Z, out double armAlong, out double armAcross);
                    var (paint, mark) = Strip(armLink, linkIndex[armLink], v, armAlong, armAcross);
                    return (paint, (-1f, mark.C1, mark.C2, mark.C3));
                }
                // A junction whose arms are all unmarked kinds gets marks (1,0,0,0), the same as
                // an unmarked link.
                if (asphalt && chain.Arms.TrueForAll(a => Unmarked(a.Link.Kind)))
                    return (((float)(v.X - chain.X), (float)(v.Z - chain.Z), 20f, 1f), (1f, 0f, 0f, 0f));
                return (((float)(v.X - chain.X), (float)(v.Z - chain.Z), 20f, 1f), active);
            }
            RoadNetwork.Link link = network.Links[owner];
            Project(link, v.X, v.Z, out double along, out double across);

            if (asphalt && Unmarked(link.Kind))
            {
                double lane = Profile(across >= 0 ? link.HalfRight : link.HalfLeft, along);
                // The first channel is the distance inward from the edge, clamped at zero; a point
                // 1 from the centre on a half-width of 3 gives 2.
                return (((float)Math.Max(0, lane - Math.Abs(across)), (float)along, link.Width, 1f), (1f, 0f, 0f, 0f));
            }

            if (asphalt)
            {
                if (plain || Connector(link))
                    return ((v.X, v.Z, 20f, 1f), active);
                return Strip(link, owner, v, along, across);
            }

            bool nearRing = JunctionAt(v.X, v.Z, 3.1f) != null || OnRing(v);
            double hub = link.Median / 2;
            // The raised middle strip at its own width.
            if (RaisedMedianOf(link) && Math.Abs(across) < hub + 0.05)
                return (((float)(painted == Painted.Kerb ? 0 : Math.Max(0, hub - Math.Abs(across))), (float)along, (float)hub, nearRing ? 0f : 1f), active);

            bool towardsTo = across >= 0;
            double left = Profile(towardsTo ? link.HalfRight : link.HalfLeft, along);
            double outer = Profile(towardsTo ? link.SideRight : link.SideLeft, along);
            // The distance past the carriageway edge drives the sidewalk pattern; when the
            // sidewalk width is 0.1 or less, 2.6 is used in its place.
            return (((float)(painted == Painted.Kerb ? 0 : Math.Max(0, Math.Abs(across) - left)),
                (float)along,
                (float)(outer > 0.1 ? outer : 2.6f), nearRing ? 0f : 1f), active);
        }

        /// <summary>Cached <see cref="IsConnector"/>.</summary>
        private bool Connector(RoadNetwork.Link link)
        {
            if (connectors.TryGetValue(link, out bool v)) return v;
            // The result is cached per link, because IsConnector walks up to eight links in each
            // direction.
            return connectors[link] = IsConnector(link);
        }

        /// <summary>A link between two junctions, followed through up to eight
        /// degree-two nodes either way on the same layer, whose run is too
        /// short for a carriageway of its own: under 1.5 times the widest
        /// width met, at least 3 and at most 30.</summary>
        internal static bool IsConnector(RoadNetwork.Link link)
        {
            double run = link.Length - link.CutFrom - link.CutTo;
            double width = link.Width;
            int junctionEnds = 0;
            foreach (bool atTo in new[] { true, false })
            {
                RoadNetwork.Link prev = link;
                RoadNetwork.Node n = atTo ? link.To : link.From;
                for (int i = 0; i < 8; i++)
                {
                    if (n.Junction != null) { junctionEnds++; break; }
                    if (n.Ends.Count != 2) break;
                    RoadNetwork.LinkEnd e = n.Ends[0].Link == prev ? n.Ends[1] : n.Ends[0];
                    // The walk stops on a loop back to the start, a change of layer, or an inside
                    // link.
                    if (e.Link == prev || e.Link == link || e.Link.Layer != link.Layer || e.Link.Inside) break;
                    prev = e.Link;
                    run += prev.Length - prev.CutFrom - prev.CutTo;
                    width = Math.Max(width, prev.Width);
                    // The walk continues from the far node of the link just entered.
                    n = e.AtStart ? prev.To : prev.From;
                }
            }
            // Both directions must reach a junction; the limit is 1.5 times the widest width,
            // clamped to between 3 and 30, so a width of 10 gives 15.
            return junctionEnds == 2 && run < Math.Max(3, Math.Min(30, 1.5 * width));
        }

        /// <summary>Kinds whose sections carry no lane markings.</summary>
        public static bool Unmarked(string kind) =>
            kind == "pedestrian" || kind == "living_street";

        /// <summary>The asphalt channels along a link: across, along, width
        /// and whether it is bare; the marks carry the distance to the next
        /// junction, the link's ring and the stop side.</summary>
        private (
            (float C0, float C1, float C2, float C3) Paint,
            (float C0, float C1, float C2, float C3) Marks) Strip(
            RoadNetwork.Link link, int owner, Point3 v, double along, double across)
        {
            // No markings at or past a road's end, nor on an unmarked kind.
            bool unmarked = ToJunction(link, along) <= 0 || Unmarked(link.Kind);
            float wall = Ring(link);
            var ending0 = unmarked
                ? (0f, 0f, 0f, 0f) : Short(link) || Overlaid(owner, v.X, v.Z)
                ? (0f, 99f, wall, 0f) : (0f, (float)Math.Min(ToJunction(link, along), 99), wall, StopSide(link, along));
            return (((float)across, (float)along, link.Width, unmarked ? 1f : 0f), ending0);
        }
    }
}
