using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

namespace Cyviro.WorldMap
{
    /// <summary>A tile address: zoom <c>z</c>, column <c>x</c>, row <c>y</c>.</summary>
    public readonly struct TileCoord : IEquatable<TileCoord>
    {
        public readonly int z, x, y;
        public TileCoord(int z, int x, int y) { this.z = z; this.x = x; this.y = y; }
        public bool Equals(TileCoord other) => z == other.z && x == other.x && y == other.y;
        public override bool Equals(object obj) => obj is TileCoord t && Equals(t);
        /// <summary>
        /// 397 is an odd prime that spreads z, x and y across the hash, so tiles that differ only
        /// in one coordinate rarely collide.
        /// </summary>
        public override int GetHashCode() => ((z * 397) ^ x) * 397 ^ y;
        public override string ToString() => $"{z}/{x}/{y}";
    }

    /// <summary>
    /// The basemap, as tiles: the one source the world-map view loads from.
    /// <para>
    /// Every <c>.pmtiles</c> archive in <c>Maps/</c> is opened: <c>world.pmtiles</c>
    /// as the final fallback, every other one as a region that is consulted first.
    /// Tiles are rasterized off the main thread, a few at a time, and uploaded on
    /// the main thread as textures kept in an LRU cache.
    /// </para>
    /// <para>
    /// An optional online tier supplies tiles where no region covers the spot;
    /// while such a tile is still being fetched nothing is drawn for it, and a tile
    /// drawn in its place is redrawn once it arrives.
    /// </para>
    /// </summary>
    public sealed class WorldMapTileService : IDisposable
    {
        /// <summary>© credits for the map view.</summary>
        public const string Attribution = "© OpenStreetMap contributors (ODbL) · Natural Earth · Protomaps";

        /// <summary>The folder, under StreamingAssets, that holds every archive.</summary>
        public const string MapsFolder = "Maps";
        /// <summary>The world archive among them; the final offline fallback.</summary>
        public const string WorldFile = "world.pmtiles";
        /// <summary>At most this many tiles rasterize at once. Submissions beyond the cap are ignored, and the map re-requests what is still wanted.</summary>
        private const int MaxDrawing = 4;

        /// <summary>The world archive, or null when none is there; the map then draws only its grid.</summary>
        private readonly Pmtiles world;
        /// <summary>The regional archives, consulted in order before the world archive.</summary>
        private readonly List<Pmtiles> regions = new List<Pmtiles>();
        /// <summary>The LRU cache of uploaded textures; older textures are dropped first.</summary>
        private readonly Dictionary<TileCoord, (Texture2D texture, LinkedListNode<TileCoord> age)> memoryCache = new Dictionary<TileCoord, (Texture2D, LinkedListNode<TileCoord>)>();
        /// <summary>The LRU order: most recent is last, oldest is first.</summary>
        private readonly LinkedList<TileCoord> lruList = new LinkedList<TileCoord>();
        /// <summary>
        /// Never below 16 (see constructor), so the screen's visible tiles are not evicted while
        /// still being drawn.
        /// </summary>
        private readonly int maxMemoryTiles;
        /// <summary>The online tier, or null when there is none.</summary>
        private readonly OnlineTiles online;

        /// <summary>Keys being rasterized right now: at most MaxDrawing.</summary>
        private readonly HashSet<TileCoord> drawing = new HashSet<TileCoord>();
        /// <summary>Finished rasters waiting for upload: the key, the pixels (null when nothing covers the tile) and whether the tile is provisional.</summary>
        private readonly ConcurrentQueue<(TileCoord key, Color32[] pixels, bool filled)> drawn = new ConcurrentQueue<(TileCoord, Color32[], bool)>();
        /// <summary>Uploaded tiles drawn in place of an online tile still to come; redrawn once it arrives.</summary>
        private readonly HashSet<TileCoord> provisional = new HashSet<TileCoord>();
        /// <summary>Superseded textures, destroyed next frame: the map may still be drawing the old one.</summary>
        private readonly List<Texture2D> retired = new List<Texture2D>();
        /// <summary>
        /// The frame in which the newest texture was retired; TakeDrawn destroys the list only on a
        /// later frame.
        /// </summary>
        private int retiredFrame;

        /// <summary>Decoded source tiles, shared by the raster tasks; cleared once it grows past 64 entries.</summary>
        private readonly Dictionary<(string source, int z, int x, int y), VectorTile> decoded = new Dictionary<(string, int, int, int), VectorTile>();
        private bool isDisposed;
        /// <summary>Raster tasks still running; Dispose waits for them.</summary>
        private int running;
        /// <summary>The style the rasterizer reads, fixed at construction.</summary>
        private readonly TileRasterizer.Palette palette;

        /// <param name="folder">The <c>Maps/</c> folder to read (every .pmtiles in it); defaults to <c>StreamingAssets/Maps</c>.</param>
        /// <param name="maxMemoryTiles">Most uploaded tiles kept in memory; minimum 16.</param>
        /// <param name="palette">The style drawn from; defaults to TileRasterizer.Palette.Default.</param>
        /// <param name="online">The online tier; when null and no folder is given, a default one is created.</param>
        public WorldMapTileService(string folder = null, int maxMemoryTiles = 64, TileRasterizer.Palette palette = null, OnlineTiles online = null)
        {
            this.palette = palette ?? TileRasterizer.Palette.Default;
            this.maxMemoryTiles = Math.Max(16, maxMemoryTiles);
            // A default online tier exists only when no folder is given; callers that pass a
            // folder stay offline unless they pass a tier themselves.
            this.online = online ?? (folder == null ? new OnlineTiles(null, RuntimeArenaBuilder.MapServer == null ? null : RuntimeArenaBuilder.MapServer + "/v1/tile/{0}/{1}/{2}") : null);
            folder ??= Path.Combine(Application.streamingAssetsPath, MapsFolder);
            try
            {
                if (!Directory.Exists(folder)) throw new DirectoryNotFoundException(folder);
                foreach (var path in Directory.GetFiles(folder, "*.pmtiles"))
                {
                    var archive = new Pmtiles(path);
                    // Only the file named exactly WorldFile becomes the fallback; every other
                    // archive, in GetFiles order, is a region.
                    if (Path.GetFileName(path) == WorldFile) world = archive;
                    else regions.Add(archive);
                }
                if (world == null)
                    Debug.LogWarning($"[WorldMapTileService] No {WorldFile} in {folder}; the map draws only its grid.");
            }
            catch (Exception e)
            {
                // A missing or unreadable folder leaves world null: the service then loads no
                // tiles at all.
                Debug.LogWarning($"[WorldMapTileService] Could not open the basemap in {folder}: {e.Message}");
            }

            // The on-disk tile cache of an older version is no longer read; remove it.
            try
            {
                var legacy = Path.Combine(Application.persistentDataPath, "TileCache_v2");
                if (Directory.Exists(legacy)) Directory.Delete(legacy, true);
            }
            catch { }
        }

        /// <summary>False when there is no world archive; the map then draws only its grid.</summary>
        public bool Available => world != null;

        /// <summary>
        /// The basemap tile at zoom <paramref name="z"/>, column <paramref name="x"/>,
        /// row <paramref name="y"/>. Null when the tile is not rasterized yet (it is
        /// queued then) or nothing covers it; the caller keeps things blank.
        /// </summary>
        public Texture2D GetTile(int z, int x, int y)
        {
            if (isDisposed) return null;

            // Finished rasters are uploaded here, on the main thread, before the cache lookup, so
            // a tile done since last frame is returned now.
            TakeDrawn();
            var key = new TileCoord(z, x, y);
            var onlineKey = OnlineSource(key);
            if (memoryCache.TryGetValue(key, out var cached))
            {
                // Each hit moves the tile to the recent end of the LRU, so tiles on screen are not
                // the ones evicted.
                TouchLru(cached.age);
                // A stand-in whose online tile has since arrived is redrawn from it.
                if (onlineKey != null && provisional.Contains(key)
                 && online.Want(onlineKey.Value) == OnlineTiles.Status.Ready)
                    StartDrawing(key);
                return cached.texture;
            }
            // The online tile for this one is still being fetched: draw nothing
            // rather than paying for an archive render the network's answer will
            // replace. Any other answer draws from the archives straight away.
            if (onlineKey != null && online.Want(onlineKey.Value) == OnlineTiles.Status.Pending)
                return null;
            StartDrawing(key);
            return null;
        }

        /// <summary>Starts rasterizing one tile, unless work on it runs, the cap is reached or there is no world archive.</summary>
        private void StartDrawing(TileCoord key)
        {
            // drawing.Add fails when the key is already in flight, so a tile never rasterizes
            // twice at once. Past the cap the request is simply dropped and GetTile asks again
            // next frame.
            if (world == null || drawing.Count >= MaxDrawing || !drawing.Add(key)) return;
            // Counted tasks: Dispose waits for them instead of letting the
            // PMTiles streams vanish under a task that is still reading.
            System.Threading.Interlocked.Increment(ref running);
            Task.Run(() =>
            {
                var result = default((Color32[] pixels, bool filled));
                try { result = Render(key); }
                catch (Exception e)
                {
                    Debug.LogWarning($"[WorldMapTileService] Tile {key} failed: {e.Message}");
                }
                // The entry is queued even on failure, with null pixels, so the key leaves drawing
                // and can be retried.
                drawn.Enqueue((key, result.pixels, result.filled));
                System.Threading.Interlocked.Decrement(ref running);
            });
        }

        /// <summary>
        /// The online address for a screen tile; null when there is no online tier,
        /// the zoom is not served online, or a regional archive covers the tile.
        /// </summary>
        private TileCoord? OnlineSource(TileCoord key)
        {
            if (online == null || OnlineTiles.SourceZoom(key.z) < 0) return null;
            foreach (var region in regions)
                if (region.Covers(key.z, key.x, key.y)) return null;
            return OnlineTiles.Source(key.z, key.x, key.y);
        }

        /// <summary>A loaded ancestor tile (up to six levels up) standing in for this one's area, and the UV rect of this tile inside it.</summary>
        public bool TryGetFallback(int z, int x, int y, out Texture2D texture, out Rect uv)
        {
            // depth never exceeds z, so the ancestor's zoom stays at or above 0.
            for (int depth = 1; depth <= z && depth <= 6; depth++)
            {
                var ancestor = new TileCoord(z - depth, x >> depth, y >> depth);
                if (memoryCache.TryGetValue(ancestor, out var cached))
                {
                    int span = 1 << depth;
                    float step = 1f / span;
                    // ox and oy are the tile's position inside its ancestor. Example: depth 2 and
                    // x = 7 give a span of 4 and ox = 3, so the UV rect starts at u = 0.75 with
                    // width 0.25.
                    int ox = x - ((x >> depth) << depth), oy = y - ((y >> depth) << depth);
                    // v is flipped because texture rows run from the bottom up while tile rows run
                    // from the top down.
                    uv = new Rect(ox * step, 1f - (oy + 1) * step, step, step);
                    texture = cached.texture;
                    return true;
                }
            }
            texture = null; uv = default;
            return false;
        }

        /// <summary>Rasterizes one screen tile from the first source that has it: a regional archive, the online tier, then the world archive. Also reports whether the tile stands in for an online tile still to come. Null pixels: nothing covers the tile.</summary>
        private (Color32[] pixels, bool filled) Render(TileCoord key)
        {
            // 1) A regional archive covering the tile, read at the screen's zoom or,
            // where the archive stops coarser, at its deepest zoom.
            foreach (var region in regions)
            {
                // A region is skipped above its zoom range only by coverage; below MinZoom it has
                // no tile, and the world archive draws instead.
                if (key.z < region.MinZoom || !region.Covers(key.z, key.x, key.y)) continue;
                int zr = Math.Min(key.z, region.MaxZoom);
                // A deeper screen zoom reads the archive's deepest ancestor tile: shifting x and y
                // right by the zoom gap finds it, and Draw scales it up. Missing blobs are cached
                // so empty sea is not reread each frame.
                var rr = Decoded(region.Path, zr, key.x >> (key.z - zr), key.y >> (key.z - zr), region.GetTile, keepMissing: true);
                if (rr != null) return (Flip(TileRasterizer.Draw(rr, zr, key.z, key.x, key.y, palette)), false);
            }
            bool filled = false;

            // 2) The online tier: the tile fetched for this spot, if it has arrived.
            if (online != null && OnlineTiles.SourceZoom(key.z) >= 0)
            {
                var tile = OnlineTiles.Source(key.z, key.x, key.y);
                VectorTile vt = null;
                bool canonical = false;
                try
                {
                    vt = Decoded("MapTiles", tile.z, tile.x, tile.y, (_, _, _) =>
                    {
                        var bytes = online.Read(tile);
                        // An empty but non-null answer marks a tile that has been fetched and
                        // holds nothing; only a null answer means it has not arrived yet.
                        canonical = bytes != null && bytes.Length == 0;
                        return bytes is { Length: > 0 } ? bytes : null;
                    });
                }
                catch (Exception)
                {
                    // A payload the local binary no longer understands is discarded;
                    // the next visit pays a single refetch.
                    online.Discard(tile);
                }
                if (vt is not null)
                    return (Flip(TileRasterizer.Draw(vt, tile.z, key.z, key.x, key.y, palette)), false);
                filled = !canonical;
            }

            // 3) The world archive, reached the same way the regional tier is.
            int zw = Math.Min(key.z, world.MaxZoom);
            var w = Decoded(world.Path, zw, key.x >> (key.z - zw), key.y >> (key.z - zw), world.GetTile, keepMissing: true);
            return (w != null ? Flip(TileRasterizer.Draw(w, zw, key.z, key.x, key.y, palette)) : null, filled);
        }

        /// <summary>A source's decoded tile, cached by (source, z, x, y); null when there is no blob. A missing tile is cached as null only with <paramref name="keepMissing"/>. The cache clears once it holds more than 64 entries.</summary>
        private VectorTile Decoded(string source, int z, int x, int y, System.Func<int, int, int, byte[]> read, bool keepMissing = false)
        {
            var key = (source, z, x, y);
            // The lock is released during read and decode, so two tasks may decode the same tile;
            // the later result just overwrites the earlier.
            lock (decoded) if (decoded.TryGetValue(key, out var hit)) return hit;
            var raw = read(z, x, y);
            var tile = raw != null ? VectorTile.Decode(raw) : null;
            if (tile == null && !keepMissing) return null;
            lock (decoded)
            {
                // Clearing everything past 64 entries keeps the shared cache bounded without
                // tracking age.
                if (decoded.Count > 64) decoded.Clear();
                decoded[key] = tile;
            }
            return tile;
        }

        /// <summary>Mirrors a 512 px buffer top to bottom in place (row r &lt;-&gt; row 511 - r).</summary>
        private static Color32[] Flip(Color32[] pixels)
        {
            const int T = 512;
            var row = new Color32[T];
            for (int r = 0; r < T / 2; r++)
            {
                Array.Copy(pixels, r * T, row, 0, T);
                Array.Copy(pixels, (T - 1 - r) * T, pixels, r * T, T);
                Array.Copy(row, 0, pixels, (T - 1 - r) * T, T);
            }
            return pixels;
        }

        // ── Uploading render output (main thread: textures are main thread objects) ─────

        private void TakeDrawn()
        {
            // A tile replaced last frame is destroyed now, one frame late: it may
            // still have been handed to a draw.
            if (retired.Count > 0 && Time.frameCount != retiredFrame)
            {
                foreach (var old in retired) Release(old);
                retired.Clear();
            }

            while (drawn.TryDequeue(out var entry))
            {
                drawing.Remove(entry.key);
                // Pixels arriving after Dispose are dropped, since no textures should be created
                // then.
                if (entry.pixels == null || isDisposed) continue;
                if (entry.filled) provisional.Add(entry.key);
                else provisional.Remove(entry.key);
                var texture = new Texture2D(512, 512, TextureFormat.RGBA32, mipChain: true)
                {
                    filterMode = FilterMode.Trilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    anisoLevel = 2
                };
                texture.SetPixels32(entry.pixels);
                // Dropping the CPU copy after upload halves the memory each tile costs; the
                // texture cannot be read back afterward.
                texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                AddMemoryCache(entry.key, texture);
            }
        }

        private void AddMemoryCache(TileCoord key, Texture2D texture)
        {
            if (memoryCache.TryGetValue(key, out var old))
            {
                TouchLru(old.age);
                memoryCache[key] = (texture, old.age);
                // Same key, new raster: last frame's GetTile may already have
                // handed the old texture to a draw that has not happened yet.
                retired.Add(old.texture); retiredFrame = Time.frameCount;
                return;
            }
            // Evicting before insertion keeps the cache at or below maxMemoryTiles.
            while (memoryCache.Count >= maxMemoryTiles && lruList.Count > 0)
            {
                var oldestKey = lruList.First.Value;
                lruList.RemoveFirst();
                if (memoryCache.TryGetValue(oldestKey, out var evicted))
                {
                    memoryCache.Remove(oldestKey);
                    if (evicted.texture != null) Release(evicted.texture);
                }
            }
            memoryCache[key] = (texture, lruList.AddLast(key));
        }

        private static void Release(Texture2D texture)
        {
            if (Application.isPlaying) UnityEngine.Object.Destroy(texture);
            else UnityEngine.Object.DestroyImmediate(texture);
        }

        private void TouchLru(LinkedListNode<TileCoord> node)
        {
            // A node that has been removed, or one from a list cleared by ReleaseTextures, belongs
            // to no list, and this check skips it.
            if (node?.List == lruList) { lruList.Remove(node); lruList.AddLast(node); }
        }

        /// <summary>Frees every uploaded tile; the archives stay open.</summary>
        public void ReleaseTextures()
        {
            foreach (var (texture, _) in memoryCache.Values)
                if (texture != null) Release(texture);
            memoryCache.Clear();
            lruList.Clear();
            provisional.Clear();
            foreach (var old in retired) Release(old);
            retired.Clear();
        }

        /// <summary>Destroys the uploaded textures, disposes the online tier and then the archives. Raster tasks may still be reading the archives: disposal of those waits up to about 5 s for them to finish, then goes ahead anyway.</summary>
        public void Dispose()
        {
            if (isDisposed) return;
            isDisposed = true;
            ReleaseTextures();
            online?.Dispose();
            // Disposal of the archives runs in the background so Dispose does not block the main
            // thread: 100 waits of 50 ms make up the 5 s limit.
            Task.Run(async () =>
            {
                for (int i = 0; i < 100 && System.Threading.Volatile.Read(ref running) > 0; i++)
                    await Task.Delay(50);
                world?.Dispose();
                foreach (var region in regions) region.Dispose();
            });
        }
    }
}
