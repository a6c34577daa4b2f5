/*
 * Runs the world plug-in on a Host over whole days to check what follows the season. This covers
 * fuel and growth modifiers, night length, the HUD status and trader stock, preset files, fog and
 * snow on terrain, first-morning announcements and winter fermentation.
 */
using System.Linq;
using CyriBex.Core;
using CyriBex.World;
using UnityEngine;
using Xunit;

public class SeasonTests
{
    /// <summary>
    /// Seconds per in-game day; with the built-in lengths, these tests find summer starting on day
    /// 11 and winter on days 32 to 35.
    /// </summary>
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
        // 1.5 is the built-in winter fuel multiplier.
        Assert.Equal(1.5f, SeasonModifiers.Fuel());
        Assert.NotEqual(springFuel, SeasonModifiers.Fuel());
        Assert.Equal("Winter", WeatherDisplay.Season(host.Env.GetDay()));
    }

    [Fact]
    public void TheBuiltInSeasonProfileStandsUntilATableIsWritten()
    {
        using var host = new Host();
        host.Advance(Day * 32 + 600);
        // The extra one-second step gives the season a frame to catch up after the large jump.
        host.Advance(1);
        Assert.Equal(Season.Winter, Seasons.Current);
        Assert.InRange(SeasonModifiers.NightRatio(Season.Winter), 1.68f, 1.70f);
        Assert.Equal(0.25f, SeasonModifiers.Honey());
        Assert.Equal(2f / 3f, SeasonModifiers.RaidInterval(), 3);
        Assert.Null(SeasonModifiers.CropRateOverride());
        Host.Set("growth_winter", 1f);
        Assert.Equal(3000f, new GameObject("plant").AddComponent<Plant>().GetGrowTime());

        // A written night-ratio table replaces the built-in winter value of about 1.69.
        Host.Set("season_night_ratio", "Winter=1.4");
        Assert.Equal(1.4f, SeasonModifiers.NightRatio(Season.Winter));
    }

    [Fact]
    public void TheStatusLineAndTheTradersStockFollowTheSeason()
    {
        using var host = new Host();
        Host.Set("season_trader_stock", "Winter=Lantern:250|-Helmet");
        var lantern = new GameObject("Lantern");
        lantern.AddComponent<ItemDrop>();
        // Registered in the scene so the Lantern entry of the winter list resolves to an item.
        ZNetScene.instance.m_prefabs.Add(lantern);
        var trader = new GameObject("Haldor").AddComponent<Trader>();
        var helmet = new GameObject("Helmet").AddComponent<ItemDrop>();
        trader.m_items.Add(new Trader.TradeItem { m_prefab = helmet });

        host.Advance(Day * 2);
        Assert.Contains("Spring", HudDock.Text(SeasonStatus.WidgetId));
        Assert.Equal(new[] { "Helmet" }, trader.GetAvailableItems().Select(i => i.m_prefab.name));

        host.Advance(Day * 30);
        Assert.Contains("Winter", HudDock.Text(SeasonStatus.WidgetId));
        Trader.TradeItem offer = trader.GetAvailableItems().Single();
        // In winter the list removes the Helmet and adds the Lantern at its listed price of 250.
        Assert.Equal(("Lantern", 250), (offer.m_prefab.name, offer.m_price));
    }

    [Fact]
    public void AChosenPresetFileSetsTheSeasonLengthsAndModifiers()
    {
        using var host = new Host();
        System.IO.File.WriteAllText(System.IO.Path.Combine(SeasonPresets.Folder, "short.json"),
            "{ \"Days\": [1, 1, 1, 1], \"Fuel\": [1, 1, 1, 2.5] }");
        // Short resolves to short.json through a case-insensitive match.
        Host.Set("season_preset", "Short");
        Assert.Equal("short", SeasonPresets.ActiveName);
        // With four one-day seasons, day 4 is winter, so the fourth Fuel value, 2.5, applies.
        host.Advance(Day * 4);
        Assert.Equal(Season.Winter, Seasons.Current);
        Assert.Equal(2.5f, SeasonModifiers.Fuel());
        Assert.StartsWith("season preset: short (source file", SeasonPresets.Status());

        Host.Set("season_preset", "Built-in");
        Assert.Null(SeasonPresets.Active);
        // Back on the built-in lengths, day 4 falls in spring again.
        Assert.Equal(Season.Spring, Seasons.Current);
    }

    [Fact]
    public void SummerWarmsTheFogAndWinterSnowsUntilTheTintIsOff()
    {
        using var host = new Host();
        Heightmap ground = new GameObject("ground").AddComponent<Heightmap>();
        ground.m_renderMesh.vertices = ground.m_collisionMesh.vertices = new[] { Vector3.zero, Vector3.right, Vector3.forward, Vector3.one };
        ground.RebuildRenderMesh();
        Color32[] own = ground.m_renderMesh.colors32;
        host.Advance(Day * 15);
        // Four one-second steps give the visuals frames to update before they are read.
        for (int i = 0; i < 4; i++) host.Advance(1);
        Assert.Equal(Season.Summer, Seasons.Current);
        EnvSetup env = host.Env.GetCurrentEnvironment();
        Assert.True(RenderSettings.fogColor.b < env.m_fogColorDay.b);
        Assert.True(RenderSettings.fogDensity > env.m_fogDensityDay);

        host.Advance(Day * 20);
        for (int i = 0; i < 4; i++) host.Advance(1);
        Assert.Contains("snow=1.00 haze=0.00", SeasonVisuals.Status());
        Color32[] snowed = ground.m_renderMesh.colors32;
        Assert.NotEqual(own, snowed);
        ground.RebuildRenderMesh();
        // Rebuilding the mesh keeps the snow colors instead of restoring the terrain's own.
        Assert.Equal(snowed, ground.m_renderMesh.colors32);

        Host.Set("visual_tint", false);
        for (int i = 0; i < 4; i++) host.Advance(1);
        Assert.Contains("tint=False snow=0.00", SeasonVisuals.Status());
        // Turning the tint off restores the colors recorded before any season and the
        // environment's own fog color.
        Assert.Equal(own, ground.m_renderMesh.colors32);
        Assert.Equal(host.Env.GetCurrentEnvironment().m_fogColorDay, RenderSettings.fogColor);
    }

    [Fact]
    public void AWinterNightIsLongerThanASummerOne()
    {
        using var host = new Host();
        int NightSteps(int day)
        {
            // Jumps to the start of the given day; the day must lie ahead of the clock, which is
            // why summer is measured first.
            host.Advance(day * Day - ZNet.instance.WorldTime);
            int night = 0;
            // 120 steps of 10 seconds cover one whole day, counting the samples that fall at
            // night.
            for (int i = 0; i < 120; i++) { host.Advance(10); if (EnvMan.IsNight()) night++; }
            return night;
        }
        int summer = NightSteps(15);
        Assert.Equal(Season.Summer, Seasons.Current);
        int winter = NightSteps(33);
        Assert.Equal(Season.Winter, Seasons.Current);
        Assert.True(winter > summer, winter + " night steps in winter, " + summer + " in summer");
    }

    [Fact]
    public void ANewSeasonIsAnnouncedOnItsFirstMorningAndABadListIsWarnedOnce()
    {
        using var host = new Host();
        MessageHud.Shown.Clear();
        Host.Set("season_raid_events", "Midsummer=army_eikthyr");
        // This lands 400 seconds into day 10, the last day of spring; the day jump below reaches
        // day 11, the first day of summer.
        host.Advance(Day * 10 + 400);
        host.Advance(1);
        host.Advance(Day);
        for (int i = 0; i < 3; i++) host.Advance(1);
        Assert.Single(MessageHud.Shown, m => m.EndsWith(" begins"));
        Assert.Contains("Summer begins", MessageHud.Shown);
        // The bad season name is warned about once, however many frames read the list.
        Assert.Single(MwLog.Lines, l => l.EndsWith("season list \"Season raid events\" dropped \"Midsummer=army_eikthyr\" (\"Midsummer\" is not a season)"));
    }

    [Fact]
    public void AWinterBatchFermentsAtHalfSpeedAndKeepsItsRecordUntilTapped()
    {
        using var host = new Host();
        host.Advance(Day * 32);
        var go = new GameObject("fermenter");
        go.AddComponent<ZNetView>().SetZDO(ZDOMan.instance.CreateNewZDO(Vector3.zero, 0));
        Fermenter fermenter = go.AddComponent<Fermenter>();
        fermenter.RPC_AddItem(0L, "MeadBaseTasty");
        ZDO zdo = fermenter.m_nview.GetZDO();
        Assert.NotEqual("", zdo.GetString(FermenterBatchRules.Key, ""));

        // The batch becomes ready somewhere between 2500 and 4900 seconds, consistent with twice
        // the 2400-second duration, which itself stays unchanged.
        host.Advance(2500);
        Assert.Equal(Fermenter.Status.Fermenting, fermenter.GetStatus());
        host.Advance(2400);
        Assert.Equal(Fermenter.Status.Ready, fermenter.GetStatus());
        Assert.Equal(2400f, fermenter.m_fermentationDuration);
        fermenter.RPC_Tap(0L);
        Assert.Equal("", zdo.GetString(FermenterBatchRules.Key, ""));
    }
}
