/*
 * Builds the map-side weather panel. Init wires Refresh to the settings, HUD-enable and
 * weather-change events, and registers a ledger teardown that undoes this and hides the panel.
 * Refresh reads the display data and chooses between add-on weather lines and a native environment
 * card. It adds warning and forecast lines, and it skips redrawing when the ids, whole-second
 * timers and forecast text match the last drawn values. Those last values and a per-environment
 * lightning cache are static state shared between calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CyriBex.World
{
    internal static class WeatherHud
    {
        private static CyriBex.Core.Setting<bool> _weather, _text;
        private static string _activeId, _warnId, _forecast;
        /// <summary>
        /// long.MinValue never equals a Seconds result, which is -1 or at least 0, so the first
        /// Refresh after start or Hide always draws.
        /// </summary>
        private static long _activeSecs = long.MinValue, _warnSecs = long.MinValue;
        private static bool _shown;
        /// <summary>
        /// Keyed by environment name, with null names stored under the empty string. Each entry is
        /// computed once.
        /// </summary>
        private static readonly Dictionary<string, bool> _lightning =
            new Dictionary<string, bool>();

        internal static void Init()
        {
            _weather = CyriBex.Core.Settings.Find("world.weather")
                as CyriBex.Core.Setting<bool>;
            _text = CyriBex.Core.Settings.Find("core.hud_text") as CyriBex.Core.Setting<bool>;
            if (_weather != null) _weather.Changed += Refresh;
            if (_text != null) _text.Changed += Refresh;
            CyriBex.Core.HudShell.EnabledChanged += Refresh;
            Weather.Changed += Refresh;
            // Teardown unsubscribes every handler before hiding, so no Refresh can redraw the
            // panel after it is cleared.
            CyriBex.Core.Ledger.Add("world weather block", () =>
            {
                if (_weather != null) _weather.Changed -= Refresh;
                if (_text != null) _text.Changed -= Refresh;
                CyriBex.Core.HudShell.EnabledChanged -= Refresh;
                Weather.Changed -= Refresh;
                Hide();
                _text = null;
                _weather = null;
                _lightning.Clear();
            });
        }

        internal static void Refresh()
        {
            Player player = Player.m_localPlayer;
            bool playing = !Application.isBatchMode && ZNet.instance != null && player != null;
            double now = Weather.Now();
            WeatherRules.State state = Weather.DisplayState(player);
            CyriBex.Core.WeatherDisplayData passive =
                CyriBex.Core.WeatherDisplay.Read();
            // An add-on weather definition is looked up only in play. Otherwise activeDef is null.
            WeatherDef? activeDef = playing
                ? WeatherCatalog.Find(passive.Id) : null;
            // Native environment lines are used only when an environment is present and it is not
            // one of the add-on's weathers.
            bool passiveLines = playing && !string.IsNullOrEmpty(passive.Environment)
                && !activeDef.HasValue;
            NativeWeatherRules.Flags flags = passiveLines
                ? FlagsOf(EnvMan.instance?.GetCurrentEnvironment()) : default;
            int passiveLineCount = passiveLines ? NativeWeatherRules.Lines(flags).Count : 0;
            // The forecast is the empty string when not in play, when no forecast exists, or when
            // it repeats the current or warned weather. Later checks test its length.
            string forecast = !playing || !passive.HasForecast
                || !WeatherHudRules.ForecastShown(passive.Name, passive.NextName,
                    passive.HasWarning ? passive.WarnName : null)
                    ? ""
                    : CyriBex.Core.WeatherDisplay.ForecastLine(passive.NextName, passive.NextSeconds);

            WeatherDef? warned = null;
            // A warning needs a severe catalog entry, an active warning whose start is still in
            // the future, and agreement with what the local biome would show.
            if (playing && passive.HasWarning
                && WeatherCatalog.TryGet(state.WarnId ?? "", out WeatherDef found)
                && found.IsSevere && WeatherRules.WarningActive(state, now)
                && state.WarnAt > now
                && WeatherHudRules.WarningShown(found.Id, Weather.LocalScheduleBiome(found.Id)))
                warned = found;

            bool passiveShown = passiveLines
                && NativeWeatherRules.Shows(passive.HasEnvironmentSeconds,
                    passiveLineCount, forecast.Length > 0);
            if (!WeatherHudRules.Shows(_weather?.Value ?? false, CyriBex.Core.HudShell.Enabled,
                    CyriBex.Core.HudParts.MinimapText, playing,
                    activeDef.HasValue || passiveShown, warned.HasValue || forecast.Length > 0))
            {
                Hide();
                return;
            }

            // The remaining time is infinite unless the add-on weather shown is the scheduled one.
            // For the native card, the predicted environment timer replaces it.
            double activeLeft = activeDef.HasValue && activeDef.Value.Id == state.Id
                ? state.EndsAt - now : double.PositiveInfinity;
            if (passiveShown && passive.HasEnvironmentSeconds)
                activeLeft = passive.EnvironmentSeconds;
            double warnLeft = warned.HasValue ? state.WarnAt - now : 0;
            string activeId = passive.Environment;
            string warnId = warned?.Id;
            long activeSeconds = Seconds(activeLeft);
            long warnSeconds = Seconds(warnLeft);
            // Redraw is skipped only while the panel is still showing and nothing visible has
            // changed at whole-second resolution.
            if (_shown && CyriBex.Core.HudMapSide.Showing
                && activeId == _activeId && warnId == _warnId
                && activeSeconds == _activeSecs && warnSeconds == _warnSecs
                && _forecast == forecast)
                return;

            _shown = true;
            _activeId = activeId;
            _warnId = warnId;
            _activeSecs = activeSeconds;
            _warnSecs = warnSeconds;
            _forecast = forecast;
            List<CyriBex.Core.HudSideLine> lines;
            // On the native card, the warning and forecast lines go ahead of the environment
            // lines. The warning countdown is passed as the cooldown, and with no warning it is
            // infinite.
            if (passiveShown)
            {
                var leading = new List<CyriBex.Core.HudSideLine>();
                if (warned.HasValue)
                    leading.Add(new CyriBex.Core.HudSideLine(
                        WeatherHudRules.WarningTitle(Name(warned.Value), warnLeft),
                        CyriBex.Core.HudEffectTone.Severe, true));
                if (forecast.Length > 0)
                    leading.Add(NativeWeatherRules.Next(forecast));
                double cooldown = warned.HasValue ? warnLeft : double.PositiveInfinity;
                lines = NativeWeatherRules.Card(passive.Name, passive.HasEnvironmentSeconds,
                    activeLeft, flags, leading, cooldown);
            }
            else
            {
                // Full effect lines are listed only when WeatherEffects.Local reports a value. The
                // native environment name, when present, is placed first.
                lines = WeatherHudRules.Lines(activeDef, activeDef.HasValue
                        ? Name(activeDef.Value) : "", activeLeft,
                    warned, warned.HasValue ? Name(warned.Value) : "", warnLeft,
                    WeatherEffects.Local().HasValue);
                if (passiveLines)
                    lines.Insert(0, new CyriBex.Core.HudSideLine(passive.Name,
                        CyriBex.Core.HudEffectTone.Neutral, true));
                if (forecast.Length > 0)
                    lines.Add(new CyriBex.Core.HudSideLine(forecast,
                        CyriBex.Core.HudEffectTone.Detail, false));
            }
            string glyph = WeatherHudRules.BlockGlyph(activeDef, warned);
            CyriBex.Core.HudMapSide.Set(string.IsNullOrEmpty(glyph)
                    ? null : CyriBex.Core.HudGlyphs.Get(glyph),
                lines, passive.Name);
        }

        /// <summary>
        /// NaN or infinite values become -1. Other values are clamped to 0 and rounded up. Example:
        /// 2.1 gives 3, and -4 gives 0.
        /// </summary>
        private static long Seconds(double left)
        {
            return double.IsNaN(left) || double.IsInfinity(left)
                ? -1 : (long)Math.Ceiling(Math.Max(0, left));
        }

        private static NativeWeatherRules.Flags FlagsOf(EnvSetup env)
        {
            if (env == null) return default;
            // The true argument makes GetComponentInChildren include inactive children, so
            // lightning is detected even if the thunder object is disabled.
            if (!_lightning.TryGetValue(env.m_name ?? "", out bool lightning))
                _lightning[env.m_name ?? ""] = lightning = env.m_envObject != null
                    && env.m_envObject.GetComponentInChildren<Thunder>(true) != null;
            return new NativeWeatherRules.Flags(env.m_isWet, env.m_isCold, env.m_isColdAtNight,
                env.m_isFreezing, env.m_isFreezingAtNight, env.m_alwaysDark, lightning);
        }

        private static string Name(WeatherDef def)
        {
            // The localization key is the lower-cased id, for example "mw_weather_w13", with the
            // definition's own name as the fallback.
            return WorldHudText.Text("mw_weather_" + def.Id.ToLowerInvariant(), def.Name);
        }

        private static void Hide()
        {
            // Returns at once when already hidden, so HudMapSide.Clear runs only once per shown
            // period.
            if (!_shown) return;
            _shown = false;
            _warnId = null;
            _activeId = _forecast = null;
            _activeSecs = _warnSecs = long.MinValue;
            CyriBex.Core.HudMapSide.Clear();
        }
    }
}
