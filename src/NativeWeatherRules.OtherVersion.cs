using System;
using System.Collections.Generic;
using CyriBex.Core;
using static System.Math;

namespace CyriBex.World {
    /// <summary>
    /// Presentation of the game's own weather state as lines for the weather card.
    /// </summary>
    public static class NativeWeatherRules {
        /// <summary>Steps scanned ahead for the "changes to" line.</summary>
        public const int MaxChangeSteps = 4;

        /// <summary>What a player should expect around them.</summary>
        public readonly struct Flags {
            public readonly bool Wet, Cold, ColdAtNight, Freezing, FreezingAtNight, Dark, Lightning;
            public Flags(bool wet, bool cold, bool coldAtNight, bool freezing, bool freezingAtNight, bool dark, bool lightning) {
                Wet = wet; Cold = cold; ColdAtNight = coldAtNight; Freezing = freezing; FreezingAtNight = freezingAtNight; Dark = dark; Lightning = lightning;
            }
        }

        /// <summary>
        /// The hint set, freezing outranking cold. Order here is the order on screen.
        /// </summary>
        public static List<HudSideLine> Lines(Flags f) {
            var lines = new List<HudSideLine>();
            if (f.Wet) lines.Add(Row(Lang.T("world.native_wet", "Wet"), HudEffectTone.Neutral));
            // Freezing replaces Cold, so only one of the two is shown.
            if (f.Freezing) lines.Add(Row(Lang.T("world.native_freezing", "Freezing"), HudEffectTone.Cold));
            else if (f.Cold) lines.Add(Row(Lang.T("world.native_cold", "Cold"), HudEffectTone.Neutral));
            // A night line appears only when its daytime counterpart is absent. Cold at night also
            // gives way to any freezing line.
            if (f.FreezingAtNight && !f.Freezing) lines.Add(Row(Lang.T("world.native_freezing_night", "Freezing at night"), HudEffectTone.Cold));
            else if (f.ColdAtNight && !f.Cold && !f.Freezing && !f.FreezingAtNight) lines.Add(Row(Lang.T("world.native_cold_night", "Cold at night"), HudEffectTone.Neutral));
            if (f.Dark) lines.Add(Row(Lang.T("world.native_dark", "Dark"), HudEffectTone.Neutral));
            if (f.Lightning) lines.Add(Row(Lang.T("world.native_lightning", "Lightning"), HudEffectTone.Neutral));
            return lines;
        }

        private static HudSideLine Row(string text, HudEffectTone tone) => new HudSideLine(text, tone, false);

        /// <summary>
        /// Whether the card earns any room: a known run limit for the title, a
        /// felt hazard below it, or a forecast. Otherwise the card stays out of the way.
        /// </summary>
        public static bool Shows(bool hasTime, int effectLines, bool hasForecast) => (hasTime || effectLines > 0) | hasForecast;

        /// <summary>The weather title, tinted cold when freezing.</summary>
        public static HudSideLine Title(string name, bool hasTime, double secondsLeft, Flags f) {
            string text = hasTime ? WeatherHudRules.Title(name, secondsLeft) : name ?? "";
            // The title is tinted cold for freezing now or freezing at night.
            return new HudSideLine(text, f.Freezing || f.FreezingAtNight ? HudEffectTone.Cold : HudEffectTone.Neutral, true);
        }

        /// <summary>
        /// The full card, eight lines or fewer: the title, the felt hazards,
        /// then up to seven lines from the tail, which keep precedence.
        /// </summary>
        public static List<HudSideLine> Card(string name, bool hasTime, double secondsLeft, Flags f, IList<HudSideLine> tail) {
            var lines = new List<HudSideLine> { Title(name, hasTime, secondsLeft, f) };
            lines.AddRange(Lines(f));
            int extra = Min(tail?.Count ?? 0, 7);
            // The tail keeps precedence, and the title and hazards are cut to fit. For example, a
            // tail of 3 leaves the title plus 4 hazards. A tail of 7 leaves the title alone.
            int room = 8 - extra;
            if (lines.Count > room) lines.RemoveRange(room, lines.Count - room);
            for (int i = 0; i < extra; i++) lines.Add(tail[i]);
            return lines;
        }

        /// <summary>The "changes to" line.</summary>
        public static HudSideLine Next(string forecast) => new HudSideLine(forecast, HudEffectTone.Attention, false);

        /// <summary>Steps from <paramref name="current"/> to the first env shown differently.</summary>
        public static int ChangeStep(string current, Func<int, string> nameAt, int maxSteps) {
            // Zero means no "changes to" line.
            if (nameAt == null || string.IsNullOrEmpty(current)) return 0;
            for (int step = 1; step <= maxSteps; step++) {
                string name = nameAt(step);
                if (string.IsNullOrEmpty(name)) return 0; // the lookup ran out; say nothing rather than guess
                if (WeatherHudRules.ForecastShown(current, name, null)) return step;
            }
            return 0;
        }

        /// <summary>
        /// World seconds until a step's fixed boundary. Zero for a step below
        /// one or a non-positive duration.
        /// </summary>
        public static double SecondsToStep(double now, double duration, int step) {
            if (duration <= 0 || step < 1) return 0;
            // For example, now 250 and duration 100 give 50 seconds for step 1 and 150 for step 2.
            return Max(0, (Floor(now / duration) + step) * duration - now);
        }
    }
}
