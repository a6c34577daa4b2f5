/*
 * Builds the rows of the native weather card from flags and numbers: effect lines with their
 * tones, a title with an optional timer, and trailing rows appended under an eight-row cap. It
 * also works out how long until the forecast visibly changes, with forecast names supplied by a
 * caller function.
 */
using System;
using System.Collections.Generic;
using CyriBex.Core;

namespace CyriBex.World
{
    // Rules for the native weather card. This class never touches Unity or live game lists.
    public static class NativeWeatherRules
    {
        public const int MaxChangeSteps = 64;

        public readonly struct Flags
        {
            public readonly bool Wet, Cold, ColdAtNight, Freezing, FreezingAtNight, Dark, Lightning;
            public Flags(bool wet, bool cold, bool coldAtNight, bool freezing,
                         bool freezingAtNight, bool dark, bool lightning)
            { Wet = wet; Cold = cold; ColdAtNight = coldAtNight; Freezing = freezing;
                FreezingAtNight = freezingAtNight; Dark = dark; Lightning = lightning; }
        }

        public static List<HudSideLine> Lines(Flags f)
        {
            List<HudSideLine> rows = new();
            if (f.Wet) rows.Add(Row(Lang.T("world.native_wet", "Wet"), HudEffectTone.Cold));
            // Freezing replaces Cold instead of adding a second line.
            if (f.Freezing) rows.Add(Row(Lang.T("world.native_freezing", "Freezing"), HudEffectTone.Freeze));
            else if (f.Cold) rows.Add(Row(Lang.T("world.native_cold", "Cold"), HudEffectTone.Cold));
            // Night lines appear only when they add something: freezing at night unless it already
            // freezes, cold at night only when no other cold line applies. Cold plus
            // FreezingAtNight reads Cold, then Freezing at night.
            if (f.FreezingAtNight && !f.Freezing)
                rows.Add(Row(Lang.T("world.native_freezing_night", "Freezing at night"), HudEffectTone.Freeze));
            else if (f.ColdAtNight && !f.Cold && !f.Freezing && !f.FreezingAtNight)
                rows.Add(Row(Lang.T("world.native_cold_night", "Cold at night"), HudEffectTone.Cold));
            if (f.Dark) rows.Add(Row(Lang.T("world.native_dark", "Dark"), HudEffectTone.Cold));
            if (f.Lightning) rows.Add(Row(Lang.T("world.native_lightning", "Lightning"), HudEffectTone.Cold));
            return rows;
        }
        private static HudSideLine Row(string text, HudEffectTone tone) { return new HudSideLine(text, tone); }
        /// <summary>
        /// The card is worth showing if it has a timer, any effect line or a forecast.
        /// </summary>
        public static bool Shows(bool hasTime, int effectLines, bool hasForecast)
        { return hasTime || effectLines > 0 || hasForecast; }

        public static HudSideLine Title(string name, bool hasTime, double secondsLeft, Flags f)
        {
            string text = hasTime ? WeatherHudRules.Title(name, secondsLeft) : name ?? "";
            // The title takes the Freeze tone when either freezing flag is set, otherwise Cold.
            return new HudSideLine(text,
                f.Freezing || f.FreezingAtNight ? HudEffectTone.Freeze : HudEffectTone.Cold,
                true);
        }

        public static List<HudSideLine> Card(string name, bool hasTime, double secondsLeft, Flags f,
                                             IList<HudSideLine> tail, double otherSeconds = double.PositiveInfinity)
        {
            // The current timer shows only when WeatherHudRules.ShowCurrentTimer accepts it
            // against otherSeconds, which defaults to infinity.
            List<HudSideLine> rows = new()
            {
                Title(name, hasTime && WeatherHudRules.ShowCurrentTimer(secondsLeft, otherSeconds), secondsLeft, f)
            };
            rows.AddRange(Lines(f));
            // At most seven tail rows are kept and the total stays at eight: with five tail rows
            // rowsAllowed is 3, leaving the title and the first two effect lines; with seven only
            // the title remains.
            int take = Math.Min(tail != null ? tail.Count : 0, 7);
            int rowsAllowed = 8 - take;
            if (rows.Count > rowsAllowed) rows.RemoveRange(rowsAllowed, rows.Count - rowsAllowed);
            for (int i = 0; i < take; i++) rows.Add(tail[i]);
            return rows;
        }

        public static HudSideLine Next(string forecast) { return new(forecast, HudEffectTone.Future, false); }

        // The forecast lookup is passed in by the Unity caller and is called at most maxSteps
        // times, in step order; a scheduled change due before the next natural step wins.
        public static bool TimeToChange(string current, double now, double duration, double dueAt,
                                        Func<int, string> nameAt, int maxSteps, out double seconds)
        {
            seconds = 0;
            // Without a lookup, a current name or a positive duration there is no step grid to
            // walk.
            if (nameAt == null || string.IsNullOrEmpty(current) || duration <= 0) return false;
            for (int step = 1; step <= maxSteps; step++)
            {
                // natural is the time to the step-th boundary of the duration grid; a scheduled
                // dueAt inside that window wins before this step's forecast is read.
                double natural = SecondsToStep(now, duration, step);
                if (dueAt > now && dueAt <= now + natural) { seconds = dueAt - now; return true; }
                string forecast = nameAt(step);
                // An empty forecast ends the search instead of skipping the step.
                if (string.IsNullOrEmpty(forecast)) return false;
                // Stops at the first step whose forecast WeatherHudRules.ForecastShown reports
                // against the current name.
                if (WeatherHudRules.ForecastShown(current, forecast, null)) { seconds = natural; return true; }
            }
            return false;
        }

        /// <summary>
        /// Returns 0 when disabled, already past or without an id; 0 then fails TimeToChange's
        /// dueAt greater than now test whenever now is at least 0.
        /// </summary>
        public static double DueAt(bool enabled, double nextAt, string nextId, double now)
        { return enabled && nextAt > now && !string.IsNullOrEmpty(nextId) ? nextAt : 0; }

        /// <summary>
        /// For duration 600 and now 1450 the current slot began at 1200, so step 1 is 350 s away
        /// and step 2 is 950 s.
        /// </summary>
        public static double SecondsToStep(double now, double duration, int step)
        { return duration <= 0 || step < 1 ? 0 : Math.Max(0, (Math.Floor(now / duration) + step) * duration - now); }
    }
}
