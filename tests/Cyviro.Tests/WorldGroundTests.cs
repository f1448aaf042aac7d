/*
 * Checks ground cover, bay layout, arena scoring and small geometry, sizing and height helpers
 * against the shared WorldTown arena and small hand-made shapes. Only BayLayout and the polygon,
 * size and projection helpers are called on fixed numbers; the others read
 * WorldTown.Meshed.Value.Arena, and ScoresTheArena writes ObjectiveNodes onto it before analysing.
 */
using System.Linq;
using Cyviro.World;
using Xunit;

namespace Cyviro.Tests;

public class WorldGroundTests
{
    [Fact]
    public void CoversTheGround()
    {
        var arena = WorldTown.Meshed.Value.Arena;
        var cover = new GroundCover(arena, 2.6f);
        // Inside the park it is green, and Main Street is street: green counts inward, street
        // outward from its edge.
        Assert.True(cover.Sample(cover.Green, -80, 55) > 0);
        Assert.True(cover.Sample(cover.Street, -80, 55) > 0);
        Assert.True(cover.Sample(cover.Green, 75, 0) < 0);
        Assert.True(cover.Sample(cover.Street, 75, 0) < 0);
        // Bays run along the longest side.
        var (angle, _) = GroundCover.BayLayout(new[] { new Point2(0, 0), new Point2(0, 30), new Point2(10, 30), new Point2(10, 0) });
        // The rectangle is 10 wide and 30 long along Y, so the bays' angle is pi/2 to three
        // places.
        Assert.Equal((float)System.Math.PI / 2, angle, 3);
    }

    [Fact]
    public void ScoresTheArena()
    {
        var arena = WorldTown.Meshed.Value.Arena;
        // Objectives are every node with three or more outgoing edges, so only junctions count.
        arena.ObjectiveNodes = Enumerable.Range(0, arena.Graph.Nodes.Count).Where(n => arena.Graph.Outgoing(n).Count >= 3).ToArray();
        ArenaAnalysis.Analyse(arena);

        Assert.InRange(arena.Quality["quality_score"], 0, 100);
        Assert.Equal(100, arena.Quality["destination_min_m"]);
        // Between the junctions of one street, without loops, each route is the only one.
        Assert.Equal((1f, 0f), (arena.Quality["route_choices"], arena.Quality["route_choice_share"]));
    }

    [Fact]
    public void SmallHelpersAnswer()
    {
        var square = new[] { new Point2(0, 0), new Point2(1, 0), new Point2(1, 1), new Point2(0, 1) };
        // Six entries fit two triangles of three corners each for the unit square.
        Assert.Equal(6, Polygon.Triangulate(square).Length);
        // The corners (0,0), (1,0), (1,1) turn left: the cross of (1,0) and (0,1) is +1.
        Assert.True(Polygon.Turn(square[0], square[1], square[2]) > 0);
        Assert.Equal(ArenaSize.Small, ArenaSizes.For(4));
        Assert.Equal(ArenaSize.Large, ArenaSizes.For(8));
        Assert.Equal(-1, PlaceHeart.Node(WorldTown.Meshed.Value.Arena));

        var bounds = GeoBounds.Around(WorldTown.Centre, 1000, 500);
        var projection = new GeoProjection(bounds.Center, 2);
        // Under this projection the east edge of the bounds lands at X 1000, to the nearest metre.
        Assert.Equal(1000f, projection.ToLocal(new GeoPoint(bounds.Center.Latitude, bounds.East)).X, 0);
        var back = projection.ToGeo(200, -100);
        // The round trip from local (200, -100) to geo and back keeps X to three places.
        Assert.Equal(200f, projection.ToLocal(back).X, 3);

        // One tile of Terrarium heights, 8 x 8 pixels all at 100 m: (32768 + 100) = 128 * 256 + 100.
        var elevation = new TerrariumElevation(12, 8);
        var tile = Assert.Single(TerrariumElevation.TilesCovering(GeoBounds.Around(WorldTown.Centre, 10, 10), 12));
        // Each of the 64 pixels is R 128, G 100, B 0, so 128 * 256 + 100 + 0 / 256 - 32768 gives
        // 100 m.
        elevation.AddTile(tile.X, tile.Y, Enumerable.Range(0, 64).SelectMany(_ => new byte[] { 128, 100, 0 }).ToArray());
        Assert.Equal(100, elevation.ElevationAt(WorldTown.Centre), 6);
    }
}
