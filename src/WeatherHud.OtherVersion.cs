/*
 * Keeps a weather block beside the minimap in step with weather, settings and HUD state. Init
 * subscribes Refresh to the setting, HUD and weather change events, and registers a ledger entry
 * that undoes those subscriptions, hides the block and drops cached state. Refresh reads the
 * displayed weather and works out which parts apply: a catalogued weather, a native environment
 * card, a severe warning or a forecast. It then either hides the block or builds its lines and
 * hands them to HudMapSide. The last shown names, whole-second countdowns and forecast are cached
 * so that an unchanged pass returns early, and Hide resets that cache.
 */
using System;
using System.Collections.Generic;
using CyriBex.Core;
using UnityEngine;
using static CyriBex.Core.Lang;

namespace CyriBex.World
{
    /// <summary>Shows the current weather beside the minimap while the player is in a world; hides it otherwise.</summary>
    internal static class WeatherHud
    {
        static Setting<bool> _weather;
        static Setting<bool> _text;
        /// <summary>
        /// Cache of the last rendered block; long.MinValue marks nothing shown, and it can never
        /// equal a value from Seconds, which is always -1 or above.
        /// </summary>
        static string _activeId, _warnId;
        static long _activeSecs = long.MinValue, _warnSecs = long.MinValue;
        static bool _shown;
        static string _forecast;
        /// <summary>
        /// Memo, keyed by environment name, of whether the environment object holds a Thunder
        /// component, so FlagsOf searches the hierarchy once per name; the ledger entry empties it.
        /// </summary>
        static readonly Dictionary<string, bool> _lightning = new Dictionary<string, bool>();

        internal static void Init()
        {
            // A failed lookup or a setting of another type leaves the field null, and its event is
            // then neither subscribed here nor unsubscribed later.
            _weather = Settings.Find("world.weather") as Setting<bool>;
            _text = Settings.Find("core.hud_text") as Setting<bool>;
            if (_weather != null) _weather.Changed += Refresh;
            if (_text != null) _text.Changed += Refresh;
            HudShell.EnabledChanged += Refresh;
            Weather.Changed += Refresh;
            // The delegate removes the same four handlers added above, hides the block and nulls
            // the settings, so a later Init starts from scratch.
            Ledger.Add("world weather block", delegate
            {
                if (_weather != null) _weather.Changed -= Refresh;
                if (_text != null) _text.Changed -= Refresh;
                HudShell.EnabledChanged -= Refresh;
                Weather.Changed -= Refresh;
                Hide();
                _text = null;
                _weather = null;
                _lightning.Clear();
            });
        }

        internal static void Refresh()
        {
            var player = Player.m_localPlayer;
            // hud is false in batch mode, without a network instance or without a local player;
            // every display branch below is gated on it.
            var hud = !Application.isBatchMode && ZNet.instance != null && player != null;
            var now = Weather.Now();
            var state = Weather.DisplayState(player);
            var seen = WeatherDisplay.Read();
            var active = hud ? WeatherCatalog.Find(seen.Id) : null;
            // An environment is on screen but has no catalog entry, so the environment's own flags
            // drive a native card instead.
            var nativeWeather = hud && !string.IsNullOrEmpty(seen.Environment) && active == null;
            var flags = nativeWeather
                ? FlagsOf(EnvMan.instance?.GetCurrentEnvironment())
                : default(NativeWeatherRules.Flags);
            var nativeCount = nativeWeather
                ? NativeWeatherRules.Lines(flags).Count
                : 0;
            // An empty string means no forecast, and later steps test next.Length as that flag.
            var next = hud && seen.HasForecast && WeatherHudRules.ForecastShown(
                seen.Name,
                seen.NextName,
                seen.HasWarning ? seen.WarnName : null)
                ? WeatherDisplay.ForecastLine(seen.NextName, seen.NextSeconds)
                : "";
            WeatherDef? warned = null;
            // A warning counts only for a known severe def whose warning is active and still
            // ahead, and which is the variant shown in the player's biome.
            if (hud && seen.HasWarning &&
                WeatherCatalog.TryGet(state.WarnId ?? "", out var aboutDef) &&
                aboutDef.IsSevere &&
                WeatherRules.WarningActive(state, now) &&
                state.WarnAt > now &&
                WeatherHudRules.WarningShown(aboutDef.Id, (int)player.GetCurrentBiome()))
                warned = aboutDef;

            var native = nativeWeather && NativeWeatherRules.Shows(
                seen.HasEnvironmentSeconds,
                nativeCount,
                next.Length > 0);
            if (!WeatherHudRules.Shows(Weather.Enabled, HudShell.Enabled,
                    HudParts.MinimapText, hud, active != null || native, warned != null || next.Length > 0))
            {
                Hide();
                return;
            }

            // The catalog end time is used only when the found def matches the state id; otherwise
            // the countdown is infinite, which Seconds turns into -1 and Title prints without a
            // clock.
            var left = active != null && active.Value.Id == state.Id
                ? state.EndsAt - now : double.PositiveInfinity;
            if (native && seen.HasEnvironmentSeconds)
                left = seen.EnvironmentSeconds;
            var warnLeft = warned != null ? state.WarnAt - now : 0.0;
            var activeName = seen.Environment;
            var warnName = warned?.Id;
            var activeSecs = Seconds(left);
            var warnSecs = Seconds(warnLeft);
            // Comparing whole seconds means the block is rebuilt at most once per visible tick,
            // and only if HudMapSide still reports it showing.
            if (_shown && HudMapSide.Showing &&
                activeName == _activeId && warnName == _warnId &&
                activeSecs == _activeSecs && warnSecs == _warnSecs &&
                _forecast == next)
                return;

            _shown = true;
            _activeId = activeName;
            _warnId = warnName;
            _activeSecs = activeSecs;
            _warnSecs = warnSecs;
            _forecast = next;
            List<HudSideLine> lines;
            if (native)
            {
                var extra = new List<HudSideLine>();
                if (warned != null)
                    extra.Add(new HudSideLine(WeatherHudRules.WarningTitle(
                            Name(warned.Value), warnLeft), HudEffectTone.Severe, true));
                if (next.Length > 0)
                    extra.Add(NativeWeatherRules.Next(next));
                lines = NativeWeatherRules.Card(seen.Name, seen.HasEnvironmentSeconds, left, flags, extra);
            }
            else
            {
                lines = WeatherHudRules.Lines(
                    active,
                    active != null ? Name(active.Value) : "",
                    left,
                    warned,
                    warned != null ? Name(warned.Value) : "",
                    warnLeft);
                // The catalog had no entry, but the native card was not chosen, so the environment
                // name goes first as a neutral title.
                if (nativeWeather)
                    lines.Insert(0, new HudSideLine(seen.Name, HudEffectTone.Neutral, true));
                if (next.Length > 0)
                    lines.Add(new HudSideLine(next, HudEffectTone.Normal, false));
            }
            var glyphName = WeatherHudRules.BlockGlyph(active, warned);
            HudMapSide.Set(string.IsNullOrEmpty(glyphName) ? null : HudGlyphs.Get(glyphName), lines, seen.Name);
        }

        /// <summary>
        /// Rounds up and clamps at zero, e.g. 4.2 gives 5 and -3 gives 0; NaN or infinity gives -1.
        /// </summary>
        static long Seconds(double left)
        {
            return double.IsNaN(left) || double.IsInfinity(left)
                ? -1L
                : (long)Math.Ceiling(Math.Max(0.0, left));
        }

        static NativeWeatherRules.Flags FlagsOf(EnvSetup env)
        {
            if (env == null) return default(NativeWeatherRules.Flags);
            // An unnamed environment is stored under the empty key for both lookup and store.
            if (!_lightning.TryGetValue(env.m_name ?? "", out var lightning))
                _lightning[env.m_name ?? ""] = lightning = env.m_envObject != null &&
                    env.m_envObject.GetComponentInChildren<Thunder>(true) != null;
            return new NativeWeatherRules.Flags(
                env.m_isWet, env.m_isCold, env.m_isColdAtNight,
                env.m_isFreezing, env.m_isFreezingAtNight,
                env.m_alwaysDark, lightning);
        }

        /// <summary>
        /// The translation key is built from the lowercased id, with the def's own Name as the
        /// fallback.
        /// </summary>
        static string Name(WeatherDef def) =>
            WorldHudText.Text("mw_weather_" + def.Id.ToLowerInvariant(), def.Name);

        static void Hide()
        {
            // Repeated calls return here without clearing HudMapSide again.
            if (!_shown) return;
            _shown = false;
            _warnId = _activeId = _forecast = null;
            _activeSecs = _warnSecs = long.MinValue;
            HudMapSide.Clear();
        }
    }
}
