using System;
using System.Collections.Generic;
using System.Globalization;
using CyriBex.Core;

namespace CyriBex.World
{
    // The season decisions apart from the game hooks: day-fraction remapping,
    // growth scaling, light tints, the settled-day key and the timer text.
    public static class SeasonRules
    {
        /// <summary>
        /// Share of the raw cycle mapped onto the vanilla 0..0.25 dawn span.
        /// </summary>
        public const float DawnFraction = 0.15f;

        // A settled day too far ahead of the world clock is a forged day.
        public const int WorldDaySlack = 2;

        // The whole named-value vocabulary for the timer menu. Reading anything
        // unknown as DaysLeft keeps older values meaning what they did.
        public const string DaysLeftName = "Days left";
        public const string DayOfSeasonName = "Day of season";
        public const string DaysAndHoursName = "Days and hours";
        public const string CountdownName = "Countdown";
        public const string HiddenName = "Hidden";

        public enum Timer
        {
            Hidden,
            DaysLeft,
            DayOfSeason,
            DaysAndHours,
            Countdown,
        }

        /// <summary>
        /// This order differs from the Timer enum, so map a menu value through ParseTimer rather
        /// than by index.
        /// </summary>
        public static readonly string[] TimerNames = new[]
        {
            DaysLeftName, DayOfSeasonName, DaysAndHoursName, CountdownName, HiddenName,
        };

        public static readonly float[] DefaultGrowth = new[] { 1.00f, 0.80f, 1.00f, 2.00f };

        /// <summary>
        /// Off first, then the names ParsePin accepts.
        /// </summary>
        public static readonly string[] PinNames = new[] { "Off", "Spring", "Summer", "Fall", "Winter" };

        public struct Arrival
        {
            public bool KeyPacket;
            public long Peer;
        }

        /// <summary>
        /// Harmony prefix convention: true lets the original run, and false skips it and uses
        /// result.
        /// </summary>
        public static bool RemapDayFraction(float raw, float nightRatio, ref float result)
        {
            if (nightRatio == 1f)
                return true; // vanilla: the original runs untouched

            result = RescaleDayFraction(raw, raw, nightRatio);
            return false;
        }

        /// <summary>
        /// Piecewise linear map of three segments: raw 0..DawnFraction onto 0..0.25, dawn..dusk
        /// onto 0.25..0.75, and dusk..1 onto 0.75..1. An effective ratio of 1 puts dusk at 0.85; a
        /// ratio of 2 gives daylight 0.7/1.3 ≈ 0.538 and dusk ≈ 0.688, so night is longer.
        /// </summary>
        public static float RescaleDayFraction(float raw, float vanilla, float nightRatio)
        {
            // 1 is vanilla, and a non-finite raw answers vanilla too.
            if (nightRatio == 1f || float.IsNaN(raw) || float.IsInfinity(raw)) return vanilla;

            float night = DuskFraction(nightRatio);

            if (raw <= DawnFraction)
                // dawn, pinned at the vanilla day break
                return Math.Max(0f, raw) * (0.25f / DawnFraction);
            if (raw <= night)
                // daylight spans the whole vanilla plateau, however long it runs
                return 0.25f + (raw - DawnFraction) * ((0.75f - 0.25f) / (night - DawnFraction));
            return 0.75f + (Math.Min(1f, raw) - night) * (0.25f / (1f - night));
        }

        // The dusk boundary itself, shared by the rescale and the debug line.
        public static float DuskFraction(float nightRatio)
        {
            return DawnFraction + DaylightFraction(nightRatio);
        }

        // Share of the cycle given to daylight after dawn.
        public static float DaylightFraction(float nightRatio)
        {
            float r = EffectiveNightRatio(nightRatio);
            return 0.7f / (0.7f + 0.3f * r);
        }

        /// <summary>
        /// The 0.5 floor caps daylight at 0.7/0.85 ≈ 0.824, so dusk stays below 1 and the night
        /// segment's division by (1 - night) never hits zero.
        /// </summary>
        public static float EffectiveNightRatio(float nightRatio)
        {
            return Math.Max(0.5f, SeasonModifierRules.Clamp(nightRatio));
        }

        public static string DaylightLine(float raw, float smoothed, float nightRatio,
            bool isNight, bool isDay)
        {
            var inv = CultureInfo.InvariantCulture;
            return "daylight raw=" + raw.ToString("0.000", inv)
                + " smooth=" + smoothed.ToString("0.000", inv)
                + " night=" + isNight
                + " day=" + isDay
                + " ratio=" + EffectiveNightRatio(nightRatio).ToString("0.00", inv)
                + " dusk=" + DuskFraction(nightRatio).ToString("0.000", inv)
                + " dawn=" + DawnFraction.ToString("0.000", inv);
        }

        // The per-season light tints, written as Season=RRGGBB entries separated
        // by commas. Bad entries are reported and skipped.
        public static Dictionary<Season, int> ParseLightTints(string text,
            List<string> problems = null, List<string> whys = null)
        {
            var tints = new Dictionary<Season, int>();
            if (string.IsNullOrEmpty(text)) return tints;

            foreach (var entry in text.Split(','))
            {
                string trimmed = entry.Trim();
                if (trimmed.Length == 0) continue;

                string[] parts = trimmed.Split('=');
                if (parts.Length != 2)
                {
                    SeasonModifierRules.Problem(problems, whys, trimmed, "needs Season=RRGGBB");
                    continue;
                }

                // ParsePin treats "Off" as no season, so an Off entry is reported here.
                Season? season = ParsePin(parts[0].Trim());
                string hex = parts[1].Trim();
                // A leading # is allowed. The digits pack as 0xRRGGBB, and a later entry for the
                // same season overwrites an earlier one.
                if (hex.StartsWith("#", StringComparison.Ordinal)) hex = hex.Substring(1);

                if (season == null)
                {
                    SeasonModifierRules.Problem(problems, whys, trimmed, "\"" + parts[0].Trim() + "\" is not a season");
                    continue;
                }
                // AllowHexSpecifier takes no sign or prefix, so six digits always fit in an int.
                if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.AllowHexSpecifier,
                        CultureInfo.InvariantCulture, out int packed))
                {
                    SeasonModifierRules.Problem(problems, whys, trimmed, "\"" + hex + "\" is not a six digit hex color");
                    continue;
                }

                tints[season.Value] = packed;
            }
            return tints;
        }

        // An absent entry is white.
        public static int LightTint(Dictionary<Season, int> tints, Season season)
        {
            return tints != null && tints.TryGetValue(season, out int value) ? value : 0xFFFFFF;
        }

        public static bool WinterCold(bool on, Season season, bool outdoors, bool rawCold)
        {
            // The game's own cold always passes through; the season can only add cold, never
            // remove it.
            return rawCold || (on && season == Season.Winter && outdoors);
        }

        public static bool WinterFreezing(bool on, Season season, bool outdoors, bool night, bool rawFreezing)
        {
            return rawFreezing || (on && season == Season.Winter && outdoors && night);
        }

        // Scale for the current season, floored at 0.1; 1 while Off.
        public static float TimeMultiplier(bool on, Season season, float spring, float summer, float fall, float winter)
        {
            if (!on) return 1f;
            switch (season)
            {
                // The 0.1 floor keeps grow times above zero: a spring value of 0.05 turns a 100 s
                // base into 10 s.
                case Season.Spring: return Math.Max(0.1f, spring);
                case Season.Summer: return Math.Max(0.1f, summer);
                case Season.Fall: return Math.Max(0.1f, fall);
                case Season.Winter: return Math.Max(0.1f, winter);
                default: return 1f;
            }
        }

        public static float GrowTime(float baseTime, bool on, Season season,
            float spring, float summer, float fall, float winter)
        {
            return baseTime * TimeMultiplier(on, season, spring, summer, fall, winter);
        }

        // The server settles the world day on the tick the clock first enters a
        // gate; otherwise the settled day stays as it was.
        public static int GateTransition(bool wasGate, bool nowGate, bool server, int worldDay, int settledDay)
        {
            // Only the server, and only on the rising edge into a gate. Staying inside the gate or
            // leaving it keeps the settled day.
            return server && !wasGate && nowGate && worldDay >= 1 ? worldDay : settledDay;
        }

        // Off or empty means no pin; a season name matches case-insensitively.
        public static Season? ParsePin(string value)
        {
            // "Off" is checked first so it never reaches the enum match.
            if (string.IsNullOrEmpty(value) || string.Equals(value, "Off", StringComparison.OrdinalIgnoreCase))
                return null;

            foreach (Season season in Enum.GetValues(typeof(Season)))
            {
                if (string.Equals(season.ToString(), value, StringComparison.OrdinalIgnoreCase)) return season;
            }
            return null;
        }

        // With sleepOnly the season follows the settled day; its days left come
        // from the world day while both agree on the season, and are zero otherwise.
        public static SeasonClock.Info Resolve(int worldDay, int settledDay, bool sleepOnly,
            Season? pin, int daysPerSeason, Season start)
        {
            return Resolve(worldDay, settledDay, sleepOnly, pin, SeasonClock.Uniform(daysPerSeason), start);
        }

        public static SeasonClock.Info Resolve(int worldDay, int settledDay, bool sleepOnly,
            Season? pin, int[] lengths, Season start)
        {
            int day = Math.Max(1, worldDay);
            // With sleepOnly the clock reads the smaller of the world and settled days, so the
            // season never runs ahead of the world. A settled day of 0 means unsettled and the
            // world day is used.
            SeasonClock.Info clockInfo = SeasonClock.At(sleepOnly && settledDay > 0
                ? Math.Min(day, settledDay) : day, lengths, start);
            // A pin replaces only the season; Day, Length and DaysLeft still come from the clock.
            if (pin != null) { clockInfo.Season = pin.Value; return clockInfo; }
            if (!sleepOnly) return clockInfo;

            SeasonClock.Info worldInfo = SeasonClock.At(day, lengths, start);
            if (worldInfo.Season != clockInfo.Season) clockInfo.DaysLeft = 0;
            else clockInfo.DaysLeft = worldInfo.DaysLeft;
            return clockInfo;
        }

        // The sync key is numeric and locale-free; zero or less packs to empty.
        public static string PackDay(int settledDay)
        {
            return settledDay <= 0 ? "" : settledDay.ToString(CultureInfo.InvariantCulture);
        }

        // Empty is an unsettled world. Beyond that at most ten digits, at least
        // day one, and no more than the slack past the current world day.
        public static bool ValidSettledDay(string packed, int worldDay)
        {
            if (string.IsNullOrEmpty(packed)) return true;
            if (packed.Length > 10) return false;
            // NumberStyles.None accepts bare digits only, with no sign, spaces or separators.
            if (!int.TryParse(packed, NumberStyles.None, CultureInfo.InvariantCulture, out int day)) return false;
            // A non-positive world day skips the upper bound. World day 10 accepts settled days 1
            // through 12.
            return day >= 1 && (worldDay <= 0 || day <= worldDay + WorldDaySlack);
        }

        // Empty, over ten digits and anything unparsable mean unsettled.
        public static int UnpackDay(string packed)
        {
            // Mirrors PackDay, so "" and 0 round-trip to each other.
            return !string.IsNullOrEmpty(packed) && packed.Length <= 10
                && int.TryParse(packed, NumberStyles.None, CultureInfo.InvariantCulture, out int day) ? day : 0;
        }

        public static bool IsSettledDayKey(string name)
        {
            // Matches the bare name, or the name followed by a space and anything after it.
            return name != null && (string.Equals(name, "MWSeason", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("MWSeason ", StringComparison.OrdinalIgnoreCase));
        }

        public static readonly int SetKeyHash = StringExtensionMethods.GetStableHashCode("SetGlobalKey");
        public static readonly int RemoveKeyHash = StringExtensionMethods.GetStableHashCode("RemoveGlobalKey");

        // Notes the latest global key packet and its sender; other packets leave
        // the previous arrival as it was.
        public static Arrival Note(Arrival previous, int methodHash, long arrivalPeer)
        {
            // Only set and remove global-key calls count; any other call returns the previous
            // arrival unchanged.
            if (methodHash != SetKeyHash && methodHash != RemoveKeyHash) return previous;
            return new Arrival() { KeyPacket = true, Peer = arrivalPeer };
        }

        // On the server only the host may change the settled-day key.
        public static bool AcceptKeyChange(bool isServer, string name, bool hostWrite, bool keyPacket)
        {
            // Clients and every other key pass unchecked.
            if (!isServer || !IsSettledDayKey(name)) return true;
            if (hostWrite) return true;
            return false;
        }

        public static string FormatTimeLeft(bool shown, bool pinned, int daysLeft)
        {
            if (!shown || pinned) return "";

            string count = daysLeft.ToString(CultureInfo.InvariantCulture);
            // Only exactly 1 is singular; 0 and negative counts read as plural.
            return daysLeft != 1
                ? Lang.T("world.days_left", "{0} days left", count)
                : Lang.T("world.day_left", "{0} day left", count);
        }

        public static bool TimerShown(string value)
        {
            // Only Hidden hides; null and unknown values count as shown, matching ParseTimer's
            // DaysLeft fallback.
            return !string.Equals(value, HiddenName, StringComparison.OrdinalIgnoreCase);
        }

        public static Timer ParseTimer(string value)
        {
            if (string.Equals(value, HiddenName, StringComparison.OrdinalIgnoreCase)) return Timer.Hidden;
            if (string.Equals(value, DayOfSeasonName, StringComparison.OrdinalIgnoreCase)) return Timer.DayOfSeason;
            if (string.Equals(value, DaysAndHoursName, StringComparison.OrdinalIgnoreCase)) return Timer.DaysAndHours;
            if (string.Equals(value, CountdownName, StringComparison.OrdinalIgnoreCase)) return Timer.Countdown;
            return Timer.DaysLeft;
        }

        public static bool NeedsWideTimer(SeasonRules.Timer kind)
        {
            return kind == SeasonRules.Timer.DayOfSeason || kind == SeasonRules.Timer.DaysAndHours
                || kind == SeasonRules.Timer.Countdown;
        }

        // Seconds to the next crossing. Zero while the clock is held or the day
        // length is unknown.
        public static double SecondsLeft(int daysLeft, double dayFraction,
            double dayLengthSec, bool holding)
        {
            if (holding || dayLengthSec <= 0) return 0;

            double fraction = Math.Min(1, Math.Max(0, dayFraction));
            // The current day's remainder plus whole days left. With 2 days left, fraction 0.25
            // and a 1800 s day, this is 2.75 * 1800 = 4950 s.
            return (Math.Max(0, daysLeft) + 1 - fraction) * dayLengthSec;
        }

        // Whole hours left in the day, floored and capped at 23.
        public static int HoursLeftToday(double dayFraction)
        {
            double fraction = Math.Min(1, Math.Max(0, dayFraction));
            // Fraction 0 gives 24, which is capped to 23; fraction 0.5 gives 12.
            return (int)Math.Min(23, Math.Floor((1 - fraction) * 24));
        }

        public static string FormatCountdown(double seconds)
        {
            // Under a minute shows "Ns", under an hour "m:ss", and otherwise "h:mm" with seconds
            // dropped. 4950 s is 82 minutes, shown as "1:22".
            int total = (int)Math.Max(0, Math.Ceiling(seconds));
            if (total < 60) return total.ToString(CultureInfo.InvariantCulture) + "s";

            int minutes = total / 60;
            if (minutes < 60)
                return minutes.ToString(CultureInfo.InvariantCulture) + ":"
                    + (total % 60).ToString("00", CultureInfo.InvariantCulture);

            int hours = minutes / 60;
            return hours.ToString(CultureInfo.InvariantCulture) + ":"
                + (minutes % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        public static string FormatTimer(SeasonRules.Timer kind, bool pinned, bool holding,
            SeasonClock.Info info, double dayFraction, double dayLengthSec)
        {
            if (kind == SeasonRules.Timer.Hidden || pinned) return "";

            switch (kind)
            {
                case SeasonRules.Timer.DayOfSeason:
                    return Lang.T("world.day_of_length", "Day {0}/{1}",
                        info.Day.ToString(CultureInfo.InvariantCulture),
                        info.Length.ToString(CultureInfo.InvariantCulture));
                case SeasonRules.Timer.DaysAndHours:
                    int hours = holding ? 0 : HoursLeftToday(dayFraction);
                    int seasonDays = holding ? 0 : info.DaysLeft;
                    string hourText = hours.ToString(CultureInfo.InvariantCulture) + " H";
                    // At zero or fewer season days only hours show; while holding this is "0 H".
                    return seasonDays <= 0 ? hourText : seasonDays.ToString(CultureInfo.InvariantCulture)
                        + " D " + hourText;
                case SeasonRules.Timer.Countdown:
                    return FormatCountdown(SecondsLeft(info.DaysLeft, dayFraction, dayLengthSec, holding));
                default:
                    return FormatTimeLeft(true, false, info.DaysLeft);
            }
        }
    }
}
