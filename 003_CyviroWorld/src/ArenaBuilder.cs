using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Cyviro.World {
/// <summary>
/// Turns an OpenStreetMap extract into a playable arena.
/// </summary>
public static partial class ArenaBuilder {
    // ---- tunables ---------------------------------------------------------

    public const int GeneratorVersion = 14;
    public const float MaxSegmentLength = 25f;
    /// <summary>
    /// Smallest vertical gap EnforceClearance accepts where roads on different layers cross; any
    /// shortfall is taken off the road that passes underneath.
    /// </summary>
    public const float Clearance = 6.5f;
    /// <summary>
    /// Radius around a crossing over which the under-road's lowering fades out with a raised
    /// cosine: the full shortfall at the crossing, half of it at 30, nothing from 60 on.
    /// </summary>
    public const float ClearanceBlend = 60f;
    /// <summary>
    /// Lowering lost per unit of distance as EnforceClearance hands it on to connected surface
    /// nodes; a 3 m drop reaches a node 10 units away as 1.8 m and dies out after 25 units.
    /// </summary>
    public const float ClearanceSideGrade = 0.12f;
    public const float CoverDepth = 7f;
    /// <summary>
    /// ShapeGround opens a ground hole over a tunnel where the lowest corner of a cell sits less
    /// than this far above the tunnel's road height.
    /// </summary>
    public const float TunnelRoof = 5f;

    // ---- carriageway profile ----------------------------------------------

    public const float MouthReach = 0.5f;
    /// <summary>
    /// Smallest width of the graded strip ShapeGround blends beside a surface road, measured from
    /// the carriageway edge.
    /// </summary>
    public const float Shoulder = 3f;
    /// <summary>
    /// Height change allowed per unit of shoulder width: a 2 m difference between ground and road
    /// asks for a 4-unit shoulder, kept between Shoulder and MaxShoulder.
    /// </summary>
    public const float BankSlope = 0.5f;
    /// <summary>
    /// Widest shoulder; it also widens the search that ShapeGround makes for road segments around
    /// each grid point.
    /// </summary>
    public const float MaxShoulder = 12f;
    /// <summary>
    /// Used in two ways: ShapeGround blends ground to this far below the road surface, and the
    /// outline helpers treat points closer together than this as one point.
    /// </summary>
    public const float RoadSink = 0.05f;
    /// <summary>
    /// A bridge or tunnel segment still shapes the ground within this distance of an end that meets
    /// surface road.
    /// </summary>
    public const float PortalReach = 8f;
    /// <summary>
    /// Near a portal the ground is blended only when it already lies within this height of the
    /// road, so a steep cutting or embankment is left alone.
    /// </summary>
    public const float PortalStep = 1.5f;

    /// <summary>
    /// Multiplier on source road widths before they are clamped; a plain residential street at 8 m
    /// becomes 10.
    /// </summary>
    public const float WidthScale = 1.25f;
    /// <summary>
    /// Upper clamp on a scaled source width, applied before multiplying by the world scale.
    /// </summary>
    public const float MaxSourceWidth = 24f;
    /// <summary>
    /// Lower clamp on street width after scaling, so no street built from a two-lane default comes
    /// out narrower than 10.
    /// </summary>
    public const float MinStreetWidth = 10f;
    /// <summary>
    /// Width of one lane; used for one-lane ways, as the lower bound when narrowing by gaps, and
    /// per lane for a piece's Least width.
    /// </summary>
    public const float OneLane = 6f;
    public const float WallMargin = 0.5f;
    /// <summary>
    /// JunctionCorners only chamfers a wedge between neighbouring arms whose angle lies between
    /// this and CornerMaxAngle, in degrees; a straight-through pair at 180 degrees is never
    /// chamfered.
    /// </summary>
    public const float CornerMinAngle = 25f;
    public const float CornerMaxAngle = 150f;
    /// <summary>
    /// The chamfer distance is the smaller arm half-width less 0.5, clamped between MinCorner and
    /// MaxCorner.
    /// </summary>
    public const float MinCorner = 2.5f;
    public const float MaxCorner = 5f;
    /// <summary>
    /// Added to a corner's reach so a building edge just past the chamfer's end on a kerb still
    /// counts as inside the corner.
    /// </summary>
    private const float CornerReachMargin = 1f;
    /// <summary>
    /// GapFill drops a fill whose wider end is narrower than this, since the walls then nearly
    /// touch.
    /// </summary>
    public const float MinGap = 0.5f;
    /// <summary>
    /// Widest gap GapFill closes; where a gap widens past it, the fill is cut short at the point
    /// where the gap equals this.
    /// </summary>
    public const float MaxGap = 6f;
    /// <summary>
    /// Shortest wall, and shortest facing overlap, that GapFill will fill against.
    /// </summary>
    public const float MinGapLength = 2f;
    /// <summary>
    /// GapFill rejects a wall pair unless the dot product of their unit directions is at or below
    /// this, so the walls must run within about 26 degrees of exactly opposite.
    /// </summary>
    private const float GapFacing = -0.9f;
    /// <summary>
    /// Each gap fill reaches this far into both walls so it overlaps them instead of leaving a
    /// seam.
    /// </summary>
    private const float GapTuck = 0.1f;
    /// <summary>How far a ring may stray outside another and still count as nested inside it.</summary>
    private const float NestTolerance = 0.3f;
    /// <summary>
    /// A nested building is kept as long as its top stands more than this far, times the scale,
    /// above the building holding it.
    /// </summary>
    private const float NestedRise = 4.2f;
    /// <summary>
    /// A roundabout whose average radius is below this gets its nodes pushed outwards until it
    /// reaches it, by at most 24 units.
    /// </summary>
    public const float MinRingRadius = 26f;
    public const float RingSpacing = 6f;
    /// <summary>
    /// Clearance kept between a roundabout's inner kerb and its island.
    /// </summary>
    public const float IslandMargin = 0.8f;
    /// <summary>
    /// Smallest island radius; smaller islands are not created, and ring width is capped to leave
    /// room for one.
    /// </summary>
    public const float MinIsland = 4f;
    /// <summary>
    /// Distance beyond a roundabout's radius over which the outward push of nodes fades to nothing.
    /// </summary>
    public const float RingInflation = 30f;
    /// <summary>
    /// FitStreetsToBuildings samples a street's centre line about this often.
    /// </summary>
    private const float FitSampleSpacing = 4f;
    /// <summary>
    /// Least search distance for walls around each sample; wide streets search farther.
    /// </summary>
    private const float FitReach = 20f;
    /// <summary>
    /// Share of a street's samples that must give a reading before its width is changed; 20 samples
    /// need at least 5.
    /// </summary>
    private const float FitLinedShare = 0.25f;
    /// <summary>
    /// The reading 30% of the way through the sorted list is used, so the fitted width leans toward
    /// the narrower readings.
    /// </summary>
    private const float FitPercentile = 0.3f;
    /// <summary>
    /// Spacing at which Trim adds points along an outline edge that enters a road.
    /// </summary>
    private const float TrimSpacing = 2f;
    /// <summary>
    /// Most spawn nodes BuildGraph picks.
    /// </summary>
    private const int SpawnCount = 8;
    /// <summary>
    /// Objective nodes must lie at least this far inside every side of the arena box.
    /// </summary>
    public const float ObjectiveEdgeMargin = 30f;
    /// <summary>
    /// Smallest extent, on the narrower axis, that Problems accepts for the road graph.
    /// </summary>
    public const float MinimumSpan = 400f;
    /// <summary>
    /// Least street density in km per km² that Problems accepts when the quality entry is present.
    /// </summary>
    public const float MinimumDensity = 8f;
    /// <summary>
    /// Lowest quality score Problems accepts when one has been recorded.
    /// </summary>
    public const float MinimumScore = 40f;
    public const float WaterLevel = 0.5f;
    public const float WaterRoadDistance = 40f;
    /// <summary>
    /// Largest share of ground that may read as water before Problems complains; 0.005 is half a
    /// percent.
    /// </summary>
    public const float MaximumWaterShare = 0.005f;
    /// <summary>
    /// Fewest independent loops Problems accepts when the count is recorded.
    /// </summary>
    public const int MinimumLoops = 10;

    // ---- terrain areas ------------------------------------------------------
    /// <summary>Areas smaller than this are fragments or parcel slivers and are dropped.</summary>
    private const float MinimumArea = 30f;
    /// <summary>Ring simplification tolerance: square corners survive, node noise does not.</summary>
    private const float AreaSimplify = 0.4f;
    /// <summary>
    /// Default width, in metres before scaling, for paths with no usable width tag.
    /// </summary>
    private const float PathWidth = 1.8f;
    /// <summary>
    /// Highway kinds that AddAreas keeps as paths through green areas.
    /// </summary>
    private static readonly HashSet<string> PathKinds = new HashSet<string>(StringComparer.Ordinal) {
        "footway", "path", "cycleway", "bridleway", "steps",
    };
    /// <summary>
    /// Overpass tag filters; AreaQuery puts each one into a way clause and a relation clause for
    /// the box.
    /// </summary>
    private static readonly string[] AreaFilters = {
        "[\"leisure\"~\"^(park|garden|playground|pitch|dog_park|common)$\"]",
        "[\"landuse\"~\"^(grass|village_green|recreation_ground|cemetery|forest|flowerbed|meadow)$\"]",
        "[\"natural\"~\"^(wood|scrub|grassland)$\"]",
        "[\"amenity\"~\"^(parking|marketplace|grave_yard|fountain)$\"]",
        "[\"place\"=\"square\"]",
    };

    // ---- frontage buildings -------------------------------------------------
    private static readonly HashSet<string> FrontageKinds = new HashSet<string> {
        "residential", "living_street", "unclassified", "tertiary",
        "secondary", "primary", "tertiary_link", "secondary_link", "primary_link",
    };
    /// <summary>
    /// Lot frontage along the street, in metres before scaling, drawn from a seed between these
    /// bounds.
    /// </summary>
    private const float FrontageMin = 11f, FrontageMax = 16f;
    /// <summary>
    /// Lot depth away from the street, in metres before scaling, drawn between these bounds.
    /// </summary>
    private const float DepthMin = 12f, DepthMax = 16f;
    /// <summary>
    /// Space left along the street after each placed lot before the next one starts.
    /// </summary>
    private const float FrontageGap = 3f;
    /// <summary>
    /// Distance from the carriageway edge to a lot's front, from the ends of a road to the first
    /// and last lot, and from the arena edge.
    /// </summary>
    private const float Setback = 2f;
    /// <summary>
    /// A lot is refused when its centre lies within this distance of a mapped building's bounding
    /// box.
    /// </summary>
    private const float MappedClearance = 22f;
    /// <summary>
    /// Levels used for generated buildings when fewer than five mapped buildings state their
    /// levels.
    /// </summary>
    private const float DefaultFillLevels = 5f;
    /// <summary>
    /// Radius of the circle that Thin checks for mapped buildings around a lot.
    /// </summary>
    private const float MappedNeighbourhood = 100f;
    /// <summary>
    /// Share of that circle that summed mapped footprints may cover before the place counts as
    /// built up.
    /// </summary>
    private const float MappedCover = 0.12f;
    /// <summary>
    /// Another urban road must run within this distance of a lot's back edge for the lot to count
    /// as inside a block.
    /// </summary>
    private const float BlockDepth = 70f;
    /// <summary>
    /// Thin refuses a lot once this many mapped building centres lie within its radius.
    /// </summary>
    private const int MappedNeighbours = 8;
    /// <summary>Kilometres of street per square kilometre from which the arena counts as urban and gets frontage.</summary>
    public const float UrbanStreetDensity = 12f;
    /// <summary>
    /// Cap on generated lots for the whole arena; placing stops once it is reached.
    /// </summary>
    private const int MostFills = 3000;

    // ---- rails and trees ----------------------------------------------------
    private const float TreeRowSpacing = 8f;
    /// <summary>
    /// Simplification tolerance for tram rails, kept small so curves survive.
    /// </summary>
    private const float RailSimplify = 0.1f;
    private const int StandardGauge = 1435;

    // ---- surfaces, bridges and tunnels ----------------------------------------
    private static readonly HashSet<string> DrivableKinds = new HashSet<string>(StringComparer.Ordinal) {
        "motorway", "trunk", "primary", "secondary", "tertiary", "unclassified",
        "residential", "living_street", "road", "service",
        "motorway_link", "trunk_link", "primary_link", "secondary_link", "tertiary_link",
        "pedestrian",
    };
    /// <summary>
    /// Service-road subtypes that IsDrivable refuses.
    /// </summary>
    private static readonly HashSet<string> ExcludedServices = new HashSet<string>(StringComparer.Ordinal) {
        "driveway", "parking_aisle", "drive-through", "emergency_access",
    };
    /// <summary>
    /// A source way must pass within this distance of a road's midpoint for AddSurfaces to copy its
    /// surface.
    /// </summary>
    private const float SurfaceMatch = 3f;

    // ---- pedestrian network ---------------------------------------------------
    private const float WalkwaySimplify = 0.2f;
    /// <summary>The highway kinds that are read as walkways.</summary>
    private static readonly HashSet<string> WalkwayHighways = new HashSet<string>(StringComparer.Ordinal) {
        "footway", "path", "cycleway",
    };

    /// <summary>Overpass query for the terrain areas and the paths that cross them.</summary>
    public static string AreaQuery(string box) {
        // Each filter gives one way clause and one relation clause, all joined into a single
        // string; the box text is inserted as given.
        var around = string.Concat(
            System.Linq.Enumerable.Select(AreaFilters, filter => "way" + filter + "(" + box + ");relation" + filter + "(" + box + ");"));
        // The path clause also asks for pedestrian ways, so closed pedestrian areas tagged
        // area=yes reach AreaKindOf as squares.
        return around + "way[\"highway\"~\"^(footway|path|cycleway|bridleway|steps|pedestrian)$\"](" + box + ");";
    }

    /// <summary>Classifies every closed way and multipolygon ring into the arena's areas, and adds the paths that run through green ones.</summary>
    public static int AddAreas(ArenaData arena, OsmData osm) {
        // Either argument being null throws, before any list is cleared.
        if (arena == null || osm == null) { throw new ArgumentNullException(); }
        // Both lists are emptied, so a second call rebuilds instead of adding duplicates.
        arena.Areas.Clear(); arena.Paths.Clear();
        // One projection, built from the arena's origin and world scale, serves every node below.
        var projection = new GeoProjection(arena.Origin, arena.WorldScale);
        // Ways by id, used to find relation members; when ids repeat, the last way seen wins.
        var ways = new Dictionary<long, OsmWay>();
        foreach (var way in osm.Ways) { ways[way.Id] = way; }
        // Only closed ways can become areas; Ring returns null for fewer than four node ids or a
        // missing node, and AddArea ignores null.
        foreach (var way in osm.Ways) {
            var kind = AreaKindOf(way.Tag);
            if (kind.HasValue && way.IsClosed) { AddArea(arena, kind.Value, Ring(osm, way.NodeIds, projection)); }
        }
        // Only multipolygon relations with an area kind are read.
        foreach (var relation in osm.Relations) {
            var kind = AreaKindOf(relation.Tag);
            if (!kind.HasValue || relation.Tag("type") != "multipolygon") { continue; }
            // Members with role outer or no role are gathered; any other role is not read.
            var outers = relation.Ways.Where(member => member.Item2 == "outer" || member.Item2 == "")
                .Select(member => ways.TryGetValue(member.Item1, out var found) ? found.NodeIds : null).ToList();
            // A relation with a member way missing from the download is skipped whole rather than
            // joined from partial rings.
            if (outers.Any(ids => ids == null)) { continue; }
            // Each closed ring that JoinRings can assemble becomes its own area of the relation's
            // kind.
            foreach (var ring in JoinRings(outers)) { AddArea(arena, kind.Value, Ring(osm, ring, projection)); }
        }
        // Green areas are taken only after every way and relation has been added, so paths can be
        // tested against all of them.
        var green = arena.Areas.Where(area => GroundCover.IsGreen(area.Kind)).ToList();
        foreach (var way in osm.Ways) {
            // Paths are refused when tagged as areas, sidewalks, crossings, bridges or tunnels;
            // Yes counts any value other than "no".
            if (!PathKinds.Contains(way.Tag("highway") ?? "") || way.Tag("area") == "yes" || way.Tag("footway") == "sidewalk"
                || way.Tag("footway") == "crossing" || Yes(way.Tag("bridge")) || Yes(way.Tag("tunnel"))) { continue; }
            // A path with any node missing from the download is skipped, not cut short.
            if (way.NodeIds.Any(id => !osm.Nodes.ContainsKey(id))) { continue; }
            var points = way.NodeIds.Select(id => projection.ToLocal(osm.Nodes[id])).ToList();
            // A stated width between 0.5 and 8 m is used, otherwise 1.8 m, then scaled: "3" gives
            // 3 × scale and "10" gives 1.8 × scale.
            float width = (TryMetres(way.Tag("width"), out float stated) && stated > 0.5f && stated < 8f ? stated : PathWidth) * arena.WorldScale;
            // Each run inside the box is simplified and kept only when its midpoint lies inside
            // some green area outline.
            foreach (var part in ClipLine(points, arena.MinX, arena.MinZ, arena.MaxX, arena.MaxZ)) {
                var simple = Simplify(part, AreaSimplify, closed: false);
                if (simple.Count >= 2 && green.Any(area => Inside(area.Outline, Midpoint(simple)))) { arena.Paths.Add(new ArenaPath(width, simple)); }
            }
        }
        // The count returned is of areas only; paths are not included in it.
        return arena.Areas.Count;
    }
    /// <summary>
    /// The first matching rule wins, so the order of the checks sets priority: any amenity=parking
    /// is settled at once, so a way that is both a parking and a park never becomes a park.
    /// </summary>
    public static AreaKind? AreaKindOf(Func<string, string> tag) {
        string leisure = tag("leisure"), landuse = tag("landuse"), natural = tag("natural"), amenity = tag("amenity");
        if (amenity == "parking") {
            string parking = tag("parking");
            // Parking with no parking tag or parking=surface is an area; any other value, such as
            // a multi-storey, returns null and the way is not used.
            return parking != null && parking != "surface" ? (AreaKind?)null : AreaKind.Parking;
        }
        if (amenity == "fountain") { return AreaKind.Water; }
        // && binds tighter than ||, so the pedestrian test needs both highway=pedestrian and
        // area=yes.
        if (tag("place") == "square" || amenity == "marketplace" || tag("highway") == "pedestrian" && tag("area") == "yes") { return AreaKind.Square; }
        if (leisure == "pitch") {
            string surface = tag("surface");
            // Pitches with a hard surface become courts; any other surface, or none, gives a grass
            // pitch.
            return surface == "asphalt" || surface == "concrete" || surface == "paving_stones" || surface == "paved" ? AreaKind.Court : AreaKind.Pitch;
        }
        if (leisure == "playground") { return AreaKind.Playground; }
        if (leisure == "garden" || landuse == "flowerbed") { return AreaKind.Garden; }
        if (leisure == "park" || leisure == "common" || leisure == "dog_park" || landuse == "recreation_ground") { return AreaKind.Park; }
        if (landuse == "grass" || landuse == "village_green" || landuse == "meadow" || natural == "grassland") { return AreaKind.Grass; }
        if (landuse == "cemetery" || amenity == "grave_yard") { return AreaKind.Cemetery; }
        if (landuse == "forest" || natural == "wood" || natural == "scrub") { return AreaKind.Wood; }
        return null;
    }
    /// <summary>
    /// Any value except null and "no" counts as yes, so "viaduct" or "culvert" also count.
    /// </summary>
    private static bool Yes(string value) { return value != null && value != "no"; }
    /// <summary>
    /// Drops the last id, which a closed way repeats from the first; four ids are the least that
    /// make a triangle.
    /// </summary>
    private static List<Point2> Ring(OsmData osm, IReadOnlyList<long> ids, GeoProjection projection) {
        if (ids == null || ids.Count < 4 || ids.Any(id => !osm.Nodes.ContainsKey(id))) { return null; }
        return ids.Take(ids.Count - 1).Select(id => projection.ToLocal(osm.Nodes[id])).ToList();
    }
    /// <summary>Joins the member ways of a relation end to end into closed rings.</summary>
    private static IEnumerable<List<long>> JoinRings(List<IReadOnlyList<long>> members) {
        // Copies each member's id list so that reversing a piece below never changes the source
        // way; members with fewer than two ids are dropped.
        var open = members.Where(ids => ids.Count >= 2).Select(ids => ids.ToList()).ToList();
        while (open.Count > 0) {
            var ring = open[0];
            open.RemoveAt(0);
            // Keeps adding pieces until the ring's last id equals its first.
            while (ring[0] != ring[ring.Count - 1]) {
                long last = ring[ring.Count - 1];
                // Takes the first open piece that starts or ends at the ring's current end; where
                // several meet there, the earliest in the list is used.
                int next = open.FindIndex(ids => ids[0] == last || ids[ids.Count - 1] == last);
                if (next < 0) { break; }
                var piece = open[next];
                open.RemoveAt(next);
                // A piece that ends at the join is reversed so it continues from it.
                if (piece[0] != last) { piece.Reverse(); }
                // The shared id is skipped so the join node appears once.
                ring.AddRange(piece.Skip(1));
            }
            // Chains that never close, because a piece is missing, are dropped without being
            // returned.
            if (ring.Count >= 4 && ring[0] == ring[ring.Count - 1]) { yield return ring; }
        }
    }
    /// <summary>
    /// Clips a ring to the box, simplifies it, drops it when under MinimumArea, and reverses it
    /// when needed so each stored outline has positive signed area.
    /// </summary>
    private static void AddArea(ArenaData arena, AreaKind kind, List<Point2> ring) {
        if (ring == null) { return; }
        // Clipping can return an empty list, for instance when the ring lies wholly outside the
        // box; the count check below then drops it.
        var outline = Simplify(ClipPolygon(ring, arena.MinX, arena.MinZ, arena.MaxX, arena.MaxZ), AreaSimplify, closed: true);
        if (outline.Count < 3) { return; }
        float area = SignedArea(outline);
        // MinimumArea is compared in local units and is not multiplied by the world scale.
        if (Math.Abs(area) < MinimumArea) { return; }
        if (area < 0f) { outline.Reverse(); }
        arena.Areas.Add(new ArenaArea(kind, outline));
    }
    /// <summary>
    /// Lets the read-only outlines of stored areas reach the List overload, copying only when they
    /// are not already a List.
    /// </summary>
    private static bool Inside(IReadOnlyList<Point2> polygon, Point2 point) {
        return Inside(polygon as List<Point2> ?? polygon.ToList(), point);
    }
    /// <summary>The point half way along a polyline.</summary>
    private static Point2 Midpoint(List<Point2> line) {
        // First pass sums half of each segment's length, giving half the total; second pass walks
        // until that distance falls inside a segment. For segments of 4 and 6, half is 5; the
        // first run leaves 1, so the point is 1/6 of the way along the second.
        float half = 0f;
        for (int i = 0; i + 1 < line.Count; i++) { half += Distance(line[i], line[i + 1]) / 2f; }
        for (int i = 0; i + 1 < line.Count; i++) {
            float run = Distance(line[i], line[i + 1]);
            // A zero-length segment gives t = 0 instead of dividing by zero.
            if (half <= run) { return Lerp(line[i], line[i + 1], run > 0f ? half / run : 0f); }
            half -= run;
        }
        // Reached only by a line with no usable segments or when rounding leaves a little distance
        // over.
        return line[line.Count - 1];
    }
    /// <summary>
    /// Clips a polygon to the box one side at a time, Sutherland–Hodgman style; each pass sees the
    /// previous pass's output.
    /// </summary>
    private static List<Point2> ClipPolygon(List<Point2> polygon, float minX, float minZ, float maxX, float maxZ) {
        var clipped = ClipSide(polygon, p => p.X - minX, (a, b) => Lerp(a, b, (minX - a.X) / (b.X - a.X)));
        clipped = ClipSide(clipped, p => maxX - p.X, (a, b) => Lerp(a, b, (maxX - a.X) / (b.X - a.X)));
        clipped = ClipSide(clipped, p => p.Z - minZ, (a, b) => Lerp(a, b, (minZ - a.Z) / (b.Z - a.Z)));
        return ClipSide(clipped, p => maxZ - p.Z, (a, b) => Lerp(a, b, (maxZ - a.Z) / (b.Z - a.Z)));
    }
    /// <summary>
    /// The inside function is zero on the clipping line and positive on the kept side; cross is
    /// called only when an edge's two ends fall on opposite sides, so the coordinate it divides by
    /// always differs and the division is safe.
    /// </summary>
    private static List<Point2> ClipSide(List<Point2> polygon, Func<Point2, float> inside, Func<Point2, Point2, Point2> cross) {
        var result = new List<Point2>();
        for (int i = 0; i < polygon.Count; i++) {
            var current = polygon[i];
            // The previous point wraps to the last one, so the closing edge is clipped too.
            var previous = polygon[(i + polygon.Count - 1) % polygon.Count];
            bool isIn = inside(current) >= 0f, wasIn = inside(previous) >= 0f;
            // An edge that changes side contributes the point where it meets the line before the
            // current point, which keeps the output's winding order.
            if (isIn != wasIn) { result.Add(cross(previous, current)); }
            if (isIn) { result.Add(current); }
        }
        return result;
    }
    /// <summary>Cuts a polyline to the box, yielding every run that lies inside it.</summary>
    private static IEnumerable<List<Point2>> ClipLine(List<Point2> line, float minX, float minZ, float maxX, float maxZ) {
        // Each segment is clipped Liang–Barsky style to parameters t0..t1; consecutive clipped
        // segments are joined into one run until a segment leaves or misses the box.
        var current = new List<Point2>();
        for (int i = 0; i + 1 < line.Count; i++) {
            Point2 a = line[i], b = line[i + 1];
            float t0 = 0f, t1 = 1f, dx = b.X - a.X, dz = b.Z - a.Z;
            // Any of the four boundary tests failing means the segment lies wholly outside, which
            // ends the current run.
            if (!Clip(-dx, a.X - minX, ref t0, ref t1) || !Clip(dx, maxX - a.X, ref t0, ref t1)
                || !Clip(-dz, a.Z - minZ, ref t0, ref t1) || !Clip(dz, maxZ - a.Z, ref t0, ref t1)) {
                if (current.Count >= 2) { yield return current; }
                current = new List<Point2>();
                continue;
            }
            // A new run starts when none is open or when the segment enters the box partway (t0
            // above zero); a run still open is emitted first.
            if (current.Count == 0 || t0 > 0f) {
                if (current.Count >= 2) { yield return current; }
                current = new List<Point2> { Lerp(a, b, t0) };
            }
            current.Add(Lerp(a, b, t1));
            // t1 below 1 means the segment leaves the box, so the run is emitted there.
            if (t1 < 1f) { yield return current; current = new List<Point2>(); }
        }
        if (current.Count >= 2) { yield return current; }
    }
    /// <summary>
    /// One Liang–Barsky boundary test: p near zero means the segment runs parallel to the boundary
    /// and is kept only when q is non-negative; a negative p raises the entry parameter and a
    /// positive p lowers the exit, failing when they would cross.
    /// </summary>
    private static bool Clip(float p, float q, ref float t0, ref float t1) {
        if (Math.Abs(p) < 1e-9f) { return q >= 0f; }
        float t = q / p;
        if (p < 0f) {
            if (t > t1) { return false; }
            if (t > t0) { t0 = t; }
        } else {
            if (t < t0) { return false; }
            if (t < t1) { t1 = t; }
        }
        return true;
    }
    /// <summary>
    /// Removes points within RoadSink of the last kept point, then applies Douglas–Peucker; lists
    /// shorter than three (open) or four (closed) points are returned after the first step only.
    /// </summary>
    private static List<Point2> Simplify(List<Point2> points, float tolerance, bool closed) {
        var kept = new List<Point2>();
        foreach (var p in points) { if (kept.Count == 0 || Distance(kept[kept.Count - 1], p) > RoadSink) { kept.Add(p); } }
        // A closed ring whose last point repeats its first has that point removed, so the
        // reduction sees each corner once.
        if (closed && kept.Count > 1 && Distance(kept[0], kept[kept.Count - 1]) <= RoadSink) { kept.RemoveAt(kept.Count - 1); }
        if (kept.Count < (closed ? 4 : 3)) { return kept; }
        if (!closed) { return Reduce(kept, 0, kept.Count - 1, tolerance); }
        // A closed ring is split at the point farthest from the first point, and each half is
        // reduced separately, since a single span from a point back to itself has no line to
        // measure against.
        int far = 0;
        for (int i = 1; i < kept.Count; i++) { if (Distance(kept[0], kept[i]) > Distance(kept[0], kept[far])) { far = i; } }
        var first = Reduce(kept, 0, far, tolerance);
        // The second half runs from the far point to the end and back to the first point, indices
        // 0 to kept.Count - far of that new list.
        var second = Reduce(kept.Skip(far).Concat(new[] { kept[0] }).ToList(), 0, kept.Count - far, tolerance);
        // Each half ends on the other half's start point, so dropping each half's last point joins
        // them without duplicates.
        return first.Take(first.Count - 1).Concat(second.Take(second.Count - 1)).ToList();
    }
    /// <summary>Douglas–Peucker reduction of the points between two indices.</summary>
    private static List<Point2> Reduce(List<Point2> points, int first, int last, float tolerance) {
        // Works with a stack of spans instead of recursion; returns the kept points of first..last
        // only, in order.
        var keep = new bool[points.Count];
        keep[first] = keep[last] = true;
        var spans = new Stack<(int, int)>();
        spans.Push((first, last));
        while (spans.Count > 0) {
            var (start, end) = spans.Pop();
            int worst = -1;
            // Starting the running maximum at the tolerance means only points farther than it from
            // the chord split a span.
            float most = tolerance;
            for (int i = start + 1; i < end; i++) {
                float d = DistanceToSegment(points[i], points[start], points[end], out _);
                if (d > most) { worst = i; most = d; }
            }
            if (worst >= 0) {
                keep[worst] = true;
                spans.Push((start, worst));
                spans.Push((worst, end));
            }
        }
        return Enumerable.Range(first, last - first + 1).Where(i => keep[i]).Select(i => points[i]).ToList();
    }

    /// <summary>
    /// Gives outside callers the same per-way seed that AddBuildings stores with each building.
    /// </summary>
    public static int BuildingSeed(long id) { return BuildingHeights.Seed(id); }
    /// <summary>
    /// Returns each closed building way as a positive-area outline: repeated closing node dropped,
    /// points within RoadSink of the previous merged, and the way skipped when any node is missing,
    /// any point lies outside the box, or its area is under 4 m².
    /// </summary>
    private static List<(OsmWay Way, List<Point2> Outline)> BuildingOutlines(OsmData osm, GeoProjection projection, float minX, float minZ, float maxX, float maxZ) {
        var outlines = new List<(OsmWay Way, List<Point2> Outline)>();
        foreach (var way in osm.Ways) {
            string building = way.Tag("building");
            if (building == null || building == "no" || !way.IsClosed) { continue; }
            if (way.NodeIds.Any(id => !osm.Nodes.ContainsKey(id))) { continue; }
            var outline = new List<Point2>();
            foreach (long id in way.NodeIds.Take(way.NodeIds.Count - 1)) {
                var point = projection.ToLocal(osm.Nodes[id]);
                if (outline.Count == 0 || Distance(outline[outline.Count - 1], point) > RoadSink) { outline.Add(point); }
            }
            if (outline.Count < 3) { continue; }
            // A building reaching outside the box is dropped whole, not clipped.
            if (outline.Any(p => p.X < minX || p.X > maxX || p.Z < minZ || p.Z > maxZ)) { continue; }
            float area = SignedArea(outline);
            // Area grows with the square of the scale, so 4 m² becomes 4 × scale² local units; at
            // scale 1.5 that is 9.
            if (Math.Abs(area) < 4d * projection.Scale * projection.Scale) { continue; }
            if (area < 0f) { outline.Reverse(); }
            outlines.Add((way, outline));
        }
        return outlines;
    }
    /// <summary>Narrows streets to the gap the mapped buildings leave them; returns how many changed width.</summary>
    private static int FitStreetsToBuildings(List<Piece> pieces, List<Point2> positions, List<(OsmWay Way, List<Point2> Outline)> outlines) {
        // Walls of all building outlines go into a 10-unit grid; each non-ring surface street is
        // sampled along its centre line, and per sample the nearest wall and the nearest walls to
        // each side are found. If enough samples are lined on both sides the width comes from the
        // corridor; otherwise, for streets without explicit width, from the nearest-wall gaps.
        const float FitCell = 10f;
        var walls = new List<(Point2 A, Point2 B, int Building)>();
        var grid = new Dictionary<(int, int), List<int>>();
        for (int building = 0; building < outlines.Count; building++) {
            var outline = outlines[building].Outline;
            for (int i = 0; i < outline.Count; i++) {
                Point2 a = outline[i], b = outline[(i + 1) % outline.Count];
                // A wall is registered in every grid cell its bounding box covers, so a query near
                // any part of it finds it.
                foreach (var key in Cells((Math.Min(a.X, b.X), Math.Min(a.Z, b.Z), Math.Max(a.X, b.X), Math.Max(a.Z, b.Z)), FitCell)) {
                    if (!grid.TryGetValue(key, out var list)) { grid[key] = list = new List<int>(); }
                    list.Add(walls.Count);
                }
                walls.Add((a, b, building));
            }
        }
        int changed = 0;
        var gaps = new List<float>();
        var corridors = new List<float>();
        foreach (var piece in pieces) {
            // Roundabouts and bridge or tunnel pieces keep their widths.
            if (piece.Ring || piece.Tagged != RoadStructure.Surface) { continue; }
            // Kerb allowance per side: 2.6 where StreetGround.HasSidewalks reports sidewalks for
            // the kind, else 0.5.
            float kerb = StreetGround.HasSidewalks(piece.Kind) ? 2.6f : 0.5f;
            // Walls are looked for at least FitReach away, farther for streets wide enough to need
            // it.
            float reach = Math.Max(FitReach, Math.Max(piece.Width, piece.Most) / 2f + 2.6f);
            // A sample counts as a gap reading only when the nearest wall lies within half the
            // width plus 2.
            float close = piece.Width / 2f + 2f;
            gaps.Clear(); corridors.Clear();
            int samples = 0;
            for (int n = 0; n + 1 < piece.Nodes.Count; n++) {
                Point2 a = positions[piece.Nodes[n]], b = positions[piece.Nodes[n + 1]];
                float length = Distance(a, b);
                if (length < 0.01f) { continue; }
                float ux = (b.X - a.X) / length, uz = (b.Z - a.Z) / length;
                // Samples sit in the middle of equal parts of the segment: a 10-unit segment gives
                // 2 samples at a quarter and three quarters of its length.
                int count = Math.Max(1, (int)(length / FitSampleSpacing));
                for (int k = 0; k < count; k++) {
                    var sample = Lerp(a, b, (k + 0.5f) / count);
                    samples++;
                    // reach stands for "nothing found"; a side left at reach takes no part in a
                    // corridor reading.
                    float nearest = reach, left = reach, right = reach;
                    int owner = -1;
                    foreach (var key in Cells((sample.X - reach, sample.Z - reach, sample.X + reach, sample.Z + reach), FitCell)) {
                        if (!grid.TryGetValue(key, out var list)) { continue; }
                        foreach (int w in list) {
                            float d = DistanceToSegment(sample, walls[w].A, walls[w].B, out float t);
                            if (d >= reach) { continue; }
                            // The nearest wall in any direction is tracked before the sideways
                            // filter below, so walls ahead still count for gap readings.
                            if (d < nearest) { owner = walls[w].Building; nearest = d; }
                            var foot = Lerp(walls[w].A, walls[w].B, t);
                            // ahead is the foot point's offset along the street and side its
                            // offset across it, positive to one side and negative to the other.
                            float ahead = (foot.X - sample.X) * ux + (foot.Z - sample.Z) * uz;
                            float side = ux * (foot.Z - sample.Z) - uz * (foot.X - sample.X);
                            // Walls lying more ahead than to the side, such as a building closing
                            // off the street's end, are kept out of the left and right readings.
                            if (Math.Abs(side) < Math.Abs(ahead)) { continue; }
                            if (side > 0f) { left = Math.Min(left, d); } else { right = Math.Min(right, d); }
                        }
                    }
                    // A sample inside the nearest building gives no reading but still counts in
                    // samples, which lowers the share of readings.
                    if (owner >= 0 && Inside(outlines[owner].Outline, sample)) { continue; }
                    if (nearest < close) { gaps.Add(nearest); }
                    // A corridor reading is the sum of the distances to the nearest wall on each
                    // side.
                    if (left < reach && right < reach) { corridors.Add(left + right); }
                }
            }
            if (samples == 0) { continue; }
            float width;
            // With 20 samples, 5 corridor readings are needed; of 10 sorted readings, index
            // (int)(0.3 × 9) = 2, the third smallest, is used.
            if (corridors.Count >= samples * FitLinedShare) {
                corridors.Sort();
                // The corridor less two kerbs is clamped between the piece's Least and Most
                // widths.
                width = Math.Max(piece.Least, Math.Min(piece.Most, corridors[(int)(FitPercentile * (corridors.Count - 1))] - 2f * kerb));
            } else {
                // Pieces with explicit width or lane tags are only changed by corridor readings,
                // never by one-sided gaps.
                if (piece.ExplicitWidth || gaps.Count < samples * FitLinedShare) { continue; }
                gaps.Sort();
                // The half-width is the gap less 0.5, so a 4-unit gap gives 7; the result never
                // exceeds the current width nor falls below one lane.
                width = Math.Max(OneLane, Math.Min(piece.Width, 2f * (gaps[(int)(FitPercentile * (gaps.Count - 1))] - 0.5f)));
            }
            // Changes under 0.01 are ignored, so a street already at its fitted width is not
            // counted.
            if (Math.Abs(width - piece.Width) >= 0.01f) { piece.Width = width; changed++; }
        }
        return changed;
    }
    /// <summary>Adds the mapped buildings, chamfered at junctions and trimmed off the roads; returns how many were dropped.</summary>
    private static int AddBuildings(ArenaData arena, List<(OsmWay Way, List<Point2> Outline)> outlines, HeightField shaped, HeightField ground,
        List<Piece> pieces, List<Point2> positions, SegmentIndex index, float widest, float scale, SortedDictionary<string, float> quality,
        List<Corner> corners, out int trimmedCount) {
        // Each outline is first chamfered at junction corners, then trimmed off the roads, and
        // dropped when either step leaves too little or it still overlaps a road; height comes
        // from BuildingHeights using the untrimmed outline.
        int dropped = 0, chamfered = 0;
        trimmedCount = 0;
        // Built once over all outlines so tagged neighbours can lend their levels to untagged
        // buildings.
        var heights = new BuildingHeights(outlines, scale);
        foreach (var (way, outline) in outlines) {
            // The least area kept is 4 m² scaled, as in BuildingOutlines.
            var shaved = Shave(outline, corners, 4f * scale * scale);
            if (shaved == null) { dropped++; continue; }
            // Shave returns the same instance when no corner cuts it, so reference comparison
            // tells whether a chamfer happened.
            if (shaved != outline) { chamfered++; }
            var trimmed = TrimToRoads(shaved, pieces, positions, index, widest, 4f * scale * scale);
            if (trimmed == null || OverlapsRoad(trimmed, pieces, positions, index, widest)) { dropped++; continue; }
            // Compared with the original outline, so a building that was only chamfered also
            // counts as trimmed.
            if (trimmed != outline) { trimmedCount++; }
            var (height, levels) = heights.For(way, outline);
            // Heights are clamped between 3 and 250 m before scaling.
            height = Math.Max(3f, Math.Min(250f, height)) * scale;
            // The base is taken from the shaped ground, which road blending may have lowered, and
            // sunk 0.5 below its lowest vertex so no gap shows under the walls.
            float bottom = trimmed.Min(p => shaped.Sample(p.X, p.Z)) - 0.5f;
            // The top is measured from the highest unshaped ground under the footprint.
            float top = trimmed.Max(p => ground.Sample(p.X, p.Z)) + height;
            arena.Buildings.Add(new ArenaBuilding(bottom, top, trimmed, levels, BuildingHeights.Seed(way.Id), BuildingHeights.KindOf(way)));
        }
        // The quality entries record how many buildings were chamfered and where their heights
        // came from.
        quality["buildings_chamfered"] = chamfered;
        quality["building_heights_tagged"] = heights.Tagged;
        quality["building_heights_from_neighbours"] = heights.FromNeighbours;
        quality["building_heights_by_kind"] = heights.ByKind;
        return dropped;
    }
    /// <summary>Removes buildings that stand wholly inside a larger one and are not much taller.</summary>
    public static int RemoveNested(List<ArenaBuilding> buildings, float scale) {
        // For each non-infill building i, looks for a larger or equal building j whose box holds
        // i's box; i is removed when it does not win the comparison, is not more than NestedRise
        // taller, and lies within j.
        float tolerance = NestTolerance * scale, rise = NestedRise * scale;
        var nests = new Nests(buildings);
        var removed = new bool[buildings.Count];
        for (int i = 0; i < buildings.Count; i++) {
            if (buildings[i].Kind == BuildingKind.Infill) { continue; }
            // Candidates come from the grid cell holding the centre of i's box; j's box holds i's
            // box, so j is registered there too.
            foreach (int j in nests.Near(i)) {
                if (j == i || removed[j] || buildings[j].Kind == BuildingKind.Infill || !nests.Boxed(i, j, tolerance)) { continue; }
                // Areas within 0.1% of each other count as the same footprint drawn twice.
                bool same = Math.Abs(nests.Areas[i] - nests.Areas[j]) <= nests.Areas[j] * 0.001f;
                // Of two equal footprints the taller is kept, and on equal tops the lower index;
                // otherwise the larger footprint is kept.
                bool keeps = same ? buildings[i].Top > buildings[j].Top || buildings[i].Top == buildings[j].Top && i < j : nests.Areas[i] > nests.Areas[j];
                // At scale 1, if i's top is 20 and j's is 18, 20 is not above 18 + 4.2, so i goes;
                // at 25 it stays as a tower on a podium.
                if (!keeps && !(buildings[i].Top > buildings[j].Top + rise) && Within(nests.Outlines[i], nests.Outlines[j], tolerance)) {
                    removed[i] = true;
                    // Stops at the first holder once i is marked; removed buildings are skipped as
                    // holders for later ones.
                    break;
                }
            }
        }
        int count = 0;
        // Removing from the end keeps the indices of buildings not yet visited valid.
        for (int i = buildings.Count - 1; i >= 0; i--) { if (removed[i]) { buildings.RemoveAt(i); count++; } }
        return count;
    }
    /// <summary>For each building, the tallest lower building it stands wholly on, or -1.</summary>
    public static int[] Podiums(IReadOnlyList<ArenaBuilding> buildings, float scale) {
        // A candidate podium must not be infill, must be lower than i, and its box must hold i's
        // box within tolerance.
        float tolerance = NestTolerance * scale;
        var nests = new Nests(buildings);
        var podium = new int[buildings.Count];
        for (int i = 0; i < buildings.Count; i++) {
            podium[i] = -1;
            if (buildings[i].Kind == BuildingKind.Infill) { continue; }
            foreach (int j in nests.Near(i)) {
                if (j == i || buildings[j].Kind == BuildingKind.Infill || buildings[j].Top >= buildings[i].Top || !nests.Boxed(i, j, tolerance)) { continue; }
                // Only a taller podium than the one already found can replace it, so the tallest
                // one wins.
                if (podium[i] >= 0 && buildings[j].Top <= buildings[podium[i]].Top) { continue; }
                bool same = Math.Abs(nests.Areas[i] - nests.Areas[j]) <= nests.Areas[j] * 0.001f;
                // Unlike RemoveNested, equal or smaller area is enough here; i must still lie
                // within j.
                if ((same || !(nests.Areas[i] > nests.Areas[j])) && Within(nests.Outlines[i], nests.Outlines[j], tolerance)) { podium[i] = j; }
            }
        }
        return podium;
    }
    /// <summary>Whether <paramref name="inner"/> stands wholly on <paramref name="outer"/> (on its edge counts).</summary>
    public static bool Holds(IReadOnlyList<Point2> outer, IReadOnlyList<Point2> inner, float scale) {
        // Index 0 holds the outer outline and index 1 the inner, so Boxed(1, 0) tests inner within
        // outer.
        var nests = new Nests(new[] { outer, inner });
        return nests.Boxed(1, 0, NestTolerance * scale) && Within(nests.Outlines[1], nests.Outlines[0], NestTolerance * scale);
    }
    /// <summary>
    /// Tests each vertex of inner and the midpoint of each of its edges: each must lie inside outer
    /// or within tolerance of one of its edges. Only these points are tested.
    /// </summary>
    private static bool Within(List<Point2> inner, List<Point2> outer, float tolerance) {
        bool On(Point2 p) {
            if (Inside(outer, p)) { return true; }
            for (int i = 0; i < outer.Count; i++) if (DistanceToSegment(p, outer[i], outer[(i + 1) % outer.Count], out _) < tolerance) { return true; }
            return false;
        }
        for (int i = 0; i < inner.Count; i++) if (!On(inner[i]) || !On(Lerp(inner[i], inner[(i + 1) % inner.Count], .5f))) { return false; }
        return true;
    }
    /// <summary>Closes narrow gaps between facing walls of neighbouring buildings with infill blocks.</summary>
    private static int FillGaps(ArenaData arena, List<Piece> pieces, List<Point2> positions, SegmentIndex index, float widest, out float area) {
        // Every pair of existing buildings whose boxes come within MaxGap is tested wall against
        // wall; each facing pair yields a quad, which is kept unless it comes near a street or
        // duplicates an earlier fill, and added as an infill building.
        const float GapCell = 40f;
        area = 0f;
        // A snapshot taken before the loop, so infill added during it is never itself used as a
        // wall.
        var mapped = arena.Buildings.ToList();
        var boxes = mapped.Select(b => Box(b.Footprint, 0f)).ToList();
        var grid = Grid(boxes.Select((box, i) => (box, i)), GapCell);
        int added = 0;
        var fills = new List<List<Point2>>();
        for (int k = 0; k < mapped.Count; k++) {
            // A sorted set removes duplicates from overlapping cells and fixes the order; only t ≥
            // k is kept, so each pair is tried once.
            var near = new SortedSet<int>();
            foreach (var key in Cells((boxes[k].Item1 - MaxGap, boxes[k].Item2 - MaxGap, boxes[k].Item3 + MaxGap, boxes[k].Item4 + MaxGap), GapCell)) {
                if (!grid.TryGetValue(key, out var list)) { continue; }
                foreach (int other in list) { if (other >= k) { near.Add(other); } }
            }
            foreach (int t in near) {
                // Bounding boxes more than MaxGap apart cannot hold facing walls within range.
                if (boxes[t].Item1 > boxes[k].Item3 + MaxGap || boxes[t].Item3 < boxes[k].Item1 - MaxGap
                    || boxes[t].Item2 > boxes[k].Item4 + MaxGap || boxes[t].Item4 < boxes[k].Item2 - MaxGap) { continue; }
                var u = mapped[k].Footprint;
                var v = mapped[t].Footprint;
                for (int w = 0; w < u.Count; w++) {
                    for (int x = 0; x < v.Count; x++) {
                        // Walls of the same building may face each other, as in a narrow
                        // courtyard, but a wall is never paired with itself or a wall next to it.
                        if (k == t && (w == x || (w + 1) % u.Count == x || (x + 1) % u.Count == w)) { continue; }
                        var fill = GapFill(u[w], u[(w + 1) % u.Count], v[x], v[(x + 1) % v.Count]);
                        if (fill == null || NearStreet(fill, pieces, positions, index, widest) || fills.Exists(other => Twin(fill, other))) { continue; }
                        fills.Add(fill);
                        // The infill's base is the lower of the two bases and its top the lower of
                        // the two tops.
                        float bottom = Math.Min(mapped[k].Base, mapped[t].Base);
                        float top = Math.Min(mapped[k].Top, mapped[t].Top);
                        // Mixes both seeds and the wall indices, masks off the sign, and uses 1 in
                        // place of 0.
                        int seed = (mapped[k].Seed * 31 + mapped[t].Seed * 17 + w * 7 + x) & int.MaxValue;
                        arena.Buildings.Add(new ArenaBuilding(bottom, top, fill, 0f, seed == 0 ? 1 : seed, BuildingKind.Infill));
                        // GapFill always returns a positive-area quad, so this sums real area.
                        area += SignedArea(fill);
                        added++;
                    }
                }
            }
        }
        return added;
    }
    /// <summary>
    /// Same vertex count and each point of a within a summed X and Z difference of 0.4 of some
    /// point of b.
    /// </summary>
    private static bool Twin(List<Point2> a, List<Point2> b) {
        return a.Count == b.Count && a.TrueForAll(p => b.Exists(q => Math.Abs(p.X - q.X) + Math.Abs(p.Z - q.Z) < AreaSimplify));
    }
    /// <summary>The quadrilateral filling the gap between two facing walls, or null when they do not face or are too far apart.</summary>
    private static List<Point2> GapFill(Point2 a0, Point2 a1, Point2 b0, Point2 b1) {
        // Wall a gives the axes: u along it and n across it; wall b's ends are measured in them as
        // s (along) and d (across). The fill spans the part of a that b overlaps along u, from a's
        // line to b's line.
        float ax = a1.X - a0.X, az = a1.Z - a0.Z, aLength = (float)Math.Sqrt(ax * ax + az * az);
        float bx = b1.X - b0.X, bz = b1.Z - b0.Z, bLength = (float)Math.Sqrt(bx * bx + bz * bz);
        if (aLength < MinGapLength || bLength < MinGapLength) { return null; }
        float ux = ax / aLength, uz = az / aLength;
        // For a0 (0,0) to a1 (10,0) and b0 (10,-3) to b1 (0,-3) the dot product is -1, so they
        // face each other.
        if (ux * bx / bLength + uz * bz / bLength > GapFacing) { return null; }
        float nx = uz, nz = -ux;
        // In that example n is (0,-1), so d0 = d1 = 3, and s0 = 10, s1 = 0.
        float d0 = (b0.X - a0.X) * nx + (b0.Z - a0.Z) * nz;
        float d1 = (b1.X - a0.X) * nx + (b1.Z - a0.Z) * nz;
        float s0 = (b0.X - a0.X) * ux + (b0.Z - a0.Z) * uz;
        float s1 = (b1.X - a0.X) * ux + (b1.Z - a0.Z) * uz;
        // Gap across at a given distance along a, linear between b's two ends.
        float Across(float along) { return d0 + (d1 - d0) * (along - s0) / (s1 - s0); }
        Point2 At(float along, float across) { return new Point2(a0.X + ux * along + nx * across, a0.Z + uz * along + nz * across); }
        // Needed before Across is first called, since a wall b with no extent along a would make
        // it divide by zero.
        if (Math.Abs(s1 - s0) < 0.001f) { return null; }
        // The overlap is clamped to wall a; in the example it is 0 to 10 with a gap of 3
        // everywhere.
        float start = Math.Max(0f, Math.Min(s0, s1)), end = Math.Min(aLength, Math.Max(s0, s1));
        // A gap at or below zero at either end means b lies on a's wrong side or crosses it.
        if (end - start < MinGapLength || Across(start) <= 0f || Across(end) <= 0f) { return null; }
        if (Across(start) >= MaxGap && Across(end) >= MaxGap) { return null; }
        float slope = (d1 - d0) / (s1 - s0);
        // Only one end can be too wide here; the overlap is shortened to where the gap equals
        // MaxGap. With gaps 8 and 2 over 10 units the slope is -0.6, so start moves by 2/0.6 ≈
        // 3.33.
        if (Across(start) >= MaxGap) { start += (Across(start) - MaxGap) / -slope; }
        else if (Across(end) >= MaxGap) { end -= (Across(end) - MaxGap) / slope; }
        if (end - start < MinGapLength || Math.Max(Across(start), Across(end)) < MinGap) { return null; }
        // In the example the result is (0,0.1), (10,0.1), (10,-3.1), (0,-3.1): the 3-unit gap plus
        // GapTuck into each wall.
        var fill = new List<Point2> { At(start, -GapTuck), At(end, -GapTuck), At(end, Across(end) + GapTuck), At(start, Across(start) + GapTuck) };
        if (SignedArea(fill) < 0f) { fill.Reverse(); }
        return fill;
    }
    /// <summary>
    /// True when a non-tunnel road segment has an end inside the outline, crosses an edge, or comes
    /// within half its width plus 0.5 of it; the search box grows by half the widest road so no
    /// such segment is missed.
    /// </summary>
    private static bool NearStreet(List<Point2> outline, List<Piece> pieces, List<Point2> positions, SegmentIndex index, float widest) {
        float minX = outline.Min(p => p.X), minZ = outline.Min(p => p.Z), maxX = outline.Max(p => p.X), maxZ = outline.Max(p => p.Z);
        foreach (var segment in index.Near(new Point2(minX, minZ), new Point2(maxX, maxZ), widest / 2f + .5f)) {
            var piece = pieces[segment.Piece];
            if (piece.Segments[segment.Index] == RoadStructure.Tunnel) { continue; }
            var a = positions[piece.Nodes[segment.Index]];
            var b = positions[piece.Nodes[segment.Index + 1]];
            float reach = piece.Width / 2f + .5f;
            if (Inside(outline, a) || Inside(outline, b)) { return true; }
            for (int i = 0; i < outline.Count; i++) {
                var c = outline[i];
                var d = outline[(i + 1) % outline.Count];
                if (Intersect(a, b, c, d, out _, out _) || DistanceToSegment(c, a, b, out _) < reach || DistanceToSegment(a, c, d, out _) < reach || DistanceToSegment(b, c, d, out _) < reach) {
                    return true;
                }
            }
        }
        return false;
    }
    /// <summary>
    /// Gathers the non-tunnel segments near the outline as (start, end, half width + 0.5) and
    /// passes them to Trim; with none, the same outline instance is returned.
    /// </summary>
    private static List<Point2> TrimToRoads(List<Point2> outline, List<Piece> pieces, List<Point2> positions, SegmentIndex index, float widest, float minimumArea) {
        float minX = outline.Min(p => p.X), minZ = outline.Min(p => p.Z), maxX = outline.Max(p => p.X), maxZ = outline.Max(p => p.Z);
        var near = index.Near(new Point2(minX, minZ), new Point2(maxX, maxZ), widest / 2f + .5f)
            .Where(s => pieces[s.Piece].Segments[s.Index] != RoadStructure.Tunnel)
            .Select(s => (positions[pieces[s.Piece].Nodes[s.Index]], positions[pieces[s.Piece].Nodes[s.Index + 1]], pieces[s.Piece].Width / 2f + .5f))
            .ToList();
        return near.Count == 0 ? outline : Trim(outline, near, minimumArea);
    }
    /// <summary>Pushes the parts of an outline that ride a road back past its kerb; null when too little or a self-crossing shape is left.</summary>
    internal static List<Point2> Trim(List<Point2> outline, List<(Point2 A, Point2 B, float Half)> near, float minimumArea) {
        // How far a point lies inside the deepest road band that reaches it; zero when outside all
        // of them.
        float Intrusion(Point2 p) { float worst = 0f; foreach (var w in near) { worst = Math.Max(worst, w.Half - DistanceToSegment(p, w.A, w.B, out _)); } return worst; }
        // Edges that enter a road are densified so the part inside can be moved on its own.
        var gone = new List<Point2>(outline.Count);
        bool riding = false;
        for (int i = 0; i < outline.Count; i++) {
            var a = outline[i]; var b = outline[(i + 1) % outline.Count];
            gone.Add(a);
            // A 5-unit edge with TrimSpacing 2 gets 3 steps, so points at 0, 1/3, 2/3 and 1 of it
            // are tested.
            float run = Distance(a, b); int steps = Math.Max(1, (int)Math.Ceiling(run / TrimSpacing));
            bool enters = false;
            for (int k = 0; k <= steps && !enters; k++) { enters = Intrusion(Lerp(a, b, k / (float)steps)) > 0f; }
            // Only interior points are added; the edge's end is added as the start of the next
            // edge.
            if (enters) { riding = true; for (int k = 1; k < steps; k++) { gone.Add(Lerp(a, b, k / (float)steps)); } }
        }
        // The untouched instance comes back, so callers can tell by reference that nothing
        // changed.
        if (!riding) { return outline; }
        // Each point inside a road is carried out past the road's edge, away from its centre line.
        var centre = new Point2(outline.Average(p => p.X), outline.Average(p => p.Z));
        const float Margin = 0.01f;
        // Up to four rounds, since moving a point out of one road band can put it into another.
        for (int round = 0; round < 4; round++) {
            bool moved = false;
            for (int i = 0; i < gone.Count; i++) {
                var p = gone[i]; float lost = 0f; var at = p;
                foreach (var w in near) {
                    float gap = w.Half - DistanceToSegment(p, w.A, w.B, out float along);
                    // Only a road that intrudes further than the deepest one so far is considered,
                    // so each point leaves by the worst intrusion.
                    if (gap <= lost + 1e-4f) { continue; }
                    var foot = Lerp(w.A, w.B, along);
                    float dx = p.X - foot.X, dz = p.Z - foot.Z, len = (float)Math.Sqrt(dx * dx + dz * dz);
                    if (len < 1e-3f) {
                        // On the centre line itself: push toward the side the outline's centre lies on.
                        float rx = w.B.X - w.A.X, rz = w.B.Z - w.A.Z;
                        // The sign of the cross product puts the outline's centre on one side of
                        // the road direction; the point is pushed to that side.
                        int side = rx * (centre.Z - w.A.Z) - rz * (centre.X - w.A.X) >= 0f ? 1 : -1;
                        float span = (float)Math.Sqrt(rx * rx + rz * rz);
                        // A zero-length road segment gives no direction to push along, so the
                        // outline is given up.
                        if (span < 1e-3f) { return null; }
                        dx = -rz / span * side; dz = rx / span * side; len = 1f;
                    }
                    lost = gap;
                    // The new position is just outside that road's edge, on the perpendicular from
                    // the nearest point of its centre line.
                    at = new Point2(foot.X + dx / len * (w.Half + Margin), foot.Z + dz / len * (w.Half + Margin));
                }
                if (lost > 0f) { gone[i] = at; moved = true; }
            }
            if (!moved) { break; }
        }
        // Drop points that duplicate a neighbour or lie on a straight line through their neighbours.
        int n = 0;
        // n is not advanced after a removal, so the point that moves into slot n is tested too;
        // the loop never takes the shape below three points.
        while (n < gone.Count && gone.Count > 3) {
            var a = gone[(n + gone.Count - 1) % gone.Count];
            var b = gone[(n + 1) % gone.Count];
            float span = Distance(a, b);
            if (Distance(a, gone[n]) < RoadSink || (span > RoadSink && Math.Abs(Polygon.Turn(a, gone[n], b)) / span < RoadSink)) { gone.RemoveAt(n); } else { n++; }
        }
        if (gone.Count < 3) { return null; }
        // What is left must keep at least a fifth of the original area and the given minimum; a
        // left shape with negative area fails this as well.
        if (SignedArea(gone) < Math.Max(minimumArea, WalkwaySimplify * SignedArea(outline))) { return null; }
        // Each pair of non-adjacent edges is tested for a crossing; the first and last edges meet
        // at the ring's closing point, so that pair is skipped.
        for (int i = 0; i < gone.Count; i++) { for (int j = i + 2; j < gone.Count; j++) {
            if (i == 0 && j == gone.Count - 1) { continue; }
            if (Intersect(gone[i], gone[(i + 1) % gone.Count], gone[j], gone[(j + 1) % gone.Count], out _, out _)) { return null; }
        } }
        return gone;
    }
    /// <summary>
    /// Stricter than NearStreet: tolerance is half the road width minus 1, and distances count only
    /// when that is positive, so on narrow roads only real crossings and road ends inside the
    /// outline count.
    /// </summary>
    private static bool OverlapsRoad(List<Point2> outline, List<Piece> pieces, List<Point2> positions, SegmentIndex index, float widest) {
        float minX = outline.Min(p => p.X), minZ = outline.Min(p => p.Z), maxX = outline.Max(p => p.X), maxZ = outline.Max(p => p.Z);
        foreach (var segment in index.Near(new Point2(minX, minZ), new Point2(maxX, maxZ), widest / 2f + 1f)) {
            var piece = pieces[segment.Piece];
            if (piece.Segments[segment.Index] == RoadStructure.Tunnel) { continue; }
            var a = positions[piece.Nodes[segment.Index]];
            var b = positions[piece.Nodes[segment.Index + 1]];
            float ownWidth = piece.Width / 2f - 1f;
            if (Inside(outline, a) || Inside(outline, b)) { return true; }
            for (int i = 0; i < outline.Count; i++) {
                var c = outline[i];
                var d = outline[(i + 1) % outline.Count];
                if (Intersect(a, b, c, d, out _, out _)) { return true; }
                if (ownWidth > 0 && (DistanceToSegment(c, a, b, out _) < ownWidth || DistanceToSegment(a, c, d, out _) < ownWidth || DistanceToSegment(b, c, d, out _) < ownWidth)) {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Lines urban streets with generated buildings where nothing is mapped; runs once per arena.
    /// </summary>
    public static int FillFrontage(ArenaData arena) {
        // Throws on a null arena.
        if (arena == null) { throw new ArgumentNullException(nameof(arena)); }
        // The quality entry is written whether or not lots were placed, so a second call always
        // returns 0.
        if (arena.Quality.ContainsKey("frontage_filled")) { return 0; }
        // A zero or negative world scale is treated as 1 so sizes below stay finite.
        float scale = arena.WorldScale > 0f ? arena.WorldScale : 1f;
        int added = 0;
        // Frontage is only added when the arena counts as urban by street density.
        if (StreetDensity(arena) >= UrbanStreetDensity) { added = AddFrontage(arena, scale); }
        arena.Quality["frontage_filled"] = added;
        return added;
    }
    /// <summary>Km of road per km² of arena.</summary>
    public static float StreetDensity(ArenaData arena) {
        // Lengths and area are divided by the scale to get metres; only X and Z are used, so
        // slopes do not add length.
        float scale = arena.WorldScale > 0f ? arena.WorldScale : 1f;
        double metres = 0d;
        foreach (var road in arena.Roads) {
            for (int i = 0; i + 1 < road.Points.Count; i++) {
                metres += Math.Sqrt(Sq(road.Points[i + 1].X - road.Points[i].X) + Sq(road.Points[i + 1].Z - road.Points[i].Z)) / scale;
            }
        }
        // Box area in km²: a 2000 × 2000 m box is 4, so 48 km of road gives 12 and just counts as
        // urban.
        double area = (arena.MaxX - arena.MinX) * (arena.MaxZ - arena.MinZ) / (scale * scale) / 1e6;
        return area > 0d ? (float)(metres / 1000d / area) : 0f;
    }
    /// <summary>
    /// Walks both sides of each urban road, proposing a rectangular lot at each cursor position; a
    /// lot that passes Thin, StreetBehind and Fits is added as a residential building and the
    /// cursor jumps past it, otherwise it moves 2 units and tries again.
    /// </summary>
    private static int AddFrontage(ArenaData arena, float scale) {
        // Every road segment of every road, flattened into one list; segmentRoad maps each back to
        // its road.
        var segments = new List<(Point2 A, Point2 B, float Half)>();
        var segmentRoad = new List<int>();
        for (int r = 0; r < arena.Roads.Count; r++) {
            var road = arena.Roads[r];
            for (int i = 0; i + 1 < road.Points.Count; i++) {
                segments.Add((new Point2(road.Points[i].X, road.Points[i].Z), new Point2(road.Points[i + 1].X, road.Points[i + 1].Z), road.Width / 2f));
                segmentRoad.Add(r);
            }
        }
        bool[] urban = arena.Roads.Select(road => FrontageKinds.Contains(road.Kind)).ToArray();
        // Grid cells of 30 units, scaled, shared by all grids built here.
        float cell = 30f * scale, setback = Setback * scale;
        var streetGrid = Grid(segments.Select((s, i) => (Box(new[] { s.A, s.B }, s.Half), i)), cell);
        // Mapped buildings are registered by their boxes grown by MappedClearance, so a lot's
        // cells find every building that could be too close.
        var mappedGrid = Grid(arena.Buildings.Select((b, i) => (Box(b.Footprint, MappedClearance * scale), i)), cell);
        // Centres and areas are taken before any lot is added, so generated lots never count
        // toward Thin; placed lots are tracked apart.
        var mapped = arena.Buildings.Select(building => new Point2(building.Footprint.Average(p => p.X), building.Footprint.Average(p => p.Z))).ToList();
        var mappedGrid2 = Grid(mapped.Select((c, i) => (Box(new[] { c }, 0f), i)), cell);
        var mappedArea = arena.Buildings.Select(b => Math.Abs(SignedArea(b.Footprint as List<Point2> ?? b.Footprint.ToList()))).ToList();
        var areas = arena.Areas.Select(a => (Box: Box(a.Outline, 0f), Outline: (IReadOnlyList<Point2>)a.Outline)).ToList();
        var placed = new List<List<Point2>>();
        var placedGrid = new Dictionary<(int, int), List<int>>();
        // Levels of mapped non-infill buildings, sorted for the median.
        var mappedLevels = arena.Buildings.Where(b => b.Levels > 0f && b.Kind != BuildingKind.Infill).Select(b => b.Levels).OrderBy(l => l).ToList();
        // The median is index count >> 1, the upper middle for even counts, clamped to 3..8:
        // levels 2, 3, 4, 5, 6, 9 give 5.
        float typical = mappedLevels.Count >= 5 ? Math.Max(3f, Math.Min(8f, mappedLevels[mappedLevels.Count >> 1])) : DefaultFillLevels;
        // Fits refuses any lot with a tested point whose terrain sample is at or below this
        // height.
        float sea = (1f - arena.BaseElevation) * scale;
        for (int road = 0; road < arena.Roads.Count; road++) {
            var r = arena.Roads[road];
            if (!FrontageKinds.Contains(r.Kind) || placed.Count >= MostFills) { continue; }
            var line = r.Points.Select(p => new Point2(p.X, p.Z)).ToList();
            var at = new float[line.Count];
            // Cumulative distance along the road to each point, used by PointAlong.
            for (int k = 1; k < line.Count; k++) { at[k] = at[k - 1] + Distance(line[k - 1], line[k]); }
            float length = at[line.Count - 1];
            foreach (int side in new[] { 1, -1 }) {
                // Each side starts one setback in from the road's start.
                float cursor = setback;
                while (placed.Count < MostFills) {
                    // The seed depends on the road's end points, side and cursor, so the same road
                    // gives the same lots on every run.
                    int seed = FillSeed(line[0], line[line.Count - 1], side, cursor);
                    // Two seeds give frontage 11..16 and depth 12..16 metres, scaled.
                    float frontage = Lerp(FrontageMin, FrontageMax, Unit(seed)) * scale;
                    float depth = Lerp(DepthMin, DepthMax, Unit(seed * 31 + 7)) * scale;
                    // The lot must end a setback before the road does.
                    if (cursor + frontage > length - setback) { break; }
                    var start = PointAlong(line, at, cursor);
                    var end = PointAlong(line, at, cursor + frontage);
                    float advance = frontage + FrontageGap * scale;
                    // Lots are only placed where both ends lie on surface segments; a bridge or
                    // tunnel is stepped over whole.
                    if (r.Segments[start.Node] != RoadStructure.Surface || r.Segments[end.Node] != RoadStructure.Surface) { cursor += advance; continue; }
                    float run = Distance(start.P, end.P);
                    var ahead = new Point2((end.P.X - start.P.X) / run, (end.P.Z - start.P.Z) / run);
                    // Perpendicular to the road run; side 1 and side -1 give the two opposite
                    // sides.
                    var normal = new Point2(-ahead.Z * side, ahead.X * side);
                    Point2 Off(Point2 p, float up) { return new Point2(p.X + normal.X * up, p.Z + normal.Z * up); }
                    // The front edge sits half the road width plus the setback from the centre
                    // line: for width 10 and setback 2, at 7, with the back edge at 7 + depth.
                    float landward = r.Width / 2f + setback;
                    var lot = new List<Point2> { Off(start.P, landward), Off(end.P, landward), Off(end.P, landward + depth), Off(start.P, landward + depth) };
                    if (SignedArea(lot) < 0f) { lot.Reverse(); }
                    // Midpoint of the back edge, where StreetBehind looks for a street behind the
                    // block.
                    var mid = Off(new Point2((start.P.X + end.P.X) / 2f, (start.P.Z + end.P.Z) / 2f), landward + depth);
                    // The three tests run in that order and stop at the first failure, so the
                    // costlier Fits runs only for lots that pass the other two.
                    if (Thin(lot, mapped, mappedArea, mappedGrid2, cell, MappedNeighbourhood * scale)
                        && StreetBehind(mid, road, segments, segmentRoad, urban, streetGrid, cell, BlockDepth * scale)
                        && Fits(arena, lot, segments, streetGrid, mappedGrid, areas, placed, placedGrid, cell, sea, setback)) {
                        // seed is positive, so seed % 3 is 0..2 and levels range over typical - 1
                        // to typical + 1, never below 2.
                        float levels = Math.Max(2f, typical + (seed % 3) - 1);
                        // 3.2 per level plus 1 for the roof; 5 levels give 17 m before scaling.
                        float height = (levels * 3.2f + 1f) * scale;
                        float b = lot.Min(p => arena.Terrain.Sample(p.X, p.Z)) - 0.5f, t = lot.Max(p => arena.Terrain.Sample(p.X, p.Z)) + height;
                        arena.Buildings.Add(new ArenaBuilding(b, t, lot, levels, seed, BuildingKind.Residential));
                        // The grid stores placed.Count before the lot is added, which is the index
                        // the lot gets.
                        foreach (var cellKey in Cells(Box(lot, 0f), cell)) { if (!placedGrid.TryGetValue(cellKey, out var v)) { v = placedGrid[cellKey] = new List<int>(); } v.Add(placed.Count); }
                        placed.Add(lot); cursor += advance;
                    } else { cursor += 2f * scale; }
                }
            }
        }
        return placed.Count;
    }
    /// <summary>
    /// Tests a lot against the arena edge, sea level, mapped buildings, streets, lots already
    /// placed and mapped areas; any failure refuses it.
    /// </summary>
    private static bool Fits(ArenaData arena, List<Point2> lot, List<(Point2 A, Point2 B, float Half)> streets, Dictionary<(int, int), List<int>> streetGrid,
        Dictionary<(int, int), List<int>> mapped, List<((float, float, float, float) Box, IReadOnlyList<Point2> Outline)> areas,
        List<List<Point2>> placed, Dictionary<(int, int), List<int>> placedGrid, float cell, float sea, float setback) {
        // Uses WorldScale as stored, not the fallback scale of the caller.
        float margin = Setback * arena.WorldScale;
        if (lot.Any(p => p.X < arena.MinX + margin || p.X > arena.MaxX - margin || p.Z < arena.MinZ + margin || p.Z > arena.MaxZ - margin)) { return false; }
        var mid = new Point2(lot.Average(p => p.X), lot.Average(p => p.Z));
        var points = new List<Point2>(lot) { mid };
        // The test points are the four corners, the centre and the four edge midpoints.
        for (int i = 0; i < lot.Count; i++) { points.Add(new Point2((lot[i].X + lot[(i + 1) % lot.Count].X) / 2f, (lot[i].Z + lot[(i + 1) % lot.Count].Z) / 2f)); }
        if (points.Any(p => arena.Terrain.Sample(p.X, p.Z) <= sea)) { return false; }
        var box = Box(lot, 0f);
        foreach (var key in Cells(box, cell)) {
            if (mapped.TryGetValue(key, out var near)) foreach (var i in near) {
                var a = Box(arena.Buildings[i].Footprint, 0f); float gap = MappedClearance * arena.WorldScale;
                // Only the lot's centre is tested against mapped building boxes grown by
                // MappedClearance.
                if (mid.X > a.Item1 - gap && mid.X < a.Item3 + gap && mid.Z > a.Item2 - gap && mid.Z < a.Item4 + gap) { return false; }
            }
            if (streetGrid.TryGetValue(key, out var wayNear)) foreach (var i in wayNear) {
                // For a road of half width 5 and setback 2, every test point must be at least 6.5
                // from the centre line.
                var w = streets[i]; if (points.Any(p => DistanceToSegment(p, w.A, w.B, out _) < w.Half + setback * 0.75f)) { return false; }
            }
            // Lots are convex quads, so the separating-axis test in ConvexOverlap suffices.
            if (placedGrid.TryGetValue(key, out var near2)) foreach (var i in near2) { if (ConvexOverlap(lot, placed[i])) { return false; } }
        }
        // The cheap box test runs first; only overlapping area boxes get the point-in-polygon
        // tests.
        foreach (var (areaBox, outline) in areas) if (box.Item3 > areaBox.Item1 && box.Item1 < areaBox.Item3 && box.Item4 > areaBox.Item2 && box.Item2 < areaBox.Item4) {
            // A lot may not reach into a mapped area, nor an area into the lot.
            if (points.Any(p => Inside(outline, p)) || outline.Any(p => Inside(lot, p))) { return false; }
        }
        return true;
    }
    /// <summary>Whether the lot stands where mapped buildings are sparse: fewer than eight centres and less than the covered share within the radius.</summary>
    private static bool Thin(List<Point2> lot, List<Point2> centres, List<float> areas, Dictionary<(int, int), List<int>> grid, float cell, float radius) {
        // Counts mapped building centres within the radius of the lot's centre and sums their
        // footprints; it fails at the eighth centre or once the footprints cover the share of the
        // circle.
        var centre = new Point2(lot.Average(p => p.X), lot.Average(p => p.Z));
        int near = 0; float overshoot = 0f;
        // For a radius of 100 that is 0.12 × π × 10 000, about 3770 units².
        float reach = MappedCover * (float)Math.PI * radius * radius;
        foreach (var key in Cells((centre.X - radius, centre.Z - radius, centre.X + radius, centre.Z + radius), cell))
            if (grid.TryGetValue(key, out var found)) foreach (var i in found) if (Sq(centres[i].X - centre.X) + Sq(centres[i].Z - centre.Z) <= radius * radius)
                if (++near >= MappedNeighbours || (overshoot += areas[i]) >= reach) { return false; }
        return true;
    }
    /// <summary>Whether another urban road runs within reach behind the lot.</summary>
    private static bool StreetBehind(Point2 back, int road, List<(Point2 A, Point2 B, float Half)> streets, List<int> streetRoad, bool[] urban,
        Dictionary<(int, int), List<int>> grid, float cell, float reach) {
        // True when a segment of a different urban road comes within reach of the back point,
        // measured to its centre line.
        foreach (var key in Cells((back.X - reach, back.Z - reach, back.X + reach, back.Z + reach), cell)) {
            if (!grid.TryGetValue(key, out var near)) { continue; }
            foreach (int i in near) {
                if (streetRoad[i] != road && urban[streetRoad[i]] && DistanceToSegment(back, streets[i].A, streets[i].B, out _) < reach) { return true; }
            }
        }
        return false;
    }
    /// <summary>
    /// Finds the segment holding a distance along the line and the point on it. With at = [0, 10,
    /// 25], 12 misses, BinarySearch gives ~2, so segment 1 at t = 2/15; an exact hit of 10 gives
    /// segment 1 at t = 0, and 25 is clamped to segment 1 at t = 1.
    /// </summary>
    private static (Point2 P, int Node) PointAlong(List<Point2> line, float[] at, float distance) {
        int a = Array.BinarySearch(at, distance); if (a < 0) { a = ~a - 1; }
        a = Math.Max(0, Math.Min(line.Count - 2, a)); float span = at[a + 1] - at[a], t = span > 0f ? (distance - at[a]) / span : 0f;
        return (new Point2(line[a].X + (line[a + 1].X - line[a].X) * t, line[a].Z + (line[a + 1].Z - line[a].Z) * t), a);
    }
    /// <summary>
    /// Separating-axis test over the edge normals of both polygons; shapes that only touch, within
    /// 1e-3, count as apart. Correct for convex polygons.
    /// </summary>
    private static bool ConvexOverlap(List<Point2> a, List<Point2> b) {
        foreach (var poly in new[] { a, b }) for (int i = 0; i < poly.Count; i++) {
            var u = poly[i]; var p = poly[(i + 1) % poly.Count]; var axis = new Point2(p.Z - u.Z, u.X - p.X);
            float AMin = float.MaxValue, AMax = float.MinValue, BMin = float.MaxValue, BMax = float.MinValue;
            foreach (var q in a) { float d = q.X * axis.X + q.Z * axis.Z; AMin = Math.Min(AMin, d); AMax = Math.Max(AMax, d); }
            foreach (var q in b) { float d = q.X * axis.X + q.Z * axis.Z; BMin = Math.Min(BMin, d); BMax = Math.Max(BMax, d); }
            if (AMax <= BMin + 1e-3f || BMax <= AMin + 1e-3f) { return false; }
        }
        return true;
    }
    /// <summary>
    /// Box as (minX, minZ, maxX, maxZ), grown by the same amount on every side.
    /// </summary>
    private static (float, float, float, float) Box(IReadOnlyList<Point2> points, float grow) { return (points.Min(p => p.X) - grow, points.Min(p => p.Z) - grow, points.Max(p => p.X) + grow, points.Max(p => p.Z) + grow); }
    /// <summary>
    /// Yields every cell key the box covers, ends included; Floor keeps negative coordinates in the
    /// right cell. A box from 25 to 65 with cell 30 gives x keys 0, 1 and 2.
    /// </summary>
    private static IEnumerable<(int, int)> Cells((float, float, float, float) box, float cell) {
        for (int x = (int)Math.Floor(box.Item1 / cell); x <= (int)Math.Floor(box.Item3 / cell); x++) for (int z = (int)Math.Floor(box.Item2 / cell); z <= (int)Math.Floor(box.Item4 / cell); z++) { yield return (x, z); }
    }
    /// <summary>
    /// Registers each item in every cell its box covers, so an item can appear in several lists.
    /// </summary>
    private static Dictionary<(int, int), List<int>> Grid(IEnumerable<((float, float, float, float) Box, int)> items, float cell) {
        var grid = new Dictionary<(int, int), List<int>>();
        foreach (var (b, i) in items) foreach (var key in Cells(b, cell)) { if (!grid.TryGetValue(key, out var l)) { l = grid[key] = new List<int>(); } l.Add(i); }
        return grid;
    }
    /// <summary>
    /// Coordinates are rounded to tenths before hashing, so tiny float differences still give the
    /// same seed; overflow wraps under unchecked, and the result is made non-negative and odd.
    /// </summary>
    private static int FillSeed(Point2 a, Point2 b, int side, float along) {
        unchecked {
            int seed = 17;
            foreach (float f in new[] { a.X, a.Z, b.X, b.Z, along }) { seed = seed * 31 + (int)Math.Round(f * 10f); }
            seed = seed * 31 + side;
            return (seed & int.MaxValue) | 1;
        }
    }
    /// <summary>A deterministic float in [0, 1) from a seed.</summary>
    private static float Unit(int seed) { return ((uint)unchecked(seed * (int)0x9E3779B1) >> 8) / (float)(1 << 24); }
    /// <summary>Linear interpolation between <paramref name="a"/> and <paramref name="b"/>.</summary>
    private static float Lerp(float a, float b, float t) { return a + (b - a) * t; }

    /// <summary>Length of the segments of one structure kind.</summary>
    private static float SegmentLength(List<Piece> pieces, List<Point2> positions, RoadStructure structure) {
        // Sums segment lengths whose structure matches; Segments[i] is read as the segment from
        // Nodes[i] to Nodes[i + 1].
        return pieces.Sum(p => Enumerable.Range(0, p.Segments.Count).Where(i => p.Segments[i] == structure).Sum(i => Distance(positions[p.Nodes[i]], positions[p.Nodes[i + 1]])));
    }
    /// <summary>
    /// Whole-box Liang–Barsky test; true only when a part of positive length lies inside, with the
    /// entry and exit parameters in t0 and t1.
    /// </summary>
    private static bool Clip(Point2 a, Point2 b, float minX, float minZ, float maxX, float maxZ, out float t0, out float t1) {
        t0 = 0f; t1 = 1f; float dx = b.X - a.X, dz = b.Z - a.Z;
        float[] p = { -dx, dx, -dz, dz }; float[] q = { a.X - minX, maxX - a.X, a.Z - minZ, maxZ - a.Z };
        for (int k = 0; k < 4; k++) {
            if (Math.Abs(p[k]) < 1e-9f) { if (q[k] < 0) { return false; } continue; }
            float t = q[k] / p[k];
            if (p[k] < 0) { t0 = Math.Max(t0, t); } else { t1 = Math.Min(t1, t); }
            if (t0 > t1) { return false; }
        }
        return t1 - t0 > 1e-6f;
    }
    /// <summary>Segment–segment intersection with the parameters along each.</summary>
    private static bool Intersect(Point2 a, Point2 b, Point2 c, Point2 d, out float s, out float t) {
        // Parallel or collinear segments report no crossing; otherwise s and t are the crossing's
        // parameters along a→b and c→d, with the end points counted as on the segments.
        s = t = 0f; float ax = b.X - a.X, az = b.Z - a.Z, bx = d.X - c.X, bz = d.Z - c.Z;
        float cross = ax * bz - az * bx;
        if (Math.Abs(cross) < 1e-9f) { return false; }
        float dx = c.X - a.X, dz = c.Z - a.Z;
        s = (dx * bz - dz * bx) / cross; t = (dx * az - dz * ax) / cross;
        return s >= 0f && s <= 1f && t >= 0f && t <= 1f;
    }
    /// <summary>
    /// t is the projection clamped to 0..1, and a segment shorter than about 3e-5 is treated as its
    /// start point.
    /// </summary>
    private static float DistanceToSegment(Point2 p, Point2 a, Point2 b, out float t) {
        float dx = b.X - a.X, dz = b.Z - a.Z, lensq = dx * dx + dz * dz;
        t = lensq < 1e-9f ? 0f : Math.Max(0f, Math.Min(1f, ((p.X - a.X) * dx + (p.Z - a.Z) * dz) / lensq));
        return Distance(p, new Point2(a.X + dx * t, a.Z + dz * t));
    }
    /// <summary>
    /// Even-odd ray cast toward +X; a point exactly on an edge can come out either way.
    /// </summary>
    private static bool Inside(List<Point2> polygon, Point2 point) {
        bool inside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++) {
            if ((polygon[i].Z > point.Z) != (polygon[j].Z > point.Z)
                && point.X < (polygon[j].X - polygon[i].X) * (point.Z - polygon[i].Z) / (polygon[j].Z - polygon[i].Z) + polygon[i].X) { inside = !inside; }
        }
        return inside;
    }
    /// <summary>
    /// Shoelace sum; the sign gives the winding, which the builders use to make outlines positive.
    /// </summary>
    private static float SignedArea(List<Point2> polygon) {
        float sum = 0f;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++) { sum += polygon[j].X * polygon[i].Z - polygon[i].X * polygon[j].Z; }
        return sum / 2f;
    }
    /// <summary>
    /// Straight-line distance in the X/Z plane.
    /// </summary>
    private static float Distance(Point2 a, Point2 b) { return (float)Math.Sqrt(Sq(a.X - b.X) + Sq(a.Z - b.Z)); }
    private static float Sq(float value) { return value * value; }
    private static Point2 Lerp(Point2 a, Point2 b, float t) { return new Point2(a.X + (b.X - a.X) * t, a.Z + (b.Z - a.Z) * t); }

    /// <summary>Builds the road graph from the largest connected network and picks objective and spawn nodes.</summary>
    private static void BuildGraph(ArenaData arena, List<Piece> pieces, List<Point2> positions, float[] heights, SortedDictionary<string, float> quality) {
        // Links consecutive nodes of every piece into an undirected adjacency, keeps the largest
        // connected component, renumbers its nodes in id order and builds a RoadGraph with an edge
        // each way per link. It then records graph metrics in quality and picks objective and
        // spawn nodes.
        var links = new Dictionary<int, HashSet<int>>();
        var layer = new Dictionary<int, int>();
        foreach (var piece in pieces) {
            for (int k = 0; k < piece.Nodes.Count; k++) {
                int node = piece.Nodes[k];
                if (!links.ContainsKey(node)) { links[node] = new HashSet<int>(); }
                bool surface = piece.Tagged == RoadStructure.Surface;
                // Once a surface piece has set a node to layer 0 it stays 0; otherwise the most
                // recent bridge or tunnel piece through the node sets its layer.
                layer[node] = layer.TryGetValue(node, out int known) && known == 0 ? 0 : surface ? 0 : piece.Layer;
                // A node repeated right after itself makes no link to itself.
                if (k > 0 && piece.Nodes[k - 1] != node) { links[node].Add(piece.Nodes[k - 1]); links[piece.Nodes[k - 1]].Add(node); }
            }
        }
        var component = new Dictionary<int, int>();
        var sizes = new List<int>();
        // Nodes are visited in id order, so component numbers come out the same on every run.
        foreach (int start in links.Keys.OrderBy(n => n)) {
            if (component.ContainsKey(start)) { continue; }
            int id = sizes.Count;
            var stack = new Stack<int>();
            stack.Push(start);
            component[start] = id;
            int size = 0;
            while (stack.Count > 0) {
                size++;
                // Depth-first flood fill; a node is marked when pushed, so each is counted once
                // when popped.
                foreach (int next in links[stack.Pop()]) { if (!component.ContainsKey(next)) { component[next] = id; stack.Push(next); } }
            }
            sizes.Add(size);
        }
        // IndexOf returns the first component of the largest size; with no nodes at all, Max
        // throws.
        int keep = sizes.IndexOf(sizes.Max());
        var kept = links.Keys.Where(n => component[n] == keep).OrderBy(n => n).ToList();
        var remap = new Dictionary<int, int>();
        for (int i = 0; i < kept.Count; i++) { remap[kept[i]] = i; }
        var nodes = kept.Select(n => new Cyviro.Core.RoadNode(positions[n].X, positions[n].Z, heights[n], layer[n])).ToArray();
        var edges = new List<Cyviro.Core.RoadEdge>();
        foreach (int node in kept) {
            foreach (int other in links[node].OrderBy(n => n)) {
                // Edge length includes the height difference, so a sloped street is longer than
                // its plan length.
                float length = (float)Math.Sqrt(Math.Pow(positions[other].X - positions[node].X, 2d) + Math.Pow(heights[other] - heights[node], 2d) + Math.Pow(positions[other].Z - positions[node].Z, 2d));
                // Links are stored both ways, so each one gives an edge from each end; lengths
                // never fall below 0.01.
                edges.Add(new Cyviro.Core.RoadEdge(remap[node], remap[other], Math.Max(0.01f, length)));
            }
        }
        var graph = new Cyviro.Core.RoadGraph(nodes, edges);
        arena.Graph = graph;
        quality["graph_nodes"] = nodes.Length;
        quality["graph_edges"] = edges.Count;
        quality["component_share"] = (float)kept.Count / links.Count;
        // Degree is the count that RoadGraph.Outgoing gives for each node.
        int[] degree = Enumerable.Range(0, nodes.Length).Select(i => graph.Outgoing(i).Count).ToArray();
        quality["intersections"] = degree.Count(d => d >= 3);
        // Dead ends over all nodes whose degree is not 2: 10 dead ends and 30 junctions give 0.25.
        quality["dead_end_ratio"] = (float)degree.Count(d => d == 1) / Math.Max(1, degree.Count(d => d != 2));
        quality["relief_m"] = nodes.Length == 0 ? 0f : nodes.Max(n => n.Height) - nodes.Min(n => n.Height);
        // Objectives are junctions of three or more links at ground level, kept
        // ObjectiveEdgeMargin inside the box.
        arena.ObjectiveNodes = Enumerable.Range(0, nodes.Length).Where(i => degree[i] >= 3 && nodes[i].Layer == 0
            && nodes[i].X > arena.MinX + ObjectiveEdgeMargin && nodes[i].X < arena.MaxX - ObjectiveEdgeMargin
            && nodes[i].Z > arena.MinZ + ObjectiveEdgeMargin && nodes[i].Z < arena.MaxZ - ObjectiveEdgeMargin).ToArray();
        var objectives = arena.ObjectiveNodes;
        var spawns = new List<int>();
        if (objectives.Length != 0) {
            // The first spawn is the objective nearest the centre; each next one is the farthest from those chosen.
            float cx = (arena.MinX + arena.MaxX) / 2f, cz = (arena.MinZ + arena.MaxZ) / 2f;
            // Squared distances suffice for ordering; ties go to the lower node index.
            spawns.Add(objectives.OrderBy(i => Sq(nodes[i].X - cx) + Sq(nodes[i].Z - cz)).ThenBy(i => i).First());
            while (spawns.Count < Math.Min(SpawnCount, objectives.Length)) {
                // Each next spawn maximises its squared distance to the nearest spawn already
                // chosen, up to SpawnCount or the number of objectives.
                spawns.Add(objectives.Where(i => !spawns.Contains(i))
                    .OrderByDescending(i => spawns.Min(s => Sq(nodes[i].X - nodes[s].X) + Sq(nodes[i].Z - nodes[s].Z)))
                    .ThenBy(i => i).First());
            }
        }
        arena.SpawnNodes = spawns.ToArray();
    }
    /// <summary>Blends the ground onto the roads with graded shoulders and opens holes where tunnels run too close under it.</summary>
    private static HeightField ShapeGround(HeightField ground, List<Piece> pieces, List<Point2> positions, float[] heights, SegmentIndex index, float widest, out int holeCount) {
        // Two passes over a cloned copy of the heights: first each grid point is blended toward
        // the road height of its strongest surface or portal segment; then cells over tunnels
        // whose lowest corner lies too near the tunnel roof become holes. The input field is left
        // unchanged.
        int columns = ground.Columns, rows = ground.Rows;
        var shaped = (float[])ground.Heights.Clone();
        for (int row = 0; row < rows; row++) {
            for (int column = 0; column < columns; column++) {
                var point = new Point2(ground.X(column), ground.Z(row));
                float weight = 0f, target = 0f, nearest = float.PositiveInfinity;
                int lowest = int.MaxValue;
                float original = ground.Heights[row * columns + column];
                // The search margin covers the widest road plus the widest shoulder, so no segment
                // that can reach the point is missed.
                foreach (var segment in index.Near(point, point, widest / 2f + MaxShoulder)) {
                    var piece = pieces[segment.Piece];
                    var structure = piece.Segments[segment.Index];
                    int a = piece.Nodes[segment.Index], b = piece.Nodes[segment.Index + 1];
                    float distance = DistanceToSegment(point, positions[a], positions[b], out float t);
                    float half = piece.Width / 2f;
                    // The road height at the foot point, interpolated along the segment and
                    // lowered by RoadSink.
                    float road = heights[a] + (heights[b] - heights[a]) * t - RoadSink;
                    // && binds tighter than ||: a segment counts when it is surface, or when it is
                    // near a portal and the ground is within PortalStep of the road.
                    if (structure == RoadStructure.Surface || NearPortal(piece, segment.Index, point, positions) && !(Math.Abs(original - road) > PortalStep)) {
                        // Ground 3 above the road asks for a 6-unit shoulder; the result stays
                        // between Shoulder and MaxShoulder.
                        float shoulder = Math.Max(Shoulder, Math.Min(MaxShoulder, Math.Abs(original - road) / BankSlope));
                        if (distance >= half + shoulder) { continue; }
                        // Weight is 1 on the carriageway and falls linearly to 0 at the shoulder's
                        // edge; with shoulder 6, a point 3 beyond the edge gets 0.5.
                        float blend = distance <= half ? 1f : 1f - (distance - half) / shoulder;
                        bool tie = Math.Abs(blend - weight) <= 1e-4f;
                        // A stronger weight wins; on a tie the lower layer wins, then the nearer
                        // segment, so a surface road beats a bridge passing above it.
                        if (blend > weight + 1e-4f || tie && (piece.Layer < lowest || piece.Layer == lowest && distance < nearest)) {
                            weight = blend; target = road; nearest = distance; lowest = piece.Layer;
                        }
                    }
                }
                int at = row * columns + column;
                // The height moves toward the road height by the weight; each point is visited
                // once, so shaped still holds the original here.
                if (weight > 0f) { shaped[at] += (target - shaped[at]) * weight; }
            }
        }
        // Holes are per cell, one fewer than the points on each axis.
        var holes = new bool[(columns - 1) * (rows - 1)];
        holeCount = 0;
        for (int row = 0; row + 1 < rows; row++) {
            for (int column = 0; column + 1 < columns; column++) {
                // The lowest of the cell's four shaped corners.
                float floor = Math.Min(Math.Min(shaped[row * columns + column], shaped[row * columns + column + 1]),
                    Math.Min(shaped[(row + 1) * columns + column], shaped[(row + 1) * columns + column + 1]));
                var centre = new Point2(ground.X(column) + ground.CellSize / 2f, ground.Z(row) + ground.CellSize / 2f);
                foreach (var segment in index.Near(centre, centre, widest / 2f + MouthReach)) {
                    var piece = pieces[segment.Piece];
                    if (piece.Segments[segment.Index] != RoadStructure.Tunnel) { continue; }
                    int a = piece.Nodes[segment.Index], b = piece.Nodes[segment.Index + 1];
                    if (DistanceToSegment(centre, positions[a], positions[b], out float t) < piece.Width / 2f + MouthReach
                        && floor < heights[a] + (heights[b] - heights[a]) * t + TunnelRoof) {
                        holes[row * (columns - 1) + column] = true;
                        holeCount++;
                        // One qualifying tunnel is enough, so a cell is counted once.
                        break;
                    }
                }
            }
        }
        return new HeightField(ground.OriginX, ground.OriginZ, ground.CellSize, columns, rows, shaped, holes);
    }
    /// <summary>Chamfers an outline at the junction corners it stands in; null when too little is left.</summary>
    private static List<Point2> Shave(List<Point2> outline, List<Corner> corners, float minimumArea) {
        // For each junction corner whose box overlaps the outline and whose wedge holds its
        // centroid, cuts the outline along the chamfer line, keeping the side away from the
        // junction; the cut applies only when all points to be removed lie within the corner's
        // reach. Null when the remainder is under the minimum or a quarter of the original.
        if (corners == null || corners.Count == 0) { return outline; }
        float minX = outline.Min(p => p.X), minZ = outline.Min(p => p.Z), maxX = outline.Max(p => p.X), maxZ = outline.Max(p => p.Z);
        var centre = new Point2(outline.Average(p => p.X), outline.Average(p => p.Z));
        var shaved = outline;
        foreach (var corner in corners) {
            // The centroid must lie inside the corner wedge, so a building beside only one arm is
            // left whole.
            if (corner.MinX > maxX || corner.MaxX < minX || corner.MinZ > maxZ || corner.MaxZ < minZ || !corner.InWedge(centre)) { continue; }
            // Skipped when nothing lies on the junction side of the line, or when some point on
            // that side lies beyond the reach, which means the building runs past the corner.
            if (shaved.All(p => corner.Short(p) <= 0f) || shaved.Any(p => corner.Short(p) > 0f && Distance(p, corner.Junction) > corner.Reach)) { continue; }
            var cut = new List<Point2>();
            for (int i = 0; i < shaved.Count; i++) {
                Point2 a = shaved[i], b = shaved[(i + 1) % shaved.Count];
                float sa = corner.Short(a), sb = corner.Short(b);
                if (sa <= 0f) { cut.Add(a); }
                // The crossing point lies where Short is zero, at t = sa / (sa - sb) along the
                // edge.
                if ((sa <= 0f) != (sb <= 0f)) { cut.Add(Lerp(a, b, sa / (sa - sb))); }
            }
            int k = 0;
            // Merges points closer than RoadSink that the cut can create, never going below three.
            while (k < cut.Count && cut.Count > 3) {
                if (Distance(cut[k], cut[(k + 1) % cut.Count]) < RoadSink) { cut.RemoveAt(k); } else { k++; }
            }
            // Compared with the original outline's area, so several cuts together cannot remove
            // more than three quarters of it.
            if (cut.Count < 3 || SignedArea(cut) < Math.Max(minimumArea, 0.25f * SignedArea(outline))) { return null; }
            shaved = cut;
        }
        return shaved;
    }
    /// <summary>The corner wedges between neighbouring arms at every junction of three or more surface roads.</summary>
    private static List<Corner> JunctionCorners(List<Piece> pieces, List<Point2> positions) {
        // Every surface segment adds an arm at both of its ends, so a node in the middle of a road
        // has two arms and a side street at it makes three. Arms around each junction are sorted
        // by angle, and each pair of neighbours within the angle limits gets a corner.
        var arms = new Dictionary<int, List<(float Angle, Point2 Direction, float Half)>>();
        void Arm(int node, int toward, float width) {
            Point2 at = positions[node], to = positions[toward];
            float length = Distance(at, to);
            // Arms shorter than 0.5 give no reliable direction and are left out.
            if (length < 0.5f) { return; }
            var direction = new Point2((to.X - at.X) / length, (to.Z - at.Z) / length);
            if (!arms.TryGetValue(node, out var list)) { arms[node] = list = new List<(float, Point2, float)>(); }
            // Each arm stores its angle, unit direction, and half width plus MouthReach.
            list.Add(((float)Math.Atan2(direction.Z, direction.X), direction, width / 2f + MouthReach));
        }
        foreach (var piece in pieces) {
            for (int i = 0; i + 1 < piece.Nodes.Count; i++) {
                if (piece.Segments[i] != RoadStructure.Surface) { continue; }
                Arm(piece.Nodes[i], piece.Nodes[i + 1], piece.Width);
                Arm(piece.Nodes[i + 1], piece.Nodes[i], piece.Width);
            }
        }
        var corners = new List<Corner>();
        // Junctions are visited in node order so the corners come out the same on every run.
        foreach (var entry in arms.OrderBy(e => e.Key)) {
            var list = entry.Value;
            if (list.Count < 3) { continue; }
            list.Sort((x, y) => x.Angle.CompareTo(y.Angle));
            var junction = positions[entry.Key];
            for (int m = 0; m < list.Count; m++) {
                var first = list[m];
                var second = list[(m + 1) % list.Count];
                // Angle from the first arm to the next, counter-clockwise in Atan2 terms and
                // wrapped into 0..360; a right-angle junction gives 90 and gets a corner, a
                // straight pair gives 180 and does not.
                float angle = (second.Angle - first.Angle) * 180f / (float)Math.PI;
                if (angle < 0f) { angle += 360f; }
                if (angle < CornerMinAngle || angle > CornerMaxAngle) { continue; }
                Point2 r = first.Direction, s = second.Direction;
                // edgeA lies on the kerb line beside the first arm and edgeB on the kerb line
                // beside the second, both on the wedge's side.
                var leftNormal = new Point2(-r.Z, r.X);
                var rightNormal = new Point2(s.Z, -s.X);
                var edgeA = new Point2(junction.X + leftNormal.X * first.Half, junction.Z + leftNormal.Z * first.Half);
                var edgeB = new Point2(junction.X + rightNormal.X * second.Half, junction.Z + rightNormal.Z * second.Half);
                float cross = r.X * s.Z - r.Z * s.X;
                if (Math.Abs(cross) < 1e-4f) { continue; }
                // Solves edgeA + r × along = edgeB + s × μ for along, giving the point where the
                // two kerb lines meet.
                float along = ((edgeB.X - edgeA.X) * s.Z - (edgeB.Z - edgeA.Z) * s.X) / cross;
                var meet = new Point2(edgeA.X + r.X * along, edgeA.Z + r.Z * along);
                var bisector = new Point2(r.X + s.X, r.Z + s.Z);
                float size = (float)Math.Sqrt(bisector.X * bisector.X + bisector.Z * bisector.Z);
                if (size < 1e-3f) { continue; }
                bisector = new Point2(bisector.X / size, bisector.Z / size);
                // Chamfer size: the smaller arm half-width less 0.5, kept within 2.5..5;
                // half-widths 6.5 and 5.5 give 5.
                float chamfer = Math.Max(MinCorner, Math.Min(MaxCorner, Math.Min(first.Half, second.Half) - 0.5f));
                // The chamfer line is perpendicular to the bisector, chamfer units beyond the kerb
                // meeting point as measured from the junction.
                float cut = (meet.X - junction.X) * bisector.X + (meet.Z - junction.Z) * bisector.Z + chamfer;
                // Cosine of the angle between the first arm and the bisector; it is the same for
                // both arms.
                float lean = r.X * bisector.X + r.Z * bisector.Z;
                if (cut <= 0f || lean < 0.1f) { continue; }
                // Distance along an arm's centre line to the chamfer line; A and B of the corner
                // lie there.
                float reach = cut / lean;
                // Distance along an arm to where its kerb line, offset by the half-width, meets
                // the chamfer line.
                float AlongArm(Point2 d, Point2 n, float half) { return (cut - half * (n.X * bisector.X + n.Z * bisector.Z)) / (d.X * bisector.X + d.Z * bisector.Z); }
                float alongA = AlongArm(r, leftNormal, first.Half), alongB = AlongArm(s, rightNormal, second.Half);
                // Reach is the farther kerb-line end of the chamfer from the junction, plus
                // CornerReachMargin.
                float span = Math.Max((float)Math.Sqrt(alongA * alongA + first.Half * first.Half), (float)Math.Sqrt(alongB * alongB + second.Half * second.Half)) + CornerReachMargin;
                corners.Add(new Corner(junction, new Point2(junction.X + r.X * reach, junction.Z + r.Z * reach),
                    new Point2(junction.X + s.X * reach, junction.Z + s.Z * reach), bisector, cut, span));
            }
        }
        return corners;
    }

    /// <summary>Overpass query for trees, tree rows, street lamps and tram tracks.</summary>
    public static string PointQuery(string box) {
        // The box text is inserted as given into four clauses: tree nodes, tree-row ways,
        // street-lamp nodes and tram or light-rail ways.
        return "node[\"natural\"=\"tree\"](" + box + ");way[\"natural\"=\"tree_row\"](" + box + ");node[\"highway\"=\"street_lamp\"](" + box + ");way[\"railway\"~\"^(tram|light_rail)$\"](" + box + ");";
    }
    /// <summary>Adds trees, lamps and tram rails; tree rows are spaced out into single trees.</summary>
    public static int AddPoints(ArenaData arena, OsmData osm) {
        // Throws when either argument is null; points and rails are cleared, so a second call
        // replaces them.
        if (arena == null || osm == null) { throw new ArgumentNullException(); }
        arena.Points.Clear(); arena.Rails.Clear();
        var projection = new GeoProjection(arena.Origin, arena.WorldScale);
        // Tagged nodes are visited in id order so the points come out the same on every run.
        foreach (var pair in osm.NodeTags.OrderBy(entry => entry.Key)) {
            var kind = PointOf(pair.Value);
            if (!kind.HasValue || !osm.Nodes.TryGetValue(pair.Key, out var geo)) { continue; }
            var local = projection.ToLocal(geo);
            if (local.X >= arena.MinX && local.X <= arena.MaxX && local.Z >= arena.MinZ && local.Z <= arena.MaxZ) {
                arena.Points.Add(new ArenaPoint(kind.Value, local.X, local.Z));
            }
        }
        // Tree-row spacing scaled to local units.
        float spacing = TreeRowSpacing * arena.WorldScale;
        // Single trees already placed, so trees generated from rows do not stack on them.
        var trees = arena.Points.Where(point => point.Kind == PointKind.Tree).Select(point => new Point2(point.X, point.Z)).ToList();
        // Ways are visited in id order; only tree rows and tracks that IsTrack accepts go on.
        foreach (var way in osm.Ways.OrderBy(w => w.Id)) {
            bool row = way.Tag("natural") == "tree_row";
            if (!row && !IsTrack(way)) { continue; }
            if (way.NodeIds.Any(id => !osm.Nodes.ContainsKey(id))) { continue; }
            var points = way.NodeIds.Select(id => projection.ToLocal(osm.Nodes[id])).ToList();
            foreach (var part in ClipLine(points, arena.MinX, arena.MinZ, arena.MaxX, arena.MaxZ)) {
                if (!row) {
                    // Each run of track inside the box is simplified and kept when two points
                    // remain, with the gauge and track count from its tags.
                    var rail = Simplify(part, RailSimplify, closed: false);
                    if (rail.Count >= 2) { arena.Rails.Add(new ArenaRail(Gauge(way.Tag("gauge")), Tracks(way.Tag("tracks")), rail)); }
                    continue;
                }
                foreach (var tree in Along(part, spacing)) {
                    // A row tree closer than half the spacing to any tree already present is
                    // skipped: at spacing 8, within 4.
                    if (trees.Any(other => Sq(other.X - tree.X) + Sq(other.Z - tree.Z) < spacing * spacing / 4f)) { continue; }
                    arena.Points.Add(new ArenaPoint(PointKind.Tree, tree.X, tree.Z));
                    trees.Add(tree);
                }
            }
        }
        // Points and rails together.
        return arena.Points.Count + arena.Rails.Count;
    }
    /// <summary>
    /// Trees are always kept; street lamps are kept unless hung from a wall, ceiling, cable or
    /// suspension; any other node gives null.
    /// </summary>
    private static PointKind? PointOf(IReadOnlyDictionary<string, string> tags) {
        string Tag(string key) { return tags.TryGetValue(key, out var value) ? value : null; }
        if (Tag("natural") == "tree") { return PointKind.Tree; }
        if (Tag("highway") != "street_lamp") { return null; }
        string support = Tag("support") ?? "", mount = Tag("lamp_mount") ?? "";
        // Lamps hung on walls, ceilings or cables have no post of their own.
        bool hung = support.StartsWith("wall", StringComparison.Ordinal) || support == "suspended" || support == "ceiling"
            || mount.StartsWith("wall", StringComparison.Ordinal) || mount == "suspended" || mount == "cable";
        return hung ? (PointKind?)null : PointKind.Lamp;
    }
    /// <summary>
    /// Tram and light-rail ways, except in tunnels or underground, or with a negative layer; a
    /// missing or unreadable layer counts as ground level.
    /// </summary>
    private static bool IsTrack(OsmWay way) {
        string railway = way.Tag("railway");
        if (railway != "tram" && railway != "light_rail") { return false; }
        if (Yes(way.Tag("tunnel")) || way.Tag("location") == "underground") { return false; }
        return !int.TryParse(way.Tag("layer"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int layer) || layer >= 0;
    }
    /// <summary>
    /// Track count clamped to 1..4; a missing or unreadable tag gives 1.
    /// </summary>
    private static int Tracks(string value) {
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int tracks) ? Math.Max(1, Math.Min(4, tracks)) : 1;
    }
    /// <summary>Evenly spaced points along a polyline, half a gap in from each end.</summary>
    private static IEnumerable<Point2> Along(List<Point2> line, float spacing) {
        // Total length is split into whole gaps, rounded, at least one.
        float total = 0f;
        for (int i = 1; i < line.Count; i++) { total += Distance(line[i - 1], line[i]); }
        // For length 20 and spacing 8, count is floor(2.5 + 0.5) = 3, so gap 6.67 and points at
        // 3.33, 10 and 16.67.
        int count = Math.Max(1, (int)Math.Floor(total / spacing + 0.5f));
        float gap = total / count, travelled = 0f, next = gap / 2f;
        for (int i = 1; i < line.Count; i++) {
            float segment = Distance(line[i - 1], line[i]);
            // Several points can land on one long segment; segments of near-zero length are
            // stepped over.
            while (next <= travelled + segment && segment > 0.0001f) {
                yield return Lerp(line[i - 1], line[i], (next - travelled) / segment);
                next += gap;
            }
            travelled += segment;
        }
    }

    /// <summary>
    /// A way is drivable when its highway kind is listed, it is not an area, not an excluded
    /// service road, not closed by access=no or private, not a bridge of motorway, motorway link or
    /// pedestrian kind, and not a building passage.
    /// </summary>
    private static bool IsDrivable(OsmWay way) {
        string highway = way.Tag("highway");
        if (highway == null || !DrivableKinds.Contains(highway) || way.Tag("area") == "yes") { return false; }
        if (highway == "service" && ExcludedServices.Contains(way.Tag("service") ?? "")) { return false; }
        string access = way.Tag("access");
        if (access == "no" || access == "private") { return false; }
        string bridge = way.Tag("bridge");
        // Bridges of other kinds stay drivable; only these three kinds are refused on a bridge.
        if (bridge != null && bridge != "no" && (highway == "motorway" || highway == "motorway_link" || highway == "pedestrian")) { return false; }
        return way.Tag("tunnel") != "building_passage";
    }
    /// <summary>
    /// Builds a Piece from a way's tags; its nodes and segments are filled elsewhere.
    /// </summary>
    private static Piece NewPiece(OsmWay way, float scale) {
        string tunnel = way.Tag("tunnel"), bridge = way.Tag("bridge");
        // A tunnel tag wins over a bridge tag; any value except "no" counts.
        var structure = tunnel != null && tunnel != "no" ? RoadStructure.Tunnel : bridge != null && bridge != "no" ? RoadStructure.Bridge : RoadStructure.Surface;
        int layer = int.TryParse(way.Tag("layer"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int stated)
            ? stated : structure == RoadStructure.Tunnel ? -1 : structure == RoadStructure.Bridge ? 1 : 0;
        string junction = way.Tag("junction");
        bool explicitWidth = TryMetres(way.Tag("width"), out float tagged) && tagged > 2f;
        int lanes = int.TryParse(way.Tag("lanes"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int count) && count > 0 ? count : 0;
        // One-lane ways get OneLane unscaled; the rest get the source width × 1.25, capped at 24,
        // scaled, and at least 10: a plain residential gives 10, primary 15, two lanes (7.4) 10.
        float width = OneLaned(way) ? OneLane : Math.Max(MinStreetWidth, Math.Min(MaxSourceWidth, RoadWidth(way) * WidthScale) * scale);
        var piece = new Piece { Kind = way.Tag("highway"), Name = way.LatinName, Layer = layer };
        // Roundabout and circular junctions are grouped into rings later by Roundabouts.
        piece.Ring = junction == "roundabout" || junction == "circular";
        piece.Tagged = structure;
        piece.Width = width;
        string oneway = way.Tag("oneway");
        // A roundabout counts as one-way without a oneway tag.
        piece.OneWay = oneway == "yes" || oneway == "true" || oneway == "1" || junction == "roundabout";
        piece.Lanes = lanes;
        piece.Surface = RoadSurfaces.FromTag(way.Tag("surface"));
        // Least width is one lane per tagged lane, with at least one lane.
        piece.Least = Math.Max(1, lanes) * OneLane;
        // Most width is the tagged width when one is given, else the kind's default scaled the
        // same way as above.
        piece.Most = explicitWidth ? width : Math.Max(MinStreetWidth, Math.Min(MaxSourceWidth, KindWidth(way.Tag("highway")) * WidthScale) * scale);
        // Lanes alone also count as explicit, which shields the piece from narrowing by one-sided
        // gaps in FitStreetsToBuildings.
        piece.ExplicitWidth = explicitWidth || lanes > 0;
        return piece;
    }
    /// <summary>
    /// Exactly one lane and no usable width tag over 2 m.
    /// </summary>
    private static bool OneLaned(OsmWay way) {
        if (TryMetres(way.Tag("width"), out float width) && width > 2f) { return false; }
        return int.TryParse(way.Tag("lanes"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int lanes) && lanes == 1;
    }
    /// <summary>
    /// Tagged width over 2 m first, then lanes at 3.2 m each plus 1, then the kind's default.
    /// </summary>
    private static float RoadWidth(OsmWay way) {
        if (TryMetres(way.Tag("width"), out float width) && width > 2f) { return width; }
        if (int.TryParse(way.Tag("lanes"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int lanes) && lanes > 0) { return lanes * 3.2f + 1f; }
        return KindWidth(way.Tag("highway"));
    }
    /// <summary>
    /// Default widths in metres by highway kind; unlisted kinds get 7.
    /// </summary>
    private static float KindWidth(string kind) {
        switch (kind) {
            case "motorway": case "trunk": return 14f;
            case "primary": return 12f;
            case "secondary": return 11f;
            case "tertiary": return 10f;
            case "residential": return 8f;
            case "service": return 5f;
            case "living_street": return 6f;
            case "pedestrian": return 10f;
            default: return 7f;
        }
    }
    /// <summary>Parses a length tag in metres; feet (' or ft) are converted.</summary>
    public static bool TryMetres(string value, out float metres) {
        // Only a trailing ' or ft marks feet; "12 ft" gives 3.6576 and "3.5 m" gives 3.5.
        metres = 0f;
        if (string.IsNullOrWhiteSpace(value)) { return false; }
        string text = value.Trim().ToLowerInvariant();
        bool feet = text.EndsWith("'") || text.EndsWith("ft");
        // Trailing quotes, f, t, m and spaces are stripped in any mix before parsing.
        text = text.TrimEnd('\'', 'f', 't', 'm', ' ');
        // Zero, negative, NaN (which fails the > test) and infinity are all refused.
        if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out metres) || !(metres > 0f) || float.IsInfinity(metres)) { return false; }
        if (feet) { metres *= 0.3048f; }
        return true;
    }
    /// <summary>Groups roundabout pieces into rings, widens rings that are too small and sets their carriageway width.</summary>
    private static List<(Point2 Centre, List<Piece> Group)> Roundabouts(List<Piece> pieces, List<Point2> positions, float scale) {
        // Grows each group from one surface ring piece by adding any ring piece that shares a node
        // with a piece already in it; a group is a roundabout when its nodes form one closed loop.
        // Small rings are widened by pushing nearby nodes outward, and each ring's pieces get a
        // width that leaves room for an island.
        var rings = new List<(Point2 Centre, List<Piece> Group)>();
        var candidates = pieces.Where(p => p.Ring && p.Tagged == RoadStructure.Surface).ToList();
        var seen = new HashSet<Piece>();
        foreach (var first in candidates) {
            if (seen.Contains(first)) { continue; }
            var group = new List<Piece> { first };
            seen.Add(first);
            for (int g = 0; g < group.Count; g++) {
                foreach (var other in candidates) {
                    // The group list grows while it is walked, so pieces found late are also
                    // searched for neighbours.
                    if (!seen.Contains(other) && other.Nodes.Intersect(group[g].Nodes).Any()) { seen.Add(other); group.Add(other); }
                }
            }
            var uses = new Dictionary<int, int>();
            foreach (var piece in group) {
                for (int s = 0; s + 1 < piece.Nodes.Count; s++) {
                    // Counts segment ends: a node inside a piece is counted twice, a piece's end
                    // once for each piece meeting there.
                    uses[piece.Nodes[s]] = uses.TryGetValue(piece.Nodes[s], out int known) ? known + 1 : 1;
                    uses[piece.Nodes[s + 1]] = uses.TryGetValue(piece.Nodes[s + 1], out known) ? known + 1 : 1;
                }
            }
            // A closed ring uses every node exactly twice.
            if (uses.Count < 4 || uses.Values.Any(count => count != 2)) { continue; }
            var nodes = uses.Keys.OrderBy(n => n).ToList();
            var centre = new Point2(nodes.Average(n => positions[n].X), nodes.Average(n => positions[n].Z));
            float radius = nodes.Average(n => Distance(positions[n], centre));
            // Rings under 4 or over 60 metres of radius, scaled, are not treated as roundabouts.
            if (radius < 4f * scale || radius > 60f * scale) { continue; }
            float ringRadius = Math.Max(radius, MinRingRadius);
            // Growth is capped at 24: a radius of 16 grows to 26, a radius of 1 only to 25.
            float grow = Math.Min(ringRadius - radius, 24f);
            if (grow > 0.01f) {
                // Every node of every piece is moved, not only the ring's, so the roads leading in
                // move with it.
                foreach (int v in new HashSet<int>(pieces.SelectMany(p => p.Nodes))) {
                    var offset = new Point2(positions[v].X - centre.X, positions[v].Z - centre.Z);
                    float distance = (float)Math.Sqrt(offset.X * offset.X + offset.Z * offset.Z);
                    if (distance < 0.01f || distance >= radius + RingInflation) { continue; }
                    // Nodes at or inside the ring move by the full growth; beyond it the push
                    // fades over RingInflation. With radius 16 and growth 10, a ring node goes to
                    // 26, one at 31 moves 5, and one at 46 stays.
                    float fade = distance <= radius ? 1f : 1f - (distance - radius) / RingInflation;
                    float stretch = (distance + grow * fade) / distance;
                    positions[v] = new Point2(centre.X + offset.X * stretch, centre.Z + offset.Z * stretch);
                }
                ringRadius = radius + grow;
            }
            foreach (var piece in group) {
                // Without explicit width, a ring gets 7.4 × 1.25 = 9.25, raised to 10 by the
                // floor, then 12.5 at scale 1.
                float width = piece.ExplicitWidth ? piece.Width : Math.Max(MinStreetWidth, 7.4f) * WidthScale * scale;
                // Capped so the island plus its margin fits: at ring radius 26 the cap is 2 × (26
                // - 4 - 0.8) = 42.4; the floor of 10 outranks the cap.
                piece.Width = Math.Max(MinStreetWidth, Math.Min(width, 2f * (ringRadius - MinIsland - IslandMargin)));
                // Marked explicit and renamed, so later width steps treat the ring as fixed.
                piece.ExplicitWidth = true;
                piece.Kind = "roundabout";
            }
            rings.Add((centre, group));
        }
        return rings;
    }
    /// <summary>The central island of each ring that has room for one, with a plane fitted to the ring's heights.</summary>
    private static List<RoundaboutIsland> Islands(List<(Point2 Centre, List<Piece> Group)> rings, List<Piece> pieces, List<Point2> positions, float[] heights, SegmentIndex index) {
        // An island's radius is the mean ring radius less half the widest ring piece and the
        // margin. Rings whose island would be too small, or that some other road crosses near the
        // centre, get none; the rest get a plane fitted to the ring's node heights.
        var islands = new List<RoundaboutIsland>();
        foreach (var (centre, group) in rings) {
            var nodes = group.SelectMany(p => p.Nodes).Distinct().ToList();
            float radius = nodes.Average(n => Distance(positions[n], centre)) - group.Max(p => p.Width) / 2f - IslandMargin;
            if (radius < MinIsland) { continue; }
            // Any segment of another piece within the island's radius of the centre, such as a
            // road driving through the middle, rules the island out.
            if (index.Near(centre, centre, radius).Any(segment => {
                var piece = pieces[segment.Piece];
                return !group.Contains(piece) && DistanceToSegment(centre, positions[piece.Nodes[segment.Index]], positions[piece.Nodes[segment.Index + 1]], out _) < radius;
            })) { continue; }
            // Sums for a least-squares plane h = mean + slopeX × x + slopeZ × z, with x and z
            // measured from the centre.
            double xx = 0d, xz = 0d, zz = 0d, xh = 0d, zh = 0d;
            float mean = nodes.Average(n => heights[n]);
            foreach (int node in nodes) {
                double x = positions[node].X - centre.X, z = positions[node].Z - centre.Z, h = heights[node] - mean;
                xx += x * x; xz += x * z; zz += z * z; xh += x * h; zh += z * h;
            }
            double det = xx * zz - xz * xz;
            float slopeX = 0f, slopeZ = 0f;
            // Solves the two normal equations by Cramer's rule; nodes in a line give a near-zero
            // determinant and a flat island.
            if (Math.Abs(det) > 1e-6) {
                slopeX = (float)((xh * zz - zh * xz) / det);
                slopeZ = (float)((zh * xx - xh * xz) / det);
            }
            islands.Add(new RoundaboutIsland(centre.X, centre.Z, radius, mean, slopeX, slopeZ));
        }
        return islands;
    }
    /// <summary>
    /// Half the road width plus MouthReach plus 0.7072 of a cell: width 10 and cell 2 give about
    /// 6.91.
    /// </summary>
    public static float OpeningBeyondStructure(float roadWidth, float cellSize) {
        return roadWidth / 2f + MouthReach + cellSize * 0.7072f;
    }
    /// <summary>
    /// Chains bridge pieces, then tunnel pieces, end to end through nodes not marked as surface,
    /// and sets the height of each inner non-surface node of a chain by linear interpolation over
    /// distance between the chain's end heights.
    /// </summary>
    private static void InterpolateStructures(List<Piece> pieces, List<Point2> positions, float[] heights, bool[] surfaceNode) {
        foreach (var kind in new[] { RoadStructure.Bridge, RoadStructure.Tunnel }) {
            var ways = pieces.Where(p => p.Tagged == kind).ToList();
            var byEnd = new Dictionary<int, List<Piece>>();
            foreach (var p in ways) foreach (var n in new[] { p.Nodes[0], p.Nodes[p.Nodes.Count - 1] }) { if (!byEnd.TryGetValue(n, out var l)) { byEnd[n] = l = new List<Piece>(); } l.Add(p); }
            var used = new HashSet<Piece>();
            void Extend(List<int> nodes, bool forward) {
                while (true) {
                    int end = forward ? nodes[nodes.Count - 1] : nodes[0];
                    // A chain stops at a surface node, where it meets the ground network, or where
                    // no piece of the same kind continues.
                    if (surfaceNode[end] || !byEnd.TryGetValue(end, out var at)) { return; }
                    var onward = at.Where(p => !used.Contains(p)).ToList();
                    // Zero or several unused pieces at the end means a dead end or a branch, so
                    // the chain stops there.
                    if (onward.Count != 1) { return; }
                    var way = onward[0]; used.Add(way);
                    // The next piece is turned to continue from the shared node, which is left out
                    // so it is not repeated.
                    var rest = way.Nodes[0] == end ? way.Nodes.Skip(1) : way.Nodes.Take(way.Nodes.Count - 1).Reverse();
                    if (forward) { nodes.AddRange(rest); } else { nodes.InsertRange(0, rest.Reverse()); }
                }
            }
            foreach (var head in ways) {
                // A piece already taken into an earlier chain does not start a new one.
                if (!used.Add(head)) { continue; }
                var nodes = new List<int>(head.Nodes);
                Extend(nodes, true); Extend(nodes, false);
                var cumulative = new float[nodes.Count];
                for (int i = 1; i < nodes.Count; i++) { cumulative[i] = cumulative[i - 1] + Distance(positions[nodes[i - 1]], positions[nodes[i]]); }
                float p0 = heights[nodes[0]], p1 = heights[nodes[nodes.Count - 1]];
                for (int i = 1; i + 1 < nodes.Count; i++) {
                    if (surfaceNode[nodes[i]]) { continue; }
                    // For a 100-unit chain from height 10 to 20, a node 30 along gets 13; a chain
                    // of near-zero length divides by 0.01 instead.
                    heights[nodes[i]] = p0 + (p1 - p0) * (cumulative[i] / Math.Max(cumulative[nodes.Count - 1], .01f));
                }
            }
        }
    }
    /// <summary>
    /// Finds where segments of pieces on different layers cross with less than Clearance between
    /// them, lowers the under-road around each crossing, hands that lowering on to connected
    /// surface roads at a bounded grade, and applies it once at the end. Returns the number of
    /// conflicts and, through sideNodes, how many extra nodes were lowered.
    /// </summary>
    private static int EnforceClearance(
            List<Piece> pieces, List<Point2> positions, float[] heights, out int sideNodes) {
        // All lowering is collected here and subtracted at the end, so the tests above read
        // unchanged heights.
        float[] lowering = new float[heights.Length];
        var intersectionParticipants = new HashSet<Piece>();
        int conflicts = 0;
        // Each record holds the under-road's segment ends and crossing parameter first, then the
        // over-road's.
        var crossings = new List<(int, int, float, int, int, float)>();
        // Re-reads both roads' heights at each crossing with the lowering so far; any clearance
        // still missing is added to both end nodes of the under-road segment, which lowers the
        // crossing point by exactly that amount.
        void TakeShortfall() {
            foreach (var (upA, upB, upT, dnA, dnB, dnT) in crossings) {
                float upper = heights[upA] - lowering[upA] + (heights[upB] - lowering[upB] - heights[upA] + lowering[upA]) * upT;
                float lower = heights[dnA] - lowering[dnA] + (heights[dnB] - lowering[dnB] - heights[dnA] + lowering[dnA]) * dnT;
                float shortfall = Clearance - (lower - upper);
                if (shortfall <= 0f) { continue; }
                lowering[upA] += shortfall; lowering[upB] += shortfall;
            }
        }
        var neighbours = new Dictionary<int, List<int>>();
        void Link(int from, int to) {
            if (!neighbours.TryGetValue(from, out var list)) { neighbours[from] = list = new List<int>(); }
            list.Add(to);
        }
        // A 32-unit grid of every segment; a zero margin returns the segments in the cells a
        // segment's box touches.
        var index = new SegmentIndex(pieces, positions, 32f);
        for (int a = 0; a < pieces.Count; a++) for (int ia = 0; ia + 1 < pieces[a].Nodes.Count; ia++) {
            var A = positions[pieces[a].Nodes[ia]]; var B = positions[pieces[a].Nodes[ia + 1]];
            foreach (var apart in index.Near(A, B, 0f)) {
                // apart.Piece > a means each pair of pieces is tested once; pieces on the same
                // layer are taken to meet at junctions, not to pass over each other.
                if (apart.Piece <= a || pieces[apart.Piece].Layer == pieces[a].Layer) { continue; }
                int p0a = pieces[a].Nodes[ia], p1a = pieces[a].Nodes[ia + 1];
                int p0b = pieces[apart.Piece].Nodes[apart.Index], p1b = pieces[apart.Piece].Nodes[apart.Index + 1];
                // Segments that share a node are connected, not stacked.
                if (p0a == p0b || p0a == p1b || p1a == p0b || p1a == p1b) { continue; }
                if (!Intersect(positions[p0a], positions[p1a], positions[p0b], positions[p1b], out var abT, out var assocT)) { continue; }
                float aHeight = heights[p0a] + (heights[p1a] - heights[p0a]) * abT;
                float assocHeight = heights[p0b] + (heights[p1b] - heights[p0b]) * assocT;
                bool aUpper = pieces[a].Layer > pieces[apart.Piece].Layer;
                // Vertical gap with the higher-layer road on top, even if its tagged height came
                // out lower.
                float measured = aUpper ? aHeight - assocHeight : assocHeight - aHeight;
                if (measured >= Clearance) { continue; }
                conflicts++;
                // The lower road is eased down around the crossing; the upper one is held in place.
                var lower = pieces[aUpper ? apart.Piece : a];
                var upper = pieces[aUpper ? a : apart.Piece];
                intersectionParticipants.Add(upper);
                var crossing = Lerp(positions[p0a], positions[p1a], abT);
                crossings.Add(aUpper ? (p0b, p1b, assocT, p0a, p1a, abT) : (p0a, p1a, abT, p0b, p1b, assocT));
                foreach (var nodeIndex in lower.Nodes) {
                    float distance = Distance(positions[nodeIndex], crossing);
                    if (distance >= ClearanceBlend) { continue; }
                    // Raised cosine of the deficit: with measured 2.5 the deficit is 4, which is 4
                    // at the crossing, 2 at 30 and 0 at 60.
                    float amount = (Clearance - measured) * 0.5f * (1f + (float)Math.Cos(Math.PI * distance / ClearanceBlend));
                    // Where several crossings reach one node, the largest lowering wins.
                    lowering[nodeIndex] = Math.Max(lowering[nodeIndex], amount);
                }
            }
        }
        TakeShortfall();
        // Bridge nodes and over-roads in conflicts do not take lowering handed on from neighbours.
        var immovable = new bool[heights.Length];
        foreach (var p in pieces) if (p.Tagged == RoadStructure.Bridge || intersectionParticipants.Contains(p)) {
            foreach (var n in p.Nodes) { immovable[n] = true; }
        }
        // Lowering spreads only along surface pieces.
        foreach (var p in pieces.Where(q => q.Tagged == RoadStructure.Surface)) {
            for (int i = 0; i + 1 < p.Nodes.Count; i++) {
                Link(p.Nodes[i], p.Nodes[i + 1]); Link(p.Nodes[i + 1], p.Nodes[i]);
            }
        }
        // Side roads follow the lowering at a bounded grade, largest lowering first.
        var ready = new SortedSet<(float Amount, int Node)>(Comparer<(float, int)>.Create((x, y) => x.Item1 != y.Item1 ? y.Item1.CompareTo(x.Item1) : x.Item2.CompareTo(y.Item2)));
        for (int i = 0; i < lowering.Length; i++) if (lowering[i] > 0) { ready.Add((lowering[i], i)); }
        sideNodes = 0;
        while (ready.Count > 0) {
            var (amount, node) = ready.Min; ready.Remove(ready.Min);
            if (!neighbours.TryGetValue(node, out var list)) { continue; }
            foreach (int other in list) {
                if (immovable[other]) { continue; }
                // A neighbour 10 units away from a node lowered by 3 gets 3 - 0.12 × 10 = 1.8.
                float target = amount - ClearanceSideGrade * Distance(positions[node], positions[other]);
                if (target <= lowering[other] + 1e-3f) { continue; }
                // The old entry must come out before the key changes, since a SortedSet cannot
                // find a changed key; a node lowered for the first time is counted as a side node.
                if (lowering[other] > 0) { ready.Remove((lowering[other], other)); } else { sideNodes++; }
                lowering[other] = target;
                ready.Add((target, other));
            }
        }
        // Crossings are checked again with the handed-on lowering included.
        TakeShortfall();
        // All lowering is applied in one step.
        for (int i = 0; i < heights.Length; i++) { heights[i] -= lowering[i]; }
        return conflicts;
    }
    /// <summary>
    /// A segment end counts as a portal when it is the piece's end or the next segment is surface;
    /// the point must lie within PortalReach of that end node.
    /// </summary>
    private static bool NearPortal(Piece piece, int index, Point2 point, List<Point2> positions) {
        if ((index == 0 || piece.Segments[index - 1] == RoadStructure.Surface) && Distance(point, positions[piece.Nodes[index]]) <= PortalReach) { return true; }
        return (index == piece.Segments.Count - 1 || piece.Segments[index + 1] == RoadStructure.Surface) && Distance(point, positions[piece.Nodes[index + 1]]) <= PortalReach;
    }
    /// <summary>Gives each road the surface tag of the nearest same-named source way; returns how many matched.</summary>
    public static int AddSurfaces(ArenaData arena, OsmData osm) {
        // Groups the source's drivable ways by LatinName, then gives each arena road the surface
        // of the nearest same-named fragment segment within SurfaceMatch of the road's midpoint;
        // roads with no match are set to Unknown.
        var projection = new GeoProjection(arena.Origin, arena.WorldScale);
        var ways = new Dictionary<string, List<(RoadSurface Surface, List<Point2> Points)>>();
        foreach (var way in osm.Ways) {
            if (!IsDrivable(way)) { continue; }
            var points = new List<Point2>();
            // Unlike the other readers, missing nodes are skipped and the way is kept with the
            // rest.
            foreach (var id in way.NodeIds) { if (osm.Nodes.TryGetValue(id, out var node)) { points.Add(projection.ToLocal(node)); } }
            if (points.Count < 2) { continue; }
            string name = way.LatinName;
            if (!ways.TryGetValue(name, out var fragments)) { ways[name] = fragments = new List<(RoadSurface, List<Point2>)>(); }
            fragments.Add((RoadSurfaces.FromTag(way.Tag("surface")), points));
        }
        int matched = 0;
        foreach (var road in arena.Roads) {
            // Reset first, so a road that matched on an earlier call but not now ends up Unknown.
            road.Surface = RoadSurface.Unknown;
            if (road.Points.Count < 2 || !ways.TryGetValue(road.Name, out var fragments)) { continue; }
            // The midpoint of the middle segment: for 5 points, between points 2 and 3.
            int middle = (road.Points.Count - 1) / 2;
            var midpoint = new Point2((road.Points[middle].X + road.Points[middle + 1].X) / 2f, (road.Points[middle].Z + road.Points[middle + 1].Z) / 2f);
            float best = SurfaceMatch;
            foreach (var (surface, points) in fragments) for (int i = 0; i + 1 < points.Count; i++) {
                float s = DistanceToSegment(midpoint, points[i], points[i + 1], out _);
                if (s < best) { best = s; road.Surface = surface; }
            }
            // A match that copied an Unknown surface is not counted.
            if (road.Surface != RoadSurface.Unknown) { matched++; }
        }
        return matched;
    }

    /// <summary>The reasons an arena is unfit to play, as localized messages.</summary>
    public static IReadOnlyList<string> Problems(ArenaData arena) {
        // Each check adds a localized message; checks that read an optional Quality entry are
        // skipped when that entry is missing.
        var problems = new List<string>();
        var g = arena.Graph;
        // Strong connectivity is only tested once the graph has at least 50 nodes.
        if (g == null || g.Nodes.Count < 50) { problems.Add(Cyviro.Core.Loc.N("Road graph has fewer than 50 nodes.")); }
        else if (!g.IsStronglyConnected()) { problems.Add(Cyviro.Core.Loc.N("Road graph is not strongly connected.")); }
        if (arena.ObjectiveNodes.Length < 16) { problems.Add(Cyviro.Core.Loc.Format(Cyviro.Core.Loc.N("Only {0} objective intersections (need {1})."), arena.ObjectiveNodes.Length, 16)); }
        // Spawns are counted as distinct node numbers.
        if (arena.SpawnNodes.Distinct().Count() < 8) { problems.Add(Cyviro.Core.Loc.Format(Cyviro.Core.Loc.N("Only {0} distinct spawn nodes (need {1})."), arena.SpawnNodes.Distinct().Count(), 8)); }
        if (arena.Quality.TryGetValue("component_share", out float share) && share < 0.8f) { problems.Add(Cyviro.Core.Loc.Format(Cyviro.Core.Loc.N("Largest road network holds only {0}% of drivable nodes."), Number(share * 100))); }
        if (arena.Terrain == null) { problems.Add(Cyviro.Core.Loc.N("Arena has no terrain.")); }
        else if (arena.Terrain.Holes.Count(h => h) > arena.Terrain.Holes.Length * 0.02f) { problems.Add(Cyviro.Core.Loc.N("More than 2% of the ground is open holes.")); }
        if (g != null && arena.Terrain != null) {
            var terrain = arena.Terrain;
            // Far edges of the terrain grid, with a 0.01 tolerance on every side.
            float east = terrain.X(terrain.Columns - 1) + .01f, north = terrain.Z(terrain.Rows - 1) + .01f;
            int outside = g.Nodes.Count(n => n.X < terrain.OriginX - .01f || n.Z < terrain.OriginZ - .01f || n.X > east || n.Z > north);
            if (outside > 0) { problems.Add(Cyviro.Core.Loc.Format(Cyviro.Core.Loc.N("{0} road nodes lie beyond the ground."), outside)); }
        }
        if (g != null && g.Nodes.Count > 0) {
            // The narrower of the graph's X and Z extents must reach MinimumSpan.
            float width = g.Nodes.Max(n => n.X) - g.Nodes.Min(n => n.X), depth = g.Nodes.Max(n => n.Z) - g.Nodes.Min(n => n.Z);
            if (Math.Min(width, depth) < MinimumSpan) { problems.Add(Cyviro.Core.Loc.Format(Cyviro.Core.Loc.N("Road network spans only {0} m (need {1})."), Number(Math.Min(width, depth)), Number(MinimumSpan))); }
        }
        if (arena.Quality.TryGetValue("road_density_km_km2", out float density) && density < MinimumDensity) { problems.Add(Cyviro.Core.Loc.Format(Cyviro.Core.Loc.N("Streets are too sparse: {0} km per km² (need {1})."), Number(density, "0.0"), Number(MinimumDensity))); }
        if (arena.Quality.TryGetValue("loops", out float loops) && loops < MinimumLoops) {
            problems.Add(Cyviro.Core.Loc.Format(Cyviro.Core.Loc.N("Only {0} independent loops; chases need alternative routes (need {1})."), Number(loops), MinimumLoops));
        }
        if (arena.Quality.TryGetValue("quality_score", out float score) && score < MinimumScore) { problems.Add(Cyviro.Core.Loc.Format(Cyviro.Core.Loc.N("Quality score {0} is below {1}."), Number(score), Number(MinimumScore))); }
        if (arena.Quality.TryGetValue("water_share", out float water) && water > MaximumWaterShare) { problems.Add(Cyviro.Core.Loc.Format(Cyviro.Core.Loc.N("{0}% of the ground looks like water, which is not modeled; move the arena away from the shore."), Number(water * 100d, "0.0"))); }
        return problems;
    }

    /// <summary>
    /// Formats with the localization culture so decimal marks match the message language.
    /// </summary>
    private static string Number(double value, string format = "0") => value.ToString(format, Cyviro.Core.Loc.Culture);
    /// <summary>
    /// Rebuilds walkways from crossing, traffic-island and sidewalk ways, then road marks from
    /// crossing, signal, stop and give-way nodes; both lists are cleared first and the count of
    /// walkways is returned.
    /// </summary>
    public static int AddWalkways(ArenaData arena, OsmData osm) {
        // Throws when either argument is null, before any list is cleared.
        if (arena == null || osm == null) { throw new ArgumentNullException(); }
        arena.Walkways.Clear(); arena.Marks.Clear();
        var projection = new GeoProjection(arena.Origin, arena.WorldScale);
        foreach (var way in osm.Ways) {
            var kind = WalkwayKindOf(way);
            if (kind == null || way.NodeIds.Any(id => !osm.Nodes.ContainsKey(id))) { continue; }
            var crossing = CrossingControl.Unknown;
            if (kind == WalkwayKind.Crossing) {
                // A crossing takes its control from the way's own tags first.
                crossing = Crossings.ControlOf(way.Tag);
                // Otherwise from the first crossing node along the way whose tags give a known
                // control; later nodes do not replace it.
                foreach (var id in way.NodeIds) if (crossing == CrossingControl.Unknown && osm.NodeTags.TryGetValue(id, out var tags) && tags.TryGetValue("highway", out var node) && node == "crossing") {
                    crossing = Crossings.ControlOf(key => tags.TryGetValue(key, out var value) ? value : null);
                }
            }
            var points = way.NodeIds.Select(id => projection.ToLocal(osm.Nodes[id])).ToList();
            foreach (var part in ClipLine(points, arena.MinX, arena.MinZ, arena.MaxX, arena.MaxZ)) {
                var simplified = Simplify(part, WalkwaySimplify, closed: false);
                // Each simplified run keeps the way's layer and crossing control.
                if (simplified.Count >= 2) { arena.Walkways.Add(new ArenaWalkway(kind.Value, LayerOf(way), crossing, simplified)); }
            }
        }
        // Traffic signals, stop and give-way lines and crossings are point tags on nodes.
        foreach (var pair in osm.NodeTags) {
            string highway = pair.Value.TryGetValue("highway", out var value) ? value : null;
            if (highway == null || !osm.Nodes.TryGetValue(pair.Key, out var geo)) { continue; }
            var kind = highway switch {
                "crossing" => RoadMarkKind.Crossing, "traffic_signals" => RoadMarkKind.Signals,
                "stop" => RoadMarkKind.Stop, "give_way" => RoadMarkKind.GiveWay, _ => (RoadMarkKind?)null,
            };
            if (kind == null) { continue; }
            var local = projection.ToLocal(geo);
            // Marks outside the box are dropped; the shape is a point, so nothing is clipped.
            if (local.X < arena.MinX || local.X > arena.MaxX || local.Z < arena.MinZ || local.Z > arena.MaxZ) { continue; }
            var tags = pair.Value;
            // Signals nodes always mean signal control; crossing nodes read theirs from tags; stop
            // and give-way marks get Unknown.
            var control = kind == RoadMarkKind.Signals ? CrossingControl.Signals
                : kind == RoadMarkKind.Crossing ? Crossings.ControlOf(key => tags.TryGetValue(key, out var value) ? value : null) : CrossingControl.Unknown;
            arena.Marks.Add(new ArenaRoadMark(kind.Value, control, local.X, local.Z));
        }
        // Sorted by X, then Z, then kind, so the order does not depend on how NodeTags is
        // enumerated.
        arena.Marks.Sort((a, b) => a.X == b.X ? a.Z == b.Z ? a.Kind.CompareTo(b.Kind) : a.Z.CompareTo(b.Z) : a.X.CompareTo(b.X));
        return arena.Walkways.Count;
    }
    /// <summary>
    /// Footway, path and cycleway ways that are not areas give a kind only as crossings, traffic
    /// islands or sidewalks; other paths give null.
    /// </summary>
    public static WalkwayKind? WalkwayKindOf(OsmWay way) {
        if (!WalkwayHighways.Contains(way.Tag("highway") ?? "") || way.Tag("area") == "yes") { return null; }
        string footway = way.Tag("footway"), cycleway = way.Tag("cycleway"), path = way.Tag("path");
        if (footway == "crossing" || cycleway == "crossing" || path == "crossing") { return WalkwayKind.Crossing; }
        if (footway == "traffic_island") { return WalkwayKind.Island; }
        if (footway == "sidewalk") { return WalkwayKind.Sidewalk; }
        return null;
    }
    /// <summary>
    /// A layer tag that parses wins; otherwise bridges are 1, tunnels -1, and the rest 0.
    /// </summary>
    private static int LayerOf(OsmWay way) {
        return int.TryParse(way.Tag("layer"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int layer)
            ? layer : Yes(way.Tag("bridge")) ? 1 : Yes(way.Tag("tunnel")) ? -1 : 0;
    }

    /// <summary>
    /// A run of road nodes whose numbers index the shared positions and heights; the code reads
    /// Segments[i] as the part from Nodes[i] to Nodes[i + 1], so Segments.Count is one less than
    /// Nodes.Count. Tagged holds the structure from the way's tags, Least and Most bound width
    /// fitting, and ExplicitWidth keeps one-sided gaps from narrowing it.
    /// </summary>
    private sealed class Piece {
        public string Kind;
        public string Name;
        public int Layer;
        public float Width;
        public float Least, Most;
        public bool ExplicitWidth;
        public bool Ring;
        public bool OneWay;
        public int Lanes;
        public RoadStructure Tagged;
        public RoadSurface Surface;
        public readonly List<int> Nodes = new List<int>();
        public readonly List<RoadStructure> Segments = new List<RoadStructure>();
    }
    /// <summary>
    /// A reference to one segment: the piece's index and the segment's index within it.
    /// </summary>
    private readonly struct Segment {
        public readonly int Piece, Index;
        public Segment(int piece, int index) { Piece = piece; Index = index; }
    }
    /// <summary>Outlines stored once with their areas, boxes and an overlap grid for the nesting tests.</summary>
    private sealed class Nests {
        /// <summary>
        /// Grid cell size, in local units, for the nesting lookups.
        /// </summary>
        const float Cell = 40f;
        public readonly List<List<Point2>> Outlines;
        public readonly List<float> Areas;
        readonly List<(float, float, float, float)> boxes;
        readonly Dictionary<(int, int), List<int>> grid = new Dictionary<(int, int), List<int>>();
        /// <summary>
        /// Uses each building's footprint as its outline, in the same order as the list.
        /// </summary>
        public Nests(IReadOnlyList<ArenaBuilding> buildings) : this(buildings.Select(b => b.Footprint)) { }
        /// <summary>
        /// Outlines that are already lists are used as they are; areas are absolute, and each
        /// outline is registered in every 40-unit cell its box covers.
        /// </summary>
        public Nests(IEnumerable<IReadOnlyList<Point2>> outlines) {
            Outlines = outlines.Select(o => o as List<Point2> ?? o.ToList()).ToList();
            Areas = Outlines.Select(o => Math.Abs(SignedArea(o))).ToList();
            boxes = Outlines.Select(o => (o.Min(p => p.X), o.Min(p => p.Z), o.Max(p => p.X), o.Max(p => p.Z))).ToList();
            for (int i = 0; i < Outlines.Count; i++) {
                for (int x = (int)Math.Floor(boxes[i].Item1 / Cell); x <= (int)Math.Floor(boxes[i].Item3 / Cell); x++) {
                    for (int z = (int)Math.Floor(boxes[i].Item2 / Cell); z <= (int)Math.Floor(boxes[i].Item4 / Cell); z++) {
                        if (!grid.TryGetValue((x, z), out var l)) { l = grid[(x, z)] = new List<int>(); }
                        l.Add(i);
                    }
                }
            }
        }
        /// <summary>
        /// Returns the outlines registered in the cell holding the centre of i's box, including i
        /// itself; callers skip j == i.
        /// </summary>
        public IReadOnlyList<int> Near(int i) {
            var key = ((int)Math.Floor((boxes[i].Item1 + boxes[i].Item3) / 2f / Cell), (int)Math.Floor((boxes[i].Item2 + boxes[i].Item4) / 2f / Cell));
            return grid.TryGetValue(key, out var l) ? l : (IReadOnlyList<int>)Array.Empty<int>();
        }
        /// <summary>
        /// True when i's box lies inside j's box grown by tolerance on every side.
        /// </summary>
        public bool Boxed(int i, int j, float tolerance) { return (boxes[i].Item1 >= boxes[j].Item1 - tolerance && boxes[i].Item2 >= boxes[j].Item2 - tolerance && boxes[i].Item3 <= boxes[j].Item3 + tolerance && boxes[i].Item4 <= boxes[j].Item4 + tolerance); }
    }
    /// <summary>Building heights from tags, from the median of tagged neighbours, or by building kind and footprint.</summary>
    private sealed class BuildingHeights {
        /// <summary>
        /// Metres per storey; a height from levels is levels × 3.2 + 1.
        /// </summary>
        const float Storey = 3.2f;
        const float Roof = 1f;
        /// <summary>
        /// Tagged neighbours needed before their median is used.
        /// </summary>
        const int Needed = 5;
        /// <summary>
        /// Cap on levels inferred from neighbours.
        /// </summary>
        const float MaxInferred = 12f;
        readonly float cell;
        readonly List<(Point2, float)> tagged = new List<(Point2, float)>();
        readonly Dictionary<(int, int), List<int>> grid = new Dictionary<(int, int), List<int>>();
        public int Tagged, FromNeighbours, ByKind;
        /// <summary>
        /// Indexes the centres and levels of every building with a usable levels tag, so For can
        /// look up neighbours.
        /// </summary>
        public BuildingHeights(List<(OsmWay Way, List<Point2> Outline)> outlines, float scale) {
            // cell holds 150 × scale, the value of CornerMaxAngle times the scale; For divides by
            // cell / CornerMaxAngle, which is the scale, to turn area back into square metres.
            cell = CornerMaxAngle * scale;
            foreach (var (way, outline) in outlines) {
                float levels = TaggedLevels(way);
                if (levels <= 0f) { continue; }
                var centre = Centre(outline);
                var key = ((int)Math.Floor(centre.X / cell), (int)Math.Floor(centre.Z / cell));
                if (!grid.TryGetValue(key, out var l)) { grid[key] = l = new List<int>(); }
                l.Add(tagged.Count);
                tagged.Add((centre, levels));
            }
        }
        /// <summary>
        /// A stated height wins, then a levels tag, then the median of tagged neighbours for kinds
        /// that look like their neighbours, then a default by kind and area; the counters record
        /// which path each building took.
        /// </summary>
        public (float Height, float Levels) For(OsmWay way, List<Point2> outline) {
            // A stated height is used as-is; the levels follow from it at 3.2 m a storey.
            if (ArenaBuilder.TryMetres(way.Tag("height"), out float stated)) {
                Tagged++;
                float levels = TaggedLevels(way);
                // Without a levels tag, levels come from the height: 20 m gives round(19 / 3.2) =
                // 6.
                return (stated, levels > 0f ? levels : Math.Max(1f, (float)Math.Round((stated - Roof) / Storey)));
            }
            float tagged = TaggedLevels(way);
            if (tagged > 0f) { Tagged++; return (tagged * Storey + Roof, tagged); }
            var kind = KindOf(way);
            // Area in square metres, dividing the local area by the scale twice.
            float area = Math.Abs(SignedArea(outline)) / (cell / CornerMaxAngle) / (cell / CornerMaxAngle);
            float neighbour = Neighbours(Centre(outline));
            // Shelters, houses and industrial buildings keep their kind's default even among tall
            // neighbours.
            if (neighbour > 0f && kind != BuildingKind.Shelter && kind != BuildingKind.House && kind != BuildingKind.Industrial) {
                FromNeighbours++;
                // Small footprints cap the borrowed value: a median of 6 gives 2 under 60 m², 4
                // under 150 m², and 6 above, never more than 12.
                tagged = Math.Min(MaxInferred, area < 60f ? Math.Min(neighbour, 2f) : area < 150f ? Math.Min(neighbour, 4f) : neighbour);
            } else { ByKind++; tagged = Default(kind, area); }
            // ±1 level per building, from its id, for buildings of three levels or more.
            int jitter = Hash(Seed(way.Id)) % 3 - 1;
            // Jitter applies only from three levels up, and the result never falls below one
            // level.
            tagged = Math.Max(1f, tagged + (tagged >= 3f ? jitter : 0));
            return (tagged * Storey + Roof, tagged);
        }
        /// <summary>
        /// Looks in the 3 × 3 cells around the centre within one cell's distance, then in 5 × 5
        /// within two; returns the median of the first ring with at least five readings, the upper
        /// middle for even counts, or 0 when neither has enough.
        /// </summary>
        float Neighbours(Point2 centre) {
            foreach (int radius in new[] { 1, 2 }) {
                var nearby = new List<float>();
                float range = cell * radius;
                int cx = (int)Math.Floor(centre.X / cell), cz = (int)Math.Floor(centre.Z / cell);
                for (int x = cx - radius; x <= cx + radius; x++) {
                    for (int z = cz - radius; z <= cz + radius; z++) {
                        if (!grid.TryGetValue((x, z), out var l)) { continue; }
                        foreach (int i in l) { if (ArenaBuilder.Distance(tagged[i].Item1, centre) <= range) { nearby.Add(tagged[i].Item2); } }
                    }
                }
                if (nearby.Count >= Needed) { nearby.Sort(); return nearby[nearby.Count / 2]; }
            }
            return 0f;
        }
        /// <summary>
        /// Fallback levels by kind; an unknown building of 300 m² gets 4, one over 2000 m² gets 3.
        /// </summary>
        static float Default(BuildingKind kind, float area) {
            switch (kind) {
                case BuildingKind.Shelter: return 1f;
                case BuildingKind.House: return 2f;
                case BuildingKind.Industrial: return 2f;
                case BuildingKind.Religious: return 2f;
                case BuildingKind.Civic: return 3f;
                case BuildingKind.Commercial: return area > 2000f ? 3f : 4f;
                case BuildingKind.Office: return 8f;
                case BuildingKind.Residential: return area < 150f ? 3f : 6f;
                default: return area < 60f ? 1f : area < 150f ? 2f : area < 500f ? 4f : area < 2000f ? 6f : 3f;
            }
        }
        /// <summary>
        /// Levels must parse and lie between 0 and 200, exclusive; anything else counts as
        /// untagged.
        /// </summary>
        static float TaggedLevels(OsmWay way) {
            return float.TryParse(way.Tag("building:levels"), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) && v > 0f && v < 200f ? v : 0f;
        }
        /// <summary>
        /// Maps the building tag to a kind; a missing tag or any other value is Unknown.
        /// </summary>
        public static BuildingKind KindOf(OsmWay way) {
            switch (way.Tag("building") ?? "") {
                case "apartments": case "residential": case "dormitory": return BuildingKind.Residential;
                case "house": case "cabin": case "detached": case "bungalow": case "semidetached_house": case "terrace": return BuildingKind.House;
                case "commercial": case "supermarket": case "kiosk": case "retail": return BuildingKind.Commercial;
                case "hotel": case "office": return BuildingKind.Office;
                case "industrial": case "manufacture": case "warehouse": case "hangar": return BuildingKind.Industrial;
                case "university": case "government": case "civic": case "hospital": case "college": case "school": case "public": case "kindergarten": case "fire_station": case "train_station": case "transportation": return BuildingKind.Civic;
                case "cathedral": case "synagogue": case "religious": case "mosque": case "church": case "chapel": case "temple": return BuildingKind.Religious;
                case "garages": case "carport": case "service": case "garage": case "roof": case "shed": case "hut": case "transformer_tower": return BuildingKind.Shelter;
                default: return BuildingKind.Unknown;
            }
        }
        /// <summary>
        /// Folds the 64-bit id into an int before hashing, so ids that differ only in their high
        /// bits still give different seeds; the result is non-negative.
        /// </summary>
        public static int Seed(long id) { return Hash((int)(id ^ (id >> 31))) & int.MaxValue; }
        /// <summary>
        /// &gt;&gt;&gt; is an unsigned shift, so the mixing does not smear the sign bit; the result
        /// is masked non-negative.
        /// </summary>
        static int Hash(int value) { unchecked { int h = (value * (int)0x9E3779B1) ^ ((value * (int)0x9E3779B1) >>> 15); h *= (int)0x85EBCA77; return (h ^ (h >>> 13)) & int.MaxValue; } }
        /// <summary>
        /// Plain average of the vertices, not the area centroid.
        /// </summary>
        static Point2 Centre(List<Point2> outline) { return new Point2(outline.Average(p => p.X), outline.Average(p => p.Z)); }
    }
    /// <summary>Road segments in a uniform grid for neighbourhood queries.</summary>
    private sealed class SegmentIndex {
        readonly float size;
        readonly Dictionary<(int, int), List<Segment>> cells = new Dictionary<(int, int), List<Segment>>();
        /// <summary>
        /// Each segment is registered in every cell its bounding box covers, so long segments
        /// appear in many cells.
        /// </summary>
        public SegmentIndex(List<Piece> pieces, List<Point2> positions, float size) {
            this.size = size;
            for (int p = 0; p < pieces.Count; p++) {
                for (int i = 0; i + 1 < pieces[p].Nodes.Count; i++) {
                    var a = positions[pieces[p].Nodes[i]];
                    var b = positions[pieces[p].Nodes[i + 1]];
                    foreach (var key in Keys(Math.Min(a.X, b.X), Math.Min(a.Z, b.Z), Math.Max(a.X, b.X), Math.Max(a.Z, b.Z))) {
                        if (!cells.TryGetValue(key, out var list)) { cells[key] = list = new List<Segment>(); }
                        list.Add(new Segment(p, i));
                    }
                }
            }
        }
        /// <summary>Each segment whose cells touch the box around <paramref name="a"/> and <paramref name="b"/> grown by the margin, once.</summary>
        public IEnumerable<Segment> Near(Point2 a, Point2 b, float margin) {
            // A segment found in several cells is yielded once; the results are candidates only,
            // and callers test real distances.
            var seen = new HashSet<(int, int)>();
            foreach (var key in Keys(Math.Min(a.X, b.X) - margin, Math.Min(a.Z, b.Z) - margin, Math.Max(a.X, b.X) + margin, Math.Max(a.Z, b.Z) + margin)) {
                if (!cells.TryGetValue(key, out var list)) { continue; }
                foreach (var segment in list) { if (seen.Add((segment.Piece, segment.Index))) { yield return segment; } }
            }
        }
        /// <summary>
        /// Cell keys covering the box, ends included, using Floor so negative coordinates fall in
        /// the right cell.
        /// </summary>
        IEnumerable<(int, int)> Keys(float x0, float z0, float x1, float z1) {
            for (int x = (int)Math.Floor(x0 / size); x <= (int)Math.Floor(x1 / size); x++) for (int z = (int)Math.Floor(z0 / size); z <= (int)Math.Floor(z1 / size); z++) { yield return (x, z); }
        }
    }
    /// <summary>A junction corner: the wedge between two arms and the chamfer line across it.</summary>
    private readonly struct Corner {
        /// <summary>
        /// A and B are the points at Reach... along the two arms' centre lines where the chamfer
        /// line crosses them; Cut and Bisector place the chamfer line, and Reach bounds how far
        /// from the junction a cut point may lie.
        /// </summary>
        public readonly Point2 Junction, A, B, Bisector;
        public readonly float Cut, Reach;
        public readonly float MinX, MinZ, MaxX, MaxZ;
        /// <summary>
        /// The box covers the junction and both arm points and lets Shave reject distant corners
        /// cheaply.
        /// </summary>
        public Corner(Point2 junction, Point2 a, Point2 b, Point2 bisector, float cut, float reach) {
            Junction = junction; A = a; B = b; Bisector = bisector; Cut = cut; Reach = reach;
            MinX = Math.Min(junction.X, Math.Min(a.X, b.X));
            MaxX = Math.Max(junction.X, Math.Max(a.X, b.X));
            MinZ = Math.Min(junction.Z, Math.Min(a.Z, b.Z));
            MaxZ = Math.Max(junction.Z, Math.Max(a.Z, b.Z));
        }
        /// <summary>Positive on the junction's side of the chamfer line.</summary>
        public float Short(Point2 p) { return Cut - ((p.X - Junction.X) * Bisector.X + (p.Z - Junction.Z) * Bisector.Z); }
        /// <summary>
        /// True when p is counter-clockwise from A and clockwise from B, in the same sense as the
        /// arm sort; arm angles of at most 150 degrees keep the wedge convex, so two cross products
        /// suffice.
        /// </summary>
        public bool InWedge(Point2 p) {
            float ax = A.X - Junction.X, az = A.Z - Junction.Z, bx = B.X - Junction.X, bz = B.Z - Junction.Z;
            float px = p.X - Junction.X, pz = p.Z - Junction.Z;
            return ax * pz - az * px >= 0f && px * bz - pz * bx >= 0f;
        }
    }
}
}
