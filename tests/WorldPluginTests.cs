/*
 * Constructing a Host runs the world plugin's Awake. That registers the world settings page, logs
 * "world ready" and sets the weather provider. Disposing the host removes the page, clears the
 * provider and empties the world ledger.
 */
using System.Linq;
using CyriBex.Core;
using CyriBex.World;
using UnityEngine;
using Xunit;

public class WorldPluginTests
{
    [Fact]
    public void AwakeBuildsTheWorldPageAndEndUndoesInit()
    {
        var host = new Host();
        SettingsPage page = Settings.All.Single(p => p.Module == "world");
        Assert.Contains(page.Items, s => s.Key == "movement_payload");
        Assert.Contains(page.Items, s => s.Key == "visual_tint" && s.Group == "World" && s.ShownOn == "hud");
        Assert.Contains(MwLog.Lines, l => l.EndsWith("world ready"));
        Assert.NotNull(WeatherDisplay.Provider);

        host.Dispose();
        Assert.DoesNotContain(Settings.All, p => p.Module == "world");
        Assert.Null(WeatherDisplay.Provider);
        Assert.Empty(Ledger.Names("world"));
    }
}
