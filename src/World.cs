/*
 * Exposes a player's winter cold and freezing checks and their displayed weather by forwarding
 * each call to SeasonEffects or Weather.
 */
namespace CyriBex.World
{
    public static class World
    {
        public static bool IsWinterFreezing(Player player)
        {
            return SeasonEffects.WinterFreezing(player);
        }

        public static bool IsWinterCold(Player player)
        {
            return SeasonEffects.WinterCold(player);
        }

        public static WeatherDef? CurrentWeather(Player player)
        {
            return Weather.DisplayDef(player);
        }
    }
}
