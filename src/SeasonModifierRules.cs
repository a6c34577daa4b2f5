/*
 * Holds the arithmetic for seasonal production, yield and fuel multipliers, and parses their
 * Season=number tables. Parsed values are clamped to [Min, Max]. Multiplier falls back to 1 for a
 * missing season, and the scaling helpers treat exactly 1 as a pass-through. The fuel helpers
 * convert between real fuel and fuel shown at a burn factor, Smelt runs whole smelting steps with
 * them, and FermenterHistory records speed changes to pick the speed for a timed run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyriBex.World;

public static class SeasonModifierRules
{
    public const float Min = 0.1f;
    public const float Max = 5f;

    public static float Clamp(float value)
    {
        // Non-finite values become the neutral 1, not a bound.
        if (float.IsNaN(value) || float.IsInfinity(value)) return 1f;
        if (value < Min) return Min;
        if (value > Max) return Max;
        return value;
    }

    // The settings' defaults are empty, so the built-in season profile stands until a table is written.
    public const string DefaultProductionText = "";
    public const string DefaultYieldText = "";
    public const string DefaultFuelText = "";

    // The problem strings are the parts of the setting it dropped, for the log line
    public static Dictionary<Season, float> Parse(string text, List<string> problems, List<string> whys = null)
    {
        var result = new Dictionary<Season, float>();
        if (string.IsNullOrEmpty(text)) return result;
        foreach (string raw in text.Split(','))
        {
            string part = raw.Trim();
            if (part.Length == 0) continue;
            string key, value;
            if (!Pair(part, out key, out value))
            {
                Problem(problems, whys, part, "needs Season=number");
                continue;
            }
            float read;
            if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out read))
            {
                Problem(problems, whys, part, "\"" + value + "\" is not a number");
                continue;
            }
            Season? season = Match(key);
            if (season == null)
            {
                Problem(problems, whys, part, "\"" + key + "\" is not a season");
                continue;
            }
            // Assignment, not Add, so a later part for the same season overwrites an earlier one:
            // "summer=0.5,Winter=9" gives Summer 0.5 and Winter 5 after clamping.
            result[season.Value] = Clamp(read);
        }
        return result;
    }

    // Presets win on weather
    public static Dictionary<string, float> ActiveWeatherTerms(bool modifiersOn, bool presetFile,
        Dictionary<string, float> presetTerms, Dictionary<string, float> listTerms)
    {
        // Null when modifiers are off. Otherwise a preset file's terms replace the list terms
        // outright, even when they are empty or null.
        if (!modifiersOn) return null;
        if (presetFile) return presetTerms;
        return listTerms;
    }

    public static float Multiplier(Dictionary<Season, float> list, Season season)
    {
        float value;
        if (list != null && list.TryGetValue(season, out value)) return value;
        return 1f;
    }

    public static float SpeedDuration(float seconds, float multiplier)
    {
        // 30 seconds at multiplier 1.5 gives 20; exactly 1 returns the input untouched.
        return multiplier == 1f ? seconds : seconds / multiplier;
    }

    /// <summary>
    /// ScaledProgress and RestoredProgress undo each other: progress 12 at speed 1.5 becomes 8
    /// locally, and 8 restores to 12.
    /// </summary>
    public static float ScaledProgress(float progress, float speed)
    {
        return speed == 1f ? progress : progress / speed;
    }

    public static float RestoredProgress(float scaled, float speed)
    {
        return speed == 1f ? scaled : scaled * speed;
    }

    public static float BurnFactor(float burn, float speed)
    {
        // Smelt spends debit × this factor each step, and debit grows with speed, so speed cancels
        // out and fuel per step depends on burn alone; a non-positive speed falls back to 1.
        return speed <= 0f ? 1f : burn / speed;
    }

    // The factor applies only where fuel was spent, so refuelling mid-run stays as it is
    public static float FuelAfter(float before, float after, float factor)
    {
        // Before 10, after 9, factor 0.5 gives 9.5. An after above before passes through as is,
        // and the result is held between 0 and before.
        float spent = before - after;
        if (spent <= 0f || factor == 1f) return after;
        float result = before - spent * factor;
        if (result < 0f) return 0f;
        return result > before ? before : result;
    }

    public static float ShownFuel(float real, float factor)
    {
        // Real 5 at factor 0.5 shows as 10; zero, negative and NaN values pass through unchanged.
        return factor == 1f || !(real > 0f) ? real : real / factor;
    }

    // The difference converts only where something was spent
    public static float FuelFromShown(float realBefore, float shownBefore, float shownAfter, float factor)
    {
        if (factor == 1f) return shownAfter;
        float spent = shownBefore - shownAfter;
        // A rise in the shown value leaves the real amount at realBefore.
        if (spent <= 0f) return realBefore;
        // Real 5, shown 10 falling to 8, factor 0.5 gives 5 − 2 × 0.5 = 4; results under 0.0001
        // snap to 0.
        float result = realBefore - spent * factor;
        if (result < 0.0001f) return 0f;
        return result > realBefore ? realBefore : result;
    }

    public enum FuelOp { Other, Div, Sub }

    /// <summary>
    /// Counts places where a Div is directly followed by a Sub: [Div, Sub, Other, Div, Sub] gives
    /// 2, so ApplySmelterBurn returns false because it needs exactly one.
    /// </summary>
    public static int FuelSites(IList<FuelOp> body)
    {
        if (body == null) return 0;
        int sites = 0;
        for (int i = 0; i < body.Count - 1; i++)
        {
            if (body[i] == FuelOp.Div && body[i + 1] == FuelOp.Sub) sites++;
        }
        return sites;
    }

    public static bool ApplySmelterBurn(int sites)
    {
        return sites == 1;
    }

    public static float FuelAfterStep(float fuel, float nativeDebit, float factor)
    {
        if (!(nativeDebit > 0f)) return fuel;
        float shown = factor == 1f ? nativeDebit : nativeDebit * factor;
        fuel -= shown;
        return fuel < 0.0001f ? 0f : fuel;
    }

    public struct SmelterRun
    {
        public float Fuel;
        public float Bake;
        public int Produced;
        public int Ore;
    }

    public static SmelterRun Smelt(float fuel, float bake, int ore, int steps,
        float baseSec, int fuelPer, float speed, float burn)
    {
        // Progress runs in local steps, with per = baseSec / speed steps per item. With baseSec
        // 30, speed 1.5, fuelPer 1 and burn 1: per is 20, debit 0.05 and cook 0.667, so about
        // 0.033 fuel a step and 0.667 per item.
        float cook = BurnFactor(burn, speed);
        float per = SpeedDuration(baseSec, speed);
        float local = ScaledProgress(bake, speed);
        float debit = per > 0f ? fuelPer / per : 0f;
        int produced = 0;
        for (int step = 0; step < steps; step++)
        {
            // Steps after fuel or ore runs out still count against steps, and resetting local to 0
            // drops any overshoot past per.
            if (!(fuel > 0f && ore > 0 && per > 0f)) continue;
            fuel = FuelAfterStep(fuel, debit, cook);
            local += 1f;
            if (!(local >= per)) continue;
            local = 0f;
            ore -= 1;
            produced++;
        }
        return new SmelterRun { Fuel = fuel, Bake = RestoredProgress(local, speed), Produced = produced, Ore = ore };
    }

    public sealed class FermenterHistory
    {
        public const int Capacity = 32;
        readonly List<long> _stamps = new List<long>();
        readonly List<float> _speeds = new List<float>();
        /// <summary>
        /// Running minimum of the speeds pushed out past Capacity, starting at 1, so a slow period
        /// that has scrolled out still slows older runs.
        /// </summary>
        float _olderSpeed = 1f;

        public long LatestTicks { get { return _stamps.Count == 0 ? 0L : _stamps[_stamps.Count - 1]; } }

        public void Observe(float speed, long ticks)
        {
            // Repeated speeds are skipped so entries mark changes; note the raw speed is compared
            // with the clamped value stored.
            if (_speeds.Count > 0 && _speeds[_speeds.Count - 1] == speed) return;
            // A tick earlier than the last one means time went back, so the history starts over
            if (_stamps.Count > 0 && ticks < _stamps[_stamps.Count - 1]) Clear();
            _stamps.Add(ticks);
            _speeds.Add(Clamp(speed));
            if (_stamps.Count <= Capacity) return;
            _olderSpeed = Math.Min(_olderSpeed, _speeds[0]);
            _stamps.RemoveAt(0);
            _speeds.RemoveAt(0);
        }

        public float Duration(float baseSeconds, long startTicks)
        {
            float factor = _olderSpeed;
            // Stamps never go backwards, so the last entry at or before startTicks sets the speed
            // in force at the start, and each later change can only lower it. For stamps 100→2,
            // 200→0.5 and 300→1.5 with start 150, the factor goes 2, then 0.5, then 0.5, so the
            // run takes twice baseSeconds.
            for (int i = 0; i < _stamps.Count; i++)
            {
                if (_stamps[i] <= startTicks) factor = _speeds[i];
                else factor = Math.Min(factor, _speeds[i]);
            }
            return SpeedDuration(baseSeconds, factor);
        }

        public void Clear()
        {
            _stamps.Clear();
            _speeds.Clear();
            _olderSpeed = 1f;
        }
    }

    /// <summary>
    /// Builds one diagnostic line with two-decimal invariant values and tint as six hex digits.
    /// smelt30 is 30 seconds at the production speed (20.0 at 1.5), and yield1 and yield3 go
    /// through Amount.
    /// </summary>
    public static string ModsLine(string season, bool on, float production, float yield,
        float fuel, float raid, float night, float brightness, int tint,
        int weatherTerms, int raidEntries, int traderEntries)
    {
        const string P = "0.00";
        CultureInfo c = CultureInfo.InvariantCulture;
        return "mods on=" + on + " season=" + season
            + " production=" + production.ToString(P, c)
            + " yield=" + yield.ToString(P, c)
            + " fuel=" + fuel.ToString(P, c)
            + " raid=" + raid.ToString(P, c)
            + " night=" + night.ToString(P, c)
            + " brightness=" + brightness.ToString(P, c)
            + " tint=" + tint.ToString("X6", c)
            + " weatherTerms=" + weatherTerms
            + " raidEntries=" + raidEntries
            + " traderEntries=" + traderEntries
            + " smelt30=" + SpeedDuration(30f, production).ToString("0.0", c)
            + " yield1=" + Amount(1, yield) + " yield3=" + Amount(3, yield);
    }

    public static int Amount(int amount, float multiplier)
    {
        // Rounds half away from zero and never gives less than 1 for a positive amount: 3 × 1.5 =
        // 4.5 gives 5, and 1 × 0.3 gives 1. Zero or negative amounts come back unchanged.
        if (amount <= 0 || multiplier == 1f) return amount;
        float scaled = amount * multiplier;
        return Math.Max(1, (int)Math.Round(scaled, MidpointRounding.AwayFromZero));
    }

    static Season? Match(string name)
    {
        foreach (Season season in Enum.GetValues(typeof(Season)))
        {
            if (string.Equals(season.ToString(), name, StringComparison.OrdinalIgnoreCase)) return season;
        }
        return null;
    }

    static bool Pair(string part, out string name, out string value)
    {
        name = null;
        value = null;
        // Splits at the first '=', so "Summer=1=2" gives the value "1=2", which then fails as a
        // number.
        int equals = part.IndexOf('=');
        if (equals < 0) return false;
        name = part.Substring(0, equals).Trim();
        value = part.Substring(equals + 1).Trim();
        return name.Length > 0 && value.Length > 0;
    }

    /// <summary>
    /// Adds part and reason to their own lists; when both lists are given they stay index-aligned,
    /// which SeasonListNotice relies on to pair them.
    /// </summary>
    internal static void Problem(List<string> problems, List<string> whys, string part, string why)
    {
        if (problems != null) problems.Add(part);
        if (whys != null) whys.Add(why);
    }
}
