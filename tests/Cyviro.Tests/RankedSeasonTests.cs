using System;
using Cyviro.Core;
using Xunit;

namespace Cyviro.Tests;

public class RankedSeasonTests
{
    [Fact]
    public void SeasonsAreCalendarQuartersFromTheFirst()
    {
        Assert.Equal(0, Ranked.SeasonFor(new DateTime(2026, 12, 13, 0, 0, 0, DateTimeKind.Utc)));
        Assert.Equal(0, Ranked.SeasonFor(new DateTime(2027, 5, 31, 0, 0, 0, DateTimeKind.Utc)));
        Assert.Equal(1, Ranked.SeasonFor(Ranked.SeasonEnd(0)));
        Assert.Equal(new DateTime(2027, 9, 1, 0, 0, 0, DateTimeKind.Utc), Ranked.SeasonEnd(1));
    }
}
