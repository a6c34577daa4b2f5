/*
 * Decides which weather warning, if any, the current weather state calls for, and records each one
 * so it fires once per world. Select checks the upcoming warning weather first and the current
 * weather second, and produces an Alert whose Id and StartsAt identify one occurrence. Message
 * maps that alert to an entry in Words. TryTake builds a per-world key from the alert, refuses a
 * repeat, prunes that world's expired receipts, and stores the new receipt with its expiry as the
 * value.
 */
using System.Collections.Generic;
using System.Globalization;

namespace CyriBex.World
{
    /// <summary>Deterministic warning identity and persistent claim policy.</summary>
    public static class WeatherAlertRules
    {
        public const string KeyPrefix = "cyribex.world.weather-alert.";
        public const string ApproachingToken = "mw_weather_approaching";
        public const string BegunToken = "mw_weather_begun";
        /// <summary>
        /// Pairs of localization token and English fallback text. Message picks entries by
        /// position, so the order approaching, begun, W41 must stay as it is.
        /// </summary>
        public static readonly KeyValuePair<string, string>[] Words =
        {
            new KeyValuePair<string, string>(ApproachingToken, "{0} approaches. Seek shelter."),
            new KeyValuePair<string, string>(BegunToken, "{0} has begun."),
            new KeyValuePair<string, string>("mw_weather_w41_begun", "A dry spell has begun. Crops grow more slowly."),
        };

        public readonly struct Alert
        {
            public readonly WeatherAlertKind Kind;
            public readonly string Id;
            /// <summary>
            /// StartsAt is part of the receipt key, so the same weather occurring again with a
            /// different start time gets its own warning.
            /// </summary>
            public readonly double StartsAt;
            public readonly double ExpiresAt;

            public Alert(WeatherAlertKind kind, string id, double startsAt, double expiresAt)
            {
                Kind = kind;
                Id = id;
                StartsAt = startsAt;
                ExpiresAt = expiresAt;
            }
        }

        public static KeyValuePair<string, string> Message(Alert alert) =>
            alert.Kind == WeatherAlertKind.Approaching ? Words[0] : alert.Id == "W41" ? Words[2] : Words[1];

        /// <summary>
        /// Approaching takes priority over Begun. A warning weather yields an Approaching alert
        /// only if it is severe, implemented and not permanent, is shown for the scheduled biome,
        /// and its warning is still active. Both times of that alert are pinned to WarnAt.
        /// </summary>
        public static Alert Select(WeatherRules.State state, int biome, double now, bool enabled, bool coast = false)
        {
            // A disabled weather system or a NaN or infinite clock yields no alert.
            if (!enabled || double.IsNaN(now) || double.IsInfinity(now)) return default;
            WeatherDef? warning = WeatherCatalog.Find(state.WarnId);
            if (warning.HasValue && warning.Value.IsSevere && warning.Value.Implemented && !warning.Value.Permanent &&
                WeatherHudRules.WarningShown(warning.Value.Id, WeatherRules.ScheduleBiome(warning.Value.Id, biome, coast)) &&
                WeatherRules.WarningActive(state, now))
                return new Alert(WeatherAlertKind.Approaching, warning.Value.Id, state.WarnAt, state.WarnAt);
            // A Begun alert needs the current weather to be severe or W41, implemented, not
            // permanent, allowed in the scheduled biome, and active with a finite end. Its start
            // is worked back from the end: EndsAt 1200 with DurationSec 300 gives StartsAt 900.
            // Each check of the same occurrence therefore gives the same key.
            WeatherDef? current = WeatherCatalog.Find(state.Id);
            if (current.HasValue && (current.Value.IsSevere || current.Value.Id == "W41") && current.Value.Implemented &&
                !current.Value.Permanent && current.Value.AllowsBiome(WeatherRules.ScheduleBiome(current.Value.Id, biome, coast)) &&
                WeatherRules.Active(state, now) && !double.IsInfinity(state.EndsAt))
                return new Alert(WeatherAlertKind.Begun, current.Value.Id, state.EndsAt - current.Value.DurationSec, state.EndsAt);
            return default;
        }

        /// <summary>Claims an alert once per world in the character's receipts, pruning expired ones.</summary>
        public static bool TryTake(IDictionary<string, string> receipts, long world, Alert alert, double now)
        {
            if (alert.Kind == WeatherAlertKind.None) return false;
            // The trailing dot stops world 1's prefix from matching world 12's keys during
            // pruning.
            string prefix = KeyPrefix + world.ToString(CultureInfo.InvariantCulture) + ".";
            // Round-trip "R" formatting keeps the double exact in the key. For example, world 7,
            // Id W12, StartsAt 900 and kind Approaching give
            // "cyribex.world.weather-alert.7.W12.900.Approaching".
            string key = prefix + alert.Id + "." + alert.StartsAt.ToString("R", CultureInfo.InvariantCulture) + "." + alert.Kind;
            if (receipts.ContainsKey(key)) return false;
            // Keys are collected first because the dictionary cannot be changed while it is being
            // enumerated. Only this world's entries are removed, and only those whose value parses
            // as a number at or before now. Other worlds' entries and unparsable values stay.
            List<string> stale = new List<string>();
            foreach (KeyValuePair<string, string> row in receipts)
                if (row.Key.StartsWith(prefix, System.StringComparison.Ordinal) && double.TryParse(row.Value,
                        NumberStyles.Float, CultureInfo.InvariantCulture, out double expires) && expires <= now)
                    stale.Add(row.Key);
            foreach (string expired in stale) receipts.Remove(expired);
            // The stored value is the expiry. For an Approaching alert that is WarnAt, so the
            // receipt is pruned once the warned time has passed.
            receipts[key] = alert.ExpiresAt.ToString("R", CultureInfo.InvariantCulture);
            return true;
        }
    }
}
