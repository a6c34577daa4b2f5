/*
 * Resets the shared game singletons and builds a server world with one player and both plug-ins
 * for each test. Advance moves the world clock and runs one frame, and Set writes a world setting
 * by key.
 */
using System.Linq;
using CyriBex.World;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The stand-in host as the loader leaves it: a server world with one player, then the plug-in's
// GameObject, whose Awake runs WorldPlugin.Init through the core.
internal sealed class Host : System.IDisposable
{
    public readonly GameObject World, Plugin;
    public readonly EnvMan Env;
    public readonly Player Player;

    public Host()
    {
        // Clears the root objects a previous test left behind, since Dispose removes only the
        // world plug-in.
        foreach (Transform t in Object.FindObjectsOfType<Transform>().Where(t => t.parent == null)) Object.Destroy(t.gameObject);
        new ZDOMan(1L);
        new ZRoutedRpc();
        WorldGenerator.instance = new WorldGenerator();
        World = new GameObject("World");
        World.AddComponent<ZNet>();
        World.AddComponent<ZNetScene>();
        World.AddComponent<ZoneSystem>();
        Env = World.AddComponent<EnvMan>();
        Env.m_environments.Add(new EnvSetup { m_name = "Clear", m_default = true });
        Env.m_environments.Add(new EnvSetup { m_name = "Rain", m_isWet = true });
        World.AddComponent<RandEventSystem>();
        World.AddComponent<Game>();
        World.AddComponent<Hud>();
        World.AddComponent<MessageHud>();
        ObjectDB db = World.AddComponent<ObjectDB>();
        // Cold and Freezing are the effects ColdTests reads on the player.
        foreach (string name in new[] { "Wet", "Cold", "Freezing" }) db.m_StatusEffects.Add(new StatusEffect { name = name });
        Player = new GameObject("Player").AddComponent<Player>();
        // 7 is the ID the tests expect as bed owner and torch creator.
        Player.SetPlayerID(7L, "Tester");
        Player.m_localPlayer = Player;
        // Created first because the world plug-in's Awake goes through the core.
        new GameObject("CyriBex.Core").AddComponent<CyriBex.Core.CorePlugin>();
        Plugin = new GameObject("CyriBex.World");
        Plugin.AddComponent<WorldPlugin>();
    }

    /// <summary>Moves the world clock on and runs one frame.</summary>
    public void Advance(double seconds)
    {
        ZNet.instance.WorldTime += seconds;
        Frames.Tick(0.5f);
    }

    /// <summary>
    /// T must match the setting's declared type or the cast throws; the key gets the world. prefix.
    /// </summary>
    public static void Set<T>(string key, T value) { ((CyriBex.Core.Setting<T>)CyriBex.Core.Settings.Find("world." + key)).Value = value; }

    public void Dispose() { Object.Destroy(Plugin); }
}
