using System;
using System.Collections.Generic;

namespace CyriBex.World
{
    /// <summary>
    /// Event bias per season. Weight() gives the relative weight of one candidate, not its final
    /// probability.
    /// </summary>
    public static class WeatherSeasonRules
    {
        /// <summary>
        /// Severe events get 35% of the seasonal weight, capped at 0.75, and benign ones get 1.5
        /// times it. For example, a severe winter event at 3 gives 1.05, capped to 0.75, and a
        /// benign event at 2 gives 3. Ids not in the catalog keep the seasonal weight.
        /// </summary>
        public static float Weight(string id, Season season, bool seasons = true)
        {
            float seasonal = SeasonalWeight(id, season, seasons);
            var d = WeatherCatalog.Find(id);
            bool severe = d.HasValue && d.Value.IsSevere;
            bool benign = d.HasValue && d.Value.Benign;
            // Tested before benign, so an event flagged as both counts as severe.
            if (severe) return Math.Min(0.75f, seasonal * 0.35f);   // every season
            if (benign) return seasonal * 1.5f;   // every season
            return seasonal;
        }

        static float SeasonalWeight(string id, Season season, bool seasons)
        {
            // With seasons off, every id weighs 1 before the severity factors.
            if (!seasons) return 1f;
            switch (id)
            {
                case "W1": // never in winter, favoured in summer
                    // Weight 0 means W1 can never come out of the weighted pick in winter.
                    if (season == Season.Winter) return 0f;
                    if (season == Season.Summer) return 3f;
                    return 0.5f;
                case "W3": case "W5": case "W11": case "W12": case "W14": case "W15": case "W20":  // winter events
                    if (season == Season.Winter) return 3f;
                    if (season == Season.Summer) return 0.5f;
                    return 1f;
                case "W6": case "W17": case "W27": // rain: spring and fall showers
                    if (season == Season.Winter) return 0.5f;
                    if (season == Season.Spring || season == Season.Fall) return 2f;
                    return 1f;
                case "W2": case "W21": case "W30": // heat: summer
                    if (season == Season.Winter) return 0.5f;
                    if (season == Season.Summer) return 2f;
                    return 1f;
                case "W4": case "W31": case "W10": // autumn mists and fog
                    return season == Season.Fall ? 2f : 1f;
                default: return 1f;
            }
        }

        /// <summary>
        /// Picks by weight from a uniform random number in [0,1). Pure and deterministic so the
        /// host can make the roll and the result depends on nothing else.
        /// </summary>
        public static WeatherDef? Pick(IList<WeatherDef> candidates, Season season, bool seasons, double roll)
        {
            // A roll outside [0,1), or NaN, returns null.
            if (candidates == null || double.IsNaN(roll) || roll < 0d || roll >= 1d) return null;
            float total = 0f;
            foreach (var c in candidates) total += Weight(c.Id, season, seasons);
            // The roll is scaled onto the total weight. Each candidate owns a slice as wide as its
            // weight, in list order. For example, with weights 1 and 3, roll 0.5 gives r = 2,
            // which lands in the second slice.
            double r = roll * total;
            foreach (var c in candidates)
            {
                float w = Weight(c.Id, season, seasons);
                if (r < w) return c;
                r -= w;
            }
            // Reached for an empty list, or when every weight is 0, since r < 0 never holds.
            return null;
        }
    }
}
