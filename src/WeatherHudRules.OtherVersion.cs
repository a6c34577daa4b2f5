/*
 * Pure helpers behind the weather block: whether it shows, whether a forecast or warning applies,
 * and the text, tones and glyph names of its lines. Lines composes Title, WarningTitle and
 * EffectLines into HudSideLine entries. Title and WarningTitle share Clock for countdowns, and the
 * effect text formats its figures through Percent and Number in the invariant culture. Visible
 * text goes through T with a key and an English fallback template.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CyriBex.Core;
using static CyriBex.Core.Lang;

namespace CyriBex.World
{
    public static class WeatherHudRules
    {
        /// <summary>
        /// Names compare case-insensitively after ForecastName folds "Clear Skies" into the
        /// translated clear label, so a next weather matching current or warned under that folding
        /// is hidden.
        /// </summary>
        public static bool ForecastShown(string current, string next, string warned) =>
            !string.IsNullOrEmpty(next) && !SameWeather(next, current) && !SameWeather(next, warned);

        static bool SameWeather(string a, string b) =>
            string.Equals(ForecastName(a), ForecastName(b), StringComparison.OrdinalIgnoreCase);

        static string ForecastName(string name) =>
            string.Equals(name, "Clear Skies", StringComparison.OrdinalIgnoreCase) ? T("world.clear", "Clear") : name;

        /// <summary>
        /// Severe wins over Benign; a def that is neither gets the neutral tone.
        /// </summary>
        public static HudEffectTone Tone(WeatherDef def) =>
            def.IsSevere ? HudEffectTone.Severe : def.Benign ? HudEffectTone.Good : HudEffectTone.Neutral;

        /// <summary>
        /// All four gates must hold, plus at least one of active content or a warning or forecast.
        /// </summary>
        public static bool Shows(bool weather, bool hud, bool minimapText, bool inWorld, bool active, bool warned) =>
            weather && hud && minimapText && inWorld && (active || warned);

        /// <summary>Whether the warned weather is the one shown in this biome.</summary>
        public static bool WarningShown(string warnId, int biome) =>
            !string.IsNullOrEmpty(warnId) &&
            string.Equals(WeatherRules.ShownId(warnId, biome), warnId, StringComparison.OrdinalIgnoreCase);

        /// <summary>0:00 / 0:09 / 3:40 / 1:03:20 — whole minutes to the hour, then H:MM:SS.</summary>
        public static string Clock(double seconds)
        {
            // A non-finite, zero or negative time reads 0:00.
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds <= 0.0) return "0:00";
            // Rounding up keeps a fraction of a second from showing as zero: 219.5 becomes 220,
            // giving m=3 and sec=40, so "3:40"; 3599.2 becomes 3600, giving "1:00:00".
            var s = (long)Math.Ceiling(seconds);
            var h = s / 3600;
            var m = s / 60 % 60;
            var sec = s % 60;
            return h > 0
                ? h.ToString(CultureInfo.InvariantCulture) + ":" +
                    m.ToString("00", CultureInfo.InvariantCulture) + ":" +
                    sec.ToString("00", CultureInfo.InvariantCulture)
                : m.ToString(CultureInfo.InvariantCulture) + ":" +
                    sec.ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>"Clear · 0:09"; the clock is dropped for indefinite weather.</summary>
        public static string Title(string name, double secondsLeft)
        {
            var title = name ?? "";
            // Infinite time, used for indefinite weather, and zero both leave the bare name.
            return double.IsNaN(secondsLeft) || double.IsInfinity(secondsLeft) || secondsLeft <= 0.0
                ? title
                : title + " · " + Clock(secondsLeft);
        }

        /// <summary>WARNING block: the incoming weather’s name and remaining time.</summary>
        public static string WarningTitle(string name, double secondsLeft) =>
            T("world.weather_in", "{0} in {1}", name ?? "", Clock(secondsLeft));

        /// <summary>Non-default fields only, each read as a change.</summary>
        public static List<string> EffectLines(WeatherDef def)
        {
            var lines = new List<string>();
            // Additive fields such as MoveSpeed, StaminaRegen and EitrRegen print their own
            // fraction, while multipliers print their offset from 1, e.g. SailMult 0.8 gives -0.2,
            // which prints as "-20%".
            if (def.MoveSpeed != 0f) lines.Add(T("world.fx_move_speed", "Move speed {0}", Percent(def.MoveSpeed)));
            if (def.SailMult != 1f) lines.Add(T("world.fx_sail_speed", "Sail force {0}", Percent(def.SailMult - 1f)));
            if (def.RunStaminaMult != 1f) lines.Add(T("world.fx_run_stamina", "Run stamina {0}", Percent(def.RunStaminaMult - 1f)));
            if (def.StaminaRegen != 0f) lines.Add(T("world.fx_stamina_regen", "Stamina regen {0}", Percent(def.StaminaRegen)));
            // Cold and FishBite keep a ×factor form, e.g. ColdMult 1.5 prints "Cold ×1.5".
            if (def.ColdMult != 1f) lines.Add(T("world.fx_cold", "Cold ×{0}", Number(def.ColdMult)));
            // A damage line needs a positive amount, a positive interval and a kind other than
            // None; an unlisted kind still gets a line, with an empty name.
            if (def.Damage > 0f && def.DamageEvery > 0f && def.DamageKind != WeatherDamage.None)
                lines.Add(T("world.fx_damage_every", "{0} {1} every {2} s",
                    Number(def.Damage), DamageName(def.DamageKind), Number(def.DamageEvery)));
            // A SightMeters value from just above 0 up to 20 reads as thick fog, any larger value
            // as plain fog, and 0 adds no fog line.
            if (def.SightMeters > 0f) lines.Add(def.SightMeters <= 20f
                ? T("world.fx_thick_fog", "Thick fog")
                : T("world.fx_fog", "Fog"));
            if (def.NoiseMult != 1f) lines.Add(T("world.fx_noise", "Noise {0}", Percent(def.NoiseMult - 1f)));
            if (def.GrowthMult != 1f) lines.Add(T("world.fx_crop_growth", "Crop growth {0}", Percent(def.GrowthMult - 1f)));
            if (def.RestedMult != 1f) lines.Add(T("world.fx_rested_time", "Rested time {0}", Percent(def.RestedMult - 1f)));
            if (def.EitrRegen != 0f) lines.Add(T("world.fx_eitr_regen", "Eitr regen {0}", Percent(def.EitrRegen)));
            if (def.FishBite != 1f) lines.Add(T("world.fx_fish_bite", "Fish bite ×{0}", Number(def.FishBite)));
            // A plus sign is added only for a positive bonus, since a negative one already carries
            // its minus.
            if (def.ForageBonus != 0)
                lines.Add(T("world.fx_pickables", "Pickables {0}", (def.ForageBonus > 0 ? "+" : "") +
                    def.ForageBonus.ToString(CultureInfo.InvariantCulture)));
            return lines;
        }

        public static string DamageName(WeatherDamage kind)
        {
            switch (kind)
            {
                case WeatherDamage.Blunt: return T("world.damage_blunt", "blunt");
                case WeatherDamage.Fire: return T("world.damage_fire", "fire");
                case WeatherDamage.Frost: return T("world.damage_frost", "frost");
                case WeatherDamage.Lightning: return T("world.damage_lightning", "lightning");
                case WeatherDamage.Poison: return T("world.damage_poison", "poison");
                default: return "";
            }
        }

        /// <summary>
        /// Each listed id maps to one of five glyph names; any other id, including null, falls
        /// through to "cloud".
        /// </summary>
        public static string Glyph(WeatherDef def)
        {
            switch (def.Id)
            {
                case "W1":
                case "W15":
                case "W16":
                case "W30":
                case "W33": return "sun";
                case "W2":
                case "W26":
                case "W10":
                case "W28":
                case "W29": return "wind";
                case "W3":
                case "W8":
                case "W17":
                case "W21":
                case "W22": return "storm";
                case "W4":
                case "W9":
                case "W31":
                case "W14":
                case "W34": return "fog";
                case "W5":
                case "W20":
                case "W13":
                case "W11":
                case "W12":
                case "W32": return "snow";
                case "W6":
                case "W19":
                case "W27":
                case "W24": return "rain";
                default: return "cloud";
            }
        }

        /// <summary>Block content: the active weather with its effects, then the warning.</summary>
        public static List<HudSideLine> Lines(
            WeatherDef? active, string activeName, double activeLeft,
            WeatherDef? warned, string warnName, double warnLeft)
        {
            // Title lines are bold and toned, while effect lines are plain with normal tone.
            var lines = new List<HudSideLine>();
            if (active != null)
            {
                lines.Add(new HudSideLine(Title(activeName, activeLeft), Tone(active.Value), true));
                foreach (var effect in EffectLines(active.Value))
                    lines.Add(new HudSideLine(effect, HudEffectTone.Normal, false));
            }

            if (warned != null)
            {
                lines.Add(new HudSideLine(WarningTitle(warnName, warnLeft), HudEffectTone.Severe, true));
                // Effects of the warned weather are listed only when nothing is active, so the
                // block never carries two effect sets.
                if (active == null)
                    foreach (var effect in EffectLines(warned.Value))
                        lines.Add(new HudSideLine(effect, HudEffectTone.Normal, false));
            }
            return lines;
        }

        /// <summary>Glyph of the active weather, else of the warned one.</summary>
        public static string BlockGlyph(WeatherDef? active, WeatherDef? warned) =>
            active != null ? Glyph(active.Value) : warned != null ? Glyph(warned.Value) : "";

        static string Percent(float fraction)
        {
            // Rounds to one decimal place of a percent, away from zero: 0.1234 gives 12.34, then
            // 12.3, printed as "+12.3%". Zero prints "0%" with no sign.
            var percent = Math.Round(fraction * 100.0, 1, MidpointRounding.AwayFromZero);
            return (percent > 0 ? "+" : "") + percent.ToString("0.#", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Two decimals, trailing zeros dropped: 1.005 rounds to "1.01", 2.0 prints "2".
        /// </summary>
        static string Number(float value) => Math.Round(value, 2, MidpointRounding.AwayFromZero)
            .ToString("0.##", CultureInfo.InvariantCulture);
    }
}
