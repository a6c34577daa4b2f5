// The start: does the loader's part and no more. It sets up the stand-in game (a server world with one
// player), creates the core plug-in and WorldPlugin on GameObjects as BepInEx would, ticks some frames,
// and prints the plug-in's log and each started feature's Status().
using System;
using System.Linq;
using System.Reflection;
using CyriBex.Core;
using CyriBex.World;
using UnityEngine;

static class Program
{
    static void Main()
    {
        MwLog.Logged += Console.WriteLine;
        new ZDOMan(1L);
        new ZRoutedRpc();
        WorldGenerator.instance = new WorldGenerator();
        GameObject world = new GameObject("World");
        world.AddComponent<ZNet>();
        world.AddComponent<ZNetScene>();
        world.AddComponent<ZoneSystem>();
        EnvMan env = world.AddComponent<EnvMan>();
        env.m_environments.Add(new EnvSetup { m_name = "Clear", m_default = true });
        env.m_environments.Add(new EnvSetup { m_name = "Rain", m_isWet = true });
        world.AddComponent<RandEventSystem>();
        world.AddComponent<Game>();
        world.AddComponent<Hud>();
        world.AddComponent<ObjectDB>();

        Player player = new GameObject("Player").AddComponent<Player>();
        player.SetPlayerID(1L, "Example");
        Player.m_localPlayer = player;

        new GameObject("CyriBex.Core").AddComponent<CorePlugin>();
        new GameObject("CyriBex.World").AddComponent<WorldPlugin>();

        for (int frame = 0; frame < 50; frame++)
        {
            ZNet.instance.WorldTime += 1.0;
            Frames.Tick(0.02f);
        }
        foreach (Type feature in typeof(WorldPlugin).Assembly.GetTypes().OrderBy(t => t.Name))
        {
            MethodInfo status = feature.GetMethod("Status", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (status != null && status.ReturnType == typeof(string)) { Console.WriteLine(feature.Name + ": " + status.Invoke(null, null)); }
        }
    }
}
