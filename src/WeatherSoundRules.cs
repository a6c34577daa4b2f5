using System;

namespace CyriBex.World
{
    /// <summary>
    /// The W36 arrival sound — pure parts only. The audio objects themselves need Unity and live
    /// elsewhere. One distant thunder, once, taken from the game's own clips.
    /// </summary>
    public static class WeatherSoundRules
    {
        public const string ClipName = "Thunder10";   // distant thunder, one of the game's own clips
        public const float Duration = 2f;
        public const float FadeDuration = 0.3f;
        /// <summary>
        /// With the 2 s clip and 0.3 s fade, VolumeAt stays at 0.4 until 1.7 s, is 0.2 at 1.85 s,
        /// and is 0 from 2 s on.
        /// </summary>
        public const float Volume = 0.4f;
        /// <summary>
        /// Thunder plays only when both the clip and the mixer were found.
        /// </summary>
        public static bool UseThunder(bool clipFound, bool mixerFound) => clipFound && mixerFound;

        /// <summary>Index of our thunder clip in the given clip names, or -1.</summary>
        public static int ClipIndex(string[] names)
        {
            if (names == null) return -1;
            // Exact, case-sensitive match; the first match wins.
            return Array.FindIndex(names, name => string.Equals(name, ClipName, StringComparison.Ordinal));
        }

        /// <summary>Full volume, then the tail fades out over the last FadeDuration seconds.</summary>
        public static float VolumeAt(float elapsed) =>
            Volume * Math.Max(0f, Math.Min(1f, (Duration - elapsed) / FadeDuration));
    }
}
