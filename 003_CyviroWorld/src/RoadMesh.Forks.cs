/*
 * Finds the unpaved gaps left between asphalt, sidewalk and cuttings, decides how each is filled,
 * then reshapes fork islands. FindGaps drives the pass: it unions the laid layers and closes small
 * openings to expose gaps. It hands each gap to the first test that fits, laying it as sidewalk,
 * as a fork island through LayFork or as widened asphalt for the owner Beside finds, or leaving it
 * in gapsAll. LayFork and MergeForkCrumbs edit sidewalk and gores in place, keep each polygon
 * paired with its bounds and track islands by reference in forkIslands. MergeForkCrumbs runs after
 * the gaps are laid.
 */
using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace Cyviro.World;

public sealed partial class RoadMesh
{
    /// <summary>
    /// The share of a path's perimeter, by length, that lies within 3 cm of laid asphalt, sidewalk or cutting.
    /// </summary>
    private double Paved(Path64 path)
    {
        Rect64 bounds = Clipper.GetBounds(path);
        Paths64 near = new Paths64();
        // Only polygons whose bounds come within 200 units of the path's bounds on both axes are
        // gathered, so the inflate below works on a small set.
        foreach (List<(Path64 poly, Rect64 bbox)> layer in new[] { asphalt, sidewalk, cuttings })
        {
            foreach ((Path64 poly, Rect64 box) in layer)
            {
                if (box.left <= bounds.right + 200 && bounds.left <= box.right + 200 && box.top <= bounds.bottom + 200 && bounds.top <= box.bottom + 200)
                {
                    near.Add(poly);
                }
            }
        }
        // With nothing nearby no edge can count as paved, so the share is 0 without inflating
        // anything.
        if (near.Count == 0)
        {
            return 0;
        }
        Paths64 reach = Clipper.InflatePaths(near, 30, JoinType.Miter, EndType.Polygon);
        double covered = 0;
        double perimeter = 0;
        // Each edge, including the closing edge from the last vertex back to the first, counts as
        // paved or not as a whole by testing only its midpoint. For example, a square with two
        // sides along inflated paving and two sides away from it returns 0.5.
        for (int i = 0; i < path.Count; i++)
        {
            Point64 from = path[i];
            Point64 to = path[(i + 1) % path.Count];
            double length = Math.Sqrt((double)(to.X - from.X) * (to.X - from.X) + (double)(to.Y - from.Y) * (to.Y - from.Y));
            perimeter += length;
            Point64 mid = new Point64((from.X + to.X) / 2, (from.Y + to.Y) / 2);
            // A midpoint on the boundary of an inflated polygon counts as covered, as well as one
            // strictly inside.
            if (reach.Exists(poly => Clipper.PointInPolygon(mid, poly) != PointInPolygonResult.IsOutside))
            {
                covered += length;
            }
        }
        // A zero perimeter, as from a path whose vertices all coincide, would divide by zero. The
        // negated test also sends NaN here, and such a path counts as fully paved.
        if (!(perimeter > 0))
        {
            return 1;
        }
        return covered / perimeter;
    }

    /// <summary>
    /// A small gap that touches a walk and is either broad enough or mostly unpaved round its edge.
    /// </summary>
    private bool Crumb(Path64 path, Paths64 walks)
    {
        // A gap whose area divided by 1e6 is 2 or more is never a crumb. The tests below run only
        // for smaller gaps.
        if (Math.Abs(Clipper.Area(path)) / 1e6 >= 2)
        {
            return false;
        }
        Rect64 bounds = Clipper.GetBounds(path);
        Paths64 reach = Clipper.InflatePaths(new Paths64 { path }, Pocket, JoinType.Miter, EndType.Polygon);
        bool touched = false;
        // A walk counts as touched only when its bounds pass Touch and the gap grown by Pocket
        // really overlaps it. The first hit ends the search.
        foreach (Path64 walk in walks)
        {
            Rect64 walkBounds = Clipper.GetBounds(walk);
            if (Touch(bounds, walkBounds))
            {
                if (Clipper.Intersect(reach, new Paths64 { walk }, FillRule.NonZero).Count > 0)
                {
                    touched = true;
                    break;
                }
            }
        }
        if (!touched)
        {
            return false;
        }
        // A touching gap that is not Thin and is at least 0.4 broad is a crumb outright. Otherwise
        // less than CrumbPaved of its perimeter may lie near paving.
        if (!Thin(path) && Breadth(path) >= 0.4)
        {
            return true;
        }
        return Paved(path) < CrumbPaved;
    }

    /// <summary>
    /// Grows each fork island laid by LayFork by absorbing small off-road sidewalk fragments next
    /// to it. The merged, opened shape then replaces the island in sidewalk and gores and is
    /// unpaved.
    /// </summary>
    private void MergeForkCrumbs()
    {
        foreach (Path64 island in forkIslands)
        {
            // An island no longer found in sidewalk by reference, because it was removed or
            // replaced, is skipped.
            if (sidewalk.FindIndex(piece => ReferenceEquals(piece.Item1, island)) < 0)
            {
                continue;
            }
            Rect64 bounds = Clipper.GetBounds(island);
            Paths64 reach = Clipper.InflatePaths(new Paths64 { island }, Pocket, JoinType.Miter, EndType.Polygon);
            Paths64 merged = new Paths64 { island };
            Paths64 road = new Paths64();
            foreach ((Path64 poly, Rect64 box) in asphalt)
            {
                if (Touch(bounds, box))
                {
                    road.Add(poly);
                }
            }
            // Walking sidewalk backwards keeps RemoveAt from shifting unvisited entries, and
            // remainders appended at the end are not revisited for this island.
            for (int i = sidewalk.Count - 1; i >= 0; i--)
            {
                (Path64 piece, Rect64 box) = sidewalk[i];
                if (ReferenceEquals(piece, island) || !Touch(bounds, box))
                {
                    continue;
                }
                if (Clipper.Intersect(reach, new Paths64 { piece }, FillRule.NonZero).Count == 0)
                {
                    continue;
                }
                // Only the part of the piece off the nearby asphalt can be a crumb. With no
                // asphalt near, the whole piece is considered.
                Paths64 offRoad = road.Count != 0
                    ? Clipper.Difference(new Paths64 { piece }, road, FillRule.NonZero)
                    : new Paths64 { piece };
                Paths64 crumbsNear = new Paths64();
                foreach (Path64 part in offRoad)
                {
                    // A fragment qualifies when it is an outer ring rather than a hole, its area
                    // over 1e6 is below 3, and it lies within Pocket of the island.
                    if (Clipper.IsPositive(part) && Math.Abs(Clipper.Area(part)) / 1e6 < 3)
                    {
                        if (Clipper.Intersect(reach, new Paths64 { part }, FillRule.NonZero).Count > 0)
                        {
                            crumbsNear.Add(part);
                        }
                    }
                }
                if (crumbsNear.Count == 0)
                {
                    continue;
                }
                merged.AddRange(crumbsNear);
                sidewalk.RemoveAt(i);
                // The remainder is the piece minus the crumbs only, so any part of it under
                // asphalt stays in sidewalk. Holes, paths under three vertices and Thin pieces are
                // dropped.
                foreach (Path64 rest in Clipper.Difference(new Paths64 { piece }, crumbsNear, FillRule.NonZero))
                {
                    if (Clipper.IsPositive(rest) && rest.Count >= 3 && !Thin(rest))
                    {
                        sidewalk.Add((rest, Clipper.GetBounds(rest)));
                    }
                }
            }
            // merged holds more than the island only when some crumb was found. The union is
            // shrunk by 300 units and grown back, which removes necks and spurs narrower than 600
            // units.
            if (merged.Count != 1)
            {
                double open = 300;
                Paths64 joined = Clipper.InflatePaths(
                    Clipper.InflatePaths(Clipper.Union(merged, FillRule.NonZero), -open, JoinType.Round, EndType.Polygon),
                    open, JoinType.Round, EndType.Polygon);
                // The old island leaves both lists by reference, and each new polygon is added to
                // both with its bounds.
                sidewalk.RemoveAll(piece => ReferenceEquals(piece.Item1, island));
                gores.RemoveAll(piece => ReferenceEquals(piece.Item1, island));
                foreach (Path64 poly in joined)
                {
                    if (Clipper.IsPositive(poly) && poly.Count >= 3)
                    {
                        sidewalk.Add((poly, Clipper.GetBounds(poly)));
                        gores.Add((poly, Clipper.GetBounds(poly)));
                    }
                }
                Unpave(joined);
            }
        }
    }

    /// <summary>
    /// Unpaves the union of all gores in one call, so overlapping gores are treated as one region.
    /// With no gores nothing happens.
    /// </summary>
    private void UnpaveGores()
    {
        if (gores.Count == 0)
        {
            return;
        }
        Paths64 all = new Paths64();
        foreach ((Path64 poly, Rect64 _) in gores)
        {
            all.Add(poly);
        }
        Unpave(Clipper.Union(all, FillRule.NonZero));
    }

    /// <summary>
    /// True where the point lies inside a ring piece or within 5 cm of its edge.
    /// </summary>
    private bool OnRing(Point3 v)
    {
        if (ringPieces.Count == 0)
        {
            return false;
        }
        // The bounds list is built once, on the first call with ring pieces present, under a
        // double-checked lock so concurrent callers build it only once. Later changes to
        // ringPieces are not picked up.
        if (ringList == null)
        {
            lock (ringPieces)
            {
                if (ringList == null)
                {
                    List<(Path64 poly, Rect64 bbox)> list = new List<(Path64 poly, Rect64 bbox)>();
                    foreach (Path64 piece in ringPieces)
                    {
                        list.Add((piece, Clipper.GetBounds(piece)));
                    }
                    ringList = list;
                }
            }
        }
        // Only X and Z of the point are used, mapped into path coordinates by At, so height plays
        // no part.
        Point64 point = At(v.X, v.Z);
        foreach ((Path64 ring, Rect64 box) in ringList)
        {
            // Bounds are widened by 50 units so points just outside a ring still reach the
            // edge-distance test.
            if (point.X >= box.left - 50 && point.X <= box.right + 50 && point.Y >= box.top - 50 && point.Y <= box.bottom + 50)
            {
                if (Clipper.PointInPolygon(point, ring) != PointInPolygonResult.IsOutside)
                {
                    return true;
                }
                // Outside the ring, each edge including the closing one is measured in world
                // units, as coordinates divided by Scale, and a distance of 0.05 or less counts.
                for (int i = 0; i < ring.Count; i++)
                {
                    Point64 from = ring[i];
                    Point64 to = ring[(i + 1) % ring.Count];
                    if (RoadNetwork.Distance(v.X, v.Z, from.X / Scale, from.Y / Scale, to.X / Scale, to.Y / Scale, out double _) <= 0.05)
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Builds a fork island from a gap: touching sidewalk is pulled in, the union is smoothed, and
    /// each result is laid as sidewalk, gore and fork island, with its area unpaved.
    /// </summary>
    private void LayFork(Path64 path)
    {
        Rect64 bounds = Clipper.GetBounds(path);
        Paths64 reach = Clipper.InflatePaths(new Paths64 { path }, Pocket, JoinType.Miter, EndType.Polygon);
        Paths64 merged = new Paths64 { path };
        // near is the gap grown by Scale with round joins. For ordinary sidewalk pieces only the
        // part inside near joins the island.
        Paths64 near = Clipper.InflatePaths(new Paths64 { path }, Scale, JoinType.Round, EndType.Polygon);
        for (int i = sidewalk.Count - 1; i >= 0; i--)
        {
            (Path64 piece, Rect64 box) = sidewalk[i];
            if (!Touch(bounds, box))
            {
                continue;
            }
            if (Clipper.Intersect(reach, new Paths64 { piece }, FillRule.NonZero).Count == 0)
            {
                continue;
            }
            sidewalk.RemoveAt(i);
            // The removed piece may also be a gore, so any gore entry holding the same polygon by
            // reference goes too.
            for (int k = gores.Count - 1; k >= 0; k--)
            {
                if (ReferenceEquals(gores[k].Item1, piece))
                {
                    gores.RemoveAt(k);
                }
            }
            // Ring pieces are taken whole. Other pieces keep a far part only when it is an outer
            // ring of three or more vertices, is not Thin and has an area over 1e6 of at least 3;
            // smaller leftovers are dropped.
            if (ringPieces.Contains(piece))
            {
                merged.Add(piece);
            }
            else
            {
                merged.AddRange(Clipper.Intersect(near, new Paths64 { piece }, FillRule.NonZero));
                foreach (Path64 rest in Clipper.Difference(new Paths64 { piece }, near, FillRule.NonZero))
                {
                    if (Clipper.IsPositive(rest) && rest.Count >= 3 && !Thin(rest) && Math.Abs(Clipper.Area(rest)) / 1e6 >= 3)
                    {
                        sidewalk.Add((rest, Clipper.GetBounds(rest)));
                    }
                }
            }
        }
        // Growing by 2000 and shrinking back closes notches and gaps narrower than 4000 units
        // between the merged parts. The 300-unit opening after it trims necks and spurs narrower
        // than 600.
        double close = 2000;
        Paths64 laid = new Paths64();
        Paths64 closed = Clipper.InflatePaths(
            Clipper.InflatePaths(Clipper.Union(merged, FillRule.NonZero), close, JoinType.Round, EndType.Polygon),
            -close, JoinType.Round, EndType.Polygon);
        double open = 300;
        foreach (Path64 poly in Clipper.InflatePaths(Clipper.InflatePaths(closed, -open, JoinType.Round, EndType.Polygon), open, JoinType.Round, EndType.Polygon))
        {
            if (Clipper.IsPositive(poly) && poly.Count >= 3)
            {
                Rect64 box = Clipper.GetBounds(poly);
                sidewalk.Add((poly, box));
                gores.Add((poly, box));
                laid.Add(poly);
                // Each laid polygon is recorded in forkIslands so MergeForkCrumbs can find it by
                // reference.
                forkIslands.Add(poly);
                forkGores++;
            }
        }
        Unpave(laid);
    }

    /// <summary>
    /// The owner of the asphalt piece that overlaps most with the path's reach, or -1 where none does.
    /// </summary>
    private int Beside(Path64 path)
    {
        Rect64 bounds = Clipper.GetBounds(path);
        Paths64 reach = Clipper.InflatePaths(new Paths64 { path }, Pocket, JoinType.Miter, EndType.Polygon);
        int owner = -1;
        double best = 0;
        for (int i = 0; i < asphalt.Count; i++)
        {
            if (Touch(bounds, asphalt[i].Item2))
            {
                // Only a strictly larger overlap replaces the best, so a zero overlap never picks
                // an owner and a tie keeps the earlier piece.
                double overlap = Math.Abs(Area(Clipper.Intersect(reach, new Paths64 { asphalt[i].Item1 }, FillRule.NonZero)));
                if (overlap > best)
                {
                    // owners is read at the same index as asphalt, so the two lists must stay
                    // aligned.
                    owner = owners[i];
                    best = overlap;
                }
            }
        }
        return owner;
    }

    private bool StandsLevel(Path64 path)
    {
        Rect64 bounds = Clipper.GetBounds(path);
        double low = double.MaxValue;
        double high = double.MinValue;
        // The step caps sampling at roughly SurfaceCells vertices. A path with fewer vertices than
        // SurfaceCells has each vertex sampled.
        int step = Math.Max(1, path.Count / SurfaceCells);
        for (int i = 0; i < path.Count; i += step)
        {
            float height;
            // Heights come from the network surface, with Nearest as the fallback. A vertex that
            // neither can give a height makes the path count as not level.
            if (!network.Surface(path[i].X / Scale, path[i].Y / Scale, out height, null) && !Nearest(path[i], out height))
            {
                return false;
            }
            low = Math.Min(low, height);
            high = Math.Max(high, height);
        }
        double width = bounds.right - bounds.left;
        double depth = bounds.bottom - bounds.top;
        // The allowed spread is 0.3 plus 0.05 per world unit of the bounds' diagonal. For bounds 6
        // by 8 world units, the diagonal is 10 and the spread may reach 0.8.
        return high - low <= 0.3 + 0.05 * Math.Sqrt(width * width + depth * depth) / Scale;
    }

    private void FindGaps()
    {
        Paths64 road = new Paths64();
        foreach ((Path64 poly, Rect64 _) in asphalt)
        {
            road.Add(poly);
        }
        road = Clipper.Union(road, FillRule.NonZero);
        Paths64 walk = new Paths64();
        foreach ((Path64 poly, Rect64 _) in sidewalk)
        {
            walk.Add(poly);
        }
        // Sidewalk under road or inside cutAway is not treated as walk.
        walk = Clipper.Difference(Clipper.Union(walk, FillRule.NonZero), road, FillRule.NonZero);
        Paths64 cut = new Paths64();
        foreach ((Path64 poly, Rect64 _) in cutAway)
        {
            cut.Add(poly);
        }
        if (cut.Count > 0)
        {
            walk = Clipper.Difference(walk, cut, FillRule.NonZero);
        }
        Paths64 ground = Clipper.Union(road, walk, FillRule.NonZero);
        if (ground.Count == 0)
        {
            return;
        }
        Paths64 beds = new Paths64();
        foreach ((Path64 poly, Rect64 _) in cuttings)
        {
            beds.Add(poly);
        }
        Paths64 floor = beds.Count > 0 ? Clipper.Union(ground, beds, FillRule.NonZero) : ground;
        // Growing by Scale and shrinking back fills openings narrower than twice Scale between
        // parts of the floor.
        Paths64 closed = Clipper.InflatePaths(Clipper.InflatePaths(floor, Scale, JoinType.Round, EndType.Polygon), -Scale, JoinType.Round, EndType.Polygon);
        // Holes are negative rings. Those with an absolute area below 1e8 are reversed and added,
        // so enclosed holes up to that size become gaps whatever their width.
        foreach (Path64 hole in cut.Count > 0 ? Clipper.Union(ground, cut, FillRule.NonZero) : ground)
        {
            if (!Clipper.IsPositive(hole) && Math.Abs(Clipper.Area(hole)) < 1e8)
            {
                closed.Add(Clipper.ReversePath(hole));
            }
        }
        Paths64 gaps = Clipper.Difference(Clipper.Union(closed, FillRule.NonZero), floor, FillRule.NonZero);
        Paths64 trenches = new Paths64();
        foreach ((Path64 poly, Rect64 _) in cuttings)
        {
            trenches.Add(poly);
        }
        if (trenches.Count > 0)
        {
            gaps = Clipper.Difference(gaps, trenches, FillRule.NonZero);
        }
        // laidWalks and laidCount capture sidewalk before any gap is laid, so later gaps are not
        // compared with walks laid by earlier ones.
        Paths64 laidWalks = new Paths64();
        foreach ((Path64 poly, Rect64 _) in sidewalk)
        {
            laidWalks.Add(poly);
        }
        int laidCount = sidewalk.Count;
        foreach (Path64 gap in gaps)
        {
            if (gap.Count < 3)
            {
                continue;
            }
            // When cuttings exist, a gap must pass Touches to be considered at all.
            if (beds.Count > 0 && !Touches(gap))
            {
                continue;
            }
            // Every branch needs an outer ring, so holes among the gaps fall through to gapsAll.
            if (Clipper.IsPositive(gap) && IsIsland(gap, laidWalks))
            {
                sidewalk.Add((gap, Clipper.GetBounds(gap)));
                islands++;
            }
            else if (Clipper.IsPositive(gap) && Fork(gap))
            {
                LayFork(gap);
            }
            else if (Clipper.IsPositive(gap) && Crumb(gap, laidWalks))
            {
                // A crumb is grown by 20 units with miter joins before it is laid, so it reaches
                // into the surfaces around it.
                foreach (Path64 poly in Clipper.InflatePaths(new Paths64 { gap }, 20, JoinType.Miter, EndType.Polygon))
                {
                    if (Clipper.IsPositive(poly) && poly.Count >= 3)
                    {
                        sidewalk.Add((poly, Clipper.GetBounds(poly)));
                    }
                }
                crumbs++;
            }
            else if (Clipper.IsPositive(gap) && Bridge(gap, laidWalks))
            {
                sidewalk.Add((gap, Clipper.GetBounds(gap)));
                bridges++;
            }
            else
            {
                // Widening needs a gap at least FaceWidth broad that passes Between, is not
                // AtCutting, stands level and overlaps asphalt with an owner.
                if (Clipper.IsPositive(gap) && Breadth(gap) >= FaceWidth && Between(gap) && !AtCutting(gap) && StandsLevel(gap))
                {
                    int owner = Beside(gap);
                    if (owner >= 0)
                    {
                        double open = 300;
                        Paths64 whole = new Paths64 { gap };
                        // Slivers are the parts a 300-unit opening cannot reach even when grown
                        // back by an extra Hold. The rest joins the owner's asphalt and is added
                        // to widened, while slivers go to gapsAll.
                        Paths64 slivers = Clipper.Difference(whole,
                            Clipper.InflatePaths(Clipper.InflatePaths(whole, -open, JoinType.Round, EndType.Polygon), open + Hold, JoinType.Round, EndType.Polygon),
                            FillRule.NonZero);
                        foreach (Path64 poly in slivers.Count == 0 ? whole : Clipper.Difference(whole, slivers, FillRule.NonZero))
                        {
                            if (Clipper.IsPositive(poly) && poly.Count >= 3)
                            {
                                AddAsphalt(poly, owner);
                                widened += Math.Abs(Clipper.Area(poly)) / 1e6;
                            }
                        }
                        foreach (Path64 poly in slivers)
                        {
                            if (Clipper.IsPositive(poly) && poly.Count >= 3)
                            {
                                gapsAll.Add((poly, Clipper.GetBounds(poly)));
                            }
                        }
                        continue;
                    }
                }
                gapsAll.Add((gap, Clipper.GetBounds(gap)));
            }
        }
        // KeepLaid gets the sidewalk count from before this pass. MergeForkCrumbs runs last so
        // crumbs laid above can join fork islands.
        KeepLaid(laidCount);
        MergeForkCrumbs();
    }
}
