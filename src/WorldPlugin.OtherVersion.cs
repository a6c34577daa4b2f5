/*
 * Starts the World module as a BepInEx plugin with a hard dependency on the core plugin. Awake
 * hands Init to ModuleLife. Init starts the features on one shared settings page in order: server
 * and world features, then seasons, then weather. The weather display hooks are wired up and given
 * a Ledger callback that unwires them. A HUD text lookup that prefers the game's translation is
 * supplied alongside.
 */
using BepInEx;
using CyriBex.Core;

namespace CyriBex.World
{
    // The game's translation of a world key, or a derived fallback when the
    // game has none for it.
    internal static class WorldHudText
    {
        /// <summary>
        /// Uses the game's translation only when a Localization instance exists and has the key,
        /// and Localize needs the key with a leading "$". Otherwise Lang.Derived builds the text
        /// from the key and the fallback.
        /// </summary>
        internal static string Text(string key, string fallback)
        {
            var localization = Localization.instance;
            if (localization == null || !localization.m_translations.ContainsKey(key))
                return Lang.Derived(key, fallback);
            return localization.Localize("$" + key);
        }
    }

    [BepInPlugin("miteren.cyribex.world", "Cyribex: World", "1.0.1")]
    [BepInDependency("miteren.cyribex.core", BepInDependency.DependencyFlags.HardDependency)]
    public class WorldPlugin : BaseUnityPlugin
    {
        public const string Guid = "miteren.cyribex.world";
        public const string DisplayName = "Cyribex: World";

        void Awake()
        {
            // The same module name ties Start, Leaving and End to one ModuleLife entry.
            ModuleLife.Start("world", Init);
        }

        void OnDisable()
        {
            ModuleLife.Leaving("world");
        }

        void OnDestroy()
        {
            ModuleLife.End("world");
        }

        void Init()
        {
            var shared = Settings.Page(Config, "world", "World");
            UnownedBeds.Init(shared);
            PlayerCap.Init(shared);
            BedRespawn.Init();
            Sleep.Init(shared);
            DistantCloth.Init(shared);
            SavedStatuses.Init();
            TorchHeat.Init();
            DisconnectedOwnership.Init(shared);
            CleanupStutterGuard.Init();
            ZoneResidency.Init(shared);
            ArrivalScene.Init(shared);
            SendRate.Init(shared);
            // Off by default, with the server's value winning over the local one.
            MovementPayload.Init(shared.Toggle("movement_payload", "Coalesce tiny movement updates",
                false, SettingPolicy.ServerWins));
            PeerScheduler.Init(shared);
            DungeonLayers.Init(shared);
            AltarInventory.Init();

            Seasons.Init(shared);
            SeasonPresets.Init(shared);
            SeasonEffects.Init(shared);
            SeasonModifiers.Init(shared);
            SeasonWeather.Init();
            SeasonRaids.Init();
            SeasonTraders.Init();
            SeasonStatus.Init(shared);
            var visualTint = shared.Toggle("visual_tint", "Seasonal tint", true, SettingPolicy.Local);
            SeasonHaze.Init();
            SeasonVisuals.Init(visualTint);

            Weather.Init(shared);
            WeatherDefaults.Move(Config);
            WeatherAlerts.Init();
            WeatherHud.Init();
            WeatherDisplay.Provider = Weather.DisplayData;
            WeatherDisplay.EnvironmentName = Weather.EnvironmentName;
            // Returns null while seasons are off, so no season name is supplied.
            System.Func<int, string> seasonName = (int day) => Seasons.Enabled
                ? Seasons.Calculate(day).Season.ToString() : null;
            WeatherDisplay.Season = seasonName;
            // Each hook is reset only if it still holds what was set here, so a provider installed
            // elsewhere is left alone; delegates made from the same static method compare equal.
            Ledger.Add("world weather display", () =>
            {
                if (WeatherDisplay.Provider == (System.Func<WeatherDisplayData>)Weather.DisplayData)
                    WeatherDisplay.Provider = null;
                if (WeatherDisplay.EnvironmentName == (System.Func<string, string>)Weather.EnvironmentName)
                    WeatherDisplay.EnvironmentName = null;
                if (WeatherDisplay.Season == seasonName) WeatherDisplay.Season = null;
            });
            WeatherEffects.Init();
            WeatherVisuals.Init();
            RaidBanner.Init(shared);
            TrophyAuras.Init(shared);
            // Setting keys no longer in use are passed to Settings.DropRetired.
            Settings.DropRetired(Config, "cleanup_guard", "visual_spring_grass", "visual_summer_haze",
                "visual_winter_snow", "visual_frozen_water",
                "altar_inventory", "season_status", "cleanup_budget",
                "visual_ground_tint");
            MwLog.Debug("world ready");
        }
    }
}
