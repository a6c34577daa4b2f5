/*
 * Shortens the respawn loading wait when a player dies near their bed. A prefix on
 * Game.FindSpawnPoint saves m_respawnLoadDuration in __state and, when the setting is on and the
 * profile has a death point, lowers it through BedRespawnRules.Delay. A finalizer puts the saved
 * value back even if FindSpawnPoint throws.
 */
using System;
using HarmonyLib;
using CyriBex.Core;

namespace CyriBex.World
{
    public static class BedRespawnRules
    {
        /// <summary>
        /// Only a death-anchored respawn through a bed located within
        /// 128 m of the death point receives a two-second cap.
        /// </summary>
        public static float Delay(
            bool afterDeath, bool hasBed, float distanceSquared, float native)
        {
            // The negated comparisons also reject NaN distances. For example, a bed 100 m away
            // gives 10,000 ≤ 16,384, so a native 8 s becomes 2 s; at 130 m (16,900) the native
            // value stays.
            if (!afterDeath || !hasBed
                || !(distanceSquared >= 0) || !(distanceSquared <= 128f * 128f))
                return native;
            return Math.Min(native, 2f);
        }
    }

    internal static class BedRespawn
    {
        static Setting<bool> _on;

        public static void Init(SettingsPage page)
        {
            _on = page.Toggle(
                "sleep_quick_respawn",
                "Faster nearby bed respawn", true, true,
                SettingPolicy.LocalHost, true);
            Ledger.Add(
                "world nearby bed respawn setting",
                delegate { _on = null; });
            var h = new Harmony("miteren.cyribex.world.bedrespawn");
            LedgerTrack.Patch(h, "world nearby bed respawn");
            h.PatchAll(typeof(Patches));
        }

        static class Patches
        {
            // An exception-safe override of the native default only: the
            // finalizer restores the captured native value.
            [HarmonyPatch(typeof(Game), "FindSpawnPoint")]
            [HarmonyPrefix]
            static void Begin(Game __instance, out float __state)
            {
                __state = __instance.m_respawnLoadDuration;
                // _on is null once the Ledger delegate has run, and then the native duration is
                // kept.
                if (_on?.Value != true) return;
                var profile = __instance.m_playerProfile;
                if (profile == null || !profile.HaveDeathPoint()) return;
                __instance.m_respawnLoadDuration =
                    BedRespawnRules.Delay(
                        __instance.m_respawnAfterDeath,
                        profile.HaveCustomSpawnPoint(),
                        (profile.GetCustomSpawnPoint()
                            - profile.GetDeathPoint()).sqrMagnitude,
                        __state);
            }

            [HarmonyPatch(
                typeof(Game), "FindSpawnPoint")]
            [HarmonyFinalizer]
            static void End(Game __instance, float __state)
            {
                __instance.m_respawnLoadDuration = __state;
            }
        }
    }
}
