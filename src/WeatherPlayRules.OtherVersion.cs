namespace CyriBex.World
{
    /// <summary>
    /// Pure rules behind the weather's gameplay effects.
    /// </summary>
    public static class WeatherPlayRules
    {
        /// <summary>
        /// Longest real-time step, in seconds, that counts toward weather-scaled growth; longer gaps
        /// are treated as pauses and credit nothing.
        /// </summary>
        public const double MaxGrowthStep = 30.0;

        /// <summary>
        /// Longest real-time step, in seconds, that counts toward weather-scaled regrowth.
        /// </summary>
        public const double MaxRegrowStep = 90.0;

        /// <summary>
        /// Extra clock time for a real timestamp step at growth rate r: elapsed × (r − 1).
        /// Zero for steps that are not positive, too long, or at a rate of about 1.
        /// </summary>
        public static double ExtraGrowthSeconds(double elapsedSeconds, float growthMult, double maxStep = MaxGrowthStep)
        {
            // !(x > 0) also rejects NaN. For example, 10 s at rate 1.5 gives +5 s. A rate of 0.5
            // gives -5 s, which slows growth. 45 s is above the 30 s cap and gives 0.
            if (!(elapsedSeconds > 0.0) || elapsedSeconds > maxStep || System.Math.Abs(growthMult - 1f) < 0.001f)
                return 0.0;
            return elapsedSeconds * (growthMult - 1f);
        }

        /// <summary>
        /// One pass for a watched growth: the extra seconds to credit since the previous sample (0 when
        /// there is none or the rate changed), and the next watch value (Ticks 0 = no longer watching).
        /// Changed is false when the pass changes nothing.
        /// </summary>
        public static GrowthStep WatchGrowth(GrowthWatch previous, long nowTicks, float rate,
            bool eligible, double maxStep)
        {
            // When the watch is ineligible or at neutral rate, it is dropped. Changed is true only
            // if something was being watched.
            if (!eligible || System.Math.Abs(rate - 1f) < 0.001f)
                return previous.Watching
                    ? new GrowthStep(0, new GrowthWatch(0, 0), true)
                    : new GrowthStep(0, previous, false);
            var next = new GrowthWatch(nowTicks, rate);
            // Ticks are 100 ns units, so /1e7 gives seconds. A rate change restarts the sample
            // with no credit, so a gap spanning two rates is never credited at the new one.
            return previous.Watching && System.Math.Abs(previous.Rate - rate) < 0.001f
                ? new GrowthStep(ExtraGrowthSeconds((nowTicks - previous.Ticks) / 1e7, rate, maxStep),
                    next, true)
                : new GrowthStep(0, next, true);
        }

        public readonly struct GrowthWatch
        {
            public readonly long Ticks;
            public readonly float Rate;
            public GrowthWatch(long ticks, float rate) { Ticks = ticks; Rate = rate; }
            /// <summary>
            /// A Ticks value of 0 is reserved to mean "not watching".
            /// </summary>
            public bool Watching => Ticks != 0;
        }

        public readonly struct GrowthStep
        {
            public readonly double ExtraSeconds;
            public readonly GrowthWatch Next;
            /// <summary>False for a pass that changes nothing.</summary>
            public readonly bool Changed;
            public GrowthStep(double extraSeconds, GrowthWatch next, bool changed)
            {
                ExtraSeconds = extraSeconds;
                Next = next;
                Changed = changed;
            }
        }

        /// <summary>
        /// Whether fog hides something at this distance: only beyond the def's SightMeters, and never
        /// with mist vision. Null def or a weather without fog hides nothing.
        /// </summary>
        public static bool FogHides(WeatherDef? def, float distance, bool mistVision) =>
            def.HasValue && def.Value.SightMeters > 0f && !mistVision && distance > def.Value.SightMeters;

        /// <summary>The def shown at a biome for the active id; null for an unknown id.</summary>
        public static WeatherDef? At(string activeId, int biome) =>
            WeatherCatalog.TryGet(WeatherRules.ShownId(activeId, biome), out var def) ? def : (WeatherDef?)null;

        /// <summary>Sail force multiplier, never below 0.05.</summary>
        public static float SailForceMult(WeatherDef? def, float sailSize)
        {
            if (!def.HasValue || sailSize <= 0f) return 1f;
            // With no def or no sail, the force is unchanged. The 0.05 floor keeps a zero or
            // negative SailMult from stopping the sail.
            return System.Math.Max(0.05f, def.Value.SailMult);
        }

        /// <summary>
        /// Scale for the wait before a bite: shorter when fish bite faster, otherwise unchanged.
        /// </summary>
        public static float BiteWaitScale(WeatherDef? def) =>
            !def.HasValue || def.Value.FishBite <= 1f ? 1f : 1f / def.Value.FishBite;

        /// <summary>
        /// Extra yield for the owner of a pickable that is not picked yet.
        /// </summary>
        public static int PickBonus(WeatherDef? def, bool owner, bool picked)
        {
            if (!def.HasValue || !owner || picked) return 0;
            // A negative ForageBonus clamps to 0, so weather never takes yield away.
            return System.Math.Max(0, def.Value.ForageBonus);
        }
    }
}
