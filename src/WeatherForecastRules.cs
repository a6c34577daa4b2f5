/*
 * Stateless scheduling rules for the add-on's weather: a boss-fight range test, the Deep North
 * background environment, the decision of what the scheduler does next, and the construction of
 * fresh state records for a planned or started weather.
 */
using UnityEngine;

namespace CyriBex.World
{
    public static class WeatherForecastRules
    {
        /// <summary>
        /// Squared radius of 80 m, so callers can compare squared distances without a square root.
        /// Example: 79 m gives 6241, which is below 6400, so it counts as in range.
        /// </summary>
        private const float BossFightDistanceSquared = 80f * 80f;
        private const string OnlyClearId = "W13";

        public static bool WithinBossFight(float distanceSquared)
        {
            return distanceSquared < BossFightDistanceSquared;
        }

        public static string BackgroundEnvironment(int biome)
        {
            return (Heightmap.Biome)biome == Heightmap.Biome.DeepNorth
                ? W13Environment : null;
        }

        /// <summary>
        /// Checked in order: active weather waits; a leftover Id with nothing active means re-plan;
        /// a future NextAt waits; a due queued NextId starts; otherwise plan.
        /// </summary>
        public static WeatherStep Step(WeatherRules.State state, double now)
        {
            if (WeatherRules.Active(state, now)) return WeatherStep.Wait;
            if (!string.IsNullOrEmpty(state.Id)) return WeatherStep.Plan;
            if (state.NextAt > now) return WeatherStep.Wait;
            if (!string.IsNullOrEmpty(state.NextId)) return WeatherStep.Start;
            return WeatherStep.Plan;
        }

        /// <summary>
        /// A null definition yields an empty NextId. The warning fields are filled only for severe
        /// weather, and otherwise WarnId is empty and WarnAt is 0.
        /// </summary>
        public static WeatherRules.State Plan(WeatherDef? next, double at)
        {
            return new WeatherRules.State
            {
                NextId = next?.Id ?? "",
                NextAt = at,
                WarnId = next?.IsSevere == true ? next.Value.Id : "",
                WarnAt = next?.IsSevere == true ? at : 0,
            };
        }

        public static WeatherRules.State Start(WeatherDef def, double now)
        {
            // NextAt equals EndsAt, so the scheduler plans the next weather as soon as this one
            // ends.
            return new WeatherRules.State { Id = def.Id, EndsAt = WeatherRules.EndTime(now, def), NextAt = WeatherRules.EndTime(now, def) };
        }

        internal const string W13Environment = "CyriBex_W13";
    }
}
