/*
 * Pure weather-event rules with no engine dependency. They decide which catalog events may start,
 * given the biome, the time of day, a boss fight and an enabled flag, and pick one by a
 * host-supplied index. They also compute end and warning times and format the time left. A State
 * value holds the running event, a pending severe-storm warning, a queued next event and a shift.
 * Pack turns a State into a pipe-separated string and Unpack rebuilds it, canonicalizing ids
 * through WeatherCatalog. ValidSync checks an incoming state against the current time, and
 * AcceptSender limits updates to the known server. The display helpers map a global event id to
 * the icon shown in a biome.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CyriBex.Core;

namespace CyriBex.World
{
    /// <summary>Pure rules: packed state, rolls, formatting. No Unity.</summary>
    public static class WeatherRules
    {
        /// <summary>Severe storms warn three minutes before they hit.</summary>
        public const float WarningLeadSec = 180f;
        /// <summary>
        /// ClearInterval divides BaseClearSec by the frequency and floors the result at
        /// MinClearSec, so the default frequency of 0.5 gives 600 / 0.5 = 1200 s of clear weather.
        /// </summary>
        public const float BaseClearSec = 600f;
        public const float MinClearSec = 90f;
        public const float DefaultFrequency = 0.5f;

        // Day fraction is 0..1; noon = 0.5.
        public const float DawnStart = 0.2f;
        public const float DawnEnd = 0.3f;
        public const float DuskStart = 0.7f;
        public const float DuskEnd = 0.8f;
        /// <summary>
        /// DayStart and DayEnd bound the Day and Night checks in WhenAllows, and the dawn and dusk
        /// windows overlap them, so a fraction of 0.27 counts as both Dawn and Day.
        /// </summary>
        public const float DayStart = 0.25f;
        public const float DayEnd = 0.75f;

        /// <summary>
        /// An empty id or a zero time means "none". WarnAt is the time the severe event is due, and
        /// its warning shows during the WarningLeadSec before it. Shift is only carried through
        /// Pack and Unpack here.
        /// </summary>
        public struct State
        {
            public string Id;
            public double EndsAt;
            public string WarnId;
            public double WarnAt;
            public string NextId;
            public double NextAt;
            public int Shift;
        }

        /// <summary>
        /// The empty string is also what Pack returns for a default State.
        /// </summary>
        public static void ResetSession(ref State state, ref double nextRollAt, ref string lastPacked)
        {
            state = default(State);
            nextRollAt = 0d;
            lastPacked = "";
        }

        /// <summary>
        /// A zero server id counts as unknown, so nothing is accepted until the server id is set.
        /// </summary>
        public static bool AcceptSender(long sender, long server) => server != 0L && sender == server;

        /// <summary>
        /// Each time must fall inside a window around now with 30 s of slack. For example, with now
        /// = 1000 and an event lasting 300 s, EndsAt must lie in [970, 1330].
        /// </summary>
        public static bool ValidSync(State state, double now)
        {
            if (double.IsNaN(now) || double.IsInfinity(now)) return false;
            if (!string.IsNullOrEmpty(state.Id))
            {
                WeatherDef? d = WeatherCatalog.Find(state.Id);
                // The comparisons are negated so that a NaN time also fails, because every
                // comparison with NaN is false.
                if (!d.HasValue || !d.Value.Implemented || d.Value.Permanent ||
                    !(state.EndsAt >= now - 30d) || !(state.EndsAt <= now + d.Value.DurationSec + 30d)) return false;
            }
            else if (state.EndsAt != 0d) return false;
            if (!string.IsNullOrEmpty(state.WarnId))
            {
                WeatherDef? d = WeatherCatalog.Find(state.WarnId);
                // When the warning and the queued next event name the same event at the same time,
                // the warning may lie up to 3000 s ahead, like NextAt. Otherwise it must fall
                // within WarningLeadSec + 30 = 210 s.
                bool hasNext = state.NextId == state.WarnId && state.NextAt == state.WarnAt;
                if (!d.HasValue || !d.Value.Implemented || !d.Value.IsSevere || d.Value.Permanent ||
                    !(state.WarnAt >= now - 30d) || !(state.WarnAt <= now + (hasNext ? 3000d : WarningLeadSec + 30d))) return false;
            }
            else if (state.WarnAt != 0d) return false;
            // A zero NextAt means nothing is queued, and then NextId is not checked at all.
            if (state.NextAt != 0d &&
                (!(state.NextAt >= now - 30d) || !(state.NextAt <= now + 3000d) ||
                 (!string.IsNullOrEmpty(state.NextId) && !KnownId(state.NextId)))) return false;
            return true;
        }

        public static float ClearInterval(float frequency)
        {
            // The frequency is clamped at 0.01 so that zero or a negative value cannot divide by
            // zero. A frequency of 0.01 gives 60000 s, and a frequency of 10 gives 60 s, which is
            // raised to 90.
            float f = frequency <= 0.01f ? 0.01f : frequency;
            return (float)Math.Max(MinClearSec, BaseClearSec / f);
        }

        public static bool WhenAllows(WeatherWhen when, float dayFraction, bool isDay, bool isNight)
        {
            switch (when)
            {
                case WeatherWhen.Any: return true;
                // The host flags can pass Day or Night whatever the fraction is. Without them, the
                // two cases split the fraction exactly at 0.25 and 0.75.
                case WeatherWhen.Day: return isDay || (dayFraction >= DayStart && dayFraction < DayEnd);
                case WeatherWhen.Night: return isNight || dayFraction < DayStart || dayFraction >= DayEnd;
                case WeatherWhen.Dawn: return dayFraction >= DawnStart && dayFraction < DawnEnd;
                case WeatherWhen.Dusk: return dayFraction >= DuskStart && dayFraction < DuskEnd;
                case WeatherWhen.DawnDusk:
                    return (dayFraction >= DawnStart && dayFraction < DawnEnd) ||
                           (dayFraction >= DuskStart && dayFraction < DuskEnd);
                // An unrecognized WeatherWhen value places no time-of-day limit on the event.
                default: return true;
            }
        }

        /// <summary>Whether one event may start right now. Severe storms wait out bosses.</summary>
        public static bool CanStart(WeatherDef def, int biome, float dayFraction, bool isDay, bool isNight, bool bossFight, bool enabled)
        {
            // Permanent events never start through this check, which matches the infinite end
            // EndTime gives them.
            if (!enabled || !def.Implemented || def.Permanent) return false;
            if (!def.AllowsBiome(biome)) return false;
            if (!WhenAllows(def.When, dayFraction, isDay, isNight)) return false;
            if (def.IsSevere && bossFight) return false;  // a distraction in a boss fight
            return true;
        }

        public static List<WeatherDef> Eligible(
            IList<WeatherDef> all, int biome, float dayFraction, bool isDay, bool isNight, bool bossFight, bool enabled)
        {
            var result = new List<WeatherDef>();
            // A null list or disabled weather yields an empty list, never null.
            if (all == null || !enabled) return result;
            for (int i = 0; i < all.Count; i++)
            {
                WeatherDef d = all[i];
                if (!CanStart(d, biome, dayFraction, isDay, isNight, bossFight, enabled)) continue;
                result.Add(d);
            }
            return result;
        }

        /// <summary>Pick from an eligible list. index is host-supplied so a pick replays exactly.</summary>
        public static WeatherDef? Pick(IList<WeatherDef> eligible, int index)
        {
            if (eligible == null || eligible.Count == 0) return null;
            // In C#, % keeps the sign of the dividend, so an index of -1 with 3 entries gives -1,
            // which becomes 2 after adding the count.
            int i = index % eligible.Count;
            if (i < 0) i += eligible.Count;
            return eligible[i];
        }

        public static double EndTime(double now, WeatherDef def)
        {
            // An infinite end is treated as never ending by Active, TimeLeft and FormatRemaining.
            if (def.Permanent || def.DurationSec <= 0f) return double.PositiveInfinity;
            return now + def.DurationSec;
        }

        public static double WarnStart(double now, WeatherDef def)
        {
            // WarnAt is now + 180, so the warning window [WarnAt - 180, WarnAt) checked by
            // WarningActive opens immediately. A zero means no warning.
            return def.IsSevere ? now + WarningLeadSec : 0d;
        }

        public static float TimeLeft(double now, double endsAt)
        {
            // A NaN or infinite end reports infinity, and a past end clamps to 0.
            if (double.IsPositiveInfinity(endsAt) || double.IsNaN(endsAt)) return float.PositiveInfinity;
            return (float)Math.Max(0d, endsAt - now);
        }

        public static bool Active(State state, double now)
        {
            if (string.IsNullOrEmpty(state.Id)) return false;
            return double.IsPositiveInfinity(state.EndsAt) || now < state.EndsAt;
        }

        public static bool WarningActive(State state, double now)
        {
            if (string.IsNullOrEmpty(state.WarnId) || state.WarnAt <= 0d) return false;
            // No warning is shown for the event that is already running.
            if (Active(state, now) && string.Equals(state.Id, state.WarnId, StringComparison.OrdinalIgnoreCase)) return false;
            return now >= state.WarnAt - WarningLeadSec && now < state.WarnAt;
        }

        public static string FormatClock(float dayFraction, bool clock24) => WeatherDisplay.FormatClock(dayFraction, clock24);

        public static string FormatRemaining(float seconds)
        {
            // Anything over a day shows a dash. Under a minute, seconds are truncated, so 59.9
            // shows "59 s"; from a minute up, minutes round up, so 61 s shows "2 m".
            if (float.IsPositiveInfinity(seconds) || seconds > 24f * 3600f) return "—";
            if (seconds < 0f) seconds = 0f;
            if (seconds < 60f) return ((int)seconds).ToString(CultureInfo.InvariantCulture) + " s";
            var minutes = (int)Math.Ceiling(seconds / 60f);
            return minutes.ToString(CultureInfo.InvariantCulture) + " m";
        }

        // --- packing for the shared state sync --------------------------------------------

        /// <summary>"ID|ENDS|WARN_ID|WARN_AT[|NEXT_ID|NEXT_AT][|SHIFT]"; times round-trip as doubles via "R".</summary>
        public static string Pack(State state)
        {
            // A state with no event, no warning, no queued time and no shift packs to the empty
            // string, which Unpack reads back as a default State.
            if (string.IsNullOrEmpty(state.Id) && string.IsNullOrEmpty(state.WarnId) && state.NextAt == 0d && state.Shift == 0) return "";
            string s = state.Id + "|" + state.EndsAt.ToString("R", CultureInfo.InvariantCulture) + "|" +
                       state.WarnId + "|" + state.WarnAt.ToString("R", CultureInfo.InvariantCulture);
            // The next pair is added only for a nonzero NextAt and the shift only when nonzero, so
            // a packed string has 4, 5, 6 or 7 parts; with both present it has 7.
            if (state.NextAt != 0d)
                s += "|" + state.NextId + "|" + state.NextAt.ToString("R", CultureInfo.InvariantCulture);
            if (state.Shift != 0) s += "|" + state.Shift.ToString(CultureInfo.InvariantCulture);
            return s;
        }

        public static State Unpack(string raw, Func<string, bool> known)
        {
            var state = new State();
            if (string.IsNullOrEmpty(raw)) return state;
            string[] parts = raw.Split('|');
            if (parts.Length < 1) return state;
            string id = parts[0].Trim();
            // Unknown ids are dropped, but the time that follows them is still parsed. A null
            // known accepts any non-empty id.
            if (id.Length > 0 && (known == null || known(id))) state.Id = Canonical(id);
            double dEnd;
            if (parts.Length > 1 && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out dEnd))
                state.EndsAt = dEnd;
            string warn;
            if (parts.Length > 2)
            {
                warn = parts[2].Trim();
                if (warn.Length > 0 && (known == null || known(warn))) state.WarnId = Canonical(warn);
            }
            double dWarn;
            if (parts.Length > 3 && double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out dWarn))
                state.WarnAt = dWarn;
            // The shift, when present, is always the last part of a 5- or 7-part string.
            int shiftIdx = parts.Length == 5 || parts.Length == 7 ? parts.Length - 1 : -1;
            // A 5-part string carries its shift at index 4 and never a next pair, because the next
            // pair needs at least 6 parts.
            if (parts.Length > 5)
            {
                string next = parts[4].Trim();
                if (next.Length > 0 && (known == null || known(next))) state.NextId = Canonical(next);
                double dNext;
                if (double.TryParse(parts[5], NumberStyles.Float, CultureInfo.InvariantCulture, out dNext))
                    state.NextAt = dNext;
            }
            int shift;
            if (shiftIdx >= 0 &&
                int.TryParse(parts[shiftIdx], NumberStyles.Integer, CultureInfo.InvariantCulture, out shift))
                state.Shift = shift;
            // Clearing EndsAt when no id survived keeps the rule in ValidSync that an empty Id has
            // a zero EndsAt.
            if (string.IsNullOrEmpty(state.Id)) state.EndsAt = 0d;
            return state;
        }

        /// <summary>
        /// Returns the catalog entry's own Id when Find matches the input, and otherwise the input
        /// unchanged.
        /// </summary>
        static string Canonical(string id)
        {
            WeatherDef? d = WeatherCatalog.Find(id);
            return d.HasValue ? d.Value.Id : id;
        }

        public static bool KnownId(string id) => WeatherCatalog.Find(id).HasValue;

        /// <summary>
        /// In the Deep North every event shows the W13 icon, unless that event is allowed there.
        /// Only the icon changes.
        /// </summary>
        public static string DisplayId(string globalId, int biome, bool deepNorthOverride)
        {
            // biome is a bit mask, so any overlap with DeepNorthBiome triggers the override. W13
            // is shown unless the event allows the Deep North.
            if (deepNorthOverride && ((biome & DeepNorthBiome) != 0))
            {
                WeatherDef? d = WeatherCatalog.Find(globalId);
                return d.HasValue && d.Value.AllowsBiome(DeepNorthBiome) ? d.Value.Id : "W13";
            }
            // A null id becomes the empty string, which means no icon.
            return globalId ?? "";
        }

        /// <summary>The event the HUD actually shows: none while the effects are switched off.</summary>
        public static string Displayed(bool effectsOn, string globalId, int biome)
            => effectsOn ? ShownId(globalId, biome) : "";

        /// <summary>The icon shown for a global event in the given biome.</summary>
        public static string ShownId(string globalId, int biome)
        {
            // Outside the Deep North, an event shows only for a nonzero biome that it allows;
            // otherwise the result is empty.
            if ((biome & DeepNorthBiome) != 0) return DisplayId(globalId, biome, true);
            WeatherDef? d = WeatherCatalog.Find(globalId);
            return d.HasValue && biome != 0 && d.Value.AllowsBiome(biome) ? d.Value.Id : "";
        }
    }
}
