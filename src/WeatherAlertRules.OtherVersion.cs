/*
 * Picks at most one severe-weather alert for a biome and time, then records it in a per-world
 * receipt dictionary so each alert is taken once. Select checks the upcoming warning before the
 * running weather, so a warning wins when both qualify. TryTake keys receipts by world, weather
 * id, start time and kind, and prunes that world's expired receipts whenever it stores a new one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;
using UnityEngine.Audio;

namespace CyriBex.World
{
public static class WeatherAlertRules
{
    public const string KeyPrefix = "cyribex.world.weather-alert.";
    public const string ApproachingToken = "mw_weather_approaching";
    public const string BegunToken = "mw_weather_begun";

    public readonly struct Alert
    {
        public readonly WeatherAlertKind Kind;
        public readonly string Id;
        public readonly double StartsAt, ExpiresAt;
        public Alert(WeatherAlertKind kind, string id, double startsAt, double expiresAt)
        {
            Kind = kind;
            Id = id;
            StartsAt = startsAt;
            ExpiresAt = expiresAt;
        }
    }

    public static readonly KeyValuePair<string, string>[] Words =
    {
        new KeyValuePair<string, string>(ApproachingToken, "{0} approaches. Seek shelter."),
        new KeyValuePair<string, string>(BegunToken, "{0} has begun.")
    };

    public static Alert Select(WeatherRules.State state, int biome, double now, bool enabled)
    {
        // A disabled switch or a NaN or infinite clock returns no alert before any catalog lookup.
        if (!enabled || double.IsNaN(now) || double.IsInfinity(now)) return default(Alert);
        var warn = WeatherCatalog.Find(state.WarnId);
        if (warn.HasValue && warn.Value.IsSevere && warn.Value.Implemented && !warn.Value.Permanent &&
            WeatherHudRules.WarningShown(warn.Value.Id, biome) && WeatherRules.WarningActive(state, now))
            return new Alert(WeatherAlertKind.Approaching, warn.Value.Id, state.WarnAt, state.WarnAt);
        var current = WeatherCatalog.Find(state.Id);
        // Weather with an infinite end time is skipped because its start is derived from EndsAt:
        // EndsAt 1300 with DurationSec 300 gives StartsAt 1000.
        if (current.HasValue && current.Value.IsSevere && current.Value.Implemented && !current.Value.Permanent &&
            current.Value.AllowsBiome(biome) && WeatherRules.Active(state, now) && !double.IsInfinity(state.EndsAt))
            return new Alert(WeatherAlertKind.Begun, current.Value.Id, state.EndsAt - current.Value.DurationSec, state.EndsAt);
        return default(Alert);
    }

    public static bool TryTake(IDictionary<string, string> receipts, long world, Alert alert, double now)
    {
        if (alert.Kind == WeatherAlertKind.None) return false;
        var prefix = KeyPrefix + world.ToString(CultureInfo.InvariantCulture) + ".";
        // "R" round-trips the double, so the same start time always produces the same key text,
        // for example "cyribex.world.weather-alert.7.W3.1000.Begun".
        var key = prefix + alert.Id + "." + alert.StartsAt.ToString("R", CultureInfo.InvariantCulture) +
                  "." + alert.Kind.ToString();
        // An alert already recorded returns false without pruning anything.
        if (receipts.ContainsKey(key)) return false;
        var stale = new List<string>();
        foreach (var entry in receipts)
        {
            double expiry;
            // Only this world's keys are checked, values that fail to parse are kept, and a
            // receipt lapses once its stored end time is at or before now, so an Approaching
            // receipt lapses at its warning time.
            if (entry.Key.StartsWith(prefix, StringComparison.Ordinal) &&
                double.TryParse(entry.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out expiry) &&
                expiry <= now)
                stale.Add(entry.Key);
        }
        for (int i = 0; i < stale.Count; i++) receipts.Remove(stale[i]);
        // The value is the alert's end time, such as "1300" in the example above, which later
        // calls parse back for pruning.
        receipts[key] = alert.ExpiresAt.ToString("R", CultureInfo.InvariantCulture);
        return true;
    }
}
}
