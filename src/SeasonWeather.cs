/*
 * Season weather: while seasons and the modifiers are on, the game's pick of the next environment is
 * weighted by the season's weather terms (SeasonModifiers.WeatherTerms). A forecast that picks for
 * another period sets Carrying and Carried, and the pick then uses those terms instead.
 * SeasonWeatherRules reads the "Season=name:weight|name:weight" table; SeasonRaidRules holds the raid
 * chance table's default.
 */
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using CyriBex.Core;

namespace CyriBex.World
{
    internal static class SeasonWeather
    {
        /// <summary>
        /// While true, Terms returns Carried even when it is null, and the season's own terms are
        /// not used.
        /// </summary>
        internal static bool Carrying;
        internal static Dictionary<string, float> Carried;

        internal static void Init()
        {
            var harmony = new Harmony("miteren.cyribex.world.seasonweather");
            LedgerTrack.Patch(harmony, "world season weather");
            harmony.PatchAll(typeof(Patches));
            Ledger.Add("world season weather state", delegate { Carrying = false; Carried = null; });
        }

        /// <summary>
        /// Carried terms take precedence over the season's. With seasons off and nothing carried,
        /// the result is null, which leaves the game's weights untouched.
        /// </summary>
        internal static Dictionary<string, float> Terms()
        {
            return Carrying ? Carried : Seasons.Enabled ? SeasonModifiers.WeatherTerms() : null;
        }

        private static class Patches
        {
            /// <summary>
            /// Runs before the game's pick. Each environment's weight is saved in __state and
            /// multiplied by the term for its name. Names without a term keep their weight, and a
            /// null name is looked up as empty. Example: weight 2 with term 0.5 becomes 1 during
            /// the pick, and a term of 0 gives weight 0.
            /// </summary>
            [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SelectWeightedEnvironment)), HarmonyPrefix]
            private static void Weigh(List<EnvEntry> environments, out float[] __state)
            {
                // __state stays null when nothing is weighted, which tells Restore to do nothing.
                __state = null;
                Dictionary<string, float> terms = Terms();
                if (terms == null || environments == null) return;
                __state = new float[environments.Count];
                for (int i = 0; i < environments.Count; i++)
                {
                    __state[i] = environments[i].m_weight;
                    if (terms.TryGetValue(environments[i].m_environment ?? "", out float term)) environments[i].m_weight *= term;
                }
            }

            /// <summary>
            /// As a finalizer, this runs after the pick even if the pick throws. The saved weights
            /// go back either way, so terms don't compound across calls.
            /// </summary>
            [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SelectWeightedEnvironment)), HarmonyFinalizer]
            private static void Restore(List<EnvEntry> environments, float[] __state)
            {
                if (__state == null) return;
                // Bounded by both lengths in case the list changed size during the pick.
                for (int i = 0; i < __state.Length && i < environments.Count; i++) environments[i].m_weight = __state[i];
            }
        }
    }

    public static class SeasonWeatherRules
    {
        /// <summary>
        /// Parse returns an empty table for this empty text.
        /// </summary>
        public const string DefaultTemplate = "";

        /// <summary>
        /// Reads comma-separated Season=name:weight|name:weight parts into one table per season.
        /// Example: "Winter=Snow:2|Clear:0.5, Winter=Rain:0" gives Winter {Snow 2, Clear 0.5, Rain
        /// 0]: repeated seasons merge, and a repeated name keeps the later weight. Bad parts or
        /// pairs are reported through SeasonModifierRules.Problem and skipped, while the rest is
        /// kept.
        /// </summary>
        public static Dictionary<Season, Dictionary<string, float>> Parse(string text, List<string> problems, List<string> whys = null)
        {
            var result = new Dictionary<Season, Dictionary<string, float>>();
            if (string.IsNullOrEmpty(text)) return result;
            foreach (string raw in text.Split(','))
            {
                string part = raw.Trim();
                if (part.Length == 0) continue;
                int equals = part.IndexOf('=');
                // (Season)(-1) marks "no season", both when the '=' is missing and as the fallback
                // passed to SeasonClock.Parse. The check below catches it.
                Season season = equals < 0 ? (Season)(-1) : SeasonClock.Parse(part.Substring(0, equals).Trim(), (Season)(-1));
                if ((int)season < 0)
                {
                    SeasonModifierRules.Problem(problems, whys, part, equals < 0 ? "needs Season=name:weight" : "is not a season");
                    continue;
                }
                // The season's table is created before its pairs are read, so a season whose pairs
                // all fail still gets an empty table.
                if (!result.TryGetValue(season, out var terms)) result[season] = terms = new Dictionary<string, float>();
                foreach (string word in part.Substring(equals + 1).Split('|'))
                {
                    string[] pair = word.Split(':');
                    // Weights parse with the invariant culture, so the decimal mark is a dot. A
                    // pair without exactly one colon, with an empty name, or with a negative
                    // weight is rejected.
                    if (pair.Length != 2 || pair[0].Trim().Length == 0
                        || !float.TryParse(pair[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float weight) || weight < 0f)
                    {
                        SeasonModifierRules.Problem(problems, whys, word.Trim(), "needs name:weight with a weight of zero or more");
                        continue;
                    }
                    terms[pair[0].Trim()] = weight;
                }
            }
            return result;
        }
    }

    public static class SeasonRaidRules
    {
        // Empty, so the built-in raid interval stands until a table is written.
        public const string DefaultChanceTemplate = "";
    }
}
