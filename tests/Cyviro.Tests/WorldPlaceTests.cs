/*
 * Checks that each listed place type, built through its parameterless constructor, produces an
 * arena with its name, roads, buildings, spawn and objective nodes, its destination distance, and
 * no "beyond the ground" problems.
 */
using System;
using System.Linq;
using Cyviro.World;
using Xunit;

namespace Cyviro.Tests;

public class WorldPlaceTests
{
    [Theory]
    [InlineData(typeof(NeonMesa))]
    [InlineData(typeof(NeonIsland))]
    [InlineData(typeof(HitballBoulevard))]
    public void BuildsTheDesignedPlaces(Type type)
    {
        var place = (DesignedPlace)Activator.CreateInstance(type);
        var arena = place.Build();

        Assert.Equal(place.Name, arena.Name);
        Assert.NotEmpty(arena.Roads);
        Assert.NotEmpty(arena.Buildings);
        Assert.NotEmpty(arena.SpawnNodes);
        Assert.NotEmpty(arena.ObjectiveNodes);
        Assert.Equal(place.DestinationDistance, arena.Quality["destination_min_m"]);
        // Only problems containing "beyond the ground" fail this test; any other problems that
        // ArenaBuilder.Problems reports are allowed.
        Assert.Empty(ArenaBuilder.Problems(arena).Where(problem => problem.Contains("beyond the ground")));
    }
}
