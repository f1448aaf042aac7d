using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace Cyviro.WorldMap
{
    // Map tiles from the tile edge, kept on disk the first time they are asked for.
    //
    // A tile that failed is retried after a wait that doubles each time; a lost
    // connection or a 429 quiets the whole source for a while.
    public sealed class OnlineTiles : IDisposable
    {
        // The folder, under persistent data, the tiles are kept in.
        public const string Folder = "MapTiles";

        // How many downloads may be in the air at once.
        private const int MaxAsking = 6;

        // A tile is asked for only once it has been wanted for Settle seconds without a
        // break; a want not renewed within Gone seconds starts over.
        private const float Settle = 0.15f;
        /// <summary>
        /// A tile wanted every frame keeps renewing well inside this window. A pan that passes over
        /// a tile lets the want lapse before Settle, so the tile is never fetched.
        /// </summary>
        private const float Gone = 0.3f;

        // A tile that failed is not asked for again at once: the wait starts at
        // FirstRetry and doubles up to LastRetry.
        private const float FirstRetry = 5f;
        /// <summary>
        /// With 5 s doubling, the waits run 5, 10, 20, 40, 80, then stay at 120.
        /// </summary>
        private const float LastRetry = 120f;

        // A lost connection or a 429 shuts the whole source away for a while.
        private const float Offline = 10f;
        private const float Throttled = 30f;

        // The cache against DiskCap. Counting the files rather than trusting a counter
        // keeps it honest across sessions, crashes and whatever else wrote here.
        private const long DiskCap = 256L * 1024 * 1024;

        // Tiles not written for this long are dropped from the cache.
        private static readonly TimeSpan MaxAge = TimeSpan.FromDays(120);

        private readonly string folder;
        private readonly string url;
        /// <summary>
        /// While the time is before this, no tile is asked for, whatever its own retry state.
        /// </summary>
        private float quietUntil;

        private readonly Dictionary<TileCoord, UnityWebRequest> asking = new Dictionary<TileCoord, UnityWebRequest>();
        private readonly Dictionary<TileCoord, (float first, float seen)> wanted = new Dictionary<TileCoord, (float first, float seen)>();
        private readonly Dictionary<TileCoord, (float failed, float wait)> failed = new Dictionary<TileCoord, (float failed, float wait)>();
        /// <summary>
        /// Caches File.Exists per tile. Entries are only added, and are removed only through
        /// `lost`.
        /// </summary>
        private readonly Dictionary<TileCoord, bool> onDisk = new Dictionary<TileCoord, bool>();

        // Tiles found unreadable, from any thread; the main thread forgets them in Collect.
        private readonly ConcurrentQueue<TileCoord> lost = new ConcurrentQueue<TileCoord>();

        private readonly List<TileCoord> done = new List<TileCoord>();

        public enum Status { Ready, Pending, Unavailable }

        public OnlineTiles(string folder = null, string url = null)
        {
            this.folder = folder ?? Path.Combine(Application.persistentDataPath, Folder);
            this.url = url ?? "https://map-tiles.example/v1/tile/{0}/{1}/{2}?app=cyviro";

            // Tidied once, in the background: nothing older than MaxAge and nothing
            // over DiskCap.
            string cache = this.folder;
            // The folder is copied into a local first, so the background task does not capture
            // `this`.
            Task.Run(() => Prune(cache, DiskCap, MaxAge));
        }

        // The zooms whose tiles are asked for; every zoom in between uses the anchor
        // below it.
        private static readonly int[] Anchors = { 10, 12, 14 };

        // The highest anchor not above z, or -1 below them all.
        public static int SourceZoom(int z)
        {
            for (int i = Anchors.Length - 1; i >= 0; i--)
                if (z >= Anchors[i]) return Anchors[i];
            return -1;
        }

        // The tile at the anchor zoom that holds this one.
        public static TileCoord Source(int z, int x, int y)
        {
            int step = z - SourceZoom(z);
            // Shifting by the zoom difference gives the ancestor tile. At z 13, x 5000 steps one
            // zoom down to z 12, x 2500.
            return new TileCoord(z - step, x >> step, y >> step);
        }

        public Status Want(TileCoord tile)
        {
            float t = Time.realtimeSinceStartup;
            // Finished downloads are gathered first, so a tile that just arrived reports Ready in
            // the same call.
            Collect(t);

            if (OnDisk(tile)) return Status.Ready;
            if (asking.ContainsKey(tile)) return Status.Pending;

            // A throttled source or a tile still in its backoff wait is reported as Unavailable
            // rather than Pending.
            if (t < quietUntil || (failed.TryGetValue(tile, out var back) && t < back.failed + back.wait))
                return Status.Unavailable;

            // A want that lapsed for longer than Gone starts its Settle timer again from now.
            float first = wanted.TryGetValue(tile, out var was) && t - was.seen < Gone ? was.first : t;
            // Stale wants are swept only once the table grows past 512, so the sweep is not run on
            // every call.
            if (wanted.Count > 512) Forget(t);
            wanted[tile] = (first, t);

            // Asked for once it has been wanted for Settle seconds, while there is room.
            if (t - first >= Settle && asking.Count < MaxAsking) Ask(tile);
            return Status.Pending;
        }

        // The stored tile, unpacked. Null on a file that cannot be read - a crash while
        // it was being written is what the .part step and the check below are against,
        // and the answer to one is the same as to any tile that is not there.
        public byte[] Read(TileCoord tile)
        {
            string path = PathOf(tile);
            try
            {
                byte[] raw = File.ReadAllBytes(path);
                // Anything without the gzip magic bytes 1F 8B is returned as stored. This includes
                // the empty file written for a 204.
                if (raw.Length < 2 || raw[0] != 0x1F || raw[1] != 0x8B) return raw;
                using (var gzip = new GZipStream(new MemoryStream(raw), CompressionMode.Decompress))
                using (var output = new MemoryStream(raw.Length * 3))
                {
                    gzip.CopyTo(output);
                    // A gzip stream that decodes to nothing is treated as torn and is discarded.
                    if (output.Length == 0) throw new InvalidDataException(path + " unpacks to nothing");
                    return output.ToArray();
                }
            }
            catch (Exception) { Discard(tile); return null; }
        }

        // Forget a tile that would not read - off the disk and back to the network.
        public void Discard(TileCoord tile)
        {
            try { File.Delete(PathOf(tile)); } catch { }
            // The tile goes through the queue because Discard may run off the main thread, and
            // only Collect touches onDisk.
            lost.Enqueue(tile);
        }

        // Keep the cache under cap - down to four fifths of it once it is over - and
        // drop tiles older than maxAge and leftover .part files. Oldest first, by when
        // a tile was last written.
        public static void Prune(string folder, long cap, TimeSpan maxAge)
        {
            try
            {
                if (!Directory.Exists(folder)) return;

                var files = new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories)
                    .OrderBy(f => f.LastWriteTimeUtc).ToList();
                long left = files.Sum(f => f.Length);
                // Once over the cap, the cache is trimmed to 4/5 of it. A 256 MiB cap is cut down
                // to 204.8 MiB, so the next few downloads do not trip it again.
                long keep = left > cap ? cap / 5 * 4 : left;
                var old = DateTime.UtcNow - maxAge;

                foreach (var file in files)
                {
                    // Files are visited oldest first. A file stays only when the size is already
                    // within target, it is recent, and it is not a leftover .part.
                    if (left <= keep && file.LastWriteTimeUtc >= old && file.Extension != ".part")
                        continue;
                    left -= file.Length;
                    try { file.Delete(); } catch { }
                }
            }
            catch (Exception error)
            {
                Debug.LogWarning($"[OnlineTiles] Could not tidy the map's tiles: {error.Message}");
            }
        }

        private string PathOf(TileCoord tile)
        {
            return Path.Combine(folder, tile.z.ToString(), tile.x.ToString(), tile.y + ".mvt");
        }

        private bool OnDisk(TileCoord tile)
        {
            // Each tile costs at most one disk check. Later answers come from the dictionary.
            if (!onDisk.TryGetValue(tile, out bool there)) onDisk[tile] = there = File.Exists(PathOf(tile));
            return there;
        }

        private void Ask(TileCoord tile)
        {
            // The tile is taken out of wanted here, because from now on `asking` tracks it.
            wanted.Remove(tile);

            var request = UnityWebRequest.Get(string.Format(url, tile.z, tile.x, tile.y));
            request.timeout = 15;
            request.SetRequestHeader("User-Agent", RuntimeArenaBuilder.UserAgent);
            request.SendWebRequest();
            asking[tile] = request;
        }

        private void Collect(float now)
        {
            while (lost.TryDequeue(out var gone)) onDisk.Remove(gone);

            done.Clear();
            // Finished requests are gathered into a list first, because removing from `asking`
            // while iterating it would throw.
            foreach (var pair in asking)
                if (pair.Value.isDone) done.Add(pair.Key);

            foreach (var tile in done)
            {
                // Each finished request is disposed on every path, saved or failed.
                using var request = asking[tile];
                asking.Remove(tile);
                long status = request.responseCode;

                // A 204 is kept as an answer - an empty file - not as a failure.
                bool ok = request.result == UnityWebRequest.Result.Success && (status == 200 || status == 204);
                // When the save fails, the tile falls through to the retry path like a network
                // failure.
                if (ok && Save(tile, status == 204 ? Array.Empty<byte>() : request.downloadHandler.data))
                {
                    onDisk[tile] = true;
                    failed.Remove(tile);
                    continue;
                }

                // Anything else waits before it is asked for again, twice as long each
                // time, up to LastRetry.
                float first = failed.TryGetValue(tile, out var was)
                    ? Mathf.Min(was.wait * 2, LastRetry) : FirstRetry;
                // The wait is timed from this failure, not from the first one.
                failed[tile] = (now, first);

                // These two cases quiet every tile in the source, not just this one.
                if (request.result == UnityWebRequest.Result.ConnectionError) quietUntil = now + Offline;
                else if (status == 429) quietUntil = now + Throttled;
            }
        }

        // Best effort. A failed write costs a re-fetch on the next visit - the same as
        // having no cache at all - and it must not be what unwinds the load that asked.
        private bool Save(TileCoord tile, byte[] bytes)
        {
            string path = PathOf(tile);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));

                // Written whole and then moved across, so a crash leaves either no file or a
                // whole one.
                string partial = path + ".part";
                File.WriteAllBytes(partial, bytes);
                // File.Move will not overwrite an existing file, so the old tile is deleted first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(partial, path);
                return true;
            }
            catch (Exception error)
            {
                Debug.LogWarning($"[OnlineTiles] Could not keep tile {tile}: {error.Message}");
                return false;
            }
        }

        // Let go of wants that stopped coming: the view has moved on. A panel in view
        // wants the same tiles every frame and refreshes `seen`, so nothing in view is
        // forgotten; what this clears is what a departed panel left behind.
        private void Forget(float now)
        {
            foreach (var tile in wanted.Where(p => now - p.Value.seen >= Gone).Select(p => p.Key).ToList())
                wanted.Remove(tile);
        }

        public void Dispose()
        {
            // Requests still in flight are aborted. Nothing is written after disposal, because
            // Collect no longer sees them.
            foreach (var request in asking.Values) { request.Abort(); request.Dispose(); }
            asking.Clear();
        }
    }
}
