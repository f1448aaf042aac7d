/*
 * Reads and writes arenas as a line-based text format in which each section starts with a keyword
 * line and the sections come in a fixed order. Read walks the sections through LineReader, which
 * keeps one line of lookahead so that optional sections can be detected with PeekKeyword before
 * they are consumed. Every mismatch throws a FormatException that names the line number. Write
 * emits the same sections through LineWriter at the newest version, writes every optional section
 * even when it is empty, and formats numbers in the invariant culture. Floats are rounded: two
 * decimals for most values, one for outline coordinates, and four for scale, slopes and quality.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Cyviro.Core;

namespace Cyviro.World;

public static class ArenaFormat
{
    /// <summary>
    /// First token of the first line; the second token on that line is the format version.
    /// </summary>
    private const string Magic = "cyviro-arena";

    public static ArenaData Read(TextReader input)
    {
        var reader = new LineReader(input);
        // The header must be exactly two space-separated fields, the magic word followed by the
        // version.
        var header = reader.Next(2);
        if (header[0] != Magic)
        {
            throw reader.Error("Not a Cyviro arena file.");
        }

        // Versions 1 to FormatVersion are accepted. Only buildings and islands branch on the
        // version; the later optional sections are found by peeking at the next keyword instead.
        int version = reader.Int(header[1]);
        if (version < 1 || version > ArenaData.FormatVersion)
        {
            throw reader.Error(
                $"Unsupported arena format {header[1]}; expected 1 to {ArenaData.FormatVersion}.");
        }

        var data = new ArenaData
        {
            GeneratorVersion = reader.Int(reader.Expect("generator", 2)[1])
        };
        // RestOf keeps the name's internal spaces, and a bare "name" line gives an empty name.
        data.Name = reader.RestOf("name");
        var origin = reader.Expect("origin", 3);
        data.Origin = new GeoPoint(reader.Double(origin[1]), reader.Double(origin[2]));
        var bounds = reader.Expect("bounds", 5);
        data.MinX = reader.Float(bounds[1]);
        data.MinZ = reader.Float(bounds[2]);
        data.MaxX = reader.Float(bounds[3]);
        data.MaxZ = reader.Float(bounds[4]);
        data.BaseElevation = reader.Float(reader.Expect("base", 2)[1]);
        // Optional. When the line is absent, WorldScale keeps its default of 1.
        if (reader.PeekKeyword() == "scale")
        {
            data.WorldScale = reader.Float(reader.Expect("scale", 2)[1]);
        }

        // There can be zero or more source lines, each holding free text.
        while (reader.PeekKeyword() == "source")
        {
            data.Sources.Add(reader.RestOf("source"));
        }

        data.Attribution = reader.RestOf("attribution");

        // A count line, then exactly that many node lines, each with four fields.
        var nodes = new RoadNode[reader.Int(reader.Expect("nodes", 2)[1])];
        for (int i = 0; i < nodes.Length; i++)
        {
            // The file stores x, height, z, layer (see Write). Fields 1 and 2 are passed to the
            // constructor swapped.
            var f = reader.Next(4);
            nodes[i] = new RoadNode(
                reader.Float(f[0]),
                reader.Float(f[2]),
                reader.Float(f[1]),
                reader.Int(f[3]));
        }

        // Each edge line holds from, to and length, and the first two are node indices.
        var edges = new RoadEdge[reader.Int(reader.Expect("edges", 2)[1])];
        for (int i = 0; i < edges.Length; i++)
        {
            var f = reader.Next(3);
            edges[i] = new RoadEdge(
                reader.Int(f[0]),
                reader.Int(f[1]),
                reader.Float(f[2]));
        }

        // The graph is built only after both the node list and the edge list have been read.
        data.Graph = new RoadGraph(nodes, edges);
        int roadCount = reader.Int(reader.Expect("roads", 2)[1]);
        for (int i = 0; i < roadCount; i++)
        {
            // Names are free text: the tail of the line, spaces kept.
            var (head, name) = reader.HeaderWithText("road", 5);
            // The fifth header field is the point count, and the road's name is the text after it.
            int points = reader.Int(head[4]);
            // All points sit on one line with four values each (x, y, z, structure code). For
            // example, 3 points need exactly 12 values.
            var values = reader.Next(points * 4);
            var line = new Point3[points];
            // One structure per segment, so 3 points give 2 structures, which matches the rule in
            // the ArenaRoad constructor.
            var structures = new RoadStructure[points - 1];
            for (int p = 0; p < points; p++)
            {
                line[p] = new Point3(
                    reader.Float(values[p * 4]),
                    reader.Float(values[p * 4 + 1]),
                    reader.Float(values[p * 4 + 2]));
                // The last point's fourth value is never parsed; Write puts "-" there.
                if (p < points - 1)
                {
                    structures[p] = Structure(reader, values[p * 4 + 3]);
                }
            }

            // The header fields in order are kind, layer, width and point count.
            var road = new ArenaRoad(
                head[1],
                name,
                reader.Int(head[2]),
                reader.Float(head[3]),
                line,
                structures);
            // Optional, and read only directly after its road. Any nonzero first value means
            // one-way.
            if (reader.PeekKeyword() == "traffic")
            {
                var traffic = reader.Expect("traffic", 3);
                road.OneWay = reader.Int(traffic[1]) != 0;
                road.Lanes = reader.Int(traffic[2]);
            }
            if (reader.PeekKeyword() == "surface")
            {
                var surface = reader.Expect("surface", 2);
                // Surface names are matched without regard to case, and an unknown name stops the
                // read.
                if (!Enum.TryParse<RoadSurface>(surface[1], true, out var kind))
                {
                    throw reader.Error($"Unknown road surface '{surface[1]}'.");
                }
                road.Surface = kind;
            }
            data.Roads.Add(road);
        }

        int buildingCount = reader.Int(reader.Expect("buildings", 2)[1]);
        // Version 2 building lines start with base, top, levels, seed, kind and count, which is
        // six leading fields; version 1 lines start with base, top and count, which is three. In
        // both layouts the count is the last leading field.
        int leading = version >= 2 ? 6 : 3;
        for (int i = 0; i < buildingCount; i++)
        {
            var fields = reader.NextAny();
            int points = reader.Int(fields[leading - 1]);
            // For example, a version 2 line with 4 points must hold 6 + 4 * 2 = 14 fields.
            if (fields.Length != leading + points * 2)
            {
                throw reader.Error("Building outline length does not match its point count.");
            }
            var outline = new Point2[points];
            for (int p = 0; p < points; p++)
            {
                outline[p] = new Point2(
                    reader.Float(fields[leading + p * 2]),
                    reader.Float(fields[leading + 1 + p * 2]));
            }
            // Version 1 buildings receive the constructor defaults for levels, seed and kind.
            data.Buildings.Add(version >= 2
                ? new ArenaBuilding(
                    reader.Float(fields[0]),
                    reader.Float(fields[1]),
                    outline,
                    reader.Float(fields[2]),
                    reader.Int(fields[3]),
                    (BuildingKind)reader.Int(fields[4]))
                : new ArenaBuilding(
                    reader.Float(fields[0]),
                    reader.Float(fields[1]),
                    outline));
        }

        // Version 1 files have no island section, so Islands stays empty for them.
        if (version >= 2)
        {
            int islands = reader.Int(reader.Expect("islands", 2)[1]);
            for (int i = 0; i < islands; i++)
            {
                // Each island line holds x, z, radius, height, slopeX and slopeZ.
                var f = reader.Next(6);
                data.Islands.Add(new RoundaboutIsland(
                    reader.Float(f[0]), reader.Float(f[1]), reader.Float(f[2]),
                    reader.Float(f[3]), reader.Float(f[4]), reader.Float(f[5])));
            }
        }

        // The terrain header holds columns, rows, cell size, origin x and origin z.
        var terrain = reader.Expect("terrain", 6);
        int columns = reader.Int(terrain[1]);
        int rows = reader.Int(terrain[2]);
        // The product is computed as a long so that it cannot overflow. For example, a 50000 by
        // 50000 grid gives 2.5 billion, which is above int.MaxValue and is rejected.
        if (columns < 2 || rows < 2 || (long)columns * rows > int.MaxValue)
        {
            throw reader.Error($"Invalid terrain grid {terrain[1]} x {terrain[2]}.");
        }

        // Grown row by row so the grid only takes as much memory as the file supplies.
        var heightList = new List<float>();
        for (int row = 0; row < rows; row++)
        {
            // Each grid row is one line of exactly `columns` values, stored row-major to match
            // HeightField.Height.
            var values = reader.Next(columns);
            for (int c = 0; c < columns; c++)
            {
                heightList.Add(reader.Float(values[c]));
            }
        }
        var heights = heightList.ToArray();

        // Holes are stored per cell, not per vertex. For example, 3 by 3 vertices give 4 cells,
        // indexed from 0 to 3.
        var holes = new bool[(columns - 1) * (rows - 1)];
        foreach (int cell in reader.List("holes"))
        {
            // A cell listed twice is simply set to true again.
            if (cell < 0 || cell >= holes.Length)
            {
                throw reader.Error($"Hole cell {cell} is outside the terrain.");
            }
            holes[cell] = true;
        }

        // The file stores cell size before the origin, while the constructor takes the origin
        // first.
        data.Terrain = new HeightField(
            reader.Float(terrain[4]),
            reader.Float(terrain[5]),
            reader.Float(terrain[3]),
            columns,
            rows,
            heights,
            holes);
        // These node indices are read as plain integers and are not checked against the graph
        // here.
        data.SpawnNodes = reader.List("spawns");
        data.ObjectiveNodes = reader.List("objectives");
        int names = reader.Int(reader.Expect("quality", 2)[1]);
        for (int i = 0; i < names; i++)
        {
            var qualityField = reader.Next(2);
            // A repeated key overwrites the earlier value.
            data.Quality[qualityField[0]] = reader.Float(qualityField[1]);
        }

        // An "areas" line means a "paths" section must follow it.
        if (reader.PeekKeyword() == "areas")
        {
            int areaCount = reader.Int(reader.Expect("areas", 2)[1]);
            for (int i = 0; i < areaCount; i++)
            {
                var f = reader.NextAny();
                // Each area line holds kind, count and then x z pairs. Points reads the count from
                // field 1.
                if (f.Length < 2 || !Enum.TryParse<AreaKind>(f[0], true, out var kind))
                {
                    throw reader.Error("Malformed area.");
                }
                // A well-formed line with fewer than three points makes ArenaArea throw an
                // ArgumentException rather than a FormatException.
                data.Areas.Add(new ArenaArea(kind, Points(reader, f)));
            }
            int pathCount = reader.Int(reader.Expect("paths", 2)[1]);
            for (int i = 0; i < pathCount; i++)
            {
                var f = reader.NextAny();
                if (f.Length < 2)
                {
                    throw reader.Error("Malformed path.");
                }

                // Each path line holds width, count and then x z pairs. ArenaPath throws for a
                // width of zero or less.
                data.Paths.Add(new ArenaPath(reader.Float(f[0]), Points(reader, f)));
            }
        }

        if (reader.PeekKeyword() == "drops")
        {
            data.DropNodes = reader.List("drops");
        }

        // Each prop line holds model, x, z and yaw. The model is kept as the raw token, so a "-"
        // written for an empty model reads back as "-".
        if (reader.PeekKeyword() == "dressing")
        {
            int props = reader.Int(reader.Expect("dressing", 2)[1]);
            for (int i = 0; i < props; i++)
            {
                var f = reader.Next(4);
                data.Dressing.Add(new ArenaProp(
                    f[0],
                    reader.Float(f[1]),
                    reader.Float(f[2]),
                    reader.Float(f[3])));
            }
        }

        // A "walkways" line means a "marks" section must follow it.
        if (reader.PeekKeyword() == "walkways")
        {
            int walkways = reader.Int(reader.Expect("walkways", 2)[1]);
            for (int i = 0; i < walkways; i++)
            {
                var f = reader.NextAny();
                // The minimum is four fields: kind, layer, crossing and count.
                if (f.Length < 4 ||
                    !Enum.TryParse<WalkwayKind>(f[0], true, out var kind) ||
                    !Enum.TryParse<CrossingControl>(f[2], true, out var crossing))
                {
                    throw reader.Error("Malformed walkway.");
                }

                // Skipping two fields puts the crossing at index 0 and the count at index 1, which
                // is where Points looks. For example, "path 0 none 2 0 0 5 5" becomes
                // ["none","2","0","0","5","5"], whose length of 6 equals 2 + 2 * 2.
                var points = Points(reader, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Skip(f, 2)));
                data.Walkways.Add(new ArenaWalkway(kind, reader.Int(f[1]), crossing, points));
            }

            int markCount = reader.Int(reader.Expect("marks", 2)[1]);
            for (int i = 0; i < markCount; i++)
            {
                // Each mark line holds kind, control, x and z, and both names are matched without
                // regard to case.
                var f = reader.Next(4);
                if (!Enum.TryParse<RoadMarkKind>(f[0], true, out var kind) ||
                    !Enum.TryParse<CrossingControl>(f[1], true, out var control))
                {
                    throw reader.Error("Malformed mark.");
                }

                data.Marks.Add(new ArenaRoadMark(
                    kind,
                    control,
                    reader.Float(f[2]),
                    reader.Float(f[3])));
            }
        }

        // A "points" line means a "rails" section must follow it.
        if (reader.PeekKeyword() == "points")
        {
            int points = reader.Int(reader.Expect("points", 2)[1]);
            for (int i = 0; i < points; i++)
            {
                var f = reader.Next(3);
                if (!Enum.TryParse<PointKind>(f[0], true, out var kind))
                {
                    throw reader.Error("Malformed point.");
                }

                data.Points.Add(new ArenaPoint(kind, reader.Float(f[1]), reader.Float(f[2])));
            }

            int railCount = reader.Int(reader.Expect("rails", 2)[1]);
            for (int i = 0; i < railCount; i++)
            {
                var f = reader.NextAny();
                if (f.Length < 3)
                {
                    throw reader.Error("Malformed rail.");
                }

                // Skipping one field puts tracks at index 0 and the count at index 1 for Points.
                // ArenaRail throws for a gauge outside 300–3000 or for tracks outside 1–4.
                data.Rails.Add(new ArenaRail(
                    reader.Int(f[0]),
                    reader.Int(f[1]),
                    Points(reader, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Skip(f, 1)))));
            }
        }

        // The line must be exactly "end". Lines after it are not read.
        reader.Expect("end", 1);
        return data;
    }

    /// <summary>Writes an arena in the form Read reads, at the newest format version.</summary>
    public static void Write(ArenaData data, TextWriter output)
    {
        var w = new LineWriter(output);
        // Write always stamps the newest version, so the file it produces takes every version 2
        // and later branch in Read.
        w.Line(Magic, ArenaData.FormatVersion);
        w.Line("generator", data.GeneratorVersion);
        // Text turns line breaks into spaces, so a name can never spill onto a second line.
        w.Text("name", data.Name);
        // The "R" format writes the shortest string that parses back to the same double, so the
        // origin is not rounded the way floats are.
        w.Line("origin", data.Origin.Latitude.ToString("R", CultureInfo.InvariantCulture),
            data.Origin.Longitude.ToString("R", CultureInfo.InvariantCulture));
        w.Line("bounds", F(data.MinX), F(data.MinZ), F(data.MaxX), F(data.MaxZ));
        w.Line("base", F(data.BaseElevation));
        w.Line("scale", F4(data.WorldScale));
        foreach (var source in data.Sources)
        {
            w.Text("source", source);
        }
        w.Text("attribution", data.Attribution);

        w.Line("nodes", data.Graph.Nodes.Count);
        foreach (var node in data.Graph.Nodes)
        {
            // Nodes are written as x, height, z, layer; Read passes fields 1 and 2 to RoadNode
            // swapped.
            w.Line(F(node.X), F(node.Height), F(node.Z), node.Layer);
        }
        w.Line("edges", data.Graph.Edges.Count);
        foreach (var edge in data.Graph.Edges)
        {
            w.Line(edge.From, edge.To, F(edge.Length));
        }

        w.Line("roads", data.Roads.Count);
        foreach (var road in data.Roads)
        {
            // Token makes the kind a single field. The name goes last, because Read takes the rest
            // of the line as the name and so keeps its spaces.
            w.Text($"road {Token(road.Kind)} {road.Layer} {F(road.Width)} {road.Points.Count}", road.Name);
            var line = new System.Text.StringBuilder();
            for (int p = 0; p < road.Points.Count; p++)
            {
                var point = road.Points[p];
                // Each segment gets S, B or T, and any other structure value is written as S. The
                // last point has no segment, so it gets "-".
                string code = p < road.Segments.Count
                    ? road.Segments[p] switch { RoadStructure.Bridge => "B", RoadStructure.Tunnel => "T", _ => "S" }
                    : "-";
                line.Append(p == 0 ? "" : " ").Append(F(point.X)).Append(' ').Append(F(point.Y))
                    .Append(' ').Append(F(point.Z)).Append(' ').Append(code);
            }
            w.Raw(line.ToString());
            // Written only when a value differs from the default that Read leaves in place when
            // the line is missing.
            if (road.OneWay || road.Lanes != 0)
            {
                w.Line("traffic", road.OneWay ? 1 : 0, road.Lanes);
            }
            if (road.Surface != RoadSurface.Unknown)
            {
                w.Line("surface", Lower(road.Surface));
            }
        }

        w.Line("buildings", data.Buildings.Count);
        foreach (var b in data.Buildings)
        {
            // Buildings always use the version 2 layout: base, top, levels, seed, numeric kind,
            // then count and points.
            w.Raw(Outline(new System.Text.StringBuilder().Append(F(b.Base)).Append(' ').Append(F(b.Top))
                .Append(' ').Append(F(b.Levels)).Append(' ').Append(b.Seed).Append(' ').Append((int)b.Kind), b.Footprint));
        }
        w.Line("islands", data.Islands.Count);
        foreach (var i in data.Islands)
        {
            w.Line(F(i.X), F(i.Z), F(i.Radius), F(i.Height), F4(i.SlopeX), F4(i.SlopeZ));
        }

        var t = data.Terrain;
        w.Line("terrain", t.Columns, t.Rows, F(t.CellSize), F(t.OriginX), F(t.OriginZ));
        for (int row = 0; row < t.Rows; row++)
        {
            var values = new string[t.Columns];
            for (int c = 0; c < t.Columns; c++)
            {
                // Heights are written row by row, in the same row-major order that Read fills
                // them.
                values[c] = F(t.Height(c, row));
            }
            w.Raw(string.Join(" ", values));
        }
        var holes = new List<int>();
        // Only the indices of the true cells are written, and an arena without holes gives "holes
        // 0".
        for (int cell = 0; cell < t.Holes.Length; cell++)
        {
            if (t.Holes[cell]) holes.Add(cell);
        }
        WriteList(w, "holes", holes);
        WriteList(w, "spawns", data.SpawnNodes);
        WriteList(w, "objectives", data.ObjectiveNodes);
        w.Line("quality", data.Quality.Count);
        foreach (var pair in data.Quality)
        {
            // Token turns an empty key into "-" and replaces spaces with underscores, so each
            // quality line splits into exactly two fields.
            w.Line(Token(pair.Key), F4(pair.Value));
        }

        w.Line("areas", data.Areas.Count);
        foreach (var area in data.Areas)
        {
            // Kind names are written in lower case; Read matches them without regard to case.
            w.Raw(Outline(new System.Text.StringBuilder(AreaToken(area.Kind)), area.Outline));
        }
        w.Line("paths", data.Paths.Count);
        foreach (var path in data.Paths)
        {
            w.Raw(Outline(new System.Text.StringBuilder(F(path.Width)), path.Points));
        }
        WriteList(w, "drops", data.DropNodes);
        w.Line("dressing", data.Dressing.Count);
        foreach (var prop in data.Dressing)
        {
            w.Line(Token(prop.Model), F(prop.X), F(prop.Z), F(prop.Yaw));
        }
        w.Line("walkways", data.Walkways.Count);
        foreach (var walk in data.Walkways)
        {
            // The walkway line holds kind, layer, crossing, count and points, which are the
            // offsets Read skips to reach the count.
            w.Raw(Outline(new System.Text.StringBuilder($"{Lower(walk.Kind)} {walk.Layer} {Lower(walk.Crossing)}"), walk.Points));
        }
        w.Line("marks", data.Marks.Count);
        foreach (var mark in data.Marks)
        {
            w.Line(Lower(mark.Kind), Lower(mark.Control), F(mark.X), F(mark.Z));
        }
        w.Line("points", data.Points.Count);
        foreach (var point in data.Points)
        {
            w.Line(Lower(point.Kind), F(point.X), F(point.Z));
        }
        w.Line("rails", data.Rails.Count);
        foreach (var rail in data.Rails)
        {
            // Gauge and tracks come first, then the count, matching Read's skip of one field.
            w.Raw(Outline(new System.Text.StringBuilder($"{rail.Gauge} {rail.Tracks}"), rail.Points));
        }
        w.Raw("end");
    }

    private static void WriteList(LineWriter w, string keyword, IReadOnlyCollection<int> values)
    {
        // Writes "keyword count v1 v2 ...". An empty list gives "keyword 0", which List accepts as
        // zero values.
        w.Raw(keyword + " " + values.Count + (values.Count > 0 ? " " + string.Join(" ", values) : ""));
    }

    private static string Outline(
        System.Text.StringBuilder line,
        IReadOnlyList<Point2> points)
    {
        // Coordinates are rounded to one decimal. For example, (12.345, 7) is written as "12.3 7".
        line.Append(' ').Append(points.Count);
        foreach (var p in points)
        {
            line.Append(' ').Append(F1(p.X)).Append(' ').Append(F1(p.Z));
        }
        return line.ToString();
    }

    private static Point2[] Points(LineReader reader, string[] line)
    {
        // The count sits in field 1 and the coordinate pairs start at field 2. For example, a
        // count of 3 needs 2 + 3 * 2 = 8 fields.
        int count = reader.Int(line[1]);
        if (line.Length != 2 + count * 2)
        {
            throw reader.Error("Outline length does not match its point count.");
        }

        var result = new Point2[count];
        for (int p = 0; p < count; p++)
        {
            result[p] = new Point2(
                reader.Float(line[2 + p * 2]),
                reader.Float(line[3 + p * 2]));
        }
        return result;
    }

    private static string AreaToken(AreaKind kind) => kind.ToString().ToLowerInvariant();

    private static string Lower<T>(T value)
        where T : Enum => value.ToString().ToLowerInvariant();

    private static RoadStructure Structure(LineReader reader, string code)
    {
        // The codes are case-sensitive, so a lower-case "b" is rejected.
        return code switch
        {
            "S" => RoadStructure.Surface,
            "B" => RoadStructure.Bridge,
            "T" => RoadStructure.Tunnel,
            _ => throw reader.Error($"Unknown road structure '{code}'.")
        };
    }

    private static string F(float value)
    {
        // Up to two decimals, with trailing zeros dropped. For example, 3.456 gives "3.46" and 2.0
        // gives "2".
        return value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    private static string F1(float value) => value.ToString("0.#", CultureInfo.InvariantCulture);

    private static string F4(float value) => value.ToString("0.####", CultureInfo.InvariantCulture);

    // Names are opaque text; a space inside one would break the grammar.
    private static string Token(string value) =>
        string.IsNullOrEmpty(value) ? "-" : value.Replace(' ', '_');

    /// <summary>
    /// Every line ends with "\n" on every platform, and nothing is flushed or closed here.
    /// </summary>
    private sealed class LineWriter
    {
        private readonly TextWriter output;

        public LineWriter(TextWriter output)
        {
            this.output = output;
        }

        public void Line(params object[] values)
        {
            // Values are joined with single spaces and converted in the invariant culture.
            output.Write(string.Join(" ", System.Linq.Enumerable.Select(
                values,
                v => Convert.ToString(v, CultureInfo.InvariantCulture))) + "\n");
        }

        public void Text(string prefix, string text)
        {
            // A null text is written as empty. A bare prefix still gets a trailing space, which
            // RestOf and HeaderWithText both accept.
            output.Write(prefix + " " + (text ?? "").Replace('\n', ' ').Replace('\r', ' ') + "\n");
        }

        public void Raw(string line)
        {
            output.Write(line + "\n");
        }
    }

    /// <summary>
    /// `pending` holds at most one line of lookahead. `number` counts the lines actually consumed,
    /// so error messages name the line that was read last.
    /// </summary>
    private sealed class LineReader
    {
        private readonly TextReader input;
        private string? pending;
        private int number;

        public LineReader(TextReader input)
        {
            this.input = input;
        }

        public FormatException Error(string message)
        {
            return new FormatException($"Arena line {number}: {message}");
        }

        public string? PeekKeyword()
        {
            // Peeking reads ahead without advancing `number`, and it returns null at end of input
            // instead of throwing.
            pending ??= input.ReadLine();
            if (pending == null)
            {
                return null;
            }

            int space = pending.IndexOf(' ');
            return space < 0 ? pending : pending.Substring(0, space);
        }

        private string ReadLine()
        {
            // Takes the peeked line if there is one. The counter advances even at end of input, so
            // the error names the line after the last one.
            string? line = pending ?? input.ReadLine();
            pending = null;
            number++;
            if (line == null)
            {
                throw Error("Unexpected end of file.");
            }
            return line;
        }

        public string[] NextAny()
        {
            // Fields are split on spaces only, and empty entries are dropped, so repeated spaces
            // are tolerated.
            return ReadLine().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public string[] Next(int count)
        {
            var fields = NextAny();
            if (fields.Length != count)
            {
                throw Error($"Expected {count} values, found {fields.Length}.");
            }
            return fields;
        }

        public string[] Expect(string keyword, int count)
        {
            // The count includes the keyword itself; for example, "base 12.5" is Expect("base",
            // 2).
            var fields = Next(count);
            if (fields[0] != keyword)
            {
                throw Error($"Expected '{keyword}', found '{fields[0]}'.");
            }
            return fields;
        }

        public string RestOf(string keyword)
        {
            var line = ReadLine();
            // The line must be the keyword alone or the keyword followed by a space, so "names x"
            // does not match "name".
            if (line != keyword && !line.StartsWith(keyword + " ", StringComparison.Ordinal))
            {
                throw Error($"Expected '{keyword}'.");
            }
            return line.Length <= keyword.Length ? "" : line.Substring(keyword.Length + 1);
        }

        public (string[] fixedFields, string rest) HeaderWithText(string keyword, int count)
        {
            // Splitting into at most count + 1 pieces leaves the name whole. For example, with a
            // count of 5, "road a 0 6 3 Main Street" gives a last piece of "Main Street".
            var line = ReadLine().Split(new[] { ' ' }, count + 1);
            if (line.Length < count || line[0] != keyword)
            {
                throw Error($"Expected '{keyword}' header.");
            }
            // A line with exactly `count` pieces gives an empty name.
            return (System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(line, count)),
                line.Length > count ? line[count] : "");
        }

        public int[] List(string keyword)
        {
            var fields = NextAny();
            // The stated count must equal the number of values, so "spawns 2 4" is rejected, while
            // "spawns 0" gives an empty array.
            if (fields.Length < 2 || fields[0] != keyword || Int(fields[1]) != fields.Length - 2)
            {
                throw Error($"Malformed '{keyword}' list.");
            }
            return System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Select(System.Linq.Enumerable.Skip(fields, 2), Int));
        }

        public int Int(string value)
        {
            // NumberStyles.Integer allows a leading sign and surrounding whitespace, but not
            // decimals or thousands separators.
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result))
            {
                throw Error($"Invalid integer '{value}'.");
            }
            return result;
        }

        public float Float(string value)
        {
            // NaN and infinity are rejected as well, so every float read from the file is finite.
            if (!float.TryParse(
                    value,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out float result) ||
                float.IsNaN(result) || float.IsInfinity(result))
            {
                throw Error($"Invalid number '{value}'.");
            }
            return result;
        }

        public double Double(string value)
        {
            if (!double.TryParse(
                value,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double result))
            {
                throw Error($"Invalid number '{value}'.");
            }
            return result;
        }
    }
}
