using System.Linq;
using CyriBex.Core;
using CyriBex.World;
using UnityEngine;
using Xunit;

public class WorldPluginTests
{
    // The stand-in host as the loader leaves it: a server world with one player, then the plug-in's GameObject.
    internal static GameObject Start()
    {
        new ZDOMan(1L);
        new ZRoutedRpc();
        WorldGenerator.instance = new WorldGenerator();
        GameObject world = new GameObject("World");
        world.AddComponent<ZNet>();
        world.AddComponent<ZNetScene>();
        world.AddComponent<ZoneSystem>();
        world.AddComponent<EnvMan>().m_environments.Add(new EnvSetup { m_name = "Clear", m_default = true });
        world.AddComponent<RandEventSystem>();
        world.AddComponent<Game>();
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        GameObject host = new GameObject("CyriBex.World");
        host.AddComponent<WorldPlugin>();
        return host;
    }

    [Fact]
    public void AwakeBuildsTheWorldPageAndEndUndoesInit()
    {
        GameObject host = Start();
        SettingsPage page = Settings.All.Single(p => p.Module == "world");
        Assert.Contains(page.Items, s => s.Key == "movement_payload");
        Assert.Contains(page.Items, s => s.Key == "visual_tint" && s.Group == "World" && s.ShownOn == "hud");
        Assert.Contains(MwLog.Lines, l => l.EndsWith("world ready"));
        Assert.NotNull(WeatherDisplay.Provider);

        Object.Destroy(host);
        Assert.DoesNotContain(Settings.All, p => p.Module == "world");
        Assert.Null(WeatherDisplay.Provider);
        Assert.Empty(Ledger.Names("world"));
    }
}
