/*
 * Describes how each weather event is rendered by building it from the game's own named
 * environments. A Recipe lists native source environments in preference order, plus fog, a tint
 * with its mix, light, wind, aurora, wetness and extra effect objects cloned from other natives. A
 * caller looks up a recipe with TryGet and takes the first available native with PickSource. Wind,
 * AuroraLevels, CombineState, ParseAdd and the color helpers then turn the source's values and the
 * recipe into the values for an environment named Prefix plus the event id. Decide chooses whether
 * to keep the queued environment, cancel it or queue a new one.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.World
{
    /// <summary>
    /// What an event looks like — pure data and decisions: the game's own environment names and
    /// the recipes built on them.
    /// </summary>
    public static class WeatherVisualRules
    {
        /// <summary>Every name we add, so our own can be told from Valheim's.</summary>
        public const string Prefix = "CyriBex_";

        /// <summary>The game's environment names; lookups are by name, never by index.</summary>
        public static readonly string[] Native = new[]
        {
            "Clear", "Twilight_Clear", "Misty", "DeepForest Mist", "Darklands_dark",
            "LightRain", "Rain", "SwampRain", "ThunderStorm", "Snow", "SnowStorm",
            "Twilight_Snow", "Twilight_SnowStorm", "Mistlands_clear", "Mistlands_thunder",
            "Ashlands_ashrain", "Ashlands_misty", "Ashlands_storm"
        };

        /// <summary>The vanilla base rotation.</summary>
        public static readonly string[] Baseline = new[]
        {
            "Clear", "Misty", "LightRain", "ThunderStorm", "Snow", "SnowStorm"
        };

        /// <summary>
        /// One immutable description per event, always built through R so that unset fields get
        /// their neutral defaults.
        /// </summary>
        public readonly struct Recipe
        {
            public readonly string Id;
            public readonly string[] Sources;   // natives, in preference order
            /// <summary>
            /// Every entry in All with Tint -1 also has Mix 0, so keeping the source color goes
            /// with no tint blend.
            /// </summary>
            public readonly float Fog;
            public readonly int Tint;            // 0xRRGGBB, -1 = keep the source's own color
            public readonly float Mix;
            public readonly float Light;
            /// <summary>
            /// Wind clamps any non-negative WindMin or WindMax into [0, 1].
            /// </summary>
            public readonly float WindMin;       // -1 = keep the source range
            public readonly float WindMax;
            public readonly string[] Adds;       // cloned from other natives
            /// <summary>
            /// AuroraLevels caps this value at 1.
            /// </summary>
            public readonly float Aurora;        // 0 = off
            public readonly bool Wet;

            public Recipe(string id, string[] sources, float fog, int tint, float mix, float light,
                          float windMin, float windMax, string[] adds, float aurora, bool wet = false)
            {
                Id = id;
                Sources = sources;
                Fog = fog;
                Tint = tint;
                Mix = mix;
                Light = light;
                WindMin = windMin;
                WindMax = windMax;
                // A null list becomes an empty array, so Adds can be iterated without a null
                // check.
                Adds = adds ?? new string[0];
                Aurora = aurora;
                Wet = wet;
            }

            /// <summary>
            /// For example, W3 gives "CyriBex_W3", which IsOurs recognizes by its prefix.
            /// </summary>
            public string EnvName => Prefix + Id;
        }

        /// <summary>
        /// Flags of an environment, combined for our environments by CombineState.
        /// </summary>
        public readonly struct EnvironmentState
        {
            public readonly bool Wet;
            public readonly bool Cold;
            public readonly bool ColdAtNight;
            public readonly bool Freezing;
            public readonly bool FreezingAtNight;
            public readonly bool AlwaysDark;

            public EnvironmentState(bool wet, bool cold, bool coldAtNight, bool freezing, bool freezingAtNight, bool alwaysDark)
            {
                Wet = wet;
                Cold = cold;
                ColdAtNight = coldAtNight;
                Freezing = freezing;
                FreezingAtNight = freezingAtNight;
                AlwaysDark = alwaysDark;
            }
        }

        /// <summary>
        /// The defaults are neutral: no fog, tint -1 to keep the source color, no mix, light 1,
        /// wind -1 to keep the source range, no adds, aurora off and dry.
        /// </summary>
        static Recipe R(string id, string[] sources, float fog = 0f, int tint = -1, float mix = 0f, float light = 1f,
                        float windMin = -1f, float windMax = -1f, string[] adds = null, float aurora = 0f, bool wet = false) =>
            new Recipe(id, sources, fog, tint, mix, light, windMin, windMax, adds, aurora, wet);

        /// <summary>
        /// Shorthand that returns its arguments as an array, keeping the All table compact.
        /// </summary>
        static string[] S(params string[] names) => names;

        /// <summary>
        /// Flags of one of our environments: wetness from the recipe or the biome, cold from the
        /// donor or the biome, and the donor's freezing only for the snowy events.
        /// </summary>
        public static EnvironmentState CombineState(Recipe recipe, EnvironmentState donor, EnvironmentState biome)
        {
            // Only these ids take over the donor's freezing flags. W3, despite its SnowStorm add,
            // does not, so a freezing donor makes W36 freezing but leaves W3 unfrozen unless the
            // biome freezes.
            bool snowy = recipe.Id == "W5" || recipe.Id == "W11" || recipe.Id == "W12" || recipe.Id == "W13" ||
                         recipe.Id == "W14" || recipe.Id == "W20" || recipe.Id == "W36";
            // Wetness comes from the recipe or the biome and never from the donor, and darkness
            // comes from the biome alone.
            return new EnvironmentState(
                recipe.Wet || biome.Wet,
                donor.Cold || biome.Cold,
                donor.ColdAtNight || biome.ColdAtNight,
                biome.Freezing || (snowy && donor.Freezing),
                biome.FreezingAtNight || (snowy && donor.FreezingAtNight),
                biome.AlwaysDark);
        }

        /// <summary>One recipe per event.</summary>
        public static readonly Recipe[] All = new[]
        {
            R("W1", S("Clear"), 0.005f, 0xFFE0A0, 0.32f, 1.08f, 0.05f, 0.10f, S("Ashlands_misty/vfx_Ashlands_HeatDistortion"), 0f),
            R("W2", S("Misty", "Clear"), 0.060f, 0x9C7A4E, 0.80f, 0.70f, 1f, 1f, null, 0f),
            R("W3", S("Rain", "LightRain"), 0.035f, 0xB4C8DC, 0.50f, 0.70f, 1f, 1f, S("SnowStorm/SnowStorm"), 0f, true),
            R("W4", S("Misty"), 0.120f, 0x9AA3A8, 0.50f, 1f, -1f, -1f, null, 0f),
            R("W5", S("SnowStorm", "Twilight_SnowStorm"), 0.180f, 0x88A8D8, 0.65f, 0.55f, 1f, 1f, S("Snow/Snow"), 0f),
            R("W6", S("Rain", "LightRain"), 0.040f, 0x6F7F86, 0.30f, 0.70f, -1f, -1f, null, 0f, true),
            R("W7", S("Twilight_Clear", "Clear"), 0.0035f, -1, 0f, 1f, -1f, -1f, null, 1f),
            R("W8", S("Ashlands_storm", "Ashlands_ashrain", "ThunderStorm"), 0.050f, 0xC0502A, 0.40f, 1f, 1f, 1f, null, 0f),
            R("W9", S("Misty", "DeepForest Mist"), 0.050f, 0x8FAE6A, 0.60f, 1f, -1f, -1f, null, 0f),
            R("W10", S("Clear"), 0.020f, 0x8496A8, 0.50f, 0.80f, 1f, 1f, S("Rain/OceanMist"), 0f),
            R("W11", S("Twilight_Snow", "Snow"), 0.030f, -1, 0f, 1f, -1f, -1f, null, 0f),
            R("W12", S("Twilight_SnowStorm", "SnowStorm"), 0.120f, 0xA8C4E0, 0.50f, 1f, 1f, 1f, null, 0f),
            R("W13", S("Twilight_Snow", "Snow"), 0.025f, 0xB0BCCC, 0.20f, 1f, -1f, -1f, null, 0f),
            R("W14", S("Twilight_Snow", "Snow"), 0.160f, 0x6AA8F0, 0.85f, 0.80f, -1f, -1f, S("Misty/Mist"), 0f),
            R("W15", S("Twilight_Clear", "Clear"), 0f, 0xE6F2FF, 0.25f, 1.20f, -1f, -1f, null, 0f),
            R("W16", S("Misty", "Clear"), 0.020f, 0xDDE8D8, 0.30f, 1f, -1f, -1f, null, 0f),
            R("W17", S("ThunderStorm"), 0.040f, -1, 0f, 0.75f, 1f, 1f, null, 0f, true),
            R("W18", S("Darklands_dark", "DeepForest Mist", "Misty"), 0.140f, 0x3E4A3A, 0.50f, 0.55f, -1f, -1f, null, 0f),
            R("W19", S("SwampRain", "Rain", "LightRain"), 0.060f, 0x5A8A1E, 0.80f, 0.55f, -1f, -1f, S("Rain/Rain"), 0f, true),
            R("W20", S("LightRain", "Snow"), 0.045f, 0x8FB0D0, 0.60f, 0.80f, -1f, -1f, S("Snow/Snow"), 0f),
            R("W21", S("Ashlands_misty", "Misty"), 0.040f, 0xD98A3D, 0.55f, 0.90f, -1f, -1f, null, 0f),
            R("W22", S("Mistlands_thunder", "ThunderStorm"), 0.060f, 0x8A7FB8, 0.40f, 1f, 1f, 1f, null, 0f),
            R("W23", S("Ashlands_ashrain", "Misty"), 0.050f, 0x7A746E, 0.45f, 1f, -1f, -1f, null, 0f),
            R("W24", S("Ashlands_storm", "Ashlands_ashrain", "ThunderStorm"), 0.050f, 0xC8A040, 0.50f, 1f, 1f, 1f, S("Ashlands_ashrain/Ashlands_AshRain"), 0f),
            R("W25", S("Clear"), 0.012f, 0xE4ECF0, 0.55f, 1.10f, 0f, 0f, null, 0f),
            R("W26", S("ThunderStorm"), 0f, 0x50606A, 0.35f, 0.70f, 1f, 1f, null, 0f, true),
            R("W27", S("LightRain"), 0.035f, 0xB4C0C8, 0.60f, 0.85f, -1f, -1f, null, 0f),
            R("W28", S("Clear"), 0.004f, 0x8FE0D8, 0.50f, 1.30f, 0.75f, 0.90f, null, 0f),
            R("W29", S("Clear"), 0.0015f, 0xC8E0FF, 0.45f, 1.25f, 0.70f, 0.90f, S("Rain/OceanMist"), 0f),
            R("W30", S("Clear"), 0.001f, 0xFFE0A8, 0.35f, 1.35f, -1f, -1f, null, 0f),
            R("W31", S("DeepForest Mist", "Misty"), 0.045f, 0xC0C048, 0.75f, 1.05f, -1f, -1f, S("Misty/Mist"), 0f),
            R("W32", S("Twilight_Clear", "Clear"), 0f, -1, 0f, 1f, 0f, 0.10f, null, 0f),
            R("W33", S("Clear"), 0.001f, 0xFFD8A0, 0.25f, 1.15f, 0.75f, 0.90f, null, 0f),
            R("W34", S("Mistlands_clear", "Misty"), 0.040f, 0x7FA8E0, 0.45f, 1f, -1f, -1f, null, 0f),
            R("W35", S("Misty", "DeepForest Mist"), 0.080f, 0x6E8A3A, 0.70f, 0.70f, -1f, -1f, null, 0f),
            R("W36", S("Twilight_SnowStorm", "SnowStorm"), 0.080f, 0xC6DCEC, 0.50f, 1f, 1f, 1f, null, 0f),
            R("W37", S("Ashlands_storm", "Ashlands_ashrain", "ThunderStorm"), 0.050f, 0xB04020, 0.45f, 1f, 1f, 1f, null, 0f),
            R("W38", S("ThunderStorm", "Rain"), 0.050f, 0x5A6670, 0.35f, 1f, 1f, 1f, null, 0f),
            R("W39", S("SwampRain", "Rain", "LightRain"), 0.050f, 0x6A3A3A, 0.35f, 1f, -1f, -1f, null, 0f),
            R("W40", S("Clear"), 0.015f, 0xC89A50, 0.25f, 1f, 1f, 1f, null, 0f),
            R("W41", S("Clear"), 0.008f, 0xF0D8A0, 0.35f, 1.20f, -1f, -1f, null, 0f),
            R("W42", S("Misty"), 0.100f, 0xA8B8C0, 0.55f, 1f, -1f, -1f, null, 0f),
            R("W43", S("Clear"), 0f, 0xE0A050, 0.30f, 1.10f, -1f, -1f, null, 0f),
            R("W44", S("Twilight_Clear", "Clear"), 0f, 0xF0A0B0, 0.35f, 1f, -1f, -1f, null, 0f),
            R("W45", S("Twilight_Clear", "Clear"), 0f, -1, 0f, 0.90f, -1f, -1f, null, 0f),
            R("W46", S("Misty", "Clear"), 0.030f, 0xE8D870, 0.50f, 1f, -1f, -1f, null, 0f)
        };

        /// <summary>
        /// A linear, case-insensitive scan that returns the first match. On a miss, recipe is the
        /// default struct, whose Sources and Adds are null.
        /// </summary>
        public static bool TryGet(string id, out Recipe recipe)
        {
            if (!string.IsNullOrEmpty(id))
                for (int i = 0; i < All.Length; i++)
                    if (string.Equals(All[i].Id, id, StringComparison.OrdinalIgnoreCase)) { recipe = All[i]; return true; }
            recipe = default;
            return false;
        }

        /// <summary>
        /// The prefix test is ordinal and case-sensitive.
        /// </summary>
        public static bool IsOurs(string envName) => envName != null && envName.StartsWith(Prefix, StringComparison.Ordinal);

        /// <summary>
        /// An exact, case-sensitive match against Native, since string equality is ordinal.
        /// </summary>
        public static bool IsNative(string name) => Array.IndexOf(Native, name) >= 0;

        /// <summary>First named source the caller confirms exists; never positional.</summary>
        public static string PickSource(Recipe recipe, Func<string, bool> has)
        {
            // Names missing from Native are skipped without calling has. For W8, Ashlands_storm is
            // tried first, then Ashlands_ashrain, then ThunderStorm, and the result is null if
            // none is confirmed.
            if (recipe.Sources == null) return null;
            foreach (var candidate in recipe.Sources)
                if (IsNative(candidate) && has(candidate)) return candidate;
            return null;
        }

        /// <summary>
        /// The possible outcomes of Decide.
        /// </summary>
        public enum Step { Keep, CancelNext, Queue }

        /// <summary>Whether to keep things as they are, cancel the queued event, or queue a new one.</summary>
        public static Step Decide(bool hasNext, bool nextIsLook, bool currentIsLook, bool currentNamedLook)
        {
            // The rules are checked in order. A queued look keeps things as they are, as does no
            // queue while the current one is named a look. A queue while the current is a look is
            // cancelled. In every other case, for example nothing queued and no named look, a new
            // one is queued.
            if (nextIsLook) return Step.Keep;
            if (!hasNext && currentNamedLook) return Step.Keep;
            if (hasNext && currentIsLook) return Step.CancelNext;
            return Step.Queue;
        }

        /// <summary>
        /// Each helper extracts one byte of a 0xRRGGBB value as a 0..1 float; for 0x336699, R01
        /// gives 0x33 = 51, and 51 / 255 = 0.2.
        /// </summary>
        public static float R01(int rgb) => ((rgb >> 16) & 0xFF) / 255f;
        public static float G01(int rgb) => ((rgb >> 8) & 0xFF) / 255f;
        public static float B01(int rgb) => (rgb & 0xFF) / 255f;

        /// <summary>"Env/Object" deco clones, e.g. "Snow/Snow" or "Ashlands_ashrain/Ashlands_AshRain".</summary>
        public static bool ParseAdd(string add, out string env, out string obj)
        {
            env = obj = null;
            if (string.IsNullOrEmpty(add)) return false;
            int cut = add.IndexOf('/');
            // Rejects a missing slash, a leading or trailing slash and a second slash. "Snow/Snow"
            // gives env Snow and obj Snow; "Foo/Bar" fills both outs but returns false because Foo
            // is not native.
            if (cut <= 0 || cut == add.Length - 1 || add.IndexOf('/', cut + 1) >= 0) return false;
            env = add.Substring(0, cut);
            obj = add.Substring(cut + 1);
            return IsNative(env);
        }

        /// <summary>Raises the aurora to the recipe's floor when the source shows one at night.</summary>
        public static void AuroraLevels(Recipe recipe, float srcNight, float srcMorning, float srcEvening,
                                        out float night, out float morning, out float evening)
        {
            night = srcNight;
            morning = srcMorning;
            evening = srcEvening;
            // The aurora is raised only when the recipe has one and the source already shows one
            // at night. With Aurora 1 and source levels 0.3, 0 and 0.1, the result is night 1,
            // morning 0.4 and evening 0.5.
            if (recipe.Aurora <= 0f || srcNight <= 0f) return;
            float floor = Math.Min(1f, recipe.Aurora);
            night = Math.Max(srcNight, floor);
            morning = Math.Max(srcMorning, floor * 0.4f);
            evening = Math.Max(srcEvening, floor * 0.5f);
        }

        public static void Wind(Recipe recipe, float srcMin, float srcMax, out float min, out float max)
        {
            // A negative recipe value keeps the source value. W1 gives min 0.05 and max 0.10, and
            // W32 gives min 0 with max 0.10.
            min = recipe.WindMin < 0f ? srcMin : Math.Max(0f, Math.Min(1f, recipe.WindMin));
            max = recipe.WindMax < 0f ? srcMax : Math.Max(0f, Math.Min(1f, recipe.WindMax));
            // Raising max to min keeps the range ordered when a recipe value and a kept source
            // value cross.
            if (max < min) max = min;
        }
    }
}
