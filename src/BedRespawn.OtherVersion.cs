/*
 * Wraps Game.FindSpawnPoint so that a respawn after death at a custom spawn point within 128 units
 * of the death point uses a load delay of at most 2 seconds. The prefix saves the original
 * m_respawnLoadDuration in __state and may lower it. The finalizer always writes the saved value
 * back, even if FindSpawnPoint throws.
 */
using System;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.World
{
    public static class BedRespawnRules
    {
        public static float Delay(bool afterDeath, bool hasBed, float distanceSquared, float native)
        {
            // A NaN or negative distance, or one beyond 128 squared (16384), keeps the native
            // delay. For example, 100 units gives 10000, so the result is Math.Min(native, 2).
            if (!(afterDeath && hasBed) || !(distanceSquared >= 0f) || distanceSquared > 128f * 128f) return native;
            return Math.Min(native, 2f);
        }
    }

    internal static class BedRespawn
    {
        public static void Init()
        {
            var harmony = new Harmony("miteren.cyribex.world.bedrespawn");
            LedgerTrack.Patch(harmony, "world nearby bed respawn");
            harmony.PatchAll(typeof(Patches));
        }

        [HarmonyPatch(typeof(Game), "FindSpawnPoint")]
        static class Patches
        {
            [HarmonyPrefix]
            static void Begin(Game __instance, out float __state)
            {
                __state = __instance.m_respawnLoadDuration;
                var profile = __instance.m_playerProfile;
                // Without a death point the duration is left as it is, and the finalizer restores
                // the same value.
                if (profile == null || !profile.HaveDeathPoint()) return;
                __instance.m_respawnLoadDuration = BedRespawnRules.Delay(__instance.m_respawnAfterDeath,
                    profile.HaveCustomSpawnPoint(), (profile.GetCustomSpawnPoint() - profile.GetDeathPoint()).sqrMagnitude, __state);
            }

            [HarmonyFinalizer]
            static void End(Game __instance, float __state)
            {
                __instance.m_respawnLoadDuration = __state;
            }
        }
    }
}
