/*
 * Sets up the world module. WorldHudText resolves localized text, and WorldPlugin hands its Init
 * to ModuleLife; Init builds the world settings page, initialises each world feature, wires the
 * weather display hooks and drops retired settings.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using CyriBex.Core;

namespace CyriBex.World
{
    // one line owns the localization lookup for the world
    internal static class WorldHudText
    {
        internal static string Text(string key, string fallback)
        {
            Localization lang = Localization.instance;
            // With no localization loaded, or the key missing from its table, Lang.Derived
            // supplies the text from the key and the fallback; otherwise Localize resolves the key
            // with its $ prefix.
            if (lang == null || !lang.m_translations.ContainsKey(key))
            {
                return Lang.Derived(key, fallback);
            }
            return lang.Localize("$" + key);
        }
    }

    [BepInPlugin(Guid, DisplayName, "1.5.1")]
    [BepInDependency("miteren.cyribex.core", BepInDependency.DependencyFlags.HardDependency)]
    public class WorldPlugin : BaseUnityPlugin
    {
        public const string Guid = "miteren.cyribex.world";
        public const string DisplayName = "Cyribex: World";
        /// <summary>
        /// Awake, OnDisable and OnDestroy only report the module's lifecycle to ModuleLife under
        /// the name "world".
        /// </summary>
        private void Awake() { ModuleLife.Start("world", Init); }
        private void OnDisable() { ModuleLife.Leaving("world"); }
        private void OnDestroy() { ModuleLife.End("world"); }

        private void Init()
        {
            SettingsPage page = Settings.Page(Config, "world", "World");
            UnownedBeds.Init(page);
            BedRespawn.Init(page);
            SleepWeather.Init();
            BedSleep.Init(page);
            DistantCloth.Init();
            SavedStatuses.Init();
            TorchHeat.Init();
            DisconnectedOwnership.Init(page);
            ZoneResidency.Init(page);
            ArrivalScene.Init(page);
            CyriBex.Core.Setting<bool> payload = page.Toggle("movement_payload",
                "Coalesce tiny movement updates", false, SettingPolicy.Mixed);
            MovementPayload.Init(payload);
            DungeonLayers.Init(page);
            AltarInventory.Init();
            Seasons.Init(page);
            SeasonPresets.Init(page);
            SeasonEffects.Init(page);
            SeasonModifiers.Init(page);
            SeasonWeather.Init();
            SeasonRaids.Init();
            SeasonTraders.Init();
            // The season status panel initialises only when PanelOwners lets this module use the
            // world panel.
            if (PanelOwners.CanUse(PanelSurface.WorldPanel)) { SeasonStatus.Init(page); }
            // The tint toggle is placed on the HUD in a World group; both are reset to null
            // afterwards so later settings do not inherit them.
            page.ShowOn("hud");
            page.Group("World");
            Setting<bool> tint = page.Toggle("visual_tint", "Seasonal tint", defaultValue: true);
            page.Group(null);
            page.ShowOn(null);

            SeasonHaze.Init();
            SeasonVisuals.Init(tint);
            RoomSound.Init(page);

            Weather.Init(page);
            WeatherDefaults.Move(Config);
            WeatherAlerts.Init();
            WeatherHud.Init();
            WeatherDisplay.Provider = Weather.DisplayData;
            WeatherDisplay.EnvironmentName = Weather.EnvironmentName;
            System.Func<int, string> seasonName = delegate(int day)
            {
                // Returns null while seasons are off, and otherwise the ToString name of the given
                // day's season.
                if (!Seasons.Enabled) { return null; }
                SeasonClock.Info i = Seasons.Calculate(day);
                return i.Season.ToString();
            };
            WeatherDisplay.Season = seasonName;
            // the display hooks are given back only while they are still ours
            Ledger.Add("world weather display", delegate
            {
                // Delegate equality compares target and method, so the delegate made here from
                // Weather.DisplayData still equals the one installed above. A hook another module
                // installed since then is left alone.
                if (WeatherDisplay.Provider == Weather.DisplayData) { WeatherDisplay.Provider = null; }
                if (WeatherDisplay.EnvironmentName == Weather.EnvironmentName) { WeatherDisplay.EnvironmentName = null; }
                if (WeatherDisplay.Season == seasonName) { WeatherDisplay.Season = null; }
            });
            WeatherEffects.Init();
            WeatherVisuals.Init();
            RaidBanner.Init(page);
            NetworkSettings.DropWorldCopies(Config);
            Settings.DropRetired(Config, "visual_spring_grass", "visual_summer_haze", "visual_winter_snow",
                "visual_frozen_water", "altar_inventory", "season_status", "visual_ground_tint",
                "distant_cloth", "player_cap");
            MwLog.Debug("world ready");
        }
    }

}
