/*
 * Predicts the environment the game's own picker will choose next and writes it, with the time
 * until it arrives, into the weather display record. Fill first checks for a live environment
 * manager, local player and current environment, and stops if any environment is forced or
 * overridden. It then picks the boundary time from the pack's schedule, the native due time or the
 * next clock period. The next name comes from the add-on's queued weather, a biome background, or
 * a simulated pick from CachedAt. CachedAt memoizes picks per period in shared static state that
 * Reset clears, and NativeAt replays the game's weighted selector on copied entries under a
 * period-seeded random state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CyriBex.World
{
    internal static class WeatherEnvironmentForecast
    {
        /// <summary>
        /// Keyed by environment period index. Each entry keeps the season-terms dictionary it was
        /// computed with, and a hit only counts when the current terms are the very same instance
        /// (reference comparison).
        /// </summary>
        private static readonly Dictionary<long, (Dictionary<string,float> Terms,string Name)> _names =
            new Dictionary<long,(Dictionary<string,float>,string)>();
        private static EnvMan _env;
        private static BiomeSector _biome;

        /// <summary>
        /// Drops the cached manager, biome and every cached pick, so the next CachedAt call
        /// rebuilds from scratch.
        /// </summary>
        internal static void Reset() { _env = null; _biome = null; _names.Clear(); }

        internal static void Fill(ref CyriBex.Core.WeatherDisplayData data, WeatherRules.State state)
        {
            // Both flags are cleared up front so every early return leaves no stale forecast or
            // environment timer from the previous call.
            data.HasForecast = false;
            data.HasEnvironmentSeconds = false;
            EnvMan env = EnvMan.instance;
            Player player = Player.m_localPlayer;
            EnvSetup current = env?.GetCurrentEnvironment();
            if (env == null || player == null || current == null || env.m_environmentDuration <= 0)
                return;
            // A regional, forced or overridden environment makes the picker's output irrelevant,
            // so the warning is hidden as well as the forecast.
            if (WeatherVisuals.RegionalOverride
                || !string.IsNullOrEmpty(env.m_forceEnv)
                || !string.IsNullOrEmpty(env.GetEnvironmentOverride()))
            {
                data.HasWarning = false;
                return;
            }

            double now = Weather.Now();
            bool pack = WeatherVisualRules.IsOurs(current.m_name);
            // When the add-on's own weather is active but the visible environment is not one of
            // the pack's, nothing is predicted.
            if (!pack && WeatherRules.Active(state, now))
                return;
            // Start of the next native period. Example: duration 666 and now 1000 give floor(1.5)
            // + 1 = 2, so the boundary is 1332.
            double boundaryAt = (Math.Floor(now / env.m_environmentDuration) + 1) * env.m_environmentDuration;
            double native = NativeWeatherRules.DueAt(Weather.Enabled,
                state.NextAt, state.NextId, now);
            // A pack environment ends at its scheduled NextAt. Otherwise an earlier native due
            // time, if positive, replaces the clock boundary.
            if (pack && state.NextAt > now)
                boundaryAt = state.NextAt;
            else if (native > 0 && native < boundaryAt)
                boundaryAt = native;

            string next;
            // The queued weather is named only when its start time is exactly the boundary chosen
            // above.
            if (Weather.Enabled && state.NextAt == boundaryAt && !string.IsNullOrEmpty(state.NextId))
                next = Weather.EnvironmentName(WeatherVisualRules.Prefix + state.NextId);
            else
            {
                // Only for a pack environment with nothing queued. In the Deep North this yields
                // the add-on's clear environment, and in other biomes it yields null.
                string background = pack && string.IsNullOrEmpty(state.NextId)
                    ? WeatherForecastRules.BackgroundEnvironment((int)player.GetCurrentBiome()) : null;
                if (background != null)
                {
                    // The background always names W13, so if W13 is already current the forecast
                    // would repeat it and none is shown.
                    if (state.Id == WeatherLookRules.Fimbulwinter)
                        return;
                    next = Weather.EnvironmentName(background);
                }
                else
                    next = CachedAt(env, boundaryAt);
            }

            string current_name = CyriBex.Core.WeatherEnvironmentRules.Name(current.m_name,
                Weather.EnvironmentName);
            // The change timer is only worked out for native environments, which move on the
            // game's own cooldowns.
            if (!pack && !string.IsNullOrEmpty(next))
                SetEnvironmentTime(ref data, env, now, native, current_name);

            // A forecast that matches the current weather or the warned weather is suppressed.
            if (!WeatherHudRules.ForecastShown(current_name, next, data.HasWarning ? data.WarnName : null))
                return;
            data.NextName = next;
            data.NextSeconds = Math.Max(0, boundaryAt - now);
            data.HasForecast = true;
        }

        // Native change-check cooldowns can make the visible next environment
        // later than clock-to-clock. Follow native's deterministic randomizer
        // to predict the first distinct effective environment; never make one.
        private static void SetEnvironmentTime(ref CyriBex.Core.WeatherDisplayData data,
            EnvMan env, double now, double due, string current)
        {
            // The callback maps a step count to the start of the period that many steps after the
            // current one and returns the predicted name there. TimeToChange is given a limit of
            // 64 steps, and the timer is stored only when it reports success.
            double duration = env.m_environmentDuration;
            double period = Math.Floor(now / duration);
            if (NativeWeatherRules.TimeToChange(current, now, duration, due,
                step => CachedAt(env, (period + step) * duration), NativeWeatherRules.MaxChangeSteps, out double time))
            {
                data.EnvironmentSeconds = time;
                data.HasEnvironmentSeconds = true;
            }
        }

        private static string CachedAt(EnvMan env, double at)
        {
            // Period index of the boundary time. Example: at 1332 with duration 666 gives period
            // 2.
            long period = (long)at / env.m_environmentDuration;
            // The season is taken from the day at the target time shifted by SleepWeather.Offset,
            // so a forecast across a season change uses the new season's terms.
            Dictionary<string,float> terms = SeasonModifiers.WeatherTerms(
                Seasons.Calculate(env.GetDay(at + SleepWeather.Offset)).Season);
            // A different manager or biome makes every cached pick invalid, so the cache is
            // emptied and rebound before computing.
            if (!ReferenceEquals(_env, env) || !ReferenceEquals(_biome, env.m_currentBiome))
            {
                _env = env;
                _biome = env.m_currentBiome;
                _names.Clear();
            }
            else if (_names.TryGetValue(period, out var value) && ReferenceEquals(value.Terms, terms))
                return value.Name;
            // Caps memory: past 128 entries the whole cache is discarded instead of being trimmed.
            if (_names.Count > 128) _names.Clear();

            string name = NativeAt(env, period, terms);
            _names[period] = (terms, name);
            return name;
        }

        private static string NativeAt(EnvMan env, long period, Dictionary<string,float> terms)
        {
            // With no candidate environments nothing can be predicted, and null means no forecast
            // name.
            List<EnvEntry> entries = env.GetAvailableEnvironments(env.m_currentBiome);
            if (entries == null || entries.Count == 0) return null;

            // Do not consume real EnvMan refresh cooldowns: copy only the
            // deterministic candidate list and call its pure wheel selector.
            var copies = new List<EnvEntry>(entries.Count);
            foreach (EnvEntry entry in entries)
            {
                if (entry == null) continue;
                // In Ashlands or Deep North, any override entry abandons the prediction entirely.
                if (env.m_inAshlandsOrDeepnorth && (entry.m_ashlandsOverride || entry.m_deepnorthOverride))
                    return null;
                copies.Add(new EnvEntry
                {
                    m_environment = entry.m_environment,
                    m_env = entry.m_env,
                    m_weight = entry.m_weight,
                    m_ashlandsOverride = entry.m_ashlandsOverride,
                    m_deepnorthOverride = entry.m_deepnorthOverride
                });
            }
            if (copies.Count == 0) return null;
            // The global random state and the SeasonWeather carry values are saved here and
            // restored in finally, even if selection throws, so the game's own random sequence and
            // season state are left as they were.
            UnityEngine.Random.State saved = UnityEngine.Random.state;
            bool carried = SeasonWeather.Carrying;
            Dictionary<string,float> previous = SeasonWeather.Carried;
            SeasonWeather.Carrying = true;
            // Code that reads SeasonWeather during selection sees the target period's season terms
            // rather than today's.
            SeasonWeather.Carried = terms;
            try
            {
                // Seeding with the period index makes the pick repeatable: the same period always
                // gives the same name under the same terms.
                UnityEngine.Random.InitState((int)period);
                string chosen = env.SelectWeightedEnvironment(copies)?.m_name;
                return CyriBex.Core.WeatherEnvironmentRules.Name(chosen, Weather.EnvironmentName);
            }
            finally
            {
                SeasonWeather.Carrying = carried;
                SeasonWeather.Carried = previous;
                UnityEngine.Random.state = saved;
            }
        }
    }
}
