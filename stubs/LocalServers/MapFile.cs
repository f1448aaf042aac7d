// Part of the local replacement servers: reads a PMTiles v3 map file (the map the tile server is given) and the
// named points of its vector tiles, which the place search looks through.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace LocalServers
{
    sealed class MapFile
    {
        readonly byte[] file;
        readonly ulong leafOffset, tileOffset;
        readonly byte internalCompression;
        readonly List<(ulong Id, ulong Offset, uint Length, uint Run)> root;

        public int MinZoom { get; }
        public int MaxZoom { get; }

        public MapFile(string path)
        {
            file = File.ReadAllBytes(path);
            if (file.Length < 127 || Encoding.ASCII.GetString(file, 0, 7) != "PMTiles" || file[7] != 3) throw new InvalidDataException(path + " is not a PMTiles v3 file.");
            leafOffset = U64(40);
            tileOffset = U64(56);
            internalCompression = file[97];
            MinZoom = file[100];
            MaxZoom = file[101];
            root = Directory(U64(8), U64(16));
        }

        ulong U64(int at) => BitConverter.ToUInt64(file, at);

        /// <summary>The stored bytes of a tile (compressed as the file keeps them), or null when the file has none.</summary>
        public byte[] Tile(int z, int x, int y)
        {
            if (z < MinZoom || z > MaxZoom || x < 0 || y < 0 || x >= 1 << z || y >= 1 << z) return null;
            ulong id = TileId(z, x, y);
            var entries = root;
            for (int depth = 0; depth < 4; depth++)
            {
                int found = -1;
                for (int i = 0; i < entries.Count && entries[i].Id <= id; i++) found = i;
                if (found < 0) return null;
                var entry = entries[found];
                if (entry.Run == 0) { entries = Directory(leafOffset + entry.Offset, entry.Length); continue; }
                if (id >= entry.Id + entry.Run) return null;
                var tile = new byte[entry.Length];
                Array.Copy(file, (long)(tileOffset + entry.Offset), tile, 0, entry.Length);
                return tile;
            }
            return null;
        }

        /// <summary>Every named point of the tiles at the highest zoom: its name and where it is.</summary>
        public List<(string Name, double Lat, double Lon)> Places()
        {
            var places = new List<(string, double, double)>();
            var seen = new HashSet<string>();
            ulong first = ((1UL << (2 * MaxZoom)) - 1) / 3, after = ((1UL << (2 * (MaxZoom + 1))) - 1) / 3;
            foreach (var entry in Entries(root, 0))
                for (ulong id = Math.Max(entry.Id, first); id < Math.Min(entry.Id + entry.Run, after); id++)
                {
                    var (x, y) = Cell(MaxZoom, id - first);
                    var tile = new byte[entry.Length];
                    Array.Copy(file, (long)(tileOffset + entry.Offset), tile, 0, entry.Length);
                    foreach (var place in NamedPoints(Inflate(tile), MaxZoom, x, y))
                        if (seen.Add(place.Name + "|" + Math.Round(place.Lat, 3) + "|" + Math.Round(place.Lon, 3))) places.Add(place);
                }
            return places;
        }

        IEnumerable<(ulong Id, ulong Offset, uint Length, uint Run)> Entries(List<(ulong Id, ulong Offset, uint Length, uint Run)> entries, int depth)
        {
            foreach (var entry in entries)
                if (entry.Run > 0) yield return entry;
                else if (depth < 4) foreach (var inner in Entries(Directory(leafOffset + entry.Offset, entry.Length), depth + 1)) yield return inner;
        }

        /// <summary>The column and row of the d-th tile along the Hilbert curve of zoom z.</summary>
        static (int X, int Y) Cell(int z, ulong d)
        {
            long x = 0, y = 0, t = (long)d;
            for (long s = 1; s < 1L << z; s *= 2)
            {
                long rx = 1 & (t / 2), ry = 1 & (t ^ rx);
                if (ry == 0)
                {
                    if (rx == 1) { x = s - 1 - x; y = s - 1 - y; }
                    (x, y) = (y, x);
                }
                x += s * rx;
                y += s * ry;
                t /= 4;
            }
            return ((int)x, (int)y);
        }

        List<(ulong, ulong, uint, uint)> Directory(ulong offset, ulong length)
        {
            var bytes = new byte[length];
            Array.Copy(file, (long)offset, bytes, 0, (long)length);
            if (internalCompression == 2) bytes = Inflate(bytes);
            int at = 0;
            int count = (int)Varint(bytes, ref at);
            var ids = new ulong[count];
            var runs = new uint[count];
            var lengths = new uint[count];
            var offsets = new ulong[count];
            ulong last = 0;
            for (int i = 0; i < count; i++) ids[i] = last += Varint(bytes, ref at);
            for (int i = 0; i < count; i++) runs[i] = (uint)Varint(bytes, ref at);
            for (int i = 0; i < count; i++) lengths[i] = (uint)Varint(bytes, ref at);
            for (int i = 0; i < count; i++)
            {
                ulong value = Varint(bytes, ref at);
                offsets[i] = value == 0 && i > 0 ? offsets[i - 1] + lengths[i - 1] : value - 1;
            }
            var entries = new List<(ulong, ulong, uint, uint)>(count);
            for (int i = 0; i < count; i++) entries.Add((ids[i], offsets[i], lengths[i], runs[i]));
            return entries;
        }

        /// <summary>The tile's place on the Hilbert curve, after every tile of the zooms below.</summary>
        static ulong TileId(int z, int x, int y)
        {
            ulong before = ((1UL << (2 * z)) - 1) / 3;
            ulong d = 0;
            long n = 1L << z, rx, ry, tx = x, ty = y;
            for (long s = n / 2; s > 0; s /= 2)
            {
                rx = (tx & s) > 0 ? 1 : 0;
                ry = (ty & s) > 0 ? 1 : 0;
                d += (ulong)(s * s * ((3 * rx) ^ ry));
                if (ry == 0)
                {
                    if (rx == 1) { tx = s - 1 - tx; ty = s - 1 - ty; }
                    (tx, ty) = (ty, tx);
                }
            }
            return before + d;
        }

        static byte[] Inflate(byte[] bytes)
        {
            if (bytes.Length < 2 || bytes[0] != 0x1F || bytes[1] != 0x8B) return bytes;
            using (var gzip = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                gzip.CopyTo(output);
                return output.ToArray();
            }
        }

        static ulong Varint(byte[] b, ref int at)
        {
            ulong value = 0;
            for (int shift = 0; at < b.Length; shift += 7)
            {
                byte next = b[at++];
                value |= (ulong)(next & 0x7F) << shift;
                if (next < 0x80) break;
            }
            return value;
        }

        /// <summary>The point features with a "name" in a Mapbox vector tile, placed from the tile's own grid.</summary>
        static IEnumerable<(string Name, double Lat, double Lon)> NamedPoints(byte[] tile, int z, int x, int y)
        {
            foreach (var layer in Fields(tile, 0, tile.Length, 3))
            {
                var keys = new List<string>();
                var values = new List<string>();
                var features = new List<(int, int)>();
                uint extent = 4096;
                int at = layer.Start;
                while (at < layer.End)
                {
                    ulong key = Varint(tile, ref at);
                    int field = (int)(key >> 3), wire = (int)(key & 7);
                    if (wire == 0) { ulong v = Varint(tile, ref at); if (field == 5) extent = (uint)v; continue; }
                    if (wire != 2) { at += wire == 1 ? 8 : 4; continue; }
                    int length = (int)Varint(tile, ref at);
                    if (field == 3) keys.Add(Encoding.UTF8.GetString(tile, at, length));
                    else if (field == 4) values.Add(StringValue(tile, at, at + length));
                    else if (field == 2) features.Add((at, at + length));
                    at += length;
                }
                int nameKey = keys.IndexOf("name");
                if (nameKey < 0) continue;
                foreach (var (start, end) in features)
                {
                    string name = null;
                    ulong type = 0;
                    List<ulong> geometry = null;
                    for (int f = start; f < end;)
                    {
                        ulong key = Varint(tile, ref f);
                        int field = (int)(key >> 3), wire = (int)(key & 7);
                        if (wire == 0) { ulong v = Varint(tile, ref f); if (field == 3) type = v; continue; }
                        if (wire != 2) { f += wire == 1 ? 8 : 4; continue; }
                        int length = (int)Varint(tile, ref f), stop = f + length;
                        var packed = new List<ulong>();
                        for (int p = f; p < stop;) packed.Add(Varint(tile, ref p));
                        if (field == 2) for (int t = 0; t + 1 < packed.Count; t += 2) { if ((int)packed[t] == nameKey && (int)packed[t + 1] < values.Count) name = values[(int)packed[t + 1]]; }
                        else if (field == 4) geometry = packed;
                        f = stop;
                    }
                    if (type != 1 || string.IsNullOrEmpty(name) || geometry == null || geometry.Count < 3) continue;
                    double px = Zigzag(geometry[1]) / (double)extent, py = Zigzag(geometry[2]) / (double)extent;
                    double n = Math.PI - 2 * Math.PI * (y + py) / (1 << z);
                    yield return (name, 180 / Math.PI * Math.Atan(Math.Sinh(n)), (x + px) / (1 << z) * 360 - 180);
                }
            }
        }

        static long Zigzag(ulong v) => (long)(v >> 1) ^ -(long)(v & 1);

        static string StringValue(byte[] b, int at, int end)
        {
            while (at < end)
            {
                ulong key = Varint(b, ref at);
                int wire = (int)(key & 7);
                if (wire == 2) { int length = (int)Varint(b, ref at); if (key >> 3 == 1) return Encoding.UTF8.GetString(b, at, length); at += length; }
                else if (wire == 0) Varint(b, ref at);
                else at += wire == 1 ? 8 : 4;
            }
            return null;
        }

        /// <summary>The spans of one length-delimited field of a message.</summary>
        static IEnumerable<(int Start, int End)> Fields(byte[] b, int at, int end, int wanted)
        {
            var spans = new List<(int, int)>();
            while (at < end)
            {
                ulong key = Varint(b, ref at);
                int wire = (int)(key & 7);
                if (wire == 2) { int length = (int)Varint(b, ref at); if ((int)(key >> 3) == wanted) spans.Add((at, at + length)); at += length; }
                else if (wire == 0) Varint(b, ref at);
                else at += wire == 1 ? 8 : 4;
            }
            return spans;
        }
    }
}
