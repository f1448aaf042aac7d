using System;
using System.IO;
using Cyviro.World;
using Xunit;

namespace Cyviro.Tests;

public class WorldFormatTests
{
    const string Place = @"cyviro-arena 6
generator 14
name Test Place
origin 48 11
bounds -100 -100 100 100
base 20
scale 1.5
source drawn by hand
attribution none
nodes 3
0 0 0 0
50 1 0 0
0 0 50 0
edges 4
0 1 50
1 0 50
0 2 50
2 0 50
roads 1
road residential 0 8 3 Long Road
0 0 0 S 50 1 0 B 50 1 40 S
traffic 1 2
surface sett
buildings 1
0 12 3 7 2 4 10 10 20 10 20 20 10 20
islands 0
terrain 2 2 200 -100 -100
0 1
2 3
holes 1 0
spawns 1 0
objectives 2 1 2
quality 1
quality_score 50
areas 1
park 3 -50 -50 -20 -50 -20 -20
paths 0
drops 1 2
dressing 1
lamp 10 10 0.5
walkways 1
crossing 0 signals 2 -5 20 5 20
marks 1
signals signals 0 20
points 1
tree 5 5
rails 1
1435 1 2 0 0 10 0
end
";

    [Fact]
    public void ReadsAnArenaFile()
    {
        var arena = ArenaFormat.Read(new StringReader(Place));

        // Name, scale and base come from the header lines "name", "scale" and "base".
        Assert.Equal(("Test Place", 1.5f, 20f), (arena.Name, arena.WorldScale, arena.BaseElevation));
        Assert.Equal(3, arena.Graph.Nodes.Count);
        Assert.Equal(1f, arena.Graph.Nodes[1].Height);
        var road = Assert.Single(arena.Roads);
        // The road row holds three points, each ending in a structure letter. The second is B,
        // read as Bridge, and "traffic 1 2" is expected to become one-way with two lanes.
        Assert.Equal(("Long Road", RoadStructure.Bridge, RoadSurface.Sett, true, 2), (road.Name, road.Segments[1], road.Surface, road.OneWay, road.Lanes));
        Assert.Equal(BuildingKind.House, Assert.Single(arena.Buildings).Kind);
        // "holes 1 0" marks the first terrain cell as a hole.
        Assert.True(arena.Terrain.Holes[0]);
        Assert.Equal(new[] { 1, 2 }, arena.ObjectiveNodes);
        Assert.Equal(AreaKind.Park, Assert.Single(arena.Areas).Kind);
        Assert.Equal(CrossingControl.Signals, Assert.Single(arena.Walkways).Crossing);
        Assert.Equal(RoadMarkKind.Signals, Assert.Single(arena.Marks).Kind);
        Assert.Equal(PointKind.Tree, Assert.Single(arena.Points).Kind);
        Assert.Equal(1435, Assert.Single(arena.Rails).Gauge);
    }

    [Theory]
    [InlineData("50 1 0 0", "50 x 0 0", "Arena line 12: Invalid number 'x'.")]
    [InlineData("50 1 0 B", "50 1 0 Q", "Arena line 21: Unknown road structure 'Q'.")]
    [InlineData("crossing 0 signals", "crossing 0 blinking", "Arena line 42: Malformed walkway.")]
    public void NamesTheBadLine(string good, string bad, string message)
    {
        // Replace changes only the first match of good in Place, which each chosen string has.
        var error = Assert.Throws<FormatException>(() => ArenaFormat.Read(new StringReader(Place.Replace(good, bad))));
        Assert.Equal(message, error.Message);
    }
}
