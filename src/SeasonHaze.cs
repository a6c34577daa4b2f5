/*
 * Warms and thickens fog only for the length of each EnvMan.SetEnv call, then puts the environment
 * back. Set stores a strength and derives a colour blend and a density factor from it through
 * SeasonVisualRules. Init installs the Harmony patches and registers a ledger entry that calls
 * Set(0f). The Warm prefix copies the EnvSetup's fog fields into a FogState and edits them in
 * place. The Cool finalizer then writes that copy back, so SetEnv sees the hazed values but the
 * EnvSetup keeps its own once the call ends.
 */
using HarmonyLib;
using UnityEngine;

namespace CyriBex.World;

public static class SeasonHaze
{
    internal static bool On => SeasonVisuals.TintOn;

    internal static float Strength => _strength;

    private static Harmony _harmony;
    private static float _strength;
    private static float _mix;

    private static readonly Color WarmColor = new Color(1f, 0.8509804f, 0.627451f, 1f);

    /// <summary>
    /// Density factor. At 1 the density lines in Warm multiply by exactly 1, so fog density stays
    /// unchanged until Set runs.
    /// </summary>
    static float _thick = 1f;

    public static void Init()
    {
        _harmony = new Harmony("miteren.cyribex.world.seasonhaze");
        _harmony.PatchAll(typeof(Patches));
        Core.LedgerTrack.Patch(_harmony, "world summer haze");
        Core.Ledger.Add("world summer haze state", () => Set(0f));
    }

    /// <summary>
    /// Blend and density are worked out here so the prefix, which runs on every SetEnv, only reads
    /// fields; Set(0f) makes the prefix return early, since it skips all work at zero strength.
    /// </summary>
    internal static void Set(float strength)
    {
        _strength = strength;
        _mix = SeasonVisualRules.HazeBlend(strength);
        _thick = SeasonVisualRules.HazeDensity(strength);
    }

    static class Patches
    {
        [HarmonyPatch(typeof(EnvMan), "SetEnv")]
        [HarmonyPrefix]
        static void Warm(EnvSetup env, out FogState __state)
        {
            // A default FogState has a null Env, which is what makes Cool skip restoring when
            // nothing was changed.
            __state = default;
            if (_strength <= 0f || env == null) return;
            __state = new FogState
            {
                Env = env,
                Day = env.m_fogColorDay, Morning = env.m_fogColorMorning, Evening = env.m_fogColorEvening,
                SunDay = env.m_fogColorSunDay, SunMorning = env.m_fogColorSunMorning, SunEvening = env.m_fogColorSunEvening,
                DensityDay = env.m_fogDensityDay, DensityMorning = env.m_fogDensityMorning, DensityEvening = env.m_fogDensityEvening
            };

            float mix = _mix;
            float thick = _thick;
            // Each time of day gets a taper from its own density, and the sun colour for that time
            // reuses it, so Day and SunDay shift by the same amount.
            float taperDay = SeasonVisualRules.HazeTaper(env.m_fogDensityDay);
            float taperMorning = SeasonVisualRules.HazeTaper(env.m_fogDensityMorning);
            float taperEvening = SeasonVisualRules.HazeTaper(env.m_fogDensityEvening);
            env.m_fogColorDay = Color.Lerp(env.m_fogColorDay, WarmColor, mix * taperDay);
            env.m_fogColorMorning = Color.Lerp(env.m_fogColorMorning, WarmColor, mix * taperMorning);
            env.m_fogColorEvening = Color.Lerp(env.m_fogColorEvening, WarmColor, mix * taperEvening);
            env.m_fogColorSunDay = Color.Lerp(env.m_fogColorSunDay, WarmColor, mix * taperDay);
            env.m_fogColorSunMorning = Color.Lerp(env.m_fogColorSunMorning, WarmColor, mix * taperMorning);
            env.m_fogColorSunEvening = Color.Lerp(env.m_fogColorSunEvening, WarmColor, mix * taperEvening);
            // Moves density toward thick by the taper: with thick 1.5 and taper 0.5 the factor is
            // 1 + 0.5 × 0.5 = 1.25.
            env.m_fogDensityDay *= 1f + (thick - 1f) * taperDay;
            env.m_fogDensityMorning *= 1f + (thick - 1f) * taperMorning;
            env.m_fogDensityEvening *= 1f + (thick - 1f) * taperEvening;
        }

        // Restore lives in a finalizer so the warm values never stay in a shared EnvSetup
        [HarmonyPatch(typeof(EnvMan), "SetEnv")]
        [HarmonyFinalizer]
        static void Cool(FogState __state)
        {
            EnvSetup env = __state.Env;
            if (env == null) return;
            env.m_fogColorDay = __state.Day;
            env.m_fogColorMorning = __state.Morning;
            env.m_fogColorEvening = __state.Evening;
            env.m_fogColorSunDay = __state.SunDay;
            env.m_fogColorSunMorning = __state.SunMorning;
            env.m_fogColorSunEvening = __state.SunEvening;
            env.m_fogDensityDay = __state.DensityDay;
            env.m_fogDensityMorning = __state.DensityMorning;
            env.m_fogDensityEvening = __state.DensityEvening;
        }
    }

    /// <summary>
    /// Snapshot handed from prefix to finalizer through Harmony's __state; it keeps the EnvSetup
    /// reference so Cool restores the same object Warm changed.
    /// </summary>
    struct FogState
    {
        public EnvSetup Env;
        public Color Day, Morning, Evening, SunDay, SunMorning, SunEvening;
        public float DensityDay, DensityMorning, DensityEvening;
    }
}
