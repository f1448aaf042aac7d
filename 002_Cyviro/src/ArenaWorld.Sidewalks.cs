/*
 * Builds roof, parapet and sidewalk geometry for arenas into MeshData, and finds the inset
 * outlines used to place them. The roof helpers emit one quad or set of triangles per outline
 * edge, and add one coordinate entry per vertex whenever the part asks for coordinates. Sidewalks
 * work in two stages. Ring offsets each curb, repairs folded or pinched stretches, fits heights to
 * the nearby curb surface and trims against the roadway cover. It then records strips, tops,
 * walked street sections, plate corners and closed bounds in a SidewalkSet, and DrawSidewalks
 * later turns those strips into deck, wall and end geometry. Offset and LargestInset together find
 * how far an outline can shrink before it degenerates.
 */
using System;
using System.Collections.Generic;
using Cyviro.World;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cyviro
{
    /// <summary>Draws the authored arenas as Unity geometry and collision.</summary>
    public static partial class ArenaWorld
    {
    /// <summary>Builds the pitch and soffit of every gable.</summary>
    private static void PitchedRoof(Part part, IReadOnlyList<Point2> outline, float top, RoofPlan plan)
    {
        // Mansard roofs get two tiers of slopes: eaves to break with surface 4, then break to peak
        // with surface 2. The second tier is skipped when the plan holds the same list object for
        // break and peak.
        if (plan.Style == RoofStyle.Mansard)
        {
            Slopes(part, plan.Eaves, plan.EavesHeight, plan.Break, plan.BreakHeight, 4);
            if (!ReferenceEquals(plan.Peak, plan.Break)) Slopes(part, plan.Break, plan.BreakHeight, plan.Peak, plan.PeakHeight, 2);
        }
        else
        {
            Slopes(part, plan.Eaves, plan.EavesHeight, plan.Peak, plan.PeakHeight, plan.Surface);
            // When the eaves sit below the wall top, a downward-facing band runs from the wall
            // outline at top to the eaves outline, then a 0.18-tall band stands at the eaves. Both
            // are laid only on edges whose plan.Slopes entry is positive.
            if (plan.EavesHeight < top)
            {
                Band(part, outline, top, plan.Eaves, plan.EavesHeight, Vector3.down, 5, sides: plan.Slopes);
                Band(part, plan.Eaves, plan.EavesHeight - 0.18f, plan.Eaves, plan.EavesHeight, Vector3.zero, 5, sides: plan.Slopes);
            }
        }
        // Whatever outline remains at the peak is closed with a flat lid carrying the roof's
        // surface id.
        Cap(part, plan.Peak, plan.PeakHeight, plan.Surface);
    }

    private static void Parapet(Part part, IReadOnlyList<Point2> outline, float top, RoofPlan plan)
    {
        // A horizontal ring sits at top+1.1 between the wall outline and plan.Peak. The inner wall
        // drops from there to roof level with normals flipped inward, and the deck is capped at
        // top with surface 0. Band pairs points by index, so plan.Peak needs at least as many
        // points as outline.
        Band(part, outline, top + 1.1f, plan.Peak, top + 1.1f, Vector3.up, 5);
        Band(part, plan.Peak, top + 1.1f, plan.Peak, top, Vector3.zero, 5, true);
        Cap(part, plan.Peak, top, 0);
    }
    /// <summary>A quad between two outlines that need not match, falling between them toward `low`.</summary>
    private static void Slopes(Part part, IReadOnlyList<Point2> low, float lowHeight, IReadOnlyList<Point2> high, float highHeight, float surface)
    {
        // Each low edge i pairs with high[i] and high[next], so high needs at least low.Count
        // points. Edges shorter than 0.001 are skipped.
        MeshData mesh = part.Mesh;
        for (int i = 0; i < low.Count; i++)
        {
            int next = (i + 1) % low.Count;
            Vector2 a = V(low[i]), b = V(low[next]), c = V(high[next]), d = V(high[i]);
            float width = (b - a).magnitude;
            if (width < 0.001f) continue;
            Vector2 along = (b - a) / width;
            // facing is the edge direction turned a quarter in XZ, and run is the distance from
            // the high edge to the low edge along it. Example: a=(0,0) and b=(4,0) give facing
            // (0,0,-1); with d=(0,2), run is 2, and heights 3 to 5 give rise √8 ≈ 2.83, the slant
            // length.
            Vector3 facing = new(along.y, 0, -along.x);
            float run = Vector2.Dot(a - d, new Vector2(facing.x, facing.z));
            float rise = Mathf.Sqrt(run * run + (highHeight - lowHeight) * (highHeight - lowHeight));
            // A run under 0.05 marks a face that is essentially vertical or leans back. It is
            // treated as a wall: pushed out along facing by MeetSlack, tagged surface 5, and given
            // a horizontal normal instead of facing+up.
            bool eave = run < 0.05f;
            if (eave)
            {
                Vector2 push = new Vector2(facing.x, facing.z) * MeetSlack;
                a += push; b += push; c += push; d += push;
            }
            int at = mesh.Vertices.Count;
            mesh.Vertices.Add(new Vector3(a.x, lowHeight, a.y));
            mesh.Vertices.Add(new Vector3(b.x, lowHeight, b.y));
            mesh.Vertices.Add(new Vector3(c.x, highHeight, c.y));
            mesh.Vertices.Add(new Vector3(d.x, highHeight, d.y));
            if (part.Coordinates)
            {
                // x runs along the edge from a and y up the slant, from 0 at the low edge to rise
                // at the high one. Width and rise ride along so each vertex also carries the
                // face's full size.
                Vector4 kind = new(part.Seed, 0, eave ? 5 : surface, part.Kind);
                mesh.Coordinates(new Vector4(0, 0, width, rise), kind);
                mesh.Coordinates(new Vector4(width, 0, width, rise), kind);
                mesh.Coordinates(new Vector4(Vector2.Dot(c - a, along), rise, width, rise), kind);
                mesh.Coordinates(new Vector4(Vector2.Dot(d - a, along), rise, width, rise), kind);
            }
            mesh.Quad(part.Tone, at, at + 1, at + 2, at + 3, eave ? facing : facing + Vector3.up);
        }
    }

    /// <summary>Straight walls between two same-length outlines, wound so faces are outward.</summary>
    private static void Band(Part part, IReadOnlyList<Point2> one, float oneHeight, IReadOnlyList<Point2> other, float otherHeight, Vector3 facing, float surface, bool inward = false, float[] sides = null)
    {
        MeshData mesh = part.Mesh;
        for (int i = 0; i < one.Count; i++)
        {
            // When sides is given it needs an entry for every edge, and a non-positive entry skips
            // that edge.
            if (sides != null && sides[i] <= 0f) continue;
            int next = (i + 1) % one.Count;
            int at = mesh.Vertices.Count;
            mesh.Vertices.Add(new Vector3(one[i].X, oneHeight, one[i].Z));
            mesh.Vertices.Add(new Vector3(one[next].X, oneHeight, one[next].Z));
            mesh.Vertices.Add(new Vector3(other[next].X, otherHeight, other[next].Z));
            mesh.Vertices.Add(new Vector3(other[i].X, otherHeight, other[i].Z));
            // One Surface entry per corner keeps the coordinate list in step with the four
            // vertices just added.
            for (int corner = 0; corner < 4; corner++) Surface(part, surface);
            // outward turns the edge the same way facing does in Slopes. It is used only when
            // facing is zero, and negated when inward is set.
            Vector3 outward = new(one[next].Z - one[i].Z, 0, one[i].X - one[next].X);
            mesh.Quad(part.Tone, at, at + 1, at + 2, at + 3, facing != Vector3.zero ? facing : inward ? -outward : outward);
        }
    }

    /// <summary>A flat deck lid.</summary>
    private static void Cap(Part part, IReadOnlyList<Point2> outline, float height, float surface)
    {
        MeshData mesh = part.Mesh;
        int at = mesh.Vertices.Count;
        foreach (Point2 point in outline)
        {
            mesh.Vertices.Add(new Vector3(point.X, height, point.Z));
            Surface(part, surface);
        }
        // Triangulate yields index triples into outline; adding at addresses the vertices just
        // added, and every triangle gets an upward normal.
        int[] triangles = Polygon.Triangulate(outline);
        for (int corner = 0; corner < triangles.Length; corner += 3) mesh.Triangle(part.Tone, at + triangles[corner], at + triangles[corner + 1], at + triangles[corner + 2], Vector3.up);
    }

    private static void Surface(Part part, float surface)
    {
        // Vertices without texture placement get zeros in the first channel, with the seed,
        // surface id and part kind in the second.
        if (part.Coordinates) part.Mesh.Coordinates(Vector4.zero, new Vector4(part.Seed, 0, surface, part.Kind));
    }

    private static Vector2 V(Point2 p) => new(p.X, p.Z);

    /// <summary>A stable value in 0–1 for each arena part.</summary>
    private static float Hash(int identity, int salt)
    {
        // Mixes identity and salt by multiplying and xor-shifting, then keeps the low 24 bits and
        // divides by 2^24. The result therefore lies in [0, 1) and never reaches 1, and the same
        // pair always gives the same value.
        int hash = identity * unchecked((int)0x9E3779B1) ^ salt * 0x9E37;
        hash = (hash ^ (int)((uint)hash >> 15)) * unchecked((int)0x85EBCA77);
        return ((uint)(hash ^ (int)((uint)hash >> 13)) & 0xffffff) / 16777216f;
    }

    /// <summary>`outline` pushed inward by `distance`, or null when it pinches to nothing there. `weights`, when given, scales each edge's own offset.</summary>
    private static List<Point2> Offset(IReadOnlyList<Point2> outline, float distance, float[] weights = null)
    {
        // Fewer than three points enclose nothing, so the result is null.
        int n = outline.Count;
        if (n < 3) return null;
        var shrunk = new List<Point2>(n);
        for (int i = 0; i < n; i++)
        {
            // Each corner moves to where its two neighbouring edges meet once each is shifted
            // along its left-hand normal, which points inside a counter-clockwise outline. Edge i
            // runs from point i to i+1 and uses weights[i]; the incoming edge uses weights[i-1].
            Vector2 previous = V(outline[(i + n - 1) % n]), corner = V(outline[i]), next = V(outline[(i + 1) % n]);
            Vector2 incoming = (corner - previous).normalized, outgoing = (next - corner).normalized;
            Vector2 inward = new(-incoming.y, incoming.x), again = new(-outgoing.y, outgoing.x);
            float turn = incoming.x * outgoing.y - incoming.y * outgoing.x;
            float before = weights != null ? distance * weights[(i + n - 1) % n] : distance;
            float after = weights != null ? distance * weights[i] : distance;
            Vector2 moved;
            // A nearly straight corner (cross product under 1e-4) has no stable intersection, so
            // it just shifts along the outgoing edge's normal.
            if (Mathf.Abs(turn) < 1e-4f) moved = corner + again * after;
            else
            {
                // Intersects the shifted incoming line with the shifted outgoing one. Example:
                // unit square counter-clockwise, distance 0.1, corner (1,0): onBefore (0,0.1),
                // onAfter (0.9,0), turn 1, along 0.9, so the corner moves to (0.9,0.1).
                Vector2 onBefore = previous + inward * before, onAfter = corner + again * after;
                float along = ((onAfter.x - onBefore.x) * outgoing.y - (onAfter.y - onBefore.y) * outgoing.x) / turn;
                moved = onBefore + incoming * along;
            }
            shrunk.Add(new Point2(moved.x, moved.y));
        }
        // A shrunk edge under 0.05 long, or one pointing against its original, means the inset has
        // passed its collapse point.
        for (int i = 0; i < n; i++)
        {
            int next = (i + 1) % n;
            Vector2 before = V(outline[next]) - V(outline[i]), after = V(shrunk[next]) - V(shrunk[i]);
            if (after.magnitude < 0.05f || Vector2.Dot(before, after) <= 0f) return null;
        }
        // Non-adjacent shrunk edges must not cross. The pair 0 and n-1 is skipped because those
        // edges share a vertex across the wrap.
        for (int i = 0; i < n; i++)
            for (int j = i + 2; j < n; j++)
            {
                if (i == 0 && j == n - 1) continue;
                if (Crosses(V(shrunk[i]), V(shrunk[(i + 1) % n]), V(shrunk[j]), V(shrunk[(j + 1) % n]))) return null;
            }
        return shrunk;
    }

    private static bool Crosses(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
    {
        float Side(Vector2 p, Vector2 q, Vector2 r) => (q.x - p.x) * (r.y - p.y) - (q.y - p.y) * (r.x - p.x);
        // True only for a proper crossing, where each segment's ends lie strictly on opposite
        // sides of the other. Touching or collinear segments give a zero product and do not count.
        return Side(a, b, c) * Side(a, b, d) < 0 && Side(c, d, a) * Side(c, d, b) < 0;
    }

    /// <summary>The largest inset the outline could take up to `most` and still close off a meaningful part of itself.</summary>
    private static float LargestInset(IReadOnlyList<Point2> outline, float most, float[] weights = null)
    {
        // An inset is accepted when Offset succeeds and keeps over 1.5% of the original area. If
        // most passes it is returned at once; otherwise 12 bisection steps narrow between 0 and
        // most to within most/4096. The largest value that passed is returned, or 0 if none did.
        float whole = Area(outline), best = 0, shrink = most;
        if (Offset(outline, most, weights) is { } pinched && Area(pinched) > whole * 0.015f) return most;
        for (int step = 0; step < 12; step++)
        {
            float middle = (best + shrink) / 2;
            if (Offset(outline, middle, weights) is { } survived && Area(survived) > whole * 0.015f) best = middle;
            else shrink = middle;
        }
        return best;
    }

    private static bool HasSidewalks(ArenaRoad road) => road != null && StreetGround.HasSidewalks(road.Kind);

    /// <summary>The sidewalks along every curb of the street surfaces and junction plates.</summary>
    private static SidewalkSet Sidewalks(ArenaData arena, List<StreetSurface> surfaces, List<JunctionPlate> plates, float width, bool ground)
    {
        // Walked gets two flags per path section of each surface, one per side. All start false
        // until Ring lays a sidewalk point taken from that section.
        var set = new SidewalkSet { Width = width, Cover = new RoadwayCover(surfaces, plates), Curbs = Curbs(surfaces, plates) };
        foreach (StreetSurface surface in surfaces) set.Walked[surface] = (new bool[surface.Path.Count], new bool[surface.Path.Count]);
        foreach (Curb curb in set.Curbs) Ring(set, curb, width);
        return set;
    }

    /// <summary>
    /// Offsets one curb outward by the sidewalk width, evens out where the offset pinches, and lays its walked stretches as strips.
    /// </summary>
    private static void Ring(SidewalkSet set, Curb curb, float width)
    {
        var points = curb.Points;
        int count = points.Count;
        bool closed = curb.Closed;
        // span adds 0.05 to the sidewalk width, so the outer edge sits slightly past the nominal
        // width.
        float span = width + 0.05f;
        var outer = new Vector3[count];
        for (int i = 0; i < count; i++)
        {
            // Ends of an open curb use their single edge. Where a walked edge meets an unwalked
            // one, only the walked edge's direction counts, so the sidewalk end follows its own
            // edge.
            bool before = i > 0 || closed, after = i + 1 < count || closed;
            bool beforeWalked = before && curb.Walked[(i + count - 1) % count], afterWalked = after && curb.Walked[i];
            if (beforeWalked != afterWalked) { before = beforeWalked; after = afterWalked; }
            Vector3 prev = before ? Flat(points[i] - points[(i + count - 1) % count]) : Vector3.zero, next = after ? Flat(points[(i + 1) % count] - points[i]) : Vector3.zero;
            if (prev.sqrMagnitude < 1e-8f) prev = next;
            if (next.sqrMagnitude < 1e-8f) next = prev;
            // direction bisects the two edge directions. On a hairpin where they cancel, the
            // outgoing edge is used alone.
            Vector3 direction = prev.normalized + next.normalized;
            if (direction.sqrMagnitude < 1e-4f) direction = next;
            direction.Normalize();
            // The miter keeps the perpendicular distance to both edges near span, capped at 2.
            // Example: a right-angle turn gives dot 0.707 and miter 1.414, so with width 2 the
            // corner moves 2.05 × 1.414 ≈ 2.9 to the left of travel in XZ, raised 0.15.
            float miter = next.sqrMagnitude > 1e-8f ? Mathf.Min(2f, 1 / Mathf.Max(0.5f, Vector3.Dot(direction, next.normalized))) : 1f;
            outer[i] = points[i] + new Vector3(-direction.z, 0, direction.x) * (span * miter) + Vector3.up * 0.15f;
        }
        // Next and Previous wrap even on open curbs, so each caller checks the open ends itself.
        int Next(int i) => (i + 1) % count;
        int Previous(int i) => (i + count - 1) % count;
        // An outer segment pointing against its curb edge means the offset folded back on itself,
        // as at a tight concave turn.
        bool Overlaps(int i)
        {
            Vector3 step = Flat(points[Next(i)] - points[i]);
            return step.sqrMagnitude > 1e-6f && Vector3.Dot(Flat(outer[Next(i)] - outer[i]), step) < 0f;
        }
        // The outer segment is under a quarter of its curb edge or under 0.03 long, so the offset
        // has nearly collapsed there.
        bool Pinned(int i)
        {
            float run = Flat(points[Next(i)] - points[i]).magnitude;
            float drift = Flat(outer[Next(i)] - outer[i]).magnitude;
            return run > 0.001f && (drift < 0.25f * run || drift < 0.03f);
        }
        (float surface, Vector3 outward) Reference(int i, Vector3 at)
        {
            // Fits a plane to curb points near i and returns its height at `at` and its upward
            // normal. It walks up to 6 units of curb length each way, stopping at open ends or on
            // returning to i. The backward walk also stops past half the ring, so the two walks do
            // not gather the same points. Each point is weighted by exp(-d²/8) of its horizontal
            // distance from `at`.
            double w = 0.0, cx = 0.0, cy = 0.0, cz = 0.0;
            var near = new List<(Vector3 point, float weight)>();
            void Gather(int k)
            {
                float weight = Mathf.Exp(-Flat(points[k] - at).sqrMagnitude / 8f);
                near.Add((points[k], weight));
                w += weight;
                cx += weight * points[k].x;
                cy += weight * points[k].y;
                cz += weight * points[k].z;
            }
            Gather(i);
            foreach (int sign in new[] { -1, 1 })
            {
                int k = i;
                float run = 0f;
                for (int n = 1; n < count; n++)
                {
                    int next = sign > 0 ? Next(k) : Previous(k);
                    if (!closed && (sign > 0 ? k + 1 >= count : k == 0)) break;
                    run += Flat(points[next] - points[k]).magnitude;
                    if (run > 6f || next == i || sign < 0 && n + n > count) break;
                    k = next;
                    Gather(k);
                }
            }
            // The weighted centroid is divided by the total weight, which is never zero because
            // the point at i always contributes weight 1.
            Vector3 centre = new Vector3((float)(cx / w), (float)(cy / w), (float)(cz / w));
            // Adding 0.25·w to both diagonal terms keeps det above zero even when the gathered
            // points lie on one line, as along a straight curb. It also pulls the slopes toward
            // zero when the points spread little.
            float sxx = (float)w * 0.25f, szz = sxx, sxz = 0f, sx = 0f, sz = 0f;
            foreach (var (point, weight) in near)
            {
                Vector3 relative = point - centre;
                sxx += weight * relative.x * relative.x;
                sxz += weight * relative.x * relative.z;
                szz += weight * relative.z * relative.z;
                sx += weight * relative.x * relative.y;
                sz += weight * relative.z * relative.y;
            }
            // The weighted least-squares plane y = c + a x + b z, its two slopes by Cramer's rule
            // on the 2x2 normal equations; the normal is the plane's upward one.
            float det = sxx * szz - sxz * sxz;
            float xSlope = (sx * szz - sz * sxz) / det;
            float zSlope = (sz * sxx - sx * sxz) / det;
            return (centre.y + xSlope * (at.x - centre.x) + zSlope * (at.z - centre.z), new Vector3(-xSlope, 1f, -zSlope).normalized);
        }
        // An open curb has one edge fewer than it has points.
        int edges = closed ? count : count - 1;
        // Folded stretches are repaired for at most 8 rounds, stopping as soon as a round finds
        // none.
        for (int repeat = 0; repeat < 8; repeat++)
        {
            bool moved = false;
            for (int i = 0; i < edges; i++)
            {
                if (!Overlaps(i)) continue;
                moved = true;
                // The run grows over neighbouring folded edges in both directions, never past an
                // open end and never closing onto itself.
                int start = i, end = Next(i);
                for (int pass = 0; pass < count; pass++)
                {
                    bool grew = false;
                    if ((closed || start > 0) && Previous(start) != end && Overlaps(Previous(start))) { start = Previous(start); grew = true; }
                    if ((closed || end + 1 < count) && Next(end) != start && Overlaps(end)) { end = Next(end); grew = true; }
                    if (!grew) break;
                }
                // All outer points of the run collapse to one point, normally their average. When
                // both bounding edges exist and their outer lines meet within 2·span of that
                // average, the meeting point's XZ is used with the average height.
                Vector3 outward = Vector3.zero;
                int covered = 0;
                for (int j = start; ; j = Next(j))
                {
                    outward += outer[j];
                    covered++;
                    if (j == end) break;
                }
                outward /= covered;
                Vector3? joined = null;
                if ((closed || start > 0) && (closed || end + 1 < count))
                {
                    Vector3 before = Flat(points[start] - points[Previous(start)]), after = Flat(points[Next(end)] - points[end]);
                    joined = Meet(outer[Previous(start)], before.normalized, outer[Next(end)], after.normalized, out _, out _);
                }
                Vector3 uniform = joined is { } meeting && Flat(meeting - outward).magnitude < 2 * span ? new Vector3(meeting.x, outward.y, meeting.z) : outward;
                for (int j = start; ; j = Next(j))
                {
                    outer[j] = uniform;
                    if (j == end) break;
                }
            }
            if (!moved) break;
        }
        // Consecutive pinned edges whose outer length totals under 1 collapse to their average
        // point, turning a short crumpled stretch into one corner. The scan then resumes after the
        // group, and j % count covers end reaching count on a closed curb.
        for (int start = 0; start < edges; start++)
        {
            if (!Pinned(start)) continue;
            int end = start;
            float arc = 0f;
            while (end < edges && Pinned(end)) { arc += Flat(outer[Next(end)] - outer[end]).magnitude; end++; }
            if (arc < 1f)
            {
                Vector3 middle = Vector3.zero;
                for (int j = start; j <= end; j++) middle += outer[j % count];
                middle /= end - start + 1;
                for (int j = start; j <= end; j++) outer[j % count] = middle;
            }
            start = end;
        }
        var heights = new float[count];
        var normals = new (Vector3, Vector3)[count];
        // Each outer height follows the plane fitted around the outer point, clamped within
        // OuterTilt times the horizontal offset of the curb point's height, then raised 0.15 like
        // the curb top. normals keeps the fitted normals at the curb point and at the outer point.
        for (int i = 0; i < count; i++)
        {
            (float surface, Vector3 outward) reference = Reference(i, outer[i]);
            float reach = OuterTilt * Flat(outer[i] - points[i]).magnitude;
            heights[i] = Mathf.Clamp(reference.surface, points[i].y - reach, points[i].y + reach) + 0.15f;
            normals[i] = (Reference(i, points[i]).outward, reference.outward);
        }
        // Each outer height becomes a weighted mean of heights within 6 units of curb length
        // either way, weighted by exp(-d²/0.18) of the distance between outer points. keep itself
        // is counted once, with weight 1, which keeps total above zero. Points merged earlier sit
        // at distance 0, so their heights agree closely; a neighbour 0.3 away weighs exp(-0.5) ≈
        // 0.61.
        for (int keep = 0; keep < count; keep++)
        {
            float weighted = 0, total = 0;
            foreach (int step in new[] { -1, 1 })
            {
                int at = keep;
                float arc = 0;
                for (int hops = step > 0 ? 1 : 0; hops < count; hops++)
                {
                    if (hops > 0)
                    {
                        int ahead = step > 0 ? Next(at) : Previous(at);
                        if (!closed && (step > 0 ? at + 1 >= count : at == 0)) break;
                        if (ahead == keep) break;
                        arc += Flat(points[ahead] - points[at]).magnitude;
                        if (arc > 6f || step < 0 && hops + hops > count) break;
                        at = ahead;
                    }
                    Vector3 reach = Flat(outer[at] - outer[keep]);
                    float weight = Mathf.Exp(-reach.sqrMagnitude / 0.18f);
                    weighted += weight * heights[at];
                    total += weight;
                }
            }
            outer[keep].y = weighted / total;
        }
        // Outer points within 0.02 horizontally of the last distinct point snap onto it. On closed
        // curbs, tail points near outer[0] snap onto that, so later steps see exact duplicates.
        int opened = 0;
        for (int i = 1; i < count; i++)
        {
            if (Flat(outer[i] - outer[opened]).magnitude < 0.02f) outer[i] = outer[opened];
            else opened = i;
        }
        int last = count - 1;
        while (closed && last > 0)
        {
            if (Flat(outer[last] - outer[0]).magnitude >= 0.02f) break;
            outer[last] = outer[0];
            last--;
        }
        var trimmed = new bool[count];
        for (int i = 0; i < count; i++)
        {
            // Only points touching a walked edge are tried. Clear tests the spot a given share of
            // the way from curb top to outer point against the roadway cover, passing the point's
            // own road and source. A point covered at 10% is dropped, and one clear at half and
            // full width is kept whole.
            bool walked = (i + 1 < count || closed) && curb.Walked[i] || (i > 0 || closed) && curb.Walked[(i + count - 1) % count];
            var from = curb.From[i];
            Vector3 inner = points[i] + Vector3.up * 0.15f;
            var road = from.Item1?.Road;
            Vector3 full = outer[i];
            bool Clear(float share) => !set.Cover.Covers(Vector3.Lerp(inner, full, share), road, from.Item4);
            if (!walked || !Clear(0.1f)) continue;
            if (Clear(0.5f) && Clear(1f)) { trimmed[i] = true; continue; }
            // Otherwise 6 bisection steps between 0.1 and 1 narrow toward where the cover begins.
            // The point is kept, moved to that share, only if at least 0.5 of width remains; a
            // 2.05 offset covered from 40% leaves about 0.82 and stays.
            float age = 0.1f, available = 1f;
            for (int step = 0; step < 6; step++)
            {
                float middle = (age + available) / 2;
                if (Clear(middle)) age = middle; else available = middle;
            }
            trimmed[i] = available * Flat(full - inner).magnitude >= 0.5f;
            if (trimmed[i]) outer[i] = Vector3.Lerp(inner, full, available);
        }
        var laid = new bool[count];
        // An edge is laid only when it is walked and both its ends survived trimming.
        for (int i = 0; i < edges; i++) laid[i] = curb.Walked[i] && trimmed[i] && trimmed[(i + 1) % count];
        // On a closed curb the scan starts just after an unlaid edge, so a run crossing the wrap
        // stays whole. When every edge is laid it starts at 0.
        int first = 0;
        while (closed && first < edges && laid[(first + count - 1) % count]) first++;
        if (first == edges) first = 0;
        var runs = new List<List<int>>();
        List<int> run = null;
        // Each run lists consecutive point indices, and each laid edge adds its end point.
        for (int k = 0; k < edges; k++)
        {
            int edge = (first + k) % count;
            if (!laid[edge]) { run = null; continue; }
            if (run == null) runs.Add(run = new List<int> { edge });
            run.Add((edge + 1) % count);
        }
        var drawn = new bool[count];
        List<(Vector3, Vector3, Vector3, Vector3, float)> strip = null;
        List<(Vector3, Vector3)> stripNormals = null;
        // along sums curb length over every strip of this curb and is not reset per run.
        float along = 0f;
        void Lay(int i)
        {
            drawn[i] = true;
            // Each entry holds the curb point, its top at +0.15, the outer point, that point
            // dropped 0.3, and the distance along.
            strip.Add((points[i], points[i] + Vector3.up * 0.15f, outer[i], outer[i] + Vector3.down * 0.3f, along));
            stripNormals.Add(normals[i]);
            var source = curb.From[i];
            // The street section the point came from is marked walked on its side, and a plate
            // corner is recorded, so the ground and the collider know where sidewalk stands.
            if (source.surface != null && set.Walked.TryGetValue(source.surface, out var walked))
                (source.side < 0 ? walked.First : walked.Last)[source.section] = true;
            if (source.plate != null) set.Corners.Add((source.plate, source.index));
        }
        foreach (List<int> indices in runs)
        {
            float arc = 0f;
            for (int j = 1; j < indices.Count; j++) arc += Flat(points[indices[j]] - points[indices[j - 1]]).magnitude;
            // Runs with under 3 units of curb length are left out.
            if (arc < 3f) continue;
            set.Strips.Add(strip = new());
            set.Normals.Add(stripNormals = new());
            for (int j = 0; j < indices.Count; j++)
            {
                if (j > 0)
                {
                    along += Flat(points[indices[j]] - points[indices[j - 1]]).magnitude;
                    // The deck between the two consecutive points also goes to AddTop, from curb
                    // top to outer and back.
                    set.AddTop(points[indices[j - 1]] + Vector3.up * 0.15f, outer[indices[j - 1]], outer[indices[j]], points[indices[j]] + Vector3.up * 0.15f);
                }
                Lay(indices[j]);
            }
        }
        // Only closed curbs get a bound. It uses outer points where sidewalk was laid and curb
        // points elsewhere, lowered 0.02.
        if (!closed) return;
        var bound = new List<Vector3>(count);
        for (int i = 0; i < count; i++) bound.Add((drawn[i] ? outer[i] : points[i]) + Vector3.down * 0.02f);
        set.Bounds.Add(bound);
    }

    /// <summary>Lays every sidewalk strip into the mesh: its deck, outer face, curb face and open ends.</summary>
    private static void DrawSidewalks(MeshData mesh, SidewalkSet set, float lift)
    {
        // lift raises only the top vertices; ground points stay put and the curb bottom sinks 0.3.
        Vector3 raise = Vector3.up * lift;
        Vector3 sink = Vector3.down * 0.3f;
        float seams = 1f;
        // Each vertex gets across (0 at the curb, Width at the outer edge), along, Width and the
        // current seams, then 1 and the normal.
        void Vertex(Vector3 point, float across, float along, Vector3 normal)
        {
            mesh.Vertices.Add(point);
            mesh.Coordinates(new Vector4(across, along, set.Width, seams), new Vector4(1f, normal.x, normal.y, normal.z));
        }
        for (int i = 0; i < set.Strips.Count; i++)
        {
            List<(Vector3, Vector3, Vector3, Vector3, float)> strip = set.Strips[i];
            for (int j = 0; j + 1 < strip.Count; j++)
            {
                int at = mesh.Vertices.Count;
                Vector3 across = Flat(strip[j].Item3 - strip[j].Item2).normalized;
                float length = Flat(strip[j + 1].Item1 - strip[j].Item1).magnitude;
                // seams fades toward 0 where the outer edge is much shorter than the curb edge. It
                // is 0 at a ratio of 25% or less and 1 from 75%; curb 4 and outer 2 give (0.5 −
                // 0.25) × 2 = 0.5.
                seams = length < 0.001f ? 1f : Mathf.Clamp01((Flat(strip[j + 1].Item3 - strip[j].Item3).magnitude / length - 0.25f) * 2f);
                // Four vertices per end: curb top, outer top, outer ground and sunken curb bottom.
                // So at..at+3 belong to j and at+4..at+7 to j+1.
                foreach (int r in new[] { j, j + 1 })
                {
                    var (curb, inner, outer, ground, along) = strip[r];
                    Vertex(inner + raise, 0f, along, set.Normals[i][r].Item1);
                    Vertex(outer + raise, set.Width, along, set.Normals[i][r].Item2);
                    Vertex(ground, set.Width, along, default);
                    Vertex(curb + sink, 0f, along, default);
                }
                // The deck runs inner j, inner j+1, outer j+1, outer j, facing up.
                mesh.Triangle(0, at, at + 4, at + 5, Vector3.up);
                mesh.Triangle(0, at, at + 5, at + 1, Vector3.up);
                // The walls get their own top vertices with a zero normal, so they do not share
                // the deck's fitted normals. The first wall runs from the outer tops down to the
                // ground points, facing across.
                int inside = mesh.Vertices.Count;
                foreach (int r in new[] { j, j + 1 })
                {
                    Vertex(strip[r].Item2 + raise, 0f, strip[r].Item5, default);
                    Vertex(strip[r].Item3 + raise, set.Width, strip[r].Item5, default);
                }
                mesh.Triangle(0, inside + 1, inside + 3, at + 6, across);
                mesh.Triangle(0, inside + 1, at + 6, at + 2, across);
                // The outer wall is laid again from fresh vertices with the reverse normal. Then
                // the curb face runs from the curb tops down to the sunken curb bottoms, also
                // facing back across the strip.
                int outside = mesh.Vertices.Count;
                foreach (int r in new[] { j, j + 1 })
                {
                    Vertex(strip[r].Item3 + raise, set.Width, strip[r].Item5, default);
                    Vertex(strip[r].Item4, set.Width, strip[r].Item5, default);
                }
                mesh.Quad(0, outside, outside + 2, outside + 3, outside + 1, -across);
                mesh.Triangle(0, inside, at + 3, at + 7, -across);
                mesh.Triangle(0, inside, at + 7, inside + 2, -across);
            }
            // seams returns to 1 so the end caps are not faded.
            seams = 1f;
            int count = strip.Count;
            // A strip whose first and last curb points coincide forms a loop and gets no end caps.
            if (count < 2 || Flat(strip[0].Item1 - strip[count - 1].Item1).sqrMagnitude < 0.0001f) continue;
            // Each open end gets a quad through its four profile points, facing away from its
            // neighbouring point.
            foreach (var (end, neighbour) in new[] { (0, 1), (count - 1, count - 2) })
            {
                var (curb, inner, outer, ground, along) = strip[end];
                int at = mesh.Vertices.Count;
                Vertex(inner + raise, 0f, along, default);
                Vertex(outer + raise, set.Width, along, default);
                Vertex(ground, set.Width, along, default);
                Vertex(curb + sink, 0f, along, default);
                mesh.Quad(0, at, at + 1, at + 2, at + 3, Flat(strip[end].Item1 - strip[neighbour].Item1));
            }
        }
    }
    }
}
