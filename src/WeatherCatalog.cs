/*
 * Holds a fixed table of weather definitions, each built through a helper that fills in default
 * values and doubles the given duration. Each entry's regions are a bitmask of the biome flags.
 * Static initialization builds the table first and then scans it for the smallest positive sight
 * range. Lookups walk the table and match a string against either the code or the display name,
 * ignoring case; TryGet wraps Find in the try-pattern.
 */
using System;

namespace CyriBex.World
{
    public static class WeatherCatalog
    {
        /// <summary>
        /// Biome flags are single bits, so an entry's region argument can combine them with |; for
        /// example, 17 is Meadows | Plains and 68 is Mountain | DeepNorth. Bit 7 is not assigned,
        /// so Ocean is 256 and Mistlands is 512.
        /// </summary>
        public const int Meadows    = 1 << 0;
        public const int Swamp      = 1 << 1;
        public const int Mountain   = 1 << 2;
        public const int BlackForest = 1 << 3;
        public const int Plains     = 1 << 4;
        public const int AshLands   = 1 << 5;
        public const int DeepNorth  = 1 << 6;
        public const int Ocean      = 1 << 8;
        public const int Mistlands  = 1 << 9;
        public const float DefaultDurationSec = 600f;

        /// <summary>
        /// Builds a definition from positional arguments in a fixed order, so entries that pass
        /// values by position depend on that order. For example, W3 passes cold 1.0, dmg 3.0, every
        /// 5 and Blunt. Omitted cold, growth, noise, rested, runSta, sail and fish arguments
        /// default to 1, and the rest default to 0 or None.
        /// </summary>
        static WeatherDef D(string id, string name, string tag, int biomes, WeatherWhen when,
            int severity, bool benign, bool permanent, float duration, float stamina = 0f,
            float move = 0f, float cold = 1f, float dmg = 0f, float every = 0f,
            WeatherDamage kind = WeatherDamage.None, float growth = 1f, float sight = 0f,
            float noise = 1f, float rested = 1f, float eitr = 0f, float runSta = 1f,
            float sail = 1f, float fish = 1f, int forage = 0)
        {
            // The stored duration is twice the argument, so Heatwave's 360 becomes 720, while
            // Fimbulwinter's 0 stays 0.
            return new WeatherDef(id, name, tag, biomes, when, severity, benign, permanent, true, duration * 2f,
                stamina, move, cold, dmg, every, kind, growth, sight, noise, rested, eitr,
                runSta, sail, fish, forage);
        }

        /// <summary>
        /// Returns the smallest positive SightMeters across All and skips entries at zero or below;
        /// if none is positive, the result stays float.MaxValue.
        /// </summary>
        static float ShortestSight()
        {
            float v = float.MaxValue;
            for (int i = 0; i < All.Length; i++)
                if (All[i].SightMeters > 0f && All[i].SightMeters < v) v = All[i].SightMeters;
            return v;
        }

        /// <summary>
        /// Find checks entries in this order, so the first Id or Name that compares equal wins.
        /// Some entries set sight positionally rather than by name, such as Blizzard's 10 after
        /// growth 1, and W38 reaches runSta 1.5 only through its full positional list.
        /// </summary>
        public static readonly WeatherDef[] All = new WeatherDef[]
        {
            D("W1", "Heatwave", "HOT", 17, WeatherWhen.Day, 1, false, false, 360, -0.20f, 0, 1.00f),
            D("W2", "Dust Storm", "SEVERE", 20, WeatherWhen.Any, 4, false, false, 300, 0, -0.10f, 1.0f, sight: 15f, runSta: 1.1f),
            D("W3", "Hailstorm", "SEVERE", 13, WeatherWhen.Any, 4, false, false, 300, 0, 0, 1.0f, 3.0f, 5, WeatherDamage.Blunt),
            D("W4", "Fog Bank", "FOG", 10, WeatherWhen.DawnDusk, 1, false, false, 420, 0, 0, 1.0f, sight: 25f, noise: .6f),
            D("W5", "Blizzard", "SEVERE", 68, WeatherWhen.Any, 5, false, false, 300, 0, 0, 2.0f, 0, 0, WeatherDamage.None, 1, 10),
            D("W6", "Monsoon", "WET", 3, WeatherWhen.Any, 2, false, false, 360, -0.10f, 0, 1.0f, sail: 1f),
            D("W7", "Aurora Night", "AURORA", 69, WeatherWhen.Night, 1, true, false, 480, 0, 0, .7f, rested: 1.25f),
            D("W8", "Ember Storm", "SEVERE", 32, WeatherWhen.Any, 5, false, false, 240, 0, 0, 1, 4, 1, WeatherDamage.Fire),
            D("W9", "Spore Drift", "SPORE", 2 | 512, WeatherWhen.DawnDusk, 2, false, false, 360, 0, 0, 1, 1, 2, WeatherDamage.Poison, 2),
            D("W10", "Gale", "SEVERE", 1 | 16 | 256, WeatherWhen.Any, 3, false, false, 300, 0, -0.10f, sail: 1.25f),
            D("W11", "Deep Snow", "SNOW", 64, WeatherWhen.Any, 2, false, false, 420, 0, -0.18f, runSta: 1.15f),
            D("W12", "Helbreath", "SEVERE", 64, WeatherWhen.Any, 5, false, false, 240, 0, 0, 3, 2, 1, WeatherDamage.Frost),
            D("W13", "Fimbulwinter", "SEVERE", 64, WeatherWhen.Any, 5, false, true, 0, -0.25f, 0, 3, 3, 5, WeatherDamage.Frost),
            D("W14", "Hoarfrost Fog", "FROST", 68, WeatherWhen.Dawn, 2, false, false, 360, 0, 0, 1.15f, sight: 20f, sail: 1f),
            D("W15", "Glimmerfrost", "GLINT", 68, WeatherWhen.Day, 1, true, false, 420, 0.10f, 0, 1.00f, noise: 1.15f, fish: 1.0f),
            D("W16", "Morning Dew", "DEW", 1, WeatherWhen.Dawn, 1, true, false, 300, 0, 0, 1, growth: 1.1f, noise: .9f),
            D("W17", "Thunderstorm", "SEVERE", 11, WeatherWhen.Any, 4, false, false, 300, 0, 0, 1, 13, 20, WeatherDamage.Lightning),
            D("W18", "Gloomfall", "GLOOM", 8, WeatherWhen.Day, 2, false, false, 420, 0, 0, 1, 0, 0, WeatherDamage.None, 1, 35),
            D("W19", "Bog Surge", "BOG", 2, WeatherWhen.Any, 2, false, false, 360, 0, -0.15f),
            D("W20", "Rimesleet", "SLEET", 4, WeatherWhen.Any, 2, false, false, 360, 0, 0, 1.5f),
            D("W21", "Prairie Fire", "SEVERE", 16, WeatherWhen.Day, 4, false, false, 240, 0, 0, 1, 3, 3, WeatherDamage.Fire),
            D("W22", "Arcmist", "SEVERE", 512, WeatherWhen.Any, 4, false, false, 300, 0, 0, 1.0f, 25f, 20f, WeatherDamage.Lightning),
            D("W23", "Ashfall", "ASH", 32, WeatherWhen.Any, 2, false, false, 420, -0.10f, 0, 1, sight: 30f, noise: .8f),
            D("W24", "Brimstone Rain", "SEVERE", 32, WeatherWhen.Any, 5, false, false, 240, 0, 0, 1, 5f, 3, WeatherDamage.Fire),
            D("W25", "Dead Calm", "CALM", 256, WeatherWhen.Any, 1, false, false, 420, 0, 0, 1, sail: .5f),
            D("W26", "Rogue Swell", "SEVERE", 256, WeatherWhen.Any, 4, false, false, 300, 0, 0, 1, runSta: 2),
            D("W27", "Gentle Rain", "RAIN", 9, WeatherWhen.Any, 1, true, false, 480, 0, 0, 1, growth: 1.5f),
            D("W28", "Fishing Wind", "BREEZE", 257, WeatherWhen.Any, 1, true, false, 480, 0, 0, 1, fish: 2f),
            D("W29", "Brisk Air", "BRISK", 20, WeatherWhen.Any, 1, true, false, 480, .25f, .10f),
            D("W30", "Clear Skies", "CLEAR", 17, WeatherWhen.Day, 1, true, false, 480, 0, 0, 1, rested: 1.5f),
            D("W31", "Rich Fog", "RICH", 10, WeatherWhen.DawnDusk, 1, true, false, 420, 0, 0, 1, forage: 1),
            D("W32", "Northerly Calm", "CALM", 64, WeatherWhen.Any, 1, true, false, 480, .20f, 0, .5f),
            D("W33", "Fair Sailing", "FAIR", 256, WeatherWhen.Any, 1, true, false, 480, 0, 0, 1, sail: 1.25f),
            D("W34", "Eitr Mist", "EITR", 512, WeatherWhen.Any, 1, true, false, 480, 0, 0, 1, eitr: .4f),
            D("W35", "Miasma", "SEVERE", 2, WeatherWhen.Any, 4, false, false, 300, 0, 0, 1, 2, 2, WeatherDamage.Poison, 1, 20),
            D("W36", "Ice Storm", "SEVERE", 68, WeatherWhen.Any, 4, false, false, 300, 0, -0.10f, 1, 3, 3, WeatherDamage.Frost),
            D("W37", "Cinder Gale", "SEVERE", 32, WeatherWhen.Any, 4, false, false, 300, 0, -0.10f, 1, 2, 2, WeatherDamage.Fire),
            D("W38", "Squall", "SEVERE", 256, WeatherWhen.Any, 4, false, false, 240, 0, 0, 1, 13, 15, WeatherDamage.Lightning, 1, 0, 1, 1, 0, 1.5f),
            D("W39", "Leech Rain", "WET", 2, WeatherWhen.Any, 2, false, false, 360, 0, 0, 1, 1, 3, WeatherDamage.Poison),
            D("W41", "Dry Spell", "DRY", 16, WeatherWhen.Any, 2, false, false, 420, 0, 0, 1, growth: .75f),
            D("W42", "Sea Fog", "FOG", 256, WeatherWhen.Any, 2, false, false, 360, 0, 0, 1, sight: 30f, noise: .6f),
            D("W43", "Harvest Moon", "HARVEST", 17, WeatherWhen.Night, 1, true, false, 480, 0, 0, 1, growth: 1.25f, rested: 1.25f),
            D("W44", "Alpenglow", "GLOW", 4, WeatherWhen.DawnDusk, 1, true, false, 480, 0, 0, .5f, rested: 1.25f),
            D("W45", "Starfall", "STARS", 512, WeatherWhen.Night, 1, true, false, 480, 0, 0, 1, eitr: .3f),
            D("W46", "Pollen Haze", "POLLEN", 1, WeatherWhen.Day, 1, true, false, 360, -.05f, 0, 1, growth: 1.25f),
        };

        /// <summary>
        /// This must stay declared after All, because static field initializers run in textual
        /// order; in an earlier position, ShortestSight would read a null array.
        /// </summary>
        public static readonly float MinSight = ShortestSight();

        /// <summary>
        /// Returns null for a null or empty string and when nothing matches. Otherwise it scans All
        /// linearly and compares the argument to both Id and Name, ignoring case, so "w7" and
        /// "aurora night" both find Aurora Night. WeatherDef is a value type, so the caller gets a
        /// copy.
        /// </summary>
        public static System.Nullable<WeatherDef> Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            for (int i = 0; i < All.Length; i++)
                if (string.Equals(All[i].Id, id, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(All[i].Name, id, StringComparison.OrdinalIgnoreCase)) return All[i];
            return null;
        }

        /// <summary>
        /// Try-pattern over Find: on a miss, def is set to the default WeatherDef and false is
        /// returned.
        /// </summary>
        public static bool TryGet(string id, out WeatherDef def)
        {
            System.Nullable<WeatherDef> d = Find(id);
            if (d.HasValue) { def = d.Value; return true; }
            def = default(WeatherDef);
            return false;
        }
    }
}
