using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Cyviro.World {
public static partial class ArenaBuilder {
    /// <summary>
    /// Builds an arena from an OpenStreetMap extract: the drivable roads inside the bounds with
    /// their bridges and tunnels, the ground under them, the mapped buildings, the roundabout
    /// islands and the road graph with its objectives and spawns.
    /// </summary>
    public static ArenaData Build(ArenaSpec spec, OsmData osm, IElevationSource elevation, IReadOnlyList<string> sources, string attribution) {
        if (spec == null || osm == null || elevation == null) { throw new ArgumentNullException(spec == null ? nameof(spec) : osm == null ? nameof(osm) : nameof(elevation)); }
        float scale = spec.WorldScale;
        var projection = new GeoProjection(spec.Bounds.Center, scale);
        var southWest = projection.ToLocal(new GeoPoint(spec.Bounds.South, spec.Bounds.West));
        var northEast = projection.ToLocal(new GeoPoint(spec.Bounds.North, spec.Bounds.East));
        var arena = new ArenaData {
            GeneratorVersion = GeneratorVersion, Name = spec.Name, Origin = spec.Bounds.Center, WorldScale = scale,
            MinX = southWest.X, MinZ = southWest.Z, MaxX = northEast.X, MaxZ = northEast.Z, Attribution = attribution ?? "",
        };
        if (sources != null) { arena.Sources.AddRange(sources); }
        var quality = arena.Quality;

        // The natural ground, one sample per cell corner, in world units above the lowest sample.
        float cell = spec.CellSize * scale;
        int columns = (int)Math.Ceiling((arena.MaxX - arena.MinX) / cell) + 1, rows = (int)Math.Ceiling((arena.MaxZ - arena.MinZ) / cell) + 1;
        var raw = new double[columns * rows];
        for (int row = 0; row < rows; row++) {
            for (int column = 0; column < columns; column++) {
                raw[row * columns + column] = elevation.ElevationAt(projection.ToGeo(arena.MinX + column * cell, arena.MinZ + row * cell));
            }
        }
        arena.BaseElevation = (float)Math.Floor(raw.Min());
        var ground = new HeightField(arena.MinX, arena.MinZ, cell, columns, rows, raw.Select(e => (float)(e - arena.BaseElevation) * scale).ToArray());

        var pieces = new List<Piece>();
        var positions = new List<Point2>();
        Pieces(osm, projection, arena, scale, pieces, positions);
        if (pieces.Count == 0) { throw new InvalidOperationException($"{spec.Name}: no drivable road inside the bounds."); }
        var rings = Roundabouts(pieces, positions, scale);
        var outlines = BuildingOutlines(osm, projection, arena.MinX, arena.MinZ, arena.MaxX, arena.MaxZ);
        if (spec.FitStreetsToBuildings) { quality["streets_fitted"] = FitStreetsToBuildings(pieces, positions, outlines); }

        // Roads lie on the natural ground; bridges and tunnels run straight between their ends and
        // the roads under them are lowered to clear them.
        var surfaceNode = new bool[positions.Count];
        foreach (var piece in pieces.Where(p => p.Tagged == RoadStructure.Surface)) { foreach (int node in piece.Nodes) { surfaceNode[node] = true; } }
        var heights = positions.Select(p => ground.Sample(p.X, p.Z)).ToArray();
        InterpolateStructures(pieces, positions, heights, surfaceNode);
        quality["clearance_conflicts"] = EnforceClearance(pieces, positions, heights, out int sideNodes);
        quality["clearance_side_nodes"] = sideNodes;

        var index = new SegmentIndex(pieces, positions, 32f);
        float widest = pieces.Max(p => p.Width);
        arena.Islands.AddRange(Islands(rings, pieces, positions, heights, index));
        var corners = JunctionCorners(pieces, positions);
        arena.Terrain = ShapeGround(ground, pieces, positions, heights, index, widest, out int holes);
        quality["terrain_holes"] = holes;
        quality["buildings_dropped"] = AddBuildings(arena, outlines, arena.Terrain, ground, pieces, positions, index, widest, scale, quality, corners, out int trimmed);
        quality["buildings_trimmed"] = trimmed;
        quality["buildings_nested"] = RemoveNested(arena.Buildings, scale);
        quality["gap_fills"] = FillGaps(arena, pieces, positions, index, widest, out float fillArea);
        quality["gap_fill_area"] = fillArea;

        foreach (var piece in pieces) {
            var line = piece.Nodes.Select(n => new Point3(positions[n].X, heights[n], positions[n].Z)).ToList();
            arena.Roads.Add(new ArenaRoad(piece.Kind, piece.Name, piece.Layer, piece.Width, line, piece.Segments.ToList(), piece.OneWay, piece.Lanes, piece.Surface));
        }
        BuildGraph(arena, pieces, positions, heights, quality);
        quality["bridges_m"] = SegmentLength(pieces, positions, RoadStructure.Bridge) / scale;
        quality["tunnels_m"] = SegmentLength(pieces, positions, RoadStructure.Tunnel) / scale;
        quality["water_share"] = WaterShare(raw, ground, pieces, positions, index, scale);
        ArenaAnalysis.Analyse(arena);
        return arena;
    }

    /// <summary>Track gauge in millimetres from a gauge tag; the first of several, standard gauge when missing or out of range.</summary>
    public static int Gauge(string value) {
        string first = (value ?? "").Split(';')[0].Trim();
        return int.TryParse(first, NumberStyles.Integer, CultureInfo.InvariantCulture, out int gauge) && gauge >= 300 && gauge <= 3000 ? gauge : StandardGauge;
    }

    /// <summary>
    /// Turns every drivable way into pieces cut to the bounds, with nodes shared where ways share
    /// them and no segment longer than MaxSegmentLength.
    /// </summary>
    private static void Pieces(OsmData osm, GeoProjection projection, ArenaData arena, float scale, List<Piece> pieces, List<Point2> positions) {
        var ids = new Dictionary<long, int>();
        int Shared(long id) {
            if (!ids.TryGetValue(id, out int node)) { ids[id] = node = positions.Count; positions.Add(projection.ToLocal(osm.Nodes[id])); }
            return node;
        }
        int Fresh(Point2 p) { positions.Add(p); return positions.Count - 1; }
        float longest = MaxSegmentLength * scale;
        foreach (var way in osm.Ways) {
            if (!IsDrivable(way) || way.NodeIds.Any(id => !osm.Nodes.ContainsKey(id))) { continue; }
            Piece piece = null;
            void Close() {
                if (piece != null && piece.Nodes.Count >= 2) { pieces.Add(piece); }
                piece = null;
            }
            void Reach(int node) {
                int from = piece.Nodes[piece.Nodes.Count - 1];
                float length = Distance(positions[from], positions[node]);
                if (length < RoadSink) { return; }
                // A long segment is split evenly so the road can follow the ground.
                int parts = (int)Math.Ceiling(length / longest);
                for (int k = 1; k < parts; k++) {
                    piece.Nodes.Add(Fresh(Lerp(positions[from], positions[node], k / (float)parts)));
                    piece.Segments.Add(piece.Tagged);
                }
                piece.Nodes.Add(node);
                piece.Segments.Add(piece.Tagged);
            }
            for (int i = 0; i + 1 < way.NodeIds.Count; i++) {
                Point2 a = projection.ToLocal(osm.Nodes[way.NodeIds[i]]), b = projection.ToLocal(osm.Nodes[way.NodeIds[i + 1]]);
                if (!Clip(a, b, arena.MinX, arena.MinZ, arena.MaxX, arena.MaxZ, out float t0, out float t1)) { Close(); continue; }
                // A way entering the box starts a new piece at the crossing, and one leaving it ends
                // there; crossings are never shared.
                if (t0 > 0f) { Close(); }
                if (piece == null) {
                    piece = NewPiece(way, scale);
                    piece.Nodes.Add(t0 > 0f ? Fresh(Lerp(a, b, t0)) : Shared(way.NodeIds[i]));
                }
                Reach(t1 < 1f ? Fresh(Lerp(a, b, t1)) : Shared(way.NodeIds[i + 1]));
                if (t1 < 1f) { Close(); }
            }
            Close();
        }
    }

    /// <summary>
    /// Share of the ground at or below WaterLevel metres above the sea and more than
    /// WaterRoadDistance from every road: ground the map leaves as water.
    /// </summary>
    private static float WaterShare(double[] raw, HeightField ground, List<Piece> pieces, List<Point2> positions, SegmentIndex index, float scale) {
        int wet = 0;
        float reach = WaterRoadDistance * scale;
        for (int row = 0; row < ground.Rows; row++) {
            for (int column = 0; column < ground.Columns; column++) {
                if (raw[row * ground.Columns + column] > WaterLevel) { continue; }
                var point = new Point2(ground.X(column), ground.Z(row));
                bool road = index.Near(point, point, reach).Any(s => DistanceToSegment(point, positions[pieces[s.Piece].Nodes[s.Index]], positions[pieces[s.Piece].Nodes[s.Index + 1]], out _) < reach);
                if (!road) { wet++; }
            }
        }
        return (float)wet / raw.Length;
    }
}
}
