/*
 * Keeps troll raids from happening before the boss key exists. Random events whose spawns are all
 * trolls are refused at the world-key check and at the per-player readiness check. Separately, the
 * SpawnSystem.Spawn prefix cancels any troll spawn from an event spawner, which covers mixed
 * events too. The pure rules sit in TrollRaidRules, and TrollRaids feeds them the game's keys.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.World;

public static class TrollRaidRules
{
    /// <summary>
    /// Checked as a global key for the world and as a unique key on the player.
    /// </summary>
    public const string BossKey = "defeated_bonemass";

    /// <summary>
    /// Case-insensitive substring match, so any prefab whose name contains "troll" counts.
    /// </summary>
    public static bool IsTroll(string prefab) { return prefab != null && prefab.IndexOf("troll", StringComparison.OrdinalIgnoreCase) >= 0; }

    public static bool Allowed(bool worldDefeated, bool playerEvents, bool playerDefeated)
    {
        // The world key is always needed. When the PlayerEvents global key is set, the player must
        // also hold the key; without it, the world key alone is enough.
        return worldDefeated && (!playerEvents || playerDefeated);
    }

    // A random event spawns prefabs at random points too: gating only its pick still let one summon a troll without the key.
    public static bool CanSpawn(string prefab, bool raid, bool worldDefeated, bool playerEvents, bool playerDefeated)
    {
        // Non-event spawns and non-troll prefabs pass without any key check.
        return !raid || !IsTroll(prefab) || Allowed(worldDefeated, playerEvents, playerDefeated);
    }
}

internal static class TrollRaids
{
    internal static void Init()
    {
        var harmony = new Harmony("miteren.cyribex.world.trollraids");
        harmony.PatchAll(typeof(Patches));
        CyriBex.Core.LedgerTrack.Patch(harmony, "world troll raids");
    }

    private static bool WorldDefeated { get { return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(TrollRaidRules.BossKey); } }

    private static bool Allowed(Player player)
    {
        return TrollRaidRules.Allowed(WorldDefeated, ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.PlayerEvents), player != null && player.HaveUniqueKey(TrollRaidRules.BossKey));
    }

    private static bool IsTroll(SpawnSystem.SpawnData spawn)
    {
        return spawn != null && spawn.m_prefab != null && TrollRaidRules.IsTroll(spawn.m_prefab.name);
    }

    private static bool OnlyTrolls(RandomEvent ev)
    {
        // An event with an empty or null spawn list is not treated as troll-only. Mixed events
        // pass here and are only filtered spawn by spawn.
        return ev != null && ev.m_spawn != null && ev.m_spawn.Count > 0 && System.Linq.Enumerable.All(ev.m_spawn, IsTroll);
    }

    private static class Patches
    {
        [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.HaveGlobalKeys)), HarmonyPostfix]
        private static void EventKeys(RandomEvent ev, ref bool __result)
        {
            // Only lowers the game's result to false; it never allows an event the game refused.
            if (OnlyTrolls(ev) && !WorldDefeated) __result = false;
        }

        [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.PlayerIsReadyForEvent)), HarmonyPostfix]
        private static void PlayerKeys(Player player, RandomEvent ev, ref bool __result)
        {
            // Only lowers the result; the player-level check uses the player being evaluated for
            // the event.
            if (OnlyTrolls(ev) && !Allowed(player)) __result = false;
        }

        [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.Spawn)), HarmonyPrefix]
        private static bool Spawn(SpawnSystem.SpawnData critter, bool eventSpawner, bool __runOriginal = true)
        {
            if (!__runOriginal) return false;
            // Here the player-level key is read from the local player, not from a player tied to
            // the event.
            return TrollRaidRules.CanSpawn(critter != null && critter.m_prefab != null ? critter.m_prefab.name : null, eventSpawner, WorldDefeated, ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.PlayerEvents), Player.m_localPlayer != null && Player.m_localPlayer.HaveUniqueKey(TrollRaidRules.BossKey));
        }
    }
}
