/*
 * Keeps troll raids behind the defeated_bonemass key. TrollRaidRules holds the pure decisions, and
 * a troll is any prefab whose name contains "troll" in any case. The patches make events whose
 * every spawn is a troll fail both the world key check and the per-player check. SpawnSystem.Spawn
 * is also stopped for troll spawns from event spawners until the keys allow them.
 */
using System;
using System.Linq;
using HarmonyLib;
using CyriBex.Core;

namespace CyriBex.World;

/// <summary>The pure decision rule: trolls among a raid's candidates follow the Bonemass key.</summary>
public static class TrollRaidRules
{
    public const string BossKey = "defeated_bonemass";

    public static bool IsTroll(string prefab)
        => prefab != null && prefab.IndexOf("troll", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// With player events off only the world key matters. With them on, the player also needs the
    /// key: (true, true, false) gives false.
    /// </summary>
    public static bool Allowed(bool worldDefeated, bool playerEvents, bool playerDefeated)
        => worldDefeated && (!playerEvents || playerDefeated);

    /// <summary>A troll raid spawn stands only where the keys allow it; non-raid spawns pass.</summary>
    public static bool CanSpawn(string prefab, bool raid, bool worldDefeated, bool playerEvents, bool playerDefeated)
        => !raid || !IsTroll(prefab) || Allowed(worldDefeated, playerEvents, playerDefeated);
}

/// <summary>Keeps troll-only raids and troll raid spawns behind the Bonemass key, also per player where
/// player events are on.</summary>
internal static class TrollRaids
{
    internal static void Init()
    {
        var patcher = new Harmony("miteren.cyribex.world.trollraids");
        patcher.PatchAll(typeof(Patches));
        LedgerTrack.Patch(patcher, "world troll raids");
    }

    static bool WorldDefeated => ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(TrollRaidRules.BossKey);

    static bool Allowed(Player player) => TrollRaidRules.Allowed(WorldDefeated,
        ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.PlayerEvents),
        player != null && player.HaveUniqueKey(TrollRaidRules.BossKey));

    static bool IsTroll(SpawnSystem.SpawnData spawn)
        => spawn?.m_prefab != null && TrollRaidRules.IsTroll(spawn.m_prefab.name);

    /// <summary>
    /// An event with no spawns is not troll-only and is left untouched.
    /// </summary>
    static bool OnlyTrolls(RandomEvent ev)
        => ev?.m_spawn != null && ev.m_spawn.Count > 0 && ev.m_spawn.All(IsTroll);

    static class Patches
    {
        [HarmonyPatch(typeof(RandEventSystem), "HaveGlobalKeys"), HarmonyPostfix]
        static void EventKeys(RandomEvent ev, ref bool __result)
        {
            // The postfix only turns true into false, so it never enables an event the game
            // refused.
            if (OnlyTrolls(ev) && !WorldDefeated) __result = false;
        }

        [HarmonyPatch(typeof(RandEventSystem), "PlayerIsReadyForEvent"), HarmonyPostfix]
        static void PlayerKeys(Player player, RandomEvent ev, ref bool __result)
        {
            if (OnlyTrolls(ev) && !Allowed(player)) __result = false;
        }

        // Event spawns of trolls follow the world key and the local player's key.
        [HarmonyPatch(typeof(SpawnSystem), "Spawn"), HarmonyPrefix]
        static bool Spawn(SpawnSystem.SpawnData critter, bool eventSpawner, bool __runOriginal = true)
        {
            // If another prefix already skipped the original, it stays skipped.
            if (!__runOriginal) return false;
            string prefab = critter?.m_prefab != null ? critter.m_prefab.name : null;
            // The player key comes from the local player, not from any player near the spawn.
            return TrollRaidRules.CanSpawn(prefab, eventSpawner, WorldDefeated,
                ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.PlayerEvents),
                Player.m_localPlayer != null && Player.m_localPlayer.HaveUniqueKey(TrollRaidRules.BossKey));
        }
    }
}
