using System.Linq;
using CyriBex.Core;
using CyriBex.World;
using Xunit;

public class WeatherTests
{
    [Fact]
    public void AWarningRaisesTheAlertAndTheHudLine()
    {
        using var host = new Host();
        host.Advance(600);
        Weather.DebugVerb("warn", "W3");
        host.Advance(10);
        Assert.Contains("Hailstorm approaches. Seek shelter.", MessageHud.Shown);
        Assert.True(HudMapSide.Showing);
        Assert.Contains(HudMapSide.Lines, l => l.Text.StartsWith("Hailstorm in "));
        Assert.True(WeatherDisplay.Read().HasWarning);
    }

    [Fact]
    public void AStartedWeatherTakesTheSkyAndHurtsThePlayerOutside()
    {
        using var host = new Host();
        host.Advance(600);
        Weather.DebugVerb("W3");
        for (int i = 0; i < 30; i++) host.Advance(10);
        Assert.Equal("CyriBex_W3", host.Env.GetCurrentEnvironment().m_name);
        WeatherDisplayData shown = WeatherDisplay.Read();
        Assert.Equal(("W3", "Hailstorm"), (shown.Id, shown.Name));
        Assert.Contains(HudMapSide.Lines, l => l.Text.StartsWith("Hailstorm · "));
        Assert.NotEmpty(host.Player.Hits);
        Assert.True(host.Player.GetHealth() < 100f);
    }
}
