using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cyviro.Core;
using Cyviro.World;
using UnityEngine;
using UnityEngine.Networking;

namespace Cyviro.WorldMap
{
    /// <summary>
    /// Builds a place to drive from the real streets around a point: the map's ways (an Overpass
    /// query, read by OsmXml) and the ground's heights (Terrarium tiles, or the GSI's in Japan)
    /// go through the World's ArenaBuilder. What was fetched for a square is kept under the
    /// persistent data path, so building it again needs no network.
    /// </summary>
    public static class RuntimeArenaBuilder
    {
        /// <summary>The square built, in metres: the box the world map draws over the streets.</summary>
        public const float Width = 1100f, Depth = 1000f;

        /// <summary>Places are built on a grid of this many degrees, so nudging the map by a few metres finds the same square.</summary>
        const double Grid = 0.002;

        /// <summary>The folder, under persistent data, the fetched squares are kept in.</summary>
        public const string Folder = "BuiltPlaces";

        /// <summary>The elevation tiles' zoom: about 5 m a pixel, near the arena's 4 m ground cells.</summary>
        const int ElevationZoom = 15;
        const int TileSize = 256;

        const string Overpass = "https://overpass-api.de/api/interpreter";
        const string Terrarium = "https://s3.amazonaws.com/elevation-tiles-prod/terrarium/{0}/{1}/{2}.png";
        const string Attribution = "© OpenStreetMap contributors (ODbL). Elevation: AWS Terrain Tiles.";

        /// <summary>The progress each step of a build reports when it starts, in order.</summary>
        static readonly float[] Milestones = { 0.05f, 0.35f, 0.45f, 0.55f, 0.9f, 0.97f };

        /// <summary>The map server given by -mapserver (a test deployment), without a trailing slash; null for the public services.</summary>
        public static string MapServer
        {
            get
            {
                string given = LaunchOptions.Current.Value("-mapserver");
                return string.IsNullOrWhiteSpace(given) ? null : given.Trim().TrimEnd('/');
            }
        }

        /// <summary>How the game names itself to the map's servers, which ask every application to.</summary>
        public static string UserAgent => "Cyviro/" + (string.IsNullOrEmpty(Application.version) ? "0" : Application.version) + " (city driving game; map builds)";

        /// <summary>The grid point nearest the given one: the centre of the square a build there makes.</summary>
        public static (double, double) OnGrid(double lat, double lon)
        {
            // Rounded again to six places, so the same square always gives the very same numbers.
            return (Math.Round(Math.Round(lat / Grid) * Grid, 6), Math.Round(Math.Round(lon / Grid) * Grid, 6));
        }

        /// <summary>Whether the square centred on this grid point has been fetched before, so it builds without the network.</summary>
        public static bool IsCached(double lat, double lon)
        {
            string key = Key(lat, lon);
            return File.Exists(Path.Combine(Kept, key + ".osm")) && File.Exists(Path.Combine(Kept, key + ".heights"));
        }

        /// <summary>The figure the next step of a build will report after this one, or null after the last.</summary>
        public static float? NextMilestone(float progress)
        {
            foreach (float milestone in Milestones)
                if (milestone > progress + 1e-4f) return milestone;
            return null;
        }

        static string Kept => Path.Combine(Application.persistentDataPath, Folder);

        static string Key(double lat, double lon) =>
            string.Format(CultureInfo.InvariantCulture, "{0:0.000}_{1:0.000}", lat, lon);

        /// <summary>
        /// Builds the square centred on the point and hands the result to <paramref name="done"/>.
        /// Each step reports its progress and what it is doing; a cancelled build reports and
        /// answers nothing more.
        /// </summary>
        public static async void BuildArenaAsync(double lat, double lon, string name, Action<float, string> progress,
            Action<ArenaBuildResult> done, CancellationToken token)
        {
            ArenaBuildResult result;
            try
            {
                result = await Build(lat, lon, name, (figure, what) => { if (!token.IsCancellationRequested) progress?.Invoke(figure, what); }, token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception failure)
            {
                Debug.LogWarning("[RuntimeArenaBuilder] " + name + ": " + failure.Message);
                result = ArenaBuildResult.Failed(Loc.F("The streets could not be built: {0}", failure.Message));
            }
            if (token.IsCancellationRequested) return;
            done?.Invoke(result);
        }

        static async Task<ArenaBuildResult> Build(double lat, double lon, string name, Action<float, string> progress, CancellationToken token)
        {
            var bounds = GeoBounds.Around(new GeoPoint(lat, lon), Width, Depth);
            string key = Key(lat, lon);
            string osmFile = Path.Combine(Kept, key + ".osm");
            string heightsFile = Path.Combine(Kept, key + ".heights");
            string server = MapServer;
            var sources = new List<string>();
            string xml;
            (List<(int X, int Y, byte[] Rgb)> tiles, bool gsi) heights;

            if (IsCached(lat, lon))
            {
                progress(Milestones[1], Loc.T("Taking the streets kept from before..."));
                xml = await Task.Run(() => File.ReadAllText(osmFile), token);
                heights = ReadHeights(heightsFile);
                sources.Add("Kept: " + osmFile);
            }
            else
            {
                progress(Milestones[0], Loc.T("Asking the map for its streets..."));
                string url = (server != null ? server + "/api/interpreter" : Overpass) + "?data=" + UnityWebRequest.EscapeURL(Query(bounds));
                xml = System.Text.Encoding.UTF8.GetString(await Fetch(url, token,
                    share => progress(Mathf.Lerp(Milestones[0], Milestones[1], share), Loc.T("Downloading the streets..."))));
                sources.Add("OpenStreetMap: " + url);

                progress(Milestones[1], Loc.T("Measuring the ground..."));
                heights = await FetchHeights(bounds, server, sources, token);
                // The heights go down first and the streets last, so a square counts as kept only
                // once both are whole.
                Directory.CreateDirectory(Kept);
                WriteHeights(heightsFile, heights.tiles, heights.gsi);
                File.WriteAllText(osmFile, xml);
            }
            token.ThrowIfCancellationRequested();

            progress(Milestones[2], Loc.T("Reading the streets..."));
            OsmData osm = await Task.Run(() => OsmXml.Read(new StringReader(xml)), token);

            progress(Milestones[3], Loc.T("Laying the roads and the buildings..."));
            string attribution = Attribution + (heights.gsi ? GsiTiles.Attribution : "");
            var elevation = new TerrariumElevation(ElevationZoom, TileSize);
            foreach (var (x, y, rgb) in heights.tiles) elevation.AddTile(x, y, rgb);
            ArenaData arena = await Task.Run(() => ArenaBuilder.Build(new ArenaSpec(name, bounds), osm, elevation, sources, attribution), token);

            progress(Milestones[4], Loc.T("Planting the parks and the pavements..."));
            await Task.Run(() =>
            {
                ArenaBuilder.AddAreas(arena, osm);
                ArenaBuilder.AddPoints(arena, osm);
                ArenaBuilder.AddSurfaces(arena, osm);
                ArenaBuilder.AddWalkways(arena, osm);
                ArenaBuilder.FillFrontage(arena);
            }, token);

            progress(Milestones[5], Loc.T("Checking the streets..."));
            // A place without a road graph, flag spots or starting places cannot hold a match; the
            // other faults only make it a poorer one, and are noted.
            if (arena.Graph == null || arena.Graph.Nodes.Count == 0 || arena.ObjectiveNodes.Length == 0 || arena.SpawnNodes.Length == 0)
                return ArenaBuildResult.Failed(Loc.T("Too few streets here to drive a match on"));
            foreach (string problem in ArenaBuilder.Problems(arena))
                Debug.LogWarning("[RuntimeArenaBuilder] " + name + ": " + problem);
            return ArenaBuildResult.Successful(arena, osmFile);
        }

        /// <summary>
        /// The Overpass query for the square: every highway and building, the areas and paths
        /// (ArenaBuilder.AreaQuery) and the trees, lamps and tram lines (PointQuery), with the
        /// nodes their ways are drawn through.
        /// </summary>
        static string Query(GeoBounds bounds)
        {
            string box = string.Format(CultureInfo.InvariantCulture, "{0:0.0000000},{1:0.0000000},{2:0.0000000},{3:0.0000000}",
                bounds.South, bounds.West, bounds.North, bounds.East);
            return "[out:xml][timeout:90];(way[\"highway\"](" + box + ");way[\"building\"](" + box + ");relation[\"building\"](" + box + ");"
                + ArenaBuilder.AreaQuery(box) + ArenaBuilder.PointQuery(box) + ");(._;>;);out body;";
        }

        /// <summary>The elevation tiles under the square, each as Terrarium bytes; GSI's where Japan's survey has them.</summary>
        static async Task<(List<(int X, int Y, byte[] Rgb)>, bool)> FetchHeights(GeoBounds bounds, string server, List<string> sources, CancellationToken token)
        {
            var tiles = new List<(int X, int Y, byte[] Rgb)>();
            bool japan = GsiTiles.Covers(bounds.Center), anyGsi = false;
            foreach (var (x, y) in TerrariumElevation.TilesCovering(bounds, ElevationZoom))
            {
                byte[] rgb = null;
                if (japan)
                {
                    string gsi = server != null ? string.Format(CultureInfo.InvariantCulture, "{0}/gsi/{1}/{2}/{3}.png", server, ElevationZoom, x, y)
                        : GsiTiles.Url(ElevationZoom, x, y);
                    // Sea and unsurveyed ground have no GSI tile, or one with nothing measured:
                    // the Terrarium tile stands in for it.
                    try { rgb = GsiTiles.ToTerrarium(Pixels(await Fetch(gsi, token, null))); }
                    catch (IOException) { rgb = null; }
                    if (rgb != null) { anyGsi = true; sources.Add("GSI DEM5A: " + gsi); }
                }
                if (rgb == null)
                {
                    string url = server != null ? string.Format(CultureInfo.InvariantCulture, "{0}/terrarium/{1}/{2}/{3}.png", server, ElevationZoom, x, y)
                        : string.Format(CultureInfo.InvariantCulture, Terrarium, ElevationZoom, x, y);
                    rgb = Pixels(await Fetch(url, token, null));
                    sources.Add("Terrain tiles: " + url);
                }
                tiles.Add((x, y, rgb));
            }
            return (tiles, anyGsi);
        }

        /// <summary>A 256-pixel PNG tile's pixels as RGB bytes, top row first, as the Terrarium reader takes them.</summary>
        static byte[] Pixels(byte[] png)
        {
            var texture = new Texture2D(2, 2);
            try
            {
                if (!texture.LoadImage(png) || texture.width != TileSize || texture.height != TileSize)
                    throw new IOException("an elevation tile is not a " + TileSize + "-pixel picture");
                Color32[] pixels = texture.GetPixels32();
                var rgb = new byte[TileSize * TileSize * 3];
                // The texture's rows run from the bottom up; the tile's from the top down.
                for (int row = 0; row < TileSize; row++)
                for (int column = 0; column < TileSize; column++)
                {
                    Color32 pixel = pixels[(TileSize - 1 - row) * TileSize + column];
                    int at = (row * TileSize + column) * 3;
                    rgb[at] = pixel.r;
                    rgb[at + 1] = pixel.g;
                    rgb[at + 2] = pixel.b;
                }
                return rgb;
            }
            finally
            {
                UnityEngine.Object.Destroy(texture);
            }
        }

        /// <summary>One download, waited for without holding the frame; an IOException when it does not arrive.</summary>
        static async Task<byte[]> Fetch(string url, CancellationToken token, Action<float> downloading)
        {
            using UnityWebRequest request = UnityWebRequest.Get(url);
            request.timeout = 120;
            request.SetRequestHeader("User-Agent", UserAgent);
            UnityWebRequestAsyncOperation operation = request.SendWebRequest();
            float shown = -1f;
            while (!operation.isDone)
            {
                if (token.IsCancellationRequested)
                {
                    request.Abort();
                    token.ThrowIfCancellationRequested();
                }
                // The download's share is passed on only when it has moved a whole percent.
                if (downloading != null && request.downloadProgress >= shown + 0.01f)
                {
                    shown = request.downloadProgress;
                    downloading(shown);
                }
                await Task.Yield();
            }
            token.ThrowIfCancellationRequested();
            if (request.result != UnityWebRequest.Result.Success)
                throw new IOException(string.Format(CultureInfo.InvariantCulture, "{0} ({1})", request.error, url));
            return request.downloadHandler.data ?? Array.Empty<byte>();
        }

        /// <summary>The kept heights: how many tiles, then each one's column, row and pixels; and whether any was the GSI's.</summary>
        static void WriteHeights(string file, List<(int X, int Y, byte[] Rgb)> tiles, bool gsi)
        {
            using var writer = new BinaryWriter(File.Create(file));
            writer.Write(gsi);
            writer.Write(tiles.Count);
            foreach (var (x, y, rgb) in tiles)
            {
                writer.Write(x);
                writer.Write(y);
                writer.Write(rgb);
            }
        }

        static (List<(int X, int Y, byte[] Rgb)>, bool) ReadHeights(string file)
        {
            using var reader = new BinaryReader(File.OpenRead(file));
            var tiles = new List<(int X, int Y, byte[] Rgb)>();
            bool gsi = reader.ReadBoolean();
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                int x = reader.ReadInt32(), y = reader.ReadInt32();
                tiles.Add((x, y, reader.ReadBytes(TileSize * TileSize * 3)));
            }
            return (tiles, gsi);
        }
    }
}
