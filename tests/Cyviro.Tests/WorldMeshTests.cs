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
        Assert.Equal(3f, east - west, 1);
        var main = arena.Roads.First(road => road.Name == "Main Street");
        Assert.Equal(arena.Terrain.Sample(main.Points[1].X, main.Points[1].Z), mesh.LevelOn(main, 1, 0f), 0);
        Assert.True(mesh.HeightAt(75, -100, 0, out float old));
        Assert.Equal(RoadSurface.Sett, mesh.SurfaceAt(75, old, -100));
        mesh.BuildGround(arena.Terrain, -64, -64, 64, 64);
        Assert.Equal(16, mesh.Grounds.Count);
        // Away from the streets the ground follows the terrain.
        Assert.True(mesh.LevelAt(40, 10, 40, out float ground));
        Assert.Equal(arena.Terrain.Sample(40, 40), ground, 1);
        mesh.BuildFeet(arena);
        Assert.False(float.IsNaN(Assert.Single(mesh.BuildingFeet)));
        mesh.BuildLines(0.3f, 0.1f, 0.02f);
        Assert.NotEmpty(mesh.EdgeLines.Triangles);

        var levels = new[] { 1f, 2f };
        var stream = new MemoryStream();
        mesh.Save(stream, levels, new[] { (0, 1) });
        var kept = RoadMesh.Load(new MemoryStream(stream.ToArray()), out var keptLevels, out var opened, out _);
        Assert.Equal(levels, keptLevels);
        Assert.Equal((0, 1), Assert.Single(opened));
        Assert.Equal(mesh.Chunks.Sum(c => c.Asphalt.Triangles.Count), kept.Chunks.Sum(c => c.Asphalt.Triangles.Count));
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
}
