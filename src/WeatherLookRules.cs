namespace CyriBex.World
{
    public static class WeatherLookRules
    {
        public const string Fimbulwinter = "W13";

        /// <summary>Own weather when there is one, else Fimbulwinter in the deep north; null while effects are off.</summary>
        public static string Select(bool effectsOn, bool deepNorth, bool ownWeather)
        {
            // Effects off wins over everything, and own weather beats the deep north. "local" is a
            // marker, not a catalog id.
            if (!effectsOn) return null;
            if (ownWeather) return "local";
            return deepNorth ? Fimbulwinter : null;
        }

        public static string AfterSchedule(bool effectsOn, bool deepNorth, bool ownWeather)
        {
            return Select(effectsOn, deepNorth, ownWeather);
        }

        public static string AfterEffects(bool effectsOn, bool deepNorth, bool ownWeather)
        {
            return Select(effectsOn, deepNorth, ownWeather);
        }
    }
}
