/*
 * Keeps the weather clock from jumping forward when players sleep through the night. On the host,
 * the SkipToMorning postfix freezes the clock at its current value. Each UpdateTimeSkip step then
 * adds the server time it advanced to a running offset. When the skip ends, the hold is released
 * and the state is published as one global key. Clients re-read that key when it is added, and the
 * UpdateEnvironment prefix shifts the game's time by the offset, or skips the update entirely
 * while the clock is held.
 */
using System;
using System.Globalization;
using HarmonyLib;

namespace CyriBex.World;

internal static class SleepWeather
{
    /// <summary>
    /// Publish writes this name followed by a space and the value, and IsKey accepts either the
    /// bare name or that prefixed form, ignoring case.
    /// </summary>
    internal const string Key = "MWWeatherClock";

    /// <summary>
    /// Total seconds of skipped time, subtracted from server time to get the weather clock.
    /// </summary>
    private static double _offset;
    /// <summary>
    /// The weather clock value captured when a skip began, returned by Now for as long as the hold
    /// lasts.
    /// </summary>
    private static double _heldAt;
    private static bool _holding;
    /// <summary>
    /// Pull reads the key only once while this is true; callers reset it to force a re-read.
    /// </summary>
    private static bool _loaded;

    internal static double Offset
    {
        get { Pull(); return _offset; }
    }

    /// <summary>
    /// Example: server time 5000 with offset 1200 gives 3800. While holding, the frozen _heldAt is
    /// returned instead.
    /// </summary>
    internal static double Now()
    {
        Pull();
        if (_holding) return _heldAt;
        return (ZNet.instance == null ? 0 : ZNet.instance.GetTimeSeconds()) - _offset;
    }

    internal static void Init()
    {
        var harmony = new Harmony("miteren.cyribex.world.sleepweather");
        CyriBex.Core.LedgerTrack.Patch(harmony, "world sleep weather");
        harmony.PatchAll(typeof(Patches));
        CyriBex.Core.Ledger.Add("world sleep weather state", Clear);
    }

    /// <summary>
    /// Registered with the ledger and run from the ZNet.Awake prefix, so offset and hold from one
    /// world do not carry into the next.
    /// </summary>
    private static void Clear() { _offset = _heldAt = 0; _holding = _loaded = false; }

    private static bool Host { get { return ZNet.instance != null && ZNet.instance.IsServer(); } }

    private static void Pull()
    {
        // Marks loaded before any check. A missing or rejected key is therefore not retried until
        // something resets _loaded, and the fields keep their previous values. If ZoneSystem does
        // not exist yet, nothing is marked and the read happens later.
        if (_loaded || ZoneSystem.instance == null) return;
        _loaded = true;
        string value;
        if (!ZoneSystem.instance.GetGlobalKey(Key, out value)) return;
        var part = (value ?? "").Split('|');
        double offset;
        double held;
        // Example: "1200|1|3800" yields offset 1200, holding, held at 3800. Anything that is not
        // exactly three parts, fails to parse, or fails Valid is ignored.
        if (part.Length != 3 || !double.TryParse(part[0], NumberStyles.Float, CultureInfo.InvariantCulture, out offset) ||
            !double.TryParse(part[2], NumberStyles.Float, CultureInfo.InvariantCulture, out held) ||
            !SleepWeatherRules.Valid(offset, held, ZNet.instance == null ? 0 : ZNet.instance.GetTimeSeconds())) return;
        _offset = offset;
        _holding = part[1] == "1";
        _heldAt = held;
    }

    // Server-only single key, so every client reads one authoritative value.
    private static void Publish()
    {
        // The round-trip "R" format with invariant culture lets Pull parse back the exact doubles
        // on any locale.
        if (ZoneSystem.instance != null)
            ZoneSystem.instance.SetGlobalKey(Key + " " + _offset.ToString("R", CultureInfo.InvariantCulture) + "|" + (_holding ? "1" : "0") + "|" + _heldAt.ToString("R", CultureInfo.InvariantCulture));
    }

    private static bool IsKey(string name) { return name != null && (name.Equals(Key, StringComparison.OrdinalIgnoreCase) || name.StartsWith(Key + " ", StringComparison.OrdinalIgnoreCase)); }

    private static class Patches
    {
        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SkipToMorning))]
        [HarmonyPostfix]
        private static void Begin(EnvMan __instance)
        {
            // Only the host starts a hold, only when SkipToMorning actually set m_skipTime, and
            // never a second time while one is already active.
            if (!Host || !__instance.m_skipTime || _holding) return;
            _heldAt = Now();
            _holding = true;
            Publish();
        }

        [HarmonyPatch(typeof(EnvMan), "UpdateTimeSkip")]
        [HarmonyPrefix]
        private static void BeforeSkip(out double __state) { __state = ZNet.instance == null ? 0 : ZNet.instance.GetTimeSeconds(); }

        [HarmonyPatch(typeof(EnvMan), "UpdateTimeSkip")]
        [HarmonyPostfix]
        private static void AfterSkip(EnvMan __instance, double __state)
        {
            if (!Host || !_holding) return;
            // Example: before 5000, after 5300, offset 1200 becomes 1500. Time - offset then stays
            // where the hold began, so the clock resumes from about _heldAt.
            _offset = SleepWeatherRules.Advance(_offset, __state, ZNet.instance.GetTimeSeconds());
            // The hold stays on until the skip flag clears, and the state is published once at
            // release.
            if (__instance.m_skipTime) return;
            _holding = false;
            Publish();
        }

        [HarmonyPatch(typeof(EnvMan), "UpdateEnvironment")]
        [HarmonyPrefix]
        private static bool EnvironmentClock(ref long sec, bool __runOriginal = true)
        {
            // If an earlier prefix already cancelled the original, keep it cancelled.
            if (!__runOriginal) return false;
            Pull();
            // Shifts the environment's time by the offset, clamped at 0. Returning false while
            // holding skips the original, so weather stays put during the skip.
            sec = (long)Math.Max(0, sec - _offset);
            return !_holding;
        }

        [HarmonyPatch(typeof(ZoneSystem), "GlobalKeyAdd")]
        [HarmonyPostfix]
        private static void KeyAdded(string keyStr)
        {
            // Only clients re-read, because the host's in-memory state is the source of the key.
            if (IsKey(keyStr) && !Host) { _loaded = false; Pull(); }
        }

        [HarmonyPatch(typeof(ZoneSystem), "RPC_SetGlobalKey")]
        [HarmonyPrefix]
        private static bool ProtectSet(long sender, string name, bool __runOriginal = true)
        {
            // On the host, set requests for this key go through WeatherRules.AcceptSender with the
            // sender and the local UID. Other keys, and any request on a client, pass through
            // unchanged.
            return __runOriginal && (IsKey(name) && Host ? WeatherRules.AcceptSender(sender, ZNet.GetUID()) : true);
        }

        [HarmonyPatch(typeof(ZoneSystem), "RPC_RemoveGlobalKey")]
        [HarmonyPrefix]
        private static bool ProtectRemove(long sender, string name, bool __runOriginal = true) { return __runOriginal ? ProtectSet(sender, name, true) : false; }

        [HarmonyPatch(typeof(ZNet), "Awake")]
        [HarmonyPrefix]
        private static void Reset() { Clear(); }

        [HarmonyPatch(typeof(Game), "Start")]
        [HarmonyPostfix]
        private static void Loaded()
        {
            // The host reloads the saved key when the game starts. A hold saved in it is released
            // and republished, so the environment update is not left skipped.
            if (!Host) return;
            _loaded = false;
            Pull();
            if (!_holding) return;
            _holding = false;
            Publish();
        }
    }
}

public static class SleepWeatherRules
{
    public static double Advance(double offset, double before, double after)
    {
        // Negative differences are ignored. Example: offset 100, before 50, after 40 stays 100.
        return offset + Math.Max(0, after - before);
    }

    public static bool Valid(double offset, double held, double now)
    {
        // Rejects negative values, values beyond the current server time, and infinities. NaN
        // fails the >= 0 comparisons, so it is rejected too.
        return offset >= 0 && offset <= now && held >= 0 && held <= now &&
               !double.IsInfinity(offset) && !double.IsInfinity(held);
    }
}
