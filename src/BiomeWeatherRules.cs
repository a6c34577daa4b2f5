/*
 * Packs and unpacks per-biome weather states as text of the form v2;key=state;key=state, where
 * keys are the nine known biome numbers in ascending order. Unpacking is strict: any malformed,
 * unknown, duplicate, over-long or non-round-tripping entry rejects the whole text. Each weather
 * id in a state must also be one the catalog allows for that biome. The save variant also accepts
 * the retired leaf storm id for biome 8 and turns it into a clear sky before the biome check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyriBex.World
{
    /// <summary>
    /// Weather as an independent state machine per biome kind.
    /// </summary>
    public static class BiomeWeatherRules
    {
        /// <summary>
        /// Longest accepted packed text; keys are Heightmap.Biome values.
        /// </summary>
        public const int MaxPackedLength = 2048;
        /// <summary>
        /// Saves briefly recorded the leaf storm as a state. It never
        /// rematerializes; such saved data ends before apply.
        /// </summary>
        const string LeafStorm = "W40";

        /// <summary>
        /// Pack and unpack accept only these keys, and their count also caps the number of entries.
        /// </summary>
        public static readonly int[] Biomes =
        {
            1, 2, 4, 8, 16, 32, 64, 256, 512
        };

        public static bool KnownBiome(int biome)
        {
            return Array.IndexOf(Biomes, biome) >= 0;
        }

        public static void Collect(HashSet<int> biomes, int biome)
        {
            if (biomes != null && KnownBiome(biome)) biomes.Add(biome);
        }

        /// <summary>The key namespace is ours; a weather catalog id may
        /// appear in the ordinary ZDO save and must never look like one.</summary>
        public static bool IsWeatherKey(string name)
        {
            // Matches exactly MWWeather, or MWWeather followed by a space, ignoring case;
            // MWWeatherX does not match.
            return name != null
                && (string.Equals(name, "MWWeather", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("MWWeather ",
                        StringComparison.OrdinalIgnoreCase));
        }

        public static WeatherRules.State At(
            IDictionary<int, WeatherRules.State> states, int biome)
        {
            WeatherRules.State state;
            // A null map or a missing biome yields the default state.
            return states != null && states.TryGetValue(biome, out state)
                ? state : default(WeatherRules.State);
        }

        public static string Pack(
            IDictionary<int, WeatherRules.State> states)
        {
            // Entries are sorted by key so equal maps pack to equal text; for example, entries for
            // 8 and 1 come out as v2;1=…;8=…. An empty map gives just v2;, which TryUnpack reads
            // back as empty.
            return "v2;" + string.Join(";",
                (from p in states orderby p.Key select
                    p.Key.ToString(CultureInfo.InvariantCulture) + "="
                    + WeatherRules.Pack(p.Value)).ToArray());
        }

        public static bool TryUnpack(string raw,
            out Dictionary<int, WeatherRules.State> states)
        {
            return TryUnpack(raw, false, out states);
        }

        /// <summary>Old saves may hold the leaf storm id, which is no longer
        /// in the catalog. It is accepted for biome 8 only and is never
        /// rematerialized.</summary>
        public static bool TryUnpackSave(string raw,
            out Dictionary<int, WeatherRules.State> states)
        {
            return TryUnpack(raw, true, out states);
        }

        static bool TryUnpack(string raw, bool fromSave,
            out Dictionary<int, WeatherRules.State> states)
        {
            states = new Dictionary<int, WeatherRules.State>();
            // Null or empty text means no stored states, and it succeeds.
            if (string.IsNullOrEmpty(raw)) return true;
            if (raw.Length > MaxPackedLength
                || !raw.StartsWith("v2;", StringComparison.OrdinalIgnoreCase))
                return false;
            // Exactly v2; is an empty map.
            if (raw.Length == 3) return true;
            var entries = raw.Substring(3).Split(';');
            if (entries.Length > Biomes.Length) return false;
            foreach (var e in entries)
            {
                int eq = e.IndexOf('=');
                int biome;
                // NumberStyles.None rejects signs and spaces, so only plain digits parse: 8=…
                // parses, but +8=… fails.
                if (eq <= 0 ||
                    !int.TryParse(e.Substring(0, eq),
                        NumberStyles.None,
                        CultureInfo.InvariantCulture, out biome)
                    || !KnownBiome(biome) || states.ContainsKey(biome))
                    return false;
                string value = e.Substring(eq + 1);
                bool oldSave = fromSave && biome == 8;
                var s = WeatherRules.Unpack(
                    value, oldSave ? KnownSavedId
                    : WeatherRules.KnownId);
                // The catalog codec is intentionally forgiving; this
                // rejects out-of-range or precision-changing text rather
                // than silently clamping or rounding it.
                if (!string.Equals(WeatherRules.Pack(s), value,
                    StringComparison.OrdinalIgnoreCase)) return false;
                // Runs before Allows, so the leaf storm, which is not in the catalog, is gone by
                // the time the ids are checked.
                if (oldSave) EndLeafStorm(ref s);
                if (!Allows(s.Id, biome) || !Allows(s.WarnId, biome)
                    || !Allows(s.NextId, biome)) return false;
                states.Add(biome, s);
            }
            return true;
        }

        static bool IsLeafStorm(string id)
        {
            return string.Equals(id, LeafStorm,
                StringComparison.OrdinalIgnoreCase);
        }

        static bool KnownSavedId(string id)
        {
            return IsLeafStorm(id) || WeatherRules.KnownId(id);
        }

        /// <summary>Turn a saved leaf storm into a clear sky.</summary>
        static void EndLeafStorm(ref WeatherRules.State state)
        {
            if (IsLeafStorm(state.Id))
            {
                state.Id = null;
                state.EndsAt = 0;
                state.Shift = 0;
                if (string.IsNullOrEmpty(state.NextId)) state.NextAt = 0;
            }
            if (IsLeafStorm(state.NextId))
            {
                state.NextId = null;
                state.NextAt = 0;
            }
            if (IsLeafStorm(state.WarnId))
            {
                state.WarnId = null;
                state.WarnAt = 0;
            }
        }

        static bool Allows(string id, int biome)
        {
            if (string.IsNullOrEmpty(id)) return true;
            var d = WeatherCatalog.Find(id);
            return d.HasValue && d.Value.AllowsBiome(biome);
        }
    }
}
