/*
 * Updates the saved weather frequency setting once, using a migration flag stored in the same
 * config file.
 */
using BepInEx;
using BepInEx.Configuration;

namespace CyriBex.World
{
    public static class WeatherDefaults
    {
        internal static void Move(ConfigFile config)
        {
            ConfigEntry<bool> moved = config.Bind("Migrations", "weather_balance", false,
                "Weather pacing default updated once.");
            ConfigEntry<float> freq;
            // Returns before setting the flag when the Settings entry is not bound yet, so the
            // update runs again on a later call.
            if (!config.TryGetEntry("Settings", "weather_frequency", out freq)) return;
            freq.Value = MoveFrequency(moved.Value, freq.Value);
            moved.Value = true;
        }

        /// <summary>
        /// Only an unmigrated value of exactly 1 becomes 0.5; (false, 0.8) stays 0.8 and (true, 1)
        /// stays 1.
        /// </summary>
        public static float MoveFrequency(bool moved, float value)
        {
            return moved || value != 1f ? value : .5f;
        }
    }
}
