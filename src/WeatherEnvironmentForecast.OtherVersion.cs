/*
 * Works out the environment name and countdown shown in the HUD forecast. Fill picks the next
 * transition time, either the native environment period boundary or the planned weather time, and
 * then names what follows it. Native names come from CachedAt, which replays the environment pick
 * for a period through NativeAt and caches the result per period. Reset drops the cache, and the
 * cache also empties itself whenever the EnvMan, current biome or season weather terms change.
 */
using System;
using System.Collections.Generic;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.World;

/// <summary>Named forecast from the visible environment clock, not the hidden severe schedule.</summary>
internal static class WeatherEnvironmentForecast
{
    /// <summary>
    /// Forecast names keyed by environment period index; they are only valid for the EnvMan, biome
    /// and terms held in the three fields below.
    /// </summary>
    private static readonly Dictionary<long, string> _names = new Dictionary<long, string>();
    private static EnvMan _env;
    private static BiomeSector _biome;
    private static Dictionary<string, float> _terms;

    internal static void Reset()
    {
        _env = null;
        _biome = null;
        _terms = null;
        _names.Clear();
    }

    internal static void Fill(ref WeatherDisplayData data, WeatherRules.State state)
    {
        // Both flags start cleared, so every early return below leaves no stale forecast or
        // countdown.
        data.HasForecast = false;
        data.HasEnvironmentSeconds = false;
        EnvMan env = EnvMan.instance;
        Player player = Player.m_localPlayer;
        EnvSetup current = env?.GetCurrentEnvironment();
        if (env == null || player == null || current == null || env.m_environmentDuration <= 0L) return;
        // A regional override is not the cycle: the forecast would name the override's successor.
        if (WeatherVisuals.RegionalOverride || !string.IsNullOrEmpty(env.m_forceEnv) || !string.IsNullOrEmpty(env.GetEnvironmentOverride()))
        {
            data.HasWarning = false;
            return;
        }

        double now = Weather.Now();
        bool ours = WeatherVisualRules.IsOurs(current.m_name);
        // A foreign environment while our weather is active means something else is on screen, so
        // there is no forecast then.
        if (!ours && WeatherRules.Active(state, now)) return;
        // Next native period boundary strictly after now: with duration 666 and now 1000,
        // floor(1000/666) is 1, so the result is 2 * 666 = 1332.
        double nextTransition = (Math.Floor(now / env.m_environmentDuration) + 1) * env.m_environmentDuration;
        // While our environment shows, any future planned time replaces the boundary; otherwise a
        // plan wins only when it falls before that boundary.
        if (ours && state.NextAt > now) nextTransition = state.NextAt;
        else if (Weather.Enabled && state.NextAt > now && state.NextAt < nextTransition) nextTransition = state.NextAt;
        string nextName;
        bool nativeForecast = false;
        // A plan landing exactly on the chosen transition names its own environment, and
        // nativeForecast stays false so no multi-period lookahead is done for it.
        if (Weather.Enabled && state.NextAt == nextTransition && !string.IsNullOrEmpty(state.NextId))
            nextName = Weather.EnvironmentName("CyriBex_" + state.NextId);
        else if (ours && string.IsNullOrEmpty(state.NextId))
        {
            // Our own environment with nothing planned: name the biome's background environment
            // when it has one. During W13 there is nothing to forecast.
            string pick = WeatherForecastRules.BackgroundEnvironment((int)player.GetCurrentBiome());
            if (pick != null)
            {
                if (state.Id == "W13") return;
                nextName = Weather.EnvironmentName(pick);
            }
            else
            {
                nextName = CachedAt(env, nextTransition);
                nativeForecast = true;
            }
        }
        else
        {
            nextName = CachedAt(env, nextTransition);
            nativeForecast = true;
        }
        string currentName = WeatherEnvironmentRules.Name(current.m_name, Weather.EnvironmentName);
        // The separate environment countdown is set only while a native environment is showing.
        if (!ours) SetEnvironmentTime(ref data, env, now, nextTransition, currentName, nextName, nativeForecast);
        if (!WeatherHudRules.ForecastShown(currentName, nextName, data.HasWarning ? data.WarnName : null)) return;
        data.NextName = nextName;
        data.NextSeconds = Math.Max(0, nextTransition - now);
        data.HasForecast = true;
    }

    private static void SetEnvironmentTime(ref WeatherDisplayData data, EnvMan env, double now, double at,
        string current, string next, bool native)
    {
        if (string.IsNullOrEmpty(next)) return;
        double seconds = Math.Max(0, at - now);
        // When ForecastShown rejects the pair, a native forecast searches up to four periods ahead
        // for a change. A step of 3 adds two more durations; a step of 0 leaves no countdown.
        if (!WeatherHudRules.ForecastShown(current, next, null))
        {
            if (native)
            {
                int step = NativeWeatherRules.ChangeStep(current, i => i == 1
                    ? next : CachedAt(env, at + (i - 1) * (double)env.m_environmentDuration), 4);
                if (step == 0) return;
                seconds += (step - 1) * (double)env.m_environmentDuration;
            }
            else return;
        }
        data.EnvironmentSeconds = seconds;
        data.HasEnvironmentSeconds = true;
    }

    private static string CachedAt(EnvMan env, double at)
    {
        // The cast truncates before dividing, so any time inside a period maps to the same key.
        long period = (long)at / env.m_environmentDuration;
        Dictionary<string, float> terms = SeasonModifiers.WeatherTerms(
            (Season?)Seasons.Calculate(env.GetDay(at + SleepWeather.Offset)).Season);
        // Terms are compared by reference, so a different dictionary instance empties the cache
        // even when its contents are equal.
        if (_env != env || _biome != env.m_currentBiome || _terms != terms)
        { _env = env; _biome = env.m_currentBiome; _terms = terms; _names.Clear(); }
        else if (_names.TryGetValue(period, out string name)) return name;
        // Keep the cache small.
        if (_names.Count > 16) _names.Clear();
        return _names[period] = NativeAt(env, period, terms);
    }

    private static string NativeAt(EnvMan env, long period, Dictionary<string, float> terms)
    {
        List<EnvEntry> available = env.GetAvailableEnvironments(env.m_currentBiome);
        if (available == null || available.Count == 0) return null;
        // The pick runs on copies. Inside Ashlands or the Deep North an override entry means
        // no forecast.
        List<EnvEntry> copies = new List<EnvEntry>(available.Count);
        foreach (EnvEntry entry in available)
        {
            if (entry == null) continue;
            if (env.m_inAshlandsOrDeepnorth && (entry.m_ashlandsOverride || entry.m_deepnorthOverride)) return null;
            copies.Add(new EnvEntry
            {
                m_environment = entry.m_environment, m_env = entry.m_env, m_weight = entry.m_weight,
                m_ashlandsOverride = entry.m_ashlandsOverride, m_deepnorthOverride = entry.m_deepnorthOverride,
            });
        }
        if (copies.Count == 0) return null;
        // The global random state and the SeasonWeather carry flags are saved here and restored in
        // finally, so the replayed pick leaves them as they were even if it throws.
        UnityEngine.Random.State state = UnityEngine.Random.state;
        bool carrying = SeasonWeather.Carrying;
        Dictionary<string, float> carried = SeasonWeather.Carried;
        SeasonWeather.Carrying = true;
        SeasonWeather.Carried = terms;
        try
        {
            // Seeding with the period gives the same pick for the same period each time, which is
            // what makes caching by period valid.
            UnityEngine.Random.InitState((int)period);
            return WeatherEnvironmentRules.Name(env.SelectWeightedEnvironment(copies)?.m_name, Weather.EnvironmentName);
        }
        finally { SeasonWeather.Carrying = carrying; SeasonWeather.Carried = carried; UnityEngine.Random.state = state; }
    }
}
