/*
 * Runs the weather feature inside a full Host and checks what a player sees and suffers. It covers
 * the warning alert with its sound and HUD line, a started weather's environment and damage, a
 * config migration, the heatwave status, storm-strike markers, and the forecast against the game's
 * own environment pick. Each test advances host time in steps and reads shared singletons such as
 * MessageHud, HudMapSide and WeatherDisplay, so setup order matters.
 */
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
        host.World.AddComponent<AudioMan>();
        // The thunder clip is placed in Resources.Loaded before the warning and removed at the end
        // so later tests do not see it. The warning source is expected to play it on the SFX
        // group.
        var thunder = new UnityEngine.AudioClip { name = "Thunder10" };
        UnityEngine.Resources.Loaded.Add(thunder);
        host.Advance(600);
        Weather.DebugVerb("warn", "W3");
        host.Advance(10);
        Assert.Contains("Hailstorm approaches. Seek shelter.", MessageHud.Shown);
        UnityEngine.AudioSource sound = UnityEngine.Object.FindObjectsOfType<UnityEngine.AudioSource>().Single(a => a.name == "Weather warning");
        Assert.Equal(("Thunder10", "SFX"), (sound.clip.name, sound.outputAudioMixerGroup.name));
        Assert.True(sound.isPlaying);
        // The warning sound is expected to stop within five zero-length advances.
        for (int i = 0; i < 5; i++) host.Advance(0);
        Assert.False(sound.isPlaying);
        UnityEngine.Resources.Loaded.Remove(thunder);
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
        // Thirty 10 s steps let the hailstorm build before the sky, the HUD line and the damage
        // are checked.
        for (int i = 0; i < 30; i++) host.Advance(10);
        Assert.Equal("CyriBex_W3", host.Env.GetCurrentEnvironment().m_name);
        WeatherDisplayData shown = WeatherDisplay.Read();
        Assert.Equal(("W3", "Hailstorm"), (shown.Id, shown.Name));
        Assert.Contains(HudMapSide.Lines, l => l.Text.StartsWith("Hailstorm · "));
        Assert.NotEmpty(host.Player.Hits);
        Assert.True(host.Player.GetHealth() < 100f);
    }
}

public class WeatherJobTests
{
    [Fact]
    public void AnOldFrequencyDefaultMovesOnce()
    {
        // A unique temp folder holds a config with the old weather_frequency = 1, so the move runs
        // against a known file.
        string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cyribex-move-" + System.Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(folder);
        string file = System.IO.Path.Combine(folder, WorldPlugin.Guid + ".cfg");
        System.IO.File.WriteAllText(file, "[Settings]\nweather_frequency = 1\n");
        // ConfigFolder is static, so it is reset in finally even when an assertion fails.
        BepInEx.BaseUnityPlugin.ConfigFolder = folder;
        try
        {
            // The first host moves the old 1 to 0.5. Once the value is set back to 1, the file
            // gains weather_balance = True, and the second host keeps 1, so the move happens only
            // once.
            using (new Host()) { Assert.Equal(0.5f, Frequency()); Host.Set("weather_frequency", 1f); }
            Assert.Contains("weather_balance = True", System.IO.File.ReadAllText(file));
            using (new Host()) { Assert.Equal(1f, Frequency()); }
        }
        finally { BepInEx.BaseUnityPlugin.ConfigFolder = ""; }
    }

    /// <summary>
    /// Reads the live value of the registered frequency setting.
    /// </summary>
    static float Frequency() { return ((Setting<float>)Settings.Find("world.weather_frequency")).Value; }

    [Fact]
    public void AHeatwaveMakesThePlayerHotUntilHeIsShaded()
    {
        using var host = new Host();
        host.Advance(600);
        Weather.DebugVerb("W1");
        // After 300 s of heatwave, MW_Hot is set and is expected to scale stamina regeneration by
        // 0.8.
        for (int i = 0; i < 30; i++) host.Advance(10);
        SEMan seman = host.Player.GetSEMan();
        Assert.True(seman.HaveStatusEffect("MW_Hot"));
        float regen = 1f;
        seman.ModifyStaminaRegen(ref regen);
        Assert.Equal(0.8f, regen, 3);
        // Standing under a roof clears MW_Hot within one second.
        host.Player.m_underRoof = true;
        host.Advance(1);
        Assert.False(seman.HaveStatusEffect("MW_Hot"));
    }

    [Fact]
    public void AStormStrikeWarnsThenHitsThePlayerStandingOnIt()
    {
        using var host = new Host();
        host.Advance(600);
        Weather.DebugVerb("W17");
        UnityEngine.GameObject marker = null;
        // Up to 600 one-second steps are allowed for the strike marker to appear.
        for (int i = 0; i < 600 && marker == null; i++)
        {
            host.Advance(1);
            marker = UnityEngine.Object.FindObjectsOfType<UnityEngine.Transform>().Select(t => t.gameObject).FirstOrDefault(g => g.name == "CyriBex.StormStrikeMarker");
        }
        Assert.NotNull(marker);
        host.Player.transform.position = marker.transform.position;
        // After the player moves onto the marker, eight seconds cover the wait until impact, which
        // must deal lightning damage.
        for (int i = 0; i < 8; i++) host.Advance(1);
        Assert.Contains(host.Player.Hits, h => h.m_damage.m_lightning > 0f);
    }

    [Fact]
    public void TheForecastNamesTheEnvironmentTheGamePicksNext()
    {
        using var host = new Host();
        // With the mod's weather off, the forecast must predict the game's own pick. Every
        // environment goes into Meadows at equal weight with 600 s periods.
        Host.Set("weather", false);
        var meadows = new BiomeEnvSetup { m_biome = Heightmap.Biome.Meadows };
        foreach (EnvSetup env in host.Env.m_environments) meadows.m_environments.Add(new EnvEntry { m_environment = env.m_name, m_env = env, m_weight = 1f });
        host.Env.m_biomes.Add(meadows);
        host.Env.m_environmentDuration = 600;
        for (int period = 1; period < 12; period++)
        {
            // Time is set 100 s before each period boundary, and two zero advances let the display
            // refresh before it is read. Periods without a forecast are skipped.
            ZNet.instance.WorldTime = period * 600 - 100;
            host.Advance(0);
            host.Advance(0);
            WeatherDisplayData shown = WeatherDisplay.Read();
            if (!shown.HasForecast) continue;
            Assert.Equal(100d, shown.NextSeconds, 0);
            // 101 s carries past the boundary, after which the current environment must bear the
            // forecast name.
            host.Advance(101);
            host.Advance(0);
            Assert.Equal(shown.NextName, host.Env.GetCurrentEnvironment().m_name);
            return;
        }
        Assert.Fail("no forecast shown");
    }
}
