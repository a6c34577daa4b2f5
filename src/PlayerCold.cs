/*
 * Reports cold and freezing for a player: the native flags unchanged when there is no player or
 * the server lacks the mod, otherwise run through ColdRules.ApplyHost with winter, night, exposure
 * and the weather shift.
 */
using CyriBex.Core;

namespace CyriBex.World
{
    // The native cold/freezing flags, adjusted for winter and the weather shift when the server
    // runs CyriBex as well.
    internal static class PlayerCold
    {
        public static void Read(Player player, out bool cold, out bool freezing)
        {
            bool nativeCold = EnvMan.s_isCold;
            bool nativeFreezing = EnvMan.s_isFreezing;
            if (player == null || ModuleSetParity.ServerLacksCyriBex)
            {
                cold = nativeCold;
                freezing = nativeFreezing;
                return;
            }
            // Ash Lands and interiors are never exposed, so winter cold cannot apply there.
            bool exposed = player.GetCurrentBiome() != Heightmap.Biome.AshLands && !player.InInterior();
            bool winter = exposed && SeasonEffects.ColdEnabled && Seasons.Current == Season.Winter;
            bool night = EnvMan.IsNight();
            WeatherRules.State weather = Weather.StateAt(player);
            // The weather shift counts only when there is no weather id or its stage resolves to
            // Full; during any other stage 0 is passed.
            ColdRules.ApplyHost(
                string.IsNullOrEmpty(weather.Id) || WeatherStageRules.Resolve(weather, Weather.Now()).Item1 == WeatherStage.Full
                    ? weather.Shift : 0,
                nativeCold, nativeFreezing, winter, winter && night, night, exposed, false,
                out cold, out freezing);
        }
    }
}
