/*
 * Packs per-biome weather states into the text form "v2;biome=state;..." and parses that form
 * strictly. Pack orders rows by biome id, so equal dictionaries give equal strings. TryUnpack
 * accepts a row only if its biome is known and not repeated, its state packs back to the same
 * text, and every weather id in it allows that biome.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyriBex.World
{
    public static class BiomeWeatherRules
    {
        public const int MaxPackedLength = 2048;
        /// <summary>
        /// The only biome ids that Collect keeps and TryUnpack accepts.
        /// </summary>
        public static readonly int[] Biomes = { 1, 2, 4, 8, 16, 32, 64, 256, 512 };

        public static bool KnownBiome(int biome) { return Array.IndexOf(Biomes, biome) >= 0; }
        public static void Collect(HashSet<int> biomes, int biome)
        { if (biomes != null && KnownBiome(biome)) biomes.Add(biome); }
        public static bool IsWeatherKey(string name)
        {
            // Matches "MWWeather" exactly, or followed by a space and more text, ignoring case.
            return name != null && (string.Equals(name, "MWWeather", StringComparison.OrdinalIgnoreCase) ||
                                    name.StartsWith("MWWeather ", StringComparison.OrdinalIgnoreCase));
        }
        public static WeatherRules.State At(IDictionary<int, WeatherRules.State> states, int biome)
        {
            WeatherRules.State state;
            // A missing biome or a null dictionary gives the default state.
            return states != null && states.TryGetValue(biome, out state) ? state : default(WeatherRules.State);
        }

        public static string Pack(IDictionary<int, WeatherRules.State> states)
        {
            return "v2;" + string.Join(";", states.OrderBy(p => p.Key).Select(p =>
                p.Key.ToString(CultureInfo.InvariantCulture) + "=" + WeatherRules.Pack(p.Value)));
        }

        public static bool TryUnpack(string raw, out Dictionary<int, WeatherRules.State> states)
        {
            states = new Dictionary<int, WeatherRules.State>();
            // Null or empty text is a valid empty result.
            if (string.IsNullOrEmpty(raw)) return true;
            // Text longer than 2048 characters, or without the "v2;" prefix (any case), is
            // rejected.
            if (raw.Length > MaxPackedLength || !raw.StartsWith("v2;", StringComparison.OrdinalIgnoreCase)) return false;
            // The bare prefix "v2;" parses as no rows.
            if (raw.Length == 3) return true;
            string[] rows = raw.Substring(3).Split(new[] { ';' });
            // More rows than known biomes must contain an unknown or repeated biome, so this is
            // rejected early.
            if (rows.Length > Biomes.Length) return false;
            foreach (string row in rows)
            {
                int separator = row.IndexOf('=');
                int biome;
                // NumberStyles.None rejects signs, spaces and separators in the biome id, and a
                // row without text before '=' is rejected.
                if (separator <= 0 || !int.TryParse(row.Substring(0, separator),
                    NumberStyles.None, CultureInfo.InvariantCulture, out biome) || !KnownBiome(biome) ||
                    states.ContainsKey(biome)) return false;
                string wire = row.Substring(separator + 1);
                var state = WeatherRules.Unpack(wire, WeatherRules.KnownId);
                // The state must pack back to the same wire text, ignoring case, so anything
                // non-canonical is rejected. A false return can leave earlier rows already in
                // states.
                if (!string.Equals(WeatherRules.Pack(state), wire, StringComparison.OrdinalIgnoreCase))
                    return false;
                // The current, warning and next ids must each be empty or a catalog weather that
                // allows this biome.
                if (!Allows(state.Id, biome) || !Allows(state.WarnId, biome) || !Allows(state.NextId, biome))
                    return false;
                states.Add(biome, state);
            }
            return true;
        }

        static bool Allows(string id, int biome)
        {
            // An empty id means no weather in that slot and always passes.
            if (string.IsNullOrEmpty(id)) return true;
            WeatherDef? weather = WeatherCatalog.Find(id);
            return weather.HasValue && weather.Value.AllowsBiome(biome);
        }
    }
}
