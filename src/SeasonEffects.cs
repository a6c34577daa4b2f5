/*
 * Applies two season rules: winter cold and freezing for the local player, and crop grow times
 * scaled per season. Init registers synced settings and Harmony patches. A prefix and finalizer
 * around Player.UpdateEnvStatusEffects set _scope, and only while it is set do the EnvMan.IsCold
 * and IsFreezing postfixes replace the game's answer with values from PlayerCold.Read. Every
 * Plant.GetGrowTime result passes through GrowTime. The ledger action nulls all settings, after
 * which both features read as disabled and grow times come back unchanged.
 */
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.World
{
    public static class SeasonEffects
    {
        /// <summary>
        /// Null before Init and after the ledger action; each reader checks for null first.
        /// </summary>
        private static Setting<bool> _cold;
        private static Setting<bool> _growth;
        private static Setting<float> _spring, _summer, _fall, _winter;
        private static Harmony _harmony;
        /// <summary>
        /// Local player whose environment effects are updating right now, otherwise null.
        /// </summary>
        private static Player _scope;

        /// <summary>
        /// False while the setting is missing or off, or while Seasons.Enabled is false.
        /// </summary>
        public static bool ColdEnabled { get { return _cold != null && _cold.Value && Seasons.Enabled; } }
        public static bool GrowthEnabled { get { return _growth != null && _growth.Value && Seasons.Enabled; } }

        public static void Init(SettingsPage page)
        {
            _cold = page.Toggle("winter_cold", "Winter cold", true, SettingPolicy.Synced, false);
            _growth = page.Toggle("season_growth", "Season crop growth", true, SettingPolicy.Synced, false);
            // Each default comes from SeasonRules.DefaultGrowth, index 0 to 3 in spring to winter
            // order.
            _spring = page.Slider("growth_spring", "Spring growth time", SeasonRules.DefaultGrowth[0], 0.25f, 3f, 0.05f, SettingPolicy.Synced, true);
            _summer = page.Slider("growth_summer", "Summer growth time", SeasonRules.DefaultGrowth[1], 0.25f, 3f, 0.05f, SettingPolicy.Synced, true);
            _fall = page.Slider("growth_fall", "Fall growth time", SeasonRules.DefaultGrowth[2], 0.25f, 3f, 0.05f, SettingPolicy.Synced, true);
            _winter = page.Slider("growth_winter", "Winter growth", SeasonRules.DefaultGrowth[3], 0.25f, 3f, 0.05f, SettingPolicy.Synced, true);
            _harmony = new Harmony("miteren.cyribex.world.effects");
            _harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(_harmony, "world season effects");
            Ledger.Add("world season effects state", () =>
            {
                _scope = null;
                _cold = null; _growth = null;
                _winter = null; _fall = null; _summer = null; _spring = null;
            });
        }

        /// <summary>
        /// False for a null player, outside winter, with cold turned off, indoors or in the
        /// Ashlands.
        /// </summary>
        public static bool WinterCold(Player player)
        {
            return ColdEnabled && Seasons.Current == Season.Winter && Outdoors(player);
        }

        public static bool WinterFreezing(Player player)
        {
            return WinterCold(player) && EnvMan.IsNight();
        }

        /// <summary>Outdoors for winter cold: not inside an interior and not in the Ashlands.</summary>
        private static bool Outdoors(Player player)
        {
            return player != null && !player.InInterior() && player.GetCurrentBiome() != Heightmap.Biome.AshLands;
        }

        /// <summary>Cold and freezing are overridden only while the local player's environment effects update.</summary>
        private static class Patches
        {
            // _scope is scoped to one local Player. The finalizer also runs on exception, so it can never leak a stale
            // instance into the next call.
            [HarmonyPatch(typeof(Player), nameof(Player.UpdateEnvStatusEffects)), HarmonyPrefix]
            private static void Enter(Player __instance) { _scope = __instance == Player.m_localPlayer ? __instance : null; }

            [HarmonyPatch(typeof(Player), nameof(Player.UpdateEnvStatusEffects)), HarmonyFinalizer]
            private static void Leave() { _scope = null; }

            [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.IsCold)), HarmonyPostfix]
            private static void IsCold(ref bool __result)
            {
                Player player = _scope;
                // Outside the local player's environment update, the game's own result stands.
                if (player == null) return;
                PlayerCold.Read(player, out bool cold, out _);
                __result = cold;
            }

            [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.IsFreezing)), HarmonyPostfix]
            private static void IsFreezing(ref bool __result)
            {
                Player player = _scope;
                if (player == null) return;
                PlayerCold.Read(player, out _, out bool freezing);
                __result = freezing;
            }

            /// <summary>
            /// Runs for every plant, so the season rules reach all crops.
            /// </summary>
            [HarmonyPatch(typeof(Plant), nameof(Plant.GetGrowTime)), HarmonyPostfix]
            private static void GetGrowTime(ref float __result) { __result = SeasonEffects.GrowTime(__result); }
        }

        /// <summary>
        /// Returns baseTime untouched until all four sliders exist. With growth enabled, a crop
        /// rate from SeasonModifiers replaces the per-season sliders and goes through
        /// SpeedDuration. Otherwise SeasonRules.GrowTime applies the current season's slider, given
        /// the enabled flag.
        /// </summary>
        public static float GrowTime(float baseTime)
        {
            if (_spring == null || _summer == null || _fall == null || _winter == null) return baseTime;
            float? modified = SeasonModifiers.CropRateOverride();
            if (GrowthEnabled && modified.HasValue) return SeasonModifierRules.SpeedDuration(baseTime, modified.Value);
            return SeasonRules.GrowTime(baseTime, GrowthEnabled, Seasons.Current, _spring.Value, _summer.Value, _fall.Value, _winter.Value);
        }

        /// <summary>
        /// Diagnostic text. The multiplier comes from the season sliders alone, while time uses
        /// GrowTime and so includes any crop rate override; paused is always written as False.
        /// </summary>
        public static string Describe(float baseTime)
        {
            if (_spring == null || _summer == null || _fall == null || _winter == null) return "growth=False";
            Season season = Seasons.Current;
            return "growth=" + GrowthEnabled + " paused=False multiplier=" + SeasonRules.TimeMultiplier(GrowthEnabled,
                season, _spring.Value, _summer.Value, _fall.Value, _winter.Value).ToString("0.00") + " time=" + GrowTime(baseTime).ToString("0.0");
        }
    }
}
