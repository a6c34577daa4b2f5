/*
 * Recognises weather, season and raid profile globals by name and strips them from a key-to-value
 * map.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.World
{
    /// <summary>
    /// Profile globals the game keeps only for its current process.
    /// </summary>
    public static class WorldProfileKeyRules
    {
        public static bool Transient(string key)
        {
            // Exact weather globals, suffixed sibling keys, and raid state that
            // PlayerProfile.SavePlayerData otherwise persists explicitly.
            return Named(key, "MWWeather") || Named(key, "MWWeatherClock")
                || Named(key, "MWRaidDuration") || Named(key, "MWRaidEliteUsed")
                || Named(key, "MWSeason");
        }

        /// <summary>
        /// Matches the name exactly or followed by a space, ignoring case. "mwweather 2" matches
        /// MWWeather, "MWWeatherClock" matches only its own entry, and "MWWeatherX" matches
        /// neither.
        /// </summary>
        static bool Named(string key, string name)
        {
            return key != null && (string.Equals(key, name, System.StringComparison.OrdinalIgnoreCase)
                || key.StartsWith(name + " ", System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Keys are collected first and removed afterwards, because removing while enumerating a
        /// dictionary's keys invalidates the enumeration. The list is allocated only when a key
        /// matches, and a null map is ignored.
        /// </summary>
        public static void Prune(IDictionary<string, float> known)
        {
            if (known == null) return;
            List<string> stale = null;
            foreach (string key in known.Keys)
            {
                if (!Transient(key)) continue;
                if (stale == null) stale = new List<string>();
                stale.Add(key);
            }
            if (stale != null)
            {
                foreach (string key in stale)
                    known.Remove(key);
            }
        }
    }
}
