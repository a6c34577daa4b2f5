/*
 * Drives the random event system through Host frames. The tests check that the world plug-in rolls
 * and saves raid durations, shows its own banner, holds troll raids behind a boss key and applies
 * per-season raid lists. They also check the pure rules for raid timing and troll spawns.
 */
using System.Globalization;
using CyriBex.World;
using UnityEngine;
using Xunit;

public class RaidTests
{
    static RandomEvent Event(string name, params string[] spawns)
    {
        var ev = new RandomEvent { m_name = name, m_duration = 60f };
        foreach (string prefab in spawns) ev.m_spawn.Add(new SpawnSystem.SpawnData { m_prefab = new GameObject(prefab) });
        RandEventSystem.instance.m_events.Add(ev);
        // A tiny interval and a chance of 100 let Run find a started event without moving the
        // clock.
        RandEventSystem.instance.m_eventIntervalMin = 0.01f;
        RandEventSystem.instance.m_eventChance = 100f;
        return ev;
    }

    static RandomEvent Run(Host host, int frames = 20)
    {
        // Advance(0) runs a frame without moving the clock; the result is null when no event has
        // started.
        for (int i = 0; i < frames; i++) host.Advance(0);
        return RandEventSystem.instance.GetActiveEvent();
    }

    [Fact]
    public void AStartedRaidRollsItsDurationAndShowsTheBanner()
    {
        using var host = new Host();
        // The world starts in spring, so a spring multiplier of 1 leaves the raid chance as set.
        Host.Set("season_raid_chance", "Spring=1");
        Event("army_eikthyr", "Boar");
        RandomEvent ev = Run(host);
        Assert.Equal("army_eikthyr", ev.m_name);
        // The 60 seconds set in Event are replaced by a roll between 180 and 600.
        Assert.InRange(ev.m_duration, 180f, 600f);
        ZoneSystem.instance.GetGlobalKey(RaidDuration.Key, out string saved);
        // The saved value is the event name, a bar, and the duration in round-trip invariant
        // format.
        Assert.Equal("army_eikthyr|" + ev.m_duration.ToString("R", CultureInfo.InvariantCulture), saved);
        Assert.True(RaidBanner.IsShowing);
        Assert.False(Hud.instance.m_eventBar.activeSelf);
        Assert.StartsWith("banner=active event=army_eikthyr left=", RaidBanner.Status());
    }

    [Fact]
    public void TrollRaidsWaitForBonemass()
    {
        using var host = new Host();
        Host.Set("season_raid_chance", "Spring=1");
        Event("army_trolls", "Troll", "Troll_Summoned");
        Assert.Null(Run(host));
        ZoneSystem.instance.SetGlobalKey(TrollRaidRules.BossKey);
        Assert.Equal("army_trolls", Run(host).m_name);
    }

    [Fact]
    public void ASeasonsRaidListHoldsBackItsEvents()
    {
        using var host = new Host();
        Host.Set("season_raid_events", "Spring=-army_eikthyr");
        Host.Set("season_raid_chance", "Spring=1");
        RandomEvent ev = Event("army_eikthyr", "Boar");
        Assert.Null(Run(host));
        // Holding the event back leaves its enabled flag set.
        Assert.True(ev.m_enabled);
        Host.Set("season_raid_events", "Winter=-army_eikthyr");
        Assert.Equal("army_eikthyr", Run(host).m_name);
    }
}

public class RaidRuleTests
{
    [Fact]
    public void TheSavedDurationIsKeptOnLoadAppliedOnClientsAndOnlyTheServerWritesIt()
    {
        using var host = new Host();
        var ev = new RandomEvent { m_name = "army_eikthyr" };
        RandEventSystem.instance.m_events.Add(ev);
        // The key and its value are joined by a space, and the value has the form name|seconds.
        ZoneSystem.instance.SetGlobalKey(RaidDuration.Key + " army_eikthyr|250");
        var pkg = new ZPackage();
        pkg.Write("army_eikthyr");
        pkg.Write(40f);
        // Loading the name and an elapsed time of 40 takes the duration 250 from the global key,
        // not from the package.
        RandEventSystem.instance.Load(pkg, 1);
        Assert.Equal((250f, 40f), (RandEventSystem.instance.m_randomEvent.m_duration, RandEventSystem.instance.m_randomEvent.m_time));

        // A key sent by peer 999 leaves the saved 250 in place.
        ZoneSystem.instance.RPC_SetGlobalKey(999L, RaidDuration.Key + " army_eikthyr|300");
        ZoneSystem.instance.GetGlobalKey(RaidDuration.Key, out string saved);
        Assert.Equal("army_eikthyr|250", saved);

        ZNet.instance.IsServerInstance = false;
        // As a client, 900 lies outside the 180–600 range that Duration rolls and leaves 250 in
        // place, while 500 is applied.
        ZoneSystem.instance.GlobalKeyAdd(RaidDuration.Key + " army_eikthyr|900");
        Assert.Equal(250f, RandEventSystem.instance.m_randomEvent.m_duration);
        ZoneSystem.instance.GlobalKeyAdd(RaidDuration.Key + " army_eikthyr|500");
        Assert.Equal(500f, RandEventSystem.instance.m_randomEvent.m_duration);
    }

    [Fact]
    public void RaidTimingClampsItsRollsScalesAndCountdown()
    {
        // Rolls map 0..1 onto 180..600 and are clamped outside that range: 0.5 gives
        // 180+0.5*420=390.
        Assert.Equal((180f, 390f, 600f), (RaidRules.Duration(-1), RaidRules.Duration(0.5), RaidRules.Duration(2)));
        Assert.False(RaidRules.ValidDuration(float.NaN));
        Assert.True(RaidRules.IsDurationKey("mwraidduration"));
        // Matching ignores case but needs the whole key.
        Assert.False(RaidRules.IsDurationKey("MWRaidDurationX"));
        Assert.False(RaidRules.ShowsEvent(false, 3f, "Raid"));
        Assert.False(RaidRules.ShowsEvent(true, 10f, "Raid"));
        // Seconds are truncated, not rounded, and minutes do not wrap into hours.
        Assert.Equal(("00:00", "00:59", "100:00"), (RaidRules.FormatCountdown(float.NaN), RaidRules.FormatCountdown(59.9f), RaidRules.FormatCountdown(6000f)));
        // The fraction is remaining over total, capped at 1, and 0 when the total is 0.
        Assert.Equal((0.25f, 1f, 0f), (RaidRules.DrainingBarFraction(90f, 360f), RaidRules.DrainingBarFraction(400f, 360f), RaidRules.DrainingBarFraction(10f, 0f)));
        // 30 over a multiplier of 2 gives 15; a multiplier of 0 leaves 30 and -2 gives 0.1.
        Assert.Equal((30f, 30f, 0.1f, 15f), (RaidRules.IntervalScale(30f, 1f), RaidRules.IntervalScale(30f, 0f), RaidRules.IntervalScale(30f, -2f), RaidRules.IntervalScale(30f, 2f)));
        // 60*2=120 is capped at 100, a negative multiplier gives 0, and 50*0.5=25.
        Assert.Equal((100f, 0f, 25f), (RaidRules.ChanceScale(60f, 2f), RaidRules.ChanceScale(60f, -1f), RaidRules.ChanceScale(50f, 0.5f)));
    }

    [Fact]
    public void TrollSpawnsInRaidsNeedTheWorldAndPlayerKeys()
    {
        Assert.True(TrollRaidRules.IsTroll("Troll_Summoned"));
        Assert.False(TrollRaidRules.Allowed(true, true, false));
        Assert.True(TrollRaidRules.Allowed(true, false, false));
        Assert.True(TrollRaidRules.CanSpawn("Troll", false, false, false, false));
        Assert.True(TrollRaidRules.CanSpawn("Greydwarf", true, false, false, false));
        Assert.False(TrollRaidRules.CanSpawn("troll", true, false, false, false));
    }
}
