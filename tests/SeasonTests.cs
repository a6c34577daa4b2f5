using CyriBex.Core;
using CyriBex.World;
using UnityEngine;
using Xunit;

public class SeasonTests
{
    const double Day = 1200;

    [Fact]
    public void AdvancingTheWorldDayChangesTheSeasonAndWhatDependsOnIt()
    {
        using var host = new Host();
        host.Advance(Day * 2);
        Assert.Equal(Season.Spring, Seasons.Current);
        float springFuel = SeasonModifiers.Fuel();

        host.Advance(Day * 30);
        Assert.Equal(Season.Winter, Seasons.Current);
        Assert.Equal(1.5f, SeasonModifiers.Fuel());
        Assert.NotEqual(springFuel, SeasonModifiers.Fuel());
        Assert.Equal("Winter", WeatherDisplay.Season(host.Env.GetDay()));
    }
}
