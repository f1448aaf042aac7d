/*
 * Checks how streets are fitted to height: levelling and flattening that run once per arena,
 * tunnels brought up onto flat ground, junctions where raised decks meet, and utility poles spaced
 * along a street that starts as a bridge. Each test builds its own ArenaData, either from
 * WorldTown.Build or by adding roads by hand, and then reads back heights, segments, junction
 * counts or pole spots.
 */
using System.Collections.Generic;
using System.Linq;
using Cyviro.World;
using Xunit;

namespace Cyviro.Tests;

public class WorldStreetTests
{
    [Fact]
    public void LevelsTheStreetsAndTheGroundOnce()
    {
        var arena = WorldTown.Build();
        var alignment = RoadAlignment.Apply(arena);
        // A second Apply on the same arena returns the same alignment object instead of a new one.
        Assert.Same(alignment, RoadAlignment.Apply(arena));
        var main = arena.Roads.First(road => road.Name == "Main Street");
        // The profile's height at Main Street's second point matches that point's Y to the nearest
        // metre.
        float level = StreetProfile.For(arena).HeightAt(main, 1, 0f);
        Assert.Equal(main.Points[1].Y, level, 0);

        // Flattening the ground must leave the street's point at the profile level.
        StreetGround.Flatten(arena);
        Assert.Equal(level, main.Points[1].Y, 2);
        // The ground beside the street is held to it.
        Assert.Equal(level, arena.Terrain.Sample(main.Points[1].X, main.Points[1].Z + 8), 0);
        // Every height asked here is 50 m; the street keeps its level, so this later pass does not
        // move it.
        StreetLevels.Apply(arena, (_, _, _) => 50f);
        Assert.Equal(level, main.Points[1].Y, 2);
    }

    [Fact]
    public void BringsTunnelsUpToTheGround()
    {
        // An 11 by 11 field with 20 m spacing spans -100 to 100 on both axes, all at height 0.
        var arena = new ArenaData { MinX = -100, MinZ = -100, MaxX = 100, MaxZ = 100, Terrain = new HeightField(-100, -100, 20, 11, 11, new float[121]) };
        arena.Roads.Add(new ArenaRoad("residential", "Low Road", -1, 8,
            new[] { new Point3(-100, -6, 0), new Point3(0, -6, 0), new Point3(100, -6, 0) },
            new[] { RoadStructure.Tunnel, RoadStructure.Tunnel }));
        // After this the road, once on layer -1 with both segments tunnel and points at -6, must
        // be on layer 0 with surface segments and points at 0.
        PlainMap.Apply(arena);

        var road = Assert.Single(arena.Roads);
        Assert.Equal(0, road.Layer);
        Assert.All(road.Segments, segment => Assert.Equal(RoadStructure.Surface, segment));
        Assert.All(road.Points, point => Assert.Equal(0f, point.Y));
    }

    [Fact]
    public void LevelsAroundAJunctionUpOnTheDecks()
    {
        // The junction where three decks meet has no table, which leaves a gap in the table ids.
        RoadStructure S = RoadStructure.Surface, B = RoadStructure.Bridge;
        // The three decks share the raised point (0, 8, 0), and Low Street meets Side Street at
        // (0, 0, -100).
        var arena = new ArenaData { MinX = -200, MinZ = -200, MaxX = 200, MaxZ = 200 };
        arena.Roads.Add(new ArenaRoad("residential", "West Deck", 0, 8, new[] { new Point3(-150, 0, 0), new Point3(-60, 0, 0), new Point3(0, 8, 0) }, new[] { S, B }));
        arena.Roads.Add(new ArenaRoad("residential", "East Deck", 0, 8, new[] { new Point3(0, 8, 0), new Point3(60, 0, 0), new Point3(150, 0, 0) }, new[] { B, S }));
        arena.Roads.Add(new ArenaRoad("residential", "North Deck", 0, 8, new[] { new Point3(0, 8, 0), new Point3(0, 0, 60), new Point3(0, 0, 150) }, new[] { B, S }));
        arena.Roads.Add(new ArenaRoad("residential", "Low Street", 0, 8, new[] { new Point3(-150, 0, -100), new Point3(0, 0, -100), new Point3(150, 0, -100) }, new[] { S, S }));
        arena.Roads.Add(new ArenaRoad("residential", "Side Street", 0, 8, new[] { new Point3(0, 0, -100), new Point3(0, 0, -180) }, new[] { S }));

        // Exactly two junctions are expected: one where the decks meet and one on Low Street.
        Assert.Equal(2, RoadNetwork.Build(arena).Junctions.Count);
    }

    [Fact]
    public void KeepsTheUtilityPolesFiftyMetresApartPastABridge()
    {
        // A side street whose first 200 m are a bridge, then 400 m on the ground.
        var arena = new ArenaData { MinX = -50, MinZ = -50, MaxX = 650, MaxZ = 50 };
        // The bridge runs from X 0 to 200 and the ground from 200 to 600.
        arena.Roads.Add(new ArenaRoad("residential", "Pole Street", 0, 8,
            new[] { new Point3(0, 0, 0), new Point3(200, 0, 0), new Point3(600, 0, 0) },
            new[] { RoadStructure.Bridge, RoadStructure.Surface }));

        // An empty Vector3 array goes in, and only spots with the UtilityPole model are kept, by
        // their X.
        var poles = ArenaWorld.CityPropSpots(arena, 2.6f, new UnityEngine.Vector3[0], ArenaWorld.City.SanFrancisco)
            .Where(spot => spot.Model == "UtilityPole").Select(spot => spot.Position.x).ToList();
        // Up to nine poles 50 m apart fit the 400 m on the ground; more than five must come back.
        Assert.True(poles.Count > 5, poles.Count + " poles");
        // IEEERemainder gives each X's distance to the nearest multiple of 50 from the first pole;
        // a pole at 325 with the first at 200 would be 25 off and fail.
        Assert.All(poles, x => Assert.True(Math.Abs(Math.IEEERemainder(x - poles[0], 50)) < 0.01, x + " is off the 50 m line from " + poles[0]));
    }
}
