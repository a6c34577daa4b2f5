/*
 * Recognises the world's transient profile keys by name family and removes them from a profile's
 * key-to-float map.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.World
{
    // the world's transient profile-data keys and their removal, kept pure so a
    // test pins the prefix logic
    public static class WorldProfileKeyRules
    {
        // the whole family of one transient key: the bare key and its copies
        // suffixed after a space
        public static bool Transient(string key)
        {
            return Named(key, "MWWeather") || Named(key, "MWWeatherClock") || Named(key, "MWRaidDuration")
                || Named(key, "MWRaidEliteUsed") || Named(key, "MWRaidRising")
                || Named(key, "MWSeason");
        }

        private static bool Named(string key, string name)
        {
            // Case-insensitive: "mwweather" and "MWWeather 2" match MWWeather, but "MWWeatherX"
            // does not, since only a space may follow the name. MWWeatherClock therefore matches
            // only through its own entry.
            return key != null && (key.Equals(name, StringComparison.OrdinalIgnoreCase)
                || key.StartsWith(name + " ", StringComparison.OrdinalIgnoreCase));
        }

        // drop the family from the in-game set
        public static void Prune(IDictionary<string, float> known)
        {
            if (known == null) { return; }
            List<string> drop = null;
            foreach (string key in known.Keys)
            {
                // Keys are collected first because removing from the dictionary while enumerating
                // its Keys would invalidate the enumerator; the list is allocated only once a
                // match is found.
                if (Transient(key)) { (drop ?? (drop = new List<string>())).Add(key); }
            }
            if (drop != null) { foreach (string key in drop) { known.Remove(key); } }
        }
    }
}
