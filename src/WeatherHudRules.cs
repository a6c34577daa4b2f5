/*
 * Stateless text and visibility rules for the weather panel. They cover forecast de-duplication,
 * tone choice, clock and title formatting, effect lines, icon mapping, and assembly of the active
 * and warning lines. Every method depends only on its arguments, the weather catalog rules and
 * localized strings, so all of them can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyriBex.World
{
    public static class WeatherHudRules
    {
        /// <summary>
        /// Example: next "Clear Skies" with current "Clear" counts as the same weather and is
        /// hidden. A null or empty next is never shown.
        /// </summary>
        public static bool ForecastShown(string current, string next, string warned)
        {
            return !string.IsNullOrEmpty(next) && !SameWeather(next, current)
                && !SameWeather(next, warned);
        }

        private static bool SameWeather(string a, string b)
        {
            return string.Equals(ForecastName(a), ForecastName(b),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only "Clear Skies", matched case-insensitively, is renamed to the localized "Clear", so
        /// the two spellings compare equal.
        /// </summary>
        private static string ForecastName(string name)
        {
            return string.Equals(name, "Clear Skies", StringComparison.OrdinalIgnoreCase)
                ? CyriBex.Core.Lang.T("world.clear", "Clear") : name;
        }

        public static CyriBex.Core.HudEffectTone Tone(WeatherDef def)
        {
            // Severe takes precedence, so a definition that is both severe and benign gets the
            // severe tone.
            return def.IsSevere ? CyriBex.Core.HudEffectTone.Severe
                : def.Benign ? CyriBex.Core.HudEffectTone.Benign
                : CyriBex.Core.HudEffectTone.Neutral;
        }

        public static bool Shows(bool weather, bool hud, bool minimapText, bool inWorld,
            bool active, bool warned)
        {
            return weather && hud && minimapText && inWorld && (active || warned);
        }

        /// <summary>
        /// The warning is shown only when the id the biome would actually display is the warned id
        /// itself, compared case-insensitively.
        /// </summary>
        public static bool WarningShown(string warnId, int biome)
        {
            return !string.IsNullOrEmpty(warnId)
                && string.Equals(WeatherRules.ShownId(warnId, biome), warnId,
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rounds up to whole seconds. Example: 3725.2 becomes 3726, shown as 1:02:06, and 59.1
        /// becomes 60, shown as 1:00. NaN, infinite, zero or negative values give 0:00.
        /// </summary>
        public static string Clock(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds <= 0)
                return "0:00";

            long total = (long)Math.Ceiling(seconds);
            long hours = total / 3600;
            long minutes = (total / 60) % 60;
            long whole = total % 60;
            return hours > 0
                ? hours.ToString(CultureInfo.InvariantCulture)
                    + ":" + minutes.ToString("00", CultureInfo.InvariantCulture)
                    + ":" + whole.ToString("00", CultureInfo.InvariantCulture)
                : minutes.ToString(CultureInfo.InvariantCulture)
                    + ":" + whole.ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The current timer is shown only when the other timer has no finite value and the current
        /// one is finite and positive.
        /// </summary>
        public static bool ShowCurrentTimer(double own, double other)
        {
            return (double.IsNaN(other) || double.IsInfinity(other))
                && !double.IsNaN(own) && !double.IsInfinity(own) && own > 0;
        }

        public static string Title(string name, double secondsLeft)
        {
            string title = name ?? "";
            // A non-finite or non-positive time leaves the bare name, and a null name becomes
            // empty.
            return double.IsNaN(secondsLeft) || double.IsInfinity(secondsLeft)
                || secondsLeft <= 0 ? title : title + " · " + Clock(secondsLeft);
        }

        public static string WarningTitle(string name, double secondsLeft)
        {
            return CyriBex.Core.Lang.T("world.weather_in", "{0} in {1}",
                name ?? "", Clock(secondsLeft));
        }

        /// <summary>
        /// Effects are listed in a fixed order and only when they differ from neutral. Multipliers
        /// are shown as their change from 1, so a SailMult of 1.25 reads "+25%".
        /// </summary>
        public static List<string> EffectLines(WeatherDef def)
        {
            var effects = new List<string>();
            if (def.MoveSpeed != 0)
                effects.Add(CyriBex.Core.Lang.T("world.fx_move_speed",
                    "Move speed {0}", Percent(def.MoveSpeed)));
            if (def.SailMult != 1)
                effects.Add(CyriBex.Core.Lang.T("world.fx_sail_speed",
                    "Sail force {0}", Percent(def.SailMult - 1)));
            if (def.RunStaminaMult != 1)
                effects.Add(CyriBex.Core.Lang.T("world.fx_run_stamina",
                    "Run stamina {0}", Percent(def.RunStaminaMult - 1)));
            if (def.StaminaRegen != 0)
                effects.Add(CyriBex.Core.Lang.T("world.fx_stamina_regen",
                    "Stamina regen {0}", Percent(def.StaminaRegen)));
            if (def.ColdMult != 1)
                effects.Add(CyriBex.Core.Lang.T("world.fx_cold", "Cold ×{0}", Number(def.ColdMult)));
            // Storms always show per-strike damage. Other weather shows timed damage only when the
            // amount, the interval and the damage kind are all set.
            if (StormStrikeRules.IsStorm(def.Id))
                effects.Add(CyriBex.Core.Lang.T("world.fx_damage_per_strike",
                    "{0} lightning per strike", Number(def.Damage)));
            else if (def.Damage > 0 && def.DamageEvery > 0 && def.DamageKind != WeatherDamage.None)
                effects.Add(CyriBex.Core.Lang.T("world.fx_damage_every",
                    "{0} {1} every {2} s", Number(def.Damage),
                    DamageName(def.DamageKind), Number(def.DamageEvery)));
            if (def.Id == "W39") effects.Add(CyriBex.Core.Lang.T("world.native_wet", "Wet"));
            // A sight limit of 20 m or less reads as thick fog, and anything beyond that as plain
            // fog.
            if (def.SightMeters > 0)
                effects.Add(def.SightMeters <= 20
                    ? CyriBex.Core.Lang.T("world.fx_thick_fog", "Thick fog")
                    : CyriBex.Core.Lang.T("world.fx_fog", "Fog"));
            if (def.NoiseMult != 1)
                effects.Add(CyriBex.Core.Lang.T("world.fx_noise", "Noise {0}", Percent(def.NoiseMult - 1)));
            if (def.GrowthMult != 1)
                effects.Add(CyriBex.Core.Lang.T("world.fx_crop_growth",
                    "Crop growth {0}", Percent(def.GrowthMult - 1)));
            if (def.RestedMult != 1)
                effects.Add(CyriBex.Core.Lang.T("world.fx_rested_time",
                    "Rested time {0}", Percent(def.RestedMult - 1)));
            if (def.EitrRegen != 0)
                effects.Add(CyriBex.Core.Lang.T("world.fx_eitr_regen",
                    "Eitr regen {0}", Percent(def.EitrRegen)));
            if (def.FishBite != 1)
                effects.Add(CyriBex.Core.Lang.T("world.fx_fish_bite",
                    "Fish bite ×{0}", Number(def.FishBite)));
            // Positive bonuses get an explicit plus sign, and negative ones keep their own minus.
            if (def.ForageBonus != 0)
                effects.Add(CyriBex.Core.Lang.T("world.fx_pickables",
                    "Pickables {0}", (def.ForageBonus > 0 ? "+" : "")
                        + def.ForageBonus.ToString(CultureInfo.InvariantCulture)));
            return effects;
        }

        public static string DamageName(WeatherDamage kind)
        {
            switch (kind)
            {
                case WeatherDamage.Blunt: return CyriBex.Core.Lang.T("world.damage_blunt", "blunt");
                case WeatherDamage.Fire: return CyriBex.Core.Lang.T("world.damage_fire", "fire");
                case WeatherDamage.Frost: return CyriBex.Core.Lang.T("world.damage_frost", "frost");
                case WeatherDamage.Lightning: return CyriBex.Core.Lang.T("world.damage_lightning", "lightning");
                case WeatherDamage.Poison: return CyriBex.Core.Lang.T("world.damage_poison", "poison");
                default: return "";
            }
        }

        /// <summary>
        /// Ids not listed fall back to the cloud icon.
        /// </summary>
        public static string Glyph(WeatherDef def)
        {
            switch (def.Id)
            {
                case "W1": case "W15": case "W16": case "W30": case "W33": case "W44":
                    return "sun";
                case "W2": case "W26": case "W10": case "W28": case "W29":
                    return "wind";
                case "W3": case "W8": case "W38": case "W17": case "W37": case "W21":
                case "W22":
                    return "storm";
                case "W4": case "W9": case "W35": case "W14": case "W34": case "W31":
                case "W41": case "W42":
                    return "fog";
                case "W5": case "W36": case "W20": case "W13": case "W11": case "W12":
                case "W32":
                    return "snow";
                case "W6": case "W24": case "W19": case "W39": case "W27":
                    return "rain";
                default:
                    return "cloud";
            }
        }

        public static List<CyriBex.Core.HudSideLine> Lines(WeatherDef? active, string activeName,
            double activeLeft, WeatherDef? warned, string warnName, double warnLeft,
            bool full = true)
        {
            var lines = new List<CyriBex.Core.HudSideLine>();
            if (active.HasValue)
            {
                WeatherDef def = active.Value;
                // When a warning is present, the active weather's countdown is hidden unless the
                // warning time is non-finite.
                bool timed = ShowCurrentTimer(activeLeft,
                    warned.HasValue ? warnLeft : double.PositiveInfinity);
                lines.Add(new CyriBex.Core.HudSideLine(
                    timed ? Title(activeName, activeLeft) : (activeName ?? ""),
                    Tone(def), true));
                if (full)
                    foreach (string effect in EffectLines(def))
                        lines.Add(new CyriBex.Core.HudSideLine(effect,
                            CyriBex.Core.HudEffectTone.Detail, false));
            }
            if (warned.HasValue)
            {
                WeatherDef def = warned.Value;
                lines.Add(new CyriBex.Core.HudSideLine(
                    WarningTitle(warnName, warnLeft),
                    CyriBex.Core.HudEffectTone.Severe, true));
                // Warning effects are listed only when no active weather already fills the panel
                // with its own effects.
                if (!active.HasValue)
                    foreach (string effect in EffectLines(def))
                        lines.Add(new CyriBex.Core.HudSideLine(effect,
                            CyriBex.Core.HudEffectTone.Detail, false));
            }
            return lines;
        }

        public static string BlockGlyph(WeatherDef? active, WeatherDef? warned)
        {
            return active.HasValue ? Glyph(active.Value)
                : warned.HasValue ? Glyph(warned.Value) : "";
        }

        private static string Percent(float fraction)
        {
            // Rounds to one decimal place, away from zero. Example: 0.12345 gives "+12.3%", -0.3
            // gives "-30%", and 0 gives "0%" with no sign.
            double whole = Math.Round(fraction * 100d, 1, MidpointRounding.AwayFromZero);
            return (whole > 0 ? "+" : "") + whole.ToString("0.#", CultureInfo.InvariantCulture) + "%";
        }

        private static string Number(float value)
        {
            // Rounds to at most two decimals and drops trailing zeros, so 2 reads "2" and 1.5
            // reads "1.5".
            return Math.Round(value, 2, MidpointRounding.AwayFromZero)
                .ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
