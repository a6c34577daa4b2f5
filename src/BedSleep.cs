/*
 * Two prefixes, on Bed.CheckWet and Bed.CheckEnemies, report the check as passed when the matching
 * toggle is on and skip the native check. Otherwise the native check runs and decides. The Ledger
 * delegate sets the toggles to null, which both prefixes read as off.
 */
using HarmonyLib;
using CyriBex.Core;

namespace CyriBex.World
{
    public static class BedSleepRules
    {
        public static bool Passes(bool allow, bool nativePass)
        {
            // Both callers pass nativePass as false, so the result is just allow.
            return allow || nativePass;
        }
    }

    /// <summary>
    /// Allow sleeping in a bed while wet and/or near enemies — each off here
    /// keeps the native rules. Messages and all other gates stay native.
    /// </summary>
    internal static class BedSleep
    {
        static Setting<bool> _wet;
        static Setting<bool> _enemies;

        internal static void Init(SettingsPage page)
        {
            _wet = page.Toggle("sleep_while_wet", "Sleep while wet",
                false, SettingPolicy.OwnerHost, false);
            _enemies = page.Toggle("sleep_near_enemies",
                "Sleep near enemies", false,
                SettingPolicy.OwnerHost, false);
            var h = new Harmony("miteren.cyribex.world.bedsleep");
            LedgerTrack.Patch(h, "world bed sleep");
            h.PatchAll(typeof(Patches));
            Ledger.Add(
                "world bed sleep",
                delegate
                {
                    _enemies = null;
                    _wet = null;
                });
        }

        static class Patches
        {
            [HarmonyPatch(
                typeof(Bed), "CheckWet")]
            [HarmonyPrefix]
            static bool Wet(ref bool __result, bool __runOriginal = true)
            {
                // An earlier prefix already skipped CheckWet, so it stays skipped with that
                // prefix's __result.
                if (!__runOriginal) return false;
                if (!BedSleepRules.Passes(
                    _wet != null && _wet.Value, false))
                    return true;
                // A result of true makes the check pass, and returning false skips the native
                // body.
                __result = true;
                return false;
            }

            [HarmonyPatch(
                typeof(Bed), "CheckEnemies")]
            [HarmonyPrefix]
            static bool Enemies(ref bool __result,
                bool __runOriginal = true)
            {
                // As in Wet, an earlier skip of the original is kept along with its result.
                if (!__runOriginal) return false;
                if (!BedSleepRules.Passes(
                    _enemies != null && _enemies.Value, false))
                    return true;
                __result = true;
                return false;
            }
        }
    }
}
