using System.Diagnostics;
using System.Globalization;
using System.Text;
using Cyviro.World;
using Cyviro.WorldMap;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Xunit;

namespace Cyviro.Tests;

/// <summary>The world map: its wheel, and its "build here": a place built from map data and heights served on 127.0.0.1 (-mapserver).</summary>
[Collection("Game")]
public class GameWorldMapTests
{
    const double Latitude = 48.0, Longitude = 11.0;

    // The map answers the square's streets (a grid of five by five) from a small .osm file and flat ground from
    // Terrarium tiles, both through the local server; the built place then holds a match its bots drive.
    [Fact]
    public void APlaceBuiltFromMapDataHoldsAMatch() =>
        WithMapServer((data, server, _) => GameCopy.Run(typeof(GameWorldMapTests), nameof(BuildAndPlay), data, server));

    // A home picked on the map (its square built there, the streets kept, no catalog place) comes back when the game
    // starts again with the map server gone: built again from the kept streets, and the cruise runs on it.
    [Fact]
    public void AHomePickedFromMapDataComesBackAfterARestart() =>
        WithMapServer((data, server, stop) =>
        {
            GameCopy.Run(typeof(GameWorldMapTests), nameof(PickHome), data, server);
            stop();
            GameCopy.Run(typeof(GameWorldMapTests), nameof(CruiseHome), data, server);
        });

    // The map opened at the start (-worldmap): the mouse wheel turned up at the middle of the screen zooms it in, as its
    // readout says.
    [Fact]
    public void TheWheelOverTheMapZoomsIn() =>
        GameCopy.Run(typeof(GameWorldMapTests), nameof(Wheel), Path.Combine(Path.GetTempPath(), "cyviro-game-worldmap-wheel"));

    static void Wheel(string data)
    {
        string before = null, after = null;
        float Zoom(string readout) => float.Parse(readout[(readout.LastIndexOf(' ') + 1)..], CultureInfo.InvariantCulture);
        GameCopy.Play(data, 60, arena =>
        {
            string readout = Panels.Find<Label>("map-readout")?.text;
            if (string.IsNullOrEmpty(readout)) return false;
            if (before != null) { after = readout; return true; }
            before = readout;
            Mouse.current.position.Set(new Vector2(Screen.width / 2f, Screen.height / 2f));
            Mouse.current.scroll.Set(new Vector2(0, 120));
            return false;
        }, _ => Assert.True(Zoom(after) > Zoom(before), $"{before} -> {after}"),
            "-mode", "ffa", "-cars", "1", "-traffic", "off", "-arena", "Foundation fixture", "-worldmap");
    }

    /// <summary>Serves the grid's streets and flat ground on 127.0.0.1 while run gets the data folder, the server's
    /// address and a way to stop it.</summary>
    static void WithMapServer(Action<string, string, Action> run)
    {
        string root = Path.Combine(Path.GetTempPath(), "cyviro-game-worldmap", Guid.NewGuid().ToString("N"));
        string tiles = Path.Combine(root, "files", "terrarium", "15");
        var bounds = GeoBounds.Around(new GeoPoint(Latitude, Longitude), RuntimeArenaBuilder.Width, RuntimeArenaBuilder.Depth);
        foreach (var (x, y) in TerrariumElevation.TilesCovering(bounds, 15))
        {
            Directory.CreateDirectory(Path.Combine(tiles, x.ToString()));
            File.WriteAllBytes(Path.Combine(tiles, x.ToString(), y + ".png"), FlatTile());
        }
        File.WriteAllText(Path.Combine(root, "grid.osm"), Grid());
        int port = GameLocal.FreePort();
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "LocalServers.dll"), "--port", port.ToString(),
            "--osm", Path.Combine(root, "grid.osm"), "--files", Path.Combine(root, "files") })
            start.ArgumentList.Add(arg);
        using var server = Process.Start(start);
        try
        {
            server.StandardOutput.ReadLine(); // "Serving on ..."
            run(Path.Combine(root, "data"), $"http://127.0.0.1:{port}", () => { server.Kill(); server.WaitForExit(); });
        }
        finally
        {
            if (!server.HasExited) server.Kill();
            Directory.Delete(root, true);
        }
    }

    static void BuildAndPlay(string data, string server)
    {
        ArenaBuildResult built = null;
        bool asked = false;
        GameCopy.Play(data, 120, arena =>
        {
            // Asked from the running game, as the world map asks it; the answer reloads the scene on the place.
            if (!asked && (asked = true))
                RuntimeArenaBuilder.BuildArenaAsync(Latitude, Longitude, "Grid Town", null, result =>
                {
                    built = result;
                    PrototypeArena.CustomArenaOverride = result.Arena;
                    if (result.Success) SceneManager.LoadScene(0);
                }, CancellationToken.None);
            return built != null && (!built.Success || arena.Arena == built.Arena && arena.Session.Elapsed > 5);
        }, played =>
        {
            Assert.True(built?.Success, built?.ErrorMessage ?? "no answer from the map");
            Assert.True(RuntimeArenaBuilder.IsCached(Latitude, Longitude));
            Assert.Same(built.Arena, played.Arena);
            Assert.True(played.Session.InPlay);
            Assert.Contains(played.Vehicles, car => car.ParticipantId != played.LocalParticipant && car.GetComponent<Rigidbody>().linearVelocity.magnitude > 3f);
        }, "-mode", "ffa", "-cars", "3", "-traffic", "off", "-arena", "Foundation fixture", "-mapserver", server);
    }

    static void PickHome(string data, string server)
    {
        ArenaBuildResult built = null;
        bool asked = false;
        GameCopy.Play(data, 120, arena =>
        {
            // As the map's "park my garage here": the square built (its streets kept), then home chosen on it.
            if (!asked && (asked = true))
                RuntimeArenaBuilder.BuildArenaAsync(Latitude, Longitude, "Grid Town", null, result =>
                {
                    built = result;
                    if (result.Success) Home.Choose(Latitude, Longitude, "");
                }, CancellationToken.None);
            return built != null;
        }, _ => Assert.True(built?.Success, built?.ErrorMessage ?? "no answer from the map"),
            "-mode", "ffa", "-cars", "1", "-traffic", "off", "-arena", "Foundation fixture", "-mapserver", server);
    }

    static void CruiseHome(string data, string server) =>
        GameCopy.Play(data, 60, arena => true, played =>
        {
            Assert.True(PrototypeArena.Cruising);
            Assert.Same(PrototypeArena.CustomArenaOverride, played.Arena);
            Assert.Equal(Latitude, played.Arena.Origin.Latitude, 6);
            Assert.Equal(Longitude, played.Arena.Origin.Longitude, 6);
            Assert.NotNull(played.Garage);
        }, "-cruise", "-traffic", "off", "-mapserver", server);

    /// <summary>Streets 150 m apart, five each way, crossing in 25 junctions.</summary>
    static string Grid()
    {
        var projection = new GeoProjection(new GeoPoint(Latitude, Longitude));
        var xml = new StringBuilder("<osm version=\"0.6\">");
        int Id(int i, int j) => 1 + i * 7 + j;
        for (int i = 0; i < 7; i++)
            for (int j = 0; j < 7; j++)
            {
                var p = projection.ToGeo(-450 + i * 150, -450 + j * 150);
                xml.Append(string.Format(CultureInfo.InvariantCulture, "<node id=\"{0}\" lat=\"{1}\" lon=\"{2}\"/>", Id(i, j), p.Latitude, p.Longitude));
            }
        for (int line = 1; line < 6; line++)
        {
            xml.Append($"<way id=\"{100 + line}\">").Append(string.Concat(Enumerable.Range(0, 7).Select(j => $"<nd ref=\"{Id(line, j)}\"/>")))
                .Append("<tag k=\"highway\" v=\"residential\"/></way>");
            xml.Append($"<way id=\"{200 + line}\">").Append(string.Concat(Enumerable.Range(0, 7).Select(i => $"<nd ref=\"{Id(i, line)}\"/>")))
                .Append("<tag k=\"highway\" v=\"secondary\"/></way>");
        }
        return xml.Append("</osm>").ToString();
    }

    /// <summary>A Terrarium tile of ground 20 m up: (R * 256 + G + B / 256) - 32768.</summary>
    static byte[] FlatTile()
    {
        var tile = new Texture2D(256, 256);
        tile.SetPixels32(Enumerable.Repeat(new Color32(128, 20, 0, 255), 256 * 256).ToArray());
        return tile.EncodeToPNG();
    }
}
