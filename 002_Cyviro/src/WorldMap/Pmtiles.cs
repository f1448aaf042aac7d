using System;
using System.Collections.Generic;
using System.IO;

namespace Cyviro.WorldMap
{
    // PMTiles v3, reading: a whole archive of tiles in one file.
    //
    // The root directory is read when the archive is opened; leaf directories are read
    // on demand and kept once read.
    public sealed class Pmtiles : IDisposable
    {
        private const int HeaderSize = 127;
        private const byte TileMvt = 1;
        private const byte GzipCompression = 2;
        private const byte NoCompression = 1;

        private readonly FileStream file;
        private readonly Entry[] root;
        private readonly ulong leafOffset;
        private readonly ulong tileOffset;
        private readonly byte internalCompression;
        private readonly byte tileCompression;
        private readonly Dictionary<ulong, Entry[]> leaves = new Dictionary<ulong, Entry[]>();
        private readonly object fileLock = new object();

        public int MinZoom { get; }
        public int MaxZoom { get; }
        public double MinLon { get; }
        public double MinLat { get; }
        public double MaxLon { get; }
        public double MaxLat { get; }
        public string Path { get; }

        public Pmtiles(string path)
        {
            Path = path;
            file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);

            byte[] header = Read(0, HeaderSize);
            // The archive must start with "PM" and have version byte 3 at offset 7. On failure the
            // stream is closed before the throw.
            if (header.Length < HeaderSize || header[0] != 'P' || header[1] != 'M' || header[7] != 3)
            {
                file.Dispose();
                throw new InvalidDataException(path + " is not a PMTiles v3 archive.");
            }

            ulong rootOffset = U64(header, 8), rootLength = U64(header, 16);
            leafOffset = U64(header, 40);
            tileOffset = U64(header, 56);
            // Directories and tiles may be compressed differently, so each keeps its own setting.
            internalCompression = header[97];
            tileCompression = header[98];
            if (header[99] != TileMvt)
            {
                file.Dispose();
                throw new InvalidDataException($"{path} holds tile type {header[99]}, not vector (MVT).");
            }
            MinZoom = header[100];
            MaxZoom = header[101];
            // Bounds are stored as degrees times 10,000,000. 1234567890 reads as 123.456789.
            MinLon = I32(header, 102) / 10000000.0;
            MinLat = I32(header, 106) / 10000000.0;
            MaxLon = I32(header, 110) / 10000000.0;
            MaxLat = I32(header, 114) / 10000000.0;

            byte[] rootBytes = Read(rootOffset, (int)rootLength);
            root = Directory(Decompress(rootBytes, internalCompression));
        }

        // Does this archive cover the tile's location at this zoom? Below the minimum zoom or
        // outside the stated bounds, no.
        public bool Covers(int z, int x, int y)
        {
            if (z < MinZoom) return false;
            int n = 1 << z;
            double west = x / (double)n * 360.0 - 180.0;
            double east = (x + 1) / (double)n * 360.0 - 180.0;
            // Item1 is latitude. Row y gives the tile's northern edge, and row y + 1 gives its
            // southern edge.
            double north = WorldMapProjection.TileToLatLon(x, y, z).Item1;
            double south = WorldMapProjection.TileToLatLon(x, y + 1, z).Item1;

            // Any overlap of the tile's edges with the bounds counts.
            return east > MinLon && west < MaxLon && north > MinLat && south < MaxLat;
        }

        public byte[] GetTile(int z, int x, int y)
        {
            if (z < MinZoom || z > MaxZoom) return null;

            ulong id = TileId(z, x, y);
            var entries = root;
            // The search follows at most four directory levels, so a cyclic leaf chain cannot loop
            // forever.
            for (int depth = 0; depth < 4; depth++)
            {
                int index = Find(entries, id);
                if (index < 0) return null;
                var entry = entries[index];
                // An entry with a run length of zero points at a leaf directory, not at tile data.
                if (entry.RunLength > 0)
                {
                    // One stored tile stands for a run of ids: every id in
                    // [TileId, TileId + RunLength) reads the same bytes.
                    if (id >= entry.TileId + entry.RunLength) return null;
                    return Decompress(Read(tileOffset + entry.Offset, (int)entry.Length), tileCompression);
                }
                entries = Leaf(entry);
            }
            return null;
        }

        // Hilbert position of a tile within its zoom, plus every tile at the zooms below -
        // the id PMTiles sorts its directories by.
        public static ulong TileId(int z, int x, int y)
        {
            ulong acc = 0;
            // acc adds up 4^i for every zoom below z. At z 2 that is 1 + 4 = 5, so tile (2, 0, 0)
            // has id 5.
            for (int i = 0; i < z; i++) acc += (1UL << i) * (1UL << i);

            long n = 1L << z, cx = x, cy = y;
            ulong d = 0;
            for (long s = n / 2; s > 0; s /= 2)
            {
                int rx = (cx & s) > 0 ? 1 : 0, ry = (cy & s) > 0 ? 1 : 0;
                // Each quadrant step adds s² times its Hilbert index, 0 to 3.
                d += (ulong)(s * s) * (ulong)((3 * rx) ^ ry);
                if (ry == 0)
                {
                    // The sub-square is rotated and reflected, so the curve stays continuous into
                    // the next level.
                    if (rx == 1) { cx = n - 1 - cx; cy = n - 1 - cy; }
                    (cx, cy) = (cy, cx);
                }
            }
            return acc + d;
        }

        // The leaf is read once and kept.
        private Entry[] Leaf(Entry entry)
        {
            lock (leaves)
            {
                // The lock is dropped while reading, so two threads may both read the same leaf.
                // The second simply overwrites the first with equal entries.
                if (leaves.TryGetValue(entry.Offset, out var cached)) return cached;
            }
            var entries = Directory(Decompress(Read(leafOffset + entry.Offset, (int)entry.Length), internalCompression));
            lock (leaves) leaves[entry.Offset] = entries;
            return entries;
        }

        // The last entry whose id is not greater than this one's: a run starting at `id` also
        // serves the ids after it.
        private static int Find(Entry[] entries, ulong id)
        {
            // found stays -1 when every id in the directory is greater than the target, or when
            // the directory is empty.
            int low = 0, high = entries.Length - 1, found = -1;
            while (low <= high)
            {
                int mid = (low + high) >> 1;
                if (entries[mid].TileId <= id) { found = mid; low = mid + 1; }
                else high = mid - 1;
            }
            return found;
        }

        private static Entry[] Directory(byte[] data)
        {
            int at = 0;
            ulong stated = Varint(data, ref at);

            // Every entry takes at least one byte for each of its four fields.
            if (stated > (ulong)((data.Length - at) / 4))
                throw new InvalidDataException($"PMTiles directory claims {stated} entries in {data.Length} bytes.");
            int count = (int)stated;
            var ids = new ulong[count];
            var runs = new uint[count];
            var lengths = new uint[count];
            var offsets = new ulong[count];

            ulong id = 0;
            // Tile ids are stored as gaps from the previous id. Gaps of 3, 2 and 5 give ids 3, 5
            // and 10.
            for (int i = 0; i < count; i++) ids[i] = id += Varint(data, ref at);
            for (int i = 0; i < count; i++) runs[i] = (uint)Varint(data, ref at);
            for (int i = 0; i < count; i++) lengths[i] = (uint)Varint(data, ref at);
            for (int i = 0; i < count; i++)
            {
                // A zero means "directly after the previous entry", whose own offset has
                // already been worked out by the time this one is reached.
                ulong raw = Varint(data, ref at);
                // Offsets other than zero are stored plus one. That frees 0 to mean "directly
                // after the previous entry", so a raw 1 is offset 0.
                offsets[i] = raw == 0 && i > 0 ? offsets[i - 1] + lengths[i - 1] : raw - 1;
            }

            var entries = new Entry[count];
            for (int i = 0; i < count; i++) entries[i] = new Entry(ids[i], offsets[i], lengths[i], runs[i]);
            return entries;
        }

        private byte[] Read(ulong offset, int length)
        {
            if (length < 0) throw new InvalidDataException($"PMTiles length {length} is not valid.");
            byte[] bytes;
            lock (fileLock)
            {
                // No more is read than the file holds past the offset.
                long size = file.Length;
                // An offset past the end gives empty bytes, and a read that runs off the end comes
                // back short. Callers see short data, not an exception.
                if (offset >= (ulong)size) return Array.Empty<byte>();
                length = (int)Math.Min(length, size - (long)offset);
                bytes = new byte[length];
                file.Seek((long)offset, SeekOrigin.Begin);
                int read = 0;
                // FileStream.Read may return less than was asked for, so reading loops until the
                // length is filled or the file ends.
                while (read < length) { int n = file.Read(bytes, read, length - read); if (n <= 0) break; read += n; }
                if (read < length) Array.Resize(ref bytes, read);
            }
            return bytes;
        }

        private static byte[] Decompress(byte[] data, byte compression)
        {
            // A value of 0 is treated the same as none, and the data is returned as it is.
            if (compression == NoCompression || compression == 0) return data;
            if (compression != GzipCompression) throw new InvalidDataException($"PMTiles compression {compression} is not supported.");
            using (var source = new MemoryStream(data))
            using (var gzip = new System.IO.Compression.GZipStream(source, System.IO.Compression.CompressionMode.Decompress))
            using (var output = new MemoryStream(data.Length * 3))
            {
                gzip.CopyTo(output);
                return output.ToArray();
            }
        }

        // Unsigned LEB128, bounded so one torn stream cannot wander off into the rest of
        // the file.
        private static ulong Varint(byte[] data, ref int at)
        {
            ulong v = 0;
            // The shift is capped at 64, so no more than ten bytes feed one value. Running out of
            // data ends the read with what has been gathered.
            for (int shift = 0; at < data.Length && shift < 64; shift += 7)
            {
                byte b = data[at++];
                v |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) break;
            }
            return v;
        }

        private static ulong U64(byte[] b, int at) { return BitConverter.ToUInt64(b, at); }
        private static int I32(byte[] b, int at) { return BitConverter.ToInt32(b, at); }

        public void Dispose()
        {
            lock (fileLock) file.Dispose();
        }

        private readonly struct Entry
        {
            public readonly ulong TileId;
            public readonly ulong Offset;
            public readonly uint Length;
            public readonly uint RunLength;
            public Entry(ulong tileId, ulong offset, uint length, uint runLength)
            {
                TileId = tileId;
                Offset = offset;
                Length = length;
                RunLength = runLength;
            }
        }
    }
}
