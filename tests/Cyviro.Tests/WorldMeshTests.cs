/*
 * Checks the road mesh of the shared town: the heights and surfaces it answers, the ground,
 * building feet and lines it builds when asked, and a save and load round trip. Small hand-made
 * arenas then check two things. Two one-way carriageways of one name are joined into a two-way
 * link with a median sized by their gap. A road passing under another is cut into a tunnel
 * stretch, which can be replayed from the network's record.
 */
using System.IO;
using System.Linq;
using Cyviro.World;
using Xunit;

namespace Cyviro.Tests;

public class WorldMeshTests
{
    [Fact]
    public void MeshesTheNetworkAndAnswersHeights()
    {
        var (arena, network, mesh) = WorldTown.Meshed.Value;

        Assert.Equal(3, network.Junctions.Count);
        Assert.NotEmpty(mesh.Chunks);
        // Main Street lies on the ground, which rises 2 m for 100 m east.
        Assert.True(mesh.HeightAt(75, 0, 0, out float east));
        Assert.True(mesh.HeightAt(-75, 0, 0, out float west));
        // Points 150 m apart on the slope of 0.02 m per metre differ by 3 m.
        Assert.Equal(3f, east - west, 1);
        var main = arena.Roads.First(road => road.Name == "Main Street");
        // The precision of 0 compares to whole metres only, because the road's level may sit a
        // little off the raw terrain.
        Assert.Equal(arena.Terrain.Sample(main.Points[1].X, main.Points[1].Z), mesh.LevelOn(main, 1, 0f), 0);
        // Old Lane runs at z = -100. Its height is found first and then passed to SurfaceAt, which
        // takes x, height and z.
        Assert.True(mesh.HeightAt(75, -100, 0, out float old));
        Assert.Equal(RoadSurface.Sett, mesh.SurfaceAt(75, old, -100));
        mesh.BuildGround(arena.Terrain, -64, -64, 64, 64);
        // Ground is built only on request, here over a 128 m square around the centre, and the
        // test expects 16 pieces.
        Assert.Equal(16, mesh.Grounds.Count);
        // Away from the streets the ground follows the terrain.
        Assert.True(mesh.LevelAt(40, 10, 40, out float ground));
        Assert.Equal(arena.Terrain.Sample(40, 40), ground, 1);
        mesh.BuildFeet(arena);
        // The town has exactly one building, so there is one foot height, which must be a number.
        Assert.False(float.IsNaN(Assert.Single(mesh.BuildingFeet)));
        mesh.BuildLines(0.3f, 0.1f, 0.02f);
        Assert.NotEmpty(mesh.EdgeLines.Triangles);

        var levels = new[] { 1f, 2f };
        var stream = new MemoryStream();
        // The levels and the opened pair are written with the mesh and must come back unchanged
        // from Load.
        mesh.Save(stream, levels, new[] { (0, 1) });
        var kept = RoadMesh.Load(new MemoryStream(stream.ToArray()), out var keptLevels, out var opened, out _);
        Assert.Equal(levels, keptLevels);
        Assert.Equal((0, 1), Assert.Single(opened));
        // Comparing asphalt triangle totals checks that every chunk's road surface survived the
        // round trip.
        Assert.Equal(mesh.Chunks.Sum(c => c.Asphalt.Triangles.Count), kept.Chunks.Sum(c => c.Asphalt.Triangles.Count));
        // The height found before saving is used as the starting height, and the loaded mesh must
        // answer the same level to within 0.1 m.
        Assert.True(kept.LevelAt(75, east, 0, out float level));
        Assert.Equal(east, level, 1);
    }

    [Fact]
    public void UnmarkedStreetsReadAsAsphalt()
    {
        // A living street is painted unmarked, which is no surface of its own.
        var (arena, _, mesh) = WorldTown.Meshed.Value;
        var lane = arena.Roads.First(road => road.Name == "Quiet Lane");
        Assert.Equal(RoadSurface.Asphalt, mesh.SurfaceAt(-75, mesh.LevelOn(lane, 1, 0.5f), 100));
    }

    [Fact]
    public void JoinsCarriagewaysIntoABoulevardWithARaisedMedian()
    {
        var arena = new ArenaData { MinX = -200, MinZ = -200, MaxX = 200, MaxZ = 200 };
        // Thirteen points 25 m apart from x = -150 to 150. A way of -1 reverses the x order, so
        // the two carriageways run in opposite directions, 14 m apart.
        Point3[] Line(float z, int way) => Enumerable.Range(0, 13).Select(i => new Point3(way * (25 * i - 150), 0, z)).ToArray();
        arena.Roads.Add(new ArenaRoad("secondary", "Grand Avenue", 0, 7, Line(7, 1), new RoadStructure[12], oneWay: true));
        arena.Roads.Add(new ArenaRoad("secondary", "Grand Avenue", 0, 7, Line(-7, -1), new RoadStructure[12], oneWay: true));
        var (network, mesh) = RoadMesh.BuildChosen(arena);

        var avenue = Assert.Single(network.Links);
        // One two-way link: a 7 m median between the lines, and a width of 21 m.
        Assert.Equal((false, 7f, 21f), (avenue.OneWay, avenue.Median, avenue.Width));
        // The median stands a kerb above the carriageways beside it.
        Assert.Equal(RoadSurface.Asphalt, mesh.SurfaceAt(0, 0, 6));
        Assert.True(mesh.LevelAt(0, 1, 0, out float median));
        // The centre of the median is lifted one kerb rise above the carriageways at height 0.
        Assert.Equal(RoadMesh.KerbRise, median, 3);
    }

    [Fact]
    public void KeepsEachBoulevardStretchToItsOwnGap()
    {
        // 16 m apart west of the cross street, 12 m east of it: the west stretch has the wider median.
        var arena = new ArenaData { MinX = -200, MinZ = -200, MaxX = 200, MaxZ = 200 };
        Point3[] Line(int way) => Enumerable.Range(0, 13).Select(k => way > 0 ? k : 12 - k)
            .Select(i => new Point3(25 * i - 150, 0, way * (i < 6 ? 8 : i > 6 ? 6 : 7))).ToArray();
        arena.Roads.Add(new ArenaRoad("secondary", "Grand Avenue", 0, 7, Line(1), new RoadStructure[12], oneWay: true));
        arena.Roads.Add(new ArenaRoad("secondary", "Grand Avenue", 0, 7, Line(-1), new RoadStructure[12], oneWay: true));
        // Cross Street has points at z = ±7 on the avenue's line at x = 0, which splits the avenue
        // into a west link and an east link.
        arena.Roads.Add(new ArenaRoad("residential", "Cross Street", 0, 8,
            new[] { new Point3(0, 0, -60), new Point3(0, 0, -7), new Point3(0, 0, 7), new Point3(0, 0, 60) }, new RoadStructure[3]));
        var network = RoadNetwork.Build(arena);

        // Each link is picked by the end it reaches, so there must be exactly one of each.
        var west = network.Links.Single(link => link.Line.Min(p => p.X) < -100);
        var east = network.Links.Single(link => link.Line.Max(p => p.X) > 100);
        Assert.Equal((9f, 5f), (west.Median, east.Median));
    }

    [Fact]
    public void CoversOpenCutsUnderStreetsAndReplaysTheCover()
    {
        static ArenaData Crossing()
        {
            var arena = new ArenaData { MinX = -150, MinZ = -150, MaxX = 150, MaxZ = 150 };
            // High Street runs along x at height 0, and Low Road runs along z 8 m below it as a
            // single surface segment.
            arena.Roads.Add(new ArenaRoad("residential", "High Street", 0, 10,
                Enumerable.Range(0, 13).Select(i => new Point3(25 * i - 150, 0, 0)).ToArray(), new RoadStructure[12]));
            arena.Roads.Add(new ArenaRoad("residential", "Low Road", -1, 8,
                new[] { new Point3(0, -8, -150), new Point3(0, -8, 150) }, new RoadStructure[1]));
            return arena;
        }
        var built = Crossing();
        var network = RoadNetwork.Build(built);

        // Where the open cut passes under High Street, 5 m either side of its line, it is covered.
        var low = built.Roads[1];
        // Low Road gains points 5 m either side of High Street, which is half of High Street's 10
        // m width, and its middle segment becomes a tunnel.
        Assert.Equal(new[] { -150f, -5f, 5f, 150f }, low.Points.Select(p => p.Z));
        Assert.Equal(new[] { RoadStructure.Surface, RoadStructure.Tunnel, RoadStructure.Surface }, low.Segments);
        var replayed = Crossing();
        // A fresh copy gets the same cut from the network's CoveredUnder record alone, without
        // building a network.
        RoadNetwork.CoverUnder(replayed, network.CoveredUnder);
        Assert.Equal(low.Points, replayed.Roads[1].Points);
        Assert.Equal(low.Segments, replayed.Roads[1].Segments);
    }
}
