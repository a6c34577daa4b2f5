using System;
using System.Globalization;

namespace CyriBex.World
{
    // The raid banner's layout and the raid timing arithmetic.
    public static class RaidRules
    {
        public const float Width = 600f;
        public const float Top = 196f;
        public const float TitleHeight = 30f;
        public const float TitleSize = 24f;
        public const float Gap = 6f;
        public const float Line = 8f;
        public const float ChipWidth = 64f;
        public const float ChipHeight = 22f;

        // The whole banner: title, gap, line, gap, chip.
        public const float Height = TitleHeight + Gap + Line + Gap + ChipHeight;

        // Each element's top within the root.
        public const float LineTop = TitleHeight + Gap;
        /// <summary>
        /// LineTop is 36 and ChipTop is 50.
        /// </summary>
        public const float ChipTop = LineTop + Line + Gap;

        // The event duration rolled per raid: 3 to 10 minutes, linear in the roll.
        public static float Duration(double roll)
        {
            // The roll is clamped to 0..1. For example, 0 gives 180, 0.5 gives 390 and 1 gives
            // 600.
            return 180f + (float)Math.Max(0.0, Math.Min(1.0, roll)) * 420f;
        }

        // Accepts only durations that Duration can roll.
        public static bool ValidDuration(float duration)
        {
            // NaN fails both comparisons, so it is rejected.
            return duration >= 180f && duration <= 600f;
        }

        // The key RaidDuration writes, bare or with its " name|seconds" value appended.
        public static bool IsDurationKey(string value)
        {
            // The bare name matches removals; the name plus a space matches a key being set with
            // its value.
            return value != null && (value.Equals(RaidDuration.Key, StringComparison.OrdinalIgnoreCase)
                || value.StartsWith(RaidDuration.Key + " ", StringComparison.OrdinalIgnoreCase));
        }

        // Defers to the boss HUD, waits out an event's first three seconds, and needs hud text.
        public static bool ShowsEvent(bool showingBossHud, float time, string hudText)
        {
            return !showingBossHud && time > 3f && !string.IsNullOrEmpty(hudText);
        }

        // The whole second a countdown shows, as FormatCountdown truncates it.
        public static int CountdownSecond(float seconds) { return float.IsNaN(seconds) || seconds <= 0f ? 0 : (int)seconds; }

        public static string FormatSecond(int second) { return FormatCountdown(second); }

        // MM:SS for time remaining; negative or NaN input shows "00:00".
        public static string FormatCountdown(float seconds)
        {
            if (float.IsNaN(seconds) || seconds <= 0f)
                return "00:00";

            // Truncates, so 59.9 shows "00:59". From 100 minutes up, the minutes take three
            // digits.
            int total = (int)seconds;
            int minutes = total / 60;
            int secs = total % 60;

            return minutes.ToString("D2", CultureInfo.InvariantCulture) + ":" +
                secs.ToString("D2", CultureInfo.InvariantCulture);
        }

        public static float DrainingBarFraction(float timeLeft, float totalDuration)
        {
            if (float.IsNaN(timeLeft) || float.IsNaN(totalDuration) || totalDuration <= 0f)
                return 0f;

            if (timeLeft <= 0f)
                return 0f;

            // For example, 90 left of 360 gives 0.25. Time left beyond the total caps at a full
            // bar.
            return timeLeft < totalDuration ? timeLeft / totalDuration : 1f;
        }

        // Divides an event interval by a multiplier; 1 leaves it untouched, and the result never
        // drops below 0.1.
        public static float IntervalScale(float minutes, float multiplier)
        {
            if (multiplier == 1f)
                return minutes;

            float scaled = minutes / multiplier;

            // A zero multiplier gives infinity and keeps the minutes. A negative one gives a
            // negative result, which is lifted to 0.1.
            return float.IsNaN(scaled) || float.IsInfinity(scaled) ? minutes : Math.Max(0.1f, scaled);
        }

        // Multiplies an event chance, clamped to the 0-100 range.
        public static float ChanceScale(float percent, float multiplier)
        {
            if (multiplier == 1f)
                return percent;

            if (float.IsNaN(percent))
                return percent;

            float scaled = percent * multiplier;

            return scaled < 0f ? 0f : (scaled > 100f ? 100f : scaled);
        }
    }
}
