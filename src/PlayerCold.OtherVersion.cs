using CyriBex.Core;
using UnityEngine;

namespace CyriBex.World
{
    // Reads the local player's cold and freezing state. Vanilla's values stand unless the server
    // also runs this mod; then season and weather shift them through ColdRules.
    internal static class PlayerCold
    {
        public static void Read(Player player, out bool cold, out bool freezing)
        {
            cold = EnvMan.s_isCold;
            freezing = EnvMan.s_isFreezing;

            // The vanilla flags are set first, so they stand when there is no player or the server
            // lacks the mod.
            if (player == null || ModuleSetParity.ServerLacksCyriBex)
                return;

            bool warm = player.GetCurrentBiome() != Heightmap.Biome.AshLands
                && !player.InInterior();
            // Winter cold only counts outdoors and outside the Ashlands.
            bool winter = warm && SeasonEffects.ColdEnabled
                && Seasons.Current == Season.Winter;
            bool night = EnvMan.IsNight();

            ColdRules.ApplyHost(
                Weather.StateFor((int)player.GetCurrentBiome()).Shift,
                EnvMan.s_isCold, EnvMan.s_isFreezing,
                winter, winter && night,
                night, warm, false,
                out cold, out freezing);
        }
    }
}
