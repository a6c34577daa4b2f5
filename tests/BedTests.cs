/*
 * Builds beds on a fresh Host and checks through Bed.Interact when a use sleeps and when it
 * claims. It also checks how world settings change claiming and sleeping near enemies, how a
 * death's distance from the custom spawn sets the respawn wait, and that skipping to morning
 * leaves the weather clock alone.
 */
using UnityEngine;
using Xunit;

public class BedTests
{
    static Bed MakeBed(bool roofed)
    {
        // Unity runs Awake inside AddComponent, so the ZNetView and its ZDO already exist when Bed
        // is added.
        var go = new GameObject("bed");
        go.AddComponent<ZNetView>().SetZDO(ZDOMan.instance.CreateNewZDO(Vector3.zero, 0));
        Bed bed = go.AddComponent<Bed>();
        bed.Roofed = roofed;
        return bed;
    }

    [Fact]
    public void APlainUseSleepsWithoutClaimingAndTheClaimSkipsTheRoof()
    {
        using var host = new Host();
        Bed bed = MakeBed(roofed: true);
        // The last argument is false for a plain use and true for a claim; 7 is the ID Host gives
        // its player.
        bed.Interact(host.Player, false, false);
        Assert.True(host.Player.IsAttached());
        Assert.Equal(0L, bed.GetOwner());

        Bed open = MakeBed(roofed: false);
        open.Interact(host.Player, false, true);
        Assert.Equal(7L, open.GetOwner());

        // The unroofed claim just above succeeds before this setting is cleared, so by default a
        // claim skips the roof check.
        Host.Set("claim_beds_without_roof", false);
        Bed other = MakeBed(roofed: false);
        other.Interact(host.Player, false, true);
        Assert.Equal(0L, other.GetOwner());
    }

    [Fact]
    public void SleepNearEnemiesFollowsItsToggleInOnesOwnBed()
    {
        using var host = new Host();
        Host.Set("unowned_beds", false);
        Bed bed = MakeBed(roofed: true);
        bed.Interact(host.Player, false, false);
        // With unowned_beds off, a plain use claims the bed, so the enemy check below runs in the
        // player's own bed.
        Assert.Equal(7L, bed.GetOwner());
        bed.EnemiesNear = true;
        host.Advance(1100);
        bed.Interact(host.Player, false, false);
        Frames.Tick();
        Assert.False(host.Player.IsAttached());
        Assert.Contains("$msg_bedenemiesnearby", MessageHud.Shown);

        Host.Set("sleep_near_enemies", true);
        bed.Interact(host.Player, false, false);
        Frames.Tick();
        Assert.True(host.Player.IsAttached());
    }

    [Fact]
    public void ADeathNearTheBedShortensTheRespawnWait()
    {
        using var host = new Host();
        Game game = Game.instance;
        game.m_respawnAfterDeath = true;
        game.m_playerProfile.CustomSpawn = new Vector3(10, 0, 0);
        game.m_playerProfile.DeathPoint = new Vector3(50, 0, 0);
        // The custom spawn at x=10 and the death at x=50 lie 40 units apart, which gives a
        // LoadWait of 2 while the configured 8-second duration stays unchanged; a death 490 units
        // away keeps the full 8.
        game.FindSpawnPoint(out _, out _, 0f);
        Assert.Equal(2f, game.LoadWait);
        Assert.Equal(8f, game.m_respawnLoadDuration);

        game.m_playerProfile.DeathPoint = new Vector3(500, 0, 0);
        game.FindSpawnPoint(out _, out _, 0f);
        Assert.Equal(8f, game.LoadWait);
    }

    [Fact]
    public void SleepingToMorningMovesTheDayButNotTheWeatherClock()
    {
        using var host = new Host();
        host.Advance(100);
        double before = CyriBex.World.Weather.Now();
        host.Env.SkipToMorning();
        Frames.Tick(0.5f);
        Assert.Equal(1, host.Env.GetDay());
        Assert.Equal(before, CyriBex.World.Weather.Now());
    }
}
