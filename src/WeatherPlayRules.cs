/*
 * Gameplay arithmetic for active weather: extra crop growth time from a growth multiplier, a
 * tick-based watch that turns samples into growth steps, fog line-of-sight hiding, resolving the
 * shown definition for a biome, and scaling for sail force, fish bite waits and forage yield.
 */
using System;

namespace CyriBex.World
{
    public static class WeatherPlayRules
    {
        public const double MaxGrowthStep = 30;

        public const double MaxRegrowStep = 90;

        /// <summary>
        /// Example: 10 s at a multiplier of 1.5 adds 5 s, and 10 s at 0.5 adds -5 s. A gap above
        /// maxStep, a NaN or non-positive elapsed time, or a multiplier within 0.001 of 1 adds
        /// nothing.
        /// </summary>
        public static double ExtraGrowthSeconds(double elapsedSeconds, float growthMult,
            double maxStep = MaxGrowthStep)
        {
            if (!(elapsedSeconds > 0) || elapsedSeconds > maxStep
                || Math.Abs(growthMult - 1f) < 0.001f)
                return 0;
            return elapsedSeconds * (growthMult - 1f);
        }

        /// <summary>
        /// A Ticks value of 0 marks an inactive watch.
        /// </summary>
        public readonly struct GrowthWatch
        {
            public readonly long Ticks; public readonly float Rate;
            public GrowthWatch(long ticks, float rate) { Ticks = ticks; Rate = rate; }
            public bool Watching { get { return Ticks != 0; } }
        }

        public readonly struct GrowthStep
        {
            public readonly double ExtraSeconds;
            public readonly GrowthWatch Next;
            public readonly bool Changed;
            public GrowthStep(double extraSeconds, GrowthWatch next, bool changed)
            { ExtraSeconds = extraSeconds; Next = next; Changed = changed; }
        }

        /// <summary>
        /// Ticks are read as 10,000,000 per second. The first sample, or a rate change of 0.001 or
        /// more, restarts the watch with no extra time. An ineligible or neutral rate clears an
        /// active watch and reports Changed once.
        /// </summary>
        public static GrowthStep WatchGrowth(GrowthWatch previous, long nowTicks,
            float rate, bool eligible, double maxStep)
        {
            if (!eligible || Math.Abs(rate - 1f) < 0.001f)
                return previous.Watching
                    ? new GrowthStep(0, new GrowthWatch(0, 0), true)
                    : new GrowthStep(0, previous, false);
            var next = new GrowthWatch(nowTicks, rate);
            bool changed = !previous.Watching || Math.Abs(previous.Rate - rate) >= 0.001f;
            return new GrowthStep(changed ? 0
                    : ExtraGrowthSeconds((nowTicks - previous.Ticks) / 1e7, rate, maxStep),
                next, true);
        }

        /// <summary>
        /// Mist vision cancels the fog. Otherwise a target is hidden when it is farther than the
        /// weather's sight limit.
        /// </summary>
        public static bool FogHides(WeatherDef? def, float distance, bool mistVision)
        {
            return def.HasValue && def.Value.SightMeters > 0 && !mistVision
                && distance > def.Value.SightMeters;
        }

        public static WeatherDef? At(string activeId, int biome)
        {
            return WeatherCatalog.TryGet(WeatherRules.ShownId(activeId, biome), out WeatherDef def)
                ? new WeatherDef?(def) : null;
        }

        public static float SailForceMult(WeatherDef? def, float sailSize)
        {
            // Weather can weaken the sail but never below 5% of its force. A sail of size 0 or
            // less is left unscaled.
            return def.HasValue && sailSize > 0 ? Math.Max(0.05f, def.Value.SailMult) : 1f;
        }

        public static float BiteWaitScale(WeatherDef? def)
        {
            // Only bite multipliers above 1 shorten the wait. Example: 2 halves it, and 1 or less
            // leaves it at 1.
            return def.HasValue && def.Value.FishBite > 1 ? 1f / def.Value.FishBite : 1f;
        }

        public static int PickBonus(WeatherDef? def, bool owner, bool picked)
        {
            // Negative bonuses are clamped to 0. A bonus applies only for the owner, and only
            // before the item is picked.
            return def.HasValue && owner && !picked ? Math.Max(0, def.Value.ForageBonus) : 0;
        }
    }
}
