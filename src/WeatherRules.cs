/*
 * Decides which weather may start and when, and carries the result as a small state record:
 * current weather, pending warning, next scheduled weather and a shift value. Eligible filters
 * catalog rows through CanStart, then WeatherSeasonRules.Pick or WeatherRules.Pick chooses one,
 * and EndTime and WarnStart turn that choice into absolute times. Pack and Unpack carry the state
 * as a pipe-separated string, and ValidSync checks an incoming copy against the current clock.
 * WeatherStageRules splits a running weather into stages, which WeatherStarfall reads on each
 * refresh so stars show only at full strength. WeatherSoundRules gives the fading thunder volume.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CyriBex.World;

// Weather vocabulary and the engine-free roll.
public static class WeatherRules
{
    // Warning lead before a severe weather starts.
    public const float WarningLeadSec = 180f;

    // Clear interval at frequency 1.
    public const float BaseClearSec = 600f;

    // Floor on the clear interval.
    public const float MinClearSec = 90f;

    // Default weather frequency.
    public const float DefaultFrequency = 0.5f;

    // Day-fraction windows. Dawn and Dusk overlap the edges of Day and Night.
    public const float DawnStart = 0.20f, DawnEnd = 0.30f;
    /// <summary>
    /// Dawn runs from 0.20 to 0.30 while Day starts at 0.25, so a fraction of 0.22 counts as both
    /// Dawn and Night, and 0.27 as both Dawn and Day.
    /// </summary>
    public const float DuskStart = 0.70f, DuskEnd = 0.80f;
    public const float DayStart = 0.25f, DayEnd = 0.75f;

    // The squall, which on a coast is scheduled under the ocean.
    internal const string Squall = "W38";

    /// <summary>
    /// Clears all three by reference: state to its default (null ids, zero times), the next-roll
    /// time to zero and the last packed string to empty.
    /// </summary>
    public static void ResetSession(
        ref State state, ref double nextRollAt, ref string lastPacked)
    {
        state = default;
        nextRollAt = 0d;
        lastPacked = "";
    }

    // Only a known, nonzero server may send weather state.
    public static bool AcceptSender(long sender, long server) => server != 0L && sender == server;

    /// <summary>
    /// Rejects a state whose ids are unusable or whose times lie far from now; every time may lie
    /// up to 30 seconds in the past.
    /// </summary>
    public static bool ValidSync(State state, double now)
    {
        // NaN compares false with everything, so the range checks below could not reject it; a NaN
        // or infinite clock therefore fails here first.
        if (double.IsNaN(now) || double.IsInfinity(now)) return false;
        if (!string.IsNullOrEmpty(state.Id))
        {
            var def = WeatherCatalog.Find(state.Id);
            // Unknown, unimplemented and permanent ids are refused. EndsAt must fall between 30
            // seconds ago and the row's duration plus 30 seconds from now: a 300-second weather at
            // now 1000 accepts ends from 970 to 1330.
            if (def is null || !def.Value.Implemented || def.Value.Permanent ||
                state.EndsAt < now - 30d || state.EndsAt > now + def.Value.DurationSec + 30d)
                return false;
        }
        else if (state.EndsAt != 0d) return false;
        if (!string.IsNullOrEmpty(state.WarnId))
        {
            var def = WeatherCatalog.Find(state.WarnId);
            // Only severe weather may carry a warning. WarnAt may be at most 210 seconds ahead
            // (the 180-second lead plus 30), unless it matches the next scheduled weather in both
            // id and time, which widens the limit to 3000.
            if (def is null || !def.Value.Implemented || !def.Value.IsSevere || def.Value.Permanent ||
                state.WarnAt < now - 30d || state.WarnAt > now + (state.NextId == state.WarnId && state.NextAt == state.WarnAt ? 3000d : 210d))
                return false;
        }
        else if (state.WarnAt != 0d) return false;
        // NextId is checked only when NextAt is set. An empty NextId with a time passes, and a
        // NextId with a zero NextAt is not looked at.
        if (state.NextAt != 0d)
        {
            if (state.NextAt < now - 30d || state.NextAt > now + 3000d ||
                (!string.IsNullOrEmpty(state.NextId) && !KnownId(state.NextId)))
                return false;
        }
        return true;
    }

    // Clear interval for a frequency; frequencies at or below 0.01 use 0.01.
    public static float ClearInterval(float frequency)
    {
        // Frequency 0.5 gives 600 / 0.5 = 1200 seconds. Frequency 10 gives 60, which is raised to
        // the 90-second floor. Zero or a negative value divides by 0.01, giving 60000.
        var divisor = frequency <= 0.01f ? 0.01f : frequency;
        return (float)Math.Max(MinClearSec, BaseClearSec / divisor);
    }

    // Window starts are inclusive and ends exclusive. Day and Night also accept
    // the engine's own day and night flags.
    public static bool WhenAllows(WeatherWhen when, float dayFraction, bool isDay, bool isNight) => when switch
    {
        WeatherWhen.Any => true,
        WeatherWhen.Day => isDay || (dayFraction >= DayStart && dayFraction < DayEnd),
        WeatherWhen.Night => isNight || dayFraction < DayStart || dayFraction >= DayEnd,
        WeatherWhen.Dawn => dayFraction >= DawnStart && dayFraction < DawnEnd,
        WeatherWhen.Dusk => dayFraction >= DuskStart && dayFraction < DuskEnd,
        WeatherWhen.DawnDusk => (dayFraction >= DawnStart && dayFraction < DawnEnd) || (dayFraction >= DuskStart && dayFraction < DuskEnd),
        _ => true,
    };

    // True when this weather may start now in the given biome.
    public static bool CanStart(WeatherDef def, int biome, float dayFraction, bool isDay, bool isNight,
        bool bossFight, bool enabled)
    {
        // A disabled roll, an unimplemented row or a permanent row never starts, whatever the
        // biome or time.
        if (!enabled || !def.Implemented || def.Permanent) return false;
        if (!def.AllowsBiome(biome)) return false;
        if (!WhenAllows(def.When, dayFraction, isDay, isNight)) return false;
        // No severe weather during a boss fight.
        if (def.IsSevere && bossFight) return false;
        return true;
    }

    // A squall on a coast is scheduled under the ocean (256); everything else keeps its biome.
    internal static int ScheduleBiome(string id, int biome, bool coast) =>
        coast && id == Squall ? 256 : biome;

    // An active ocean squall wins outright. A pending one replaces the land forecast
    // while it is warning, when the land forecast is already due, or when it comes sooner.
    public static State AtCoast(State land, State ocean, double now)
    {
        // The ocean state wins only while its own current weather is the squall and still running.
        // Because land is a struct copy, the assignments below change only the returned value.
        if (ocean.Id == Squall && Active(ocean, now)) return ocean;
        // Example: land's next weather is due at 1200, the ocean squall at 900, and now is 500.
        // Since 900 < 1200, the squall's next and warning fields replace land's, while land's
        // current Id and EndsAt stay.
        if (ocean.NextId == Squall && ocean.NextAt > now &&
            (WarningActive(ocean, now) || land.NextAt <= now || ocean.NextAt < land.NextAt))
        {
            land.NextId = ocean.NextId;
            land.NextAt = ocean.NextAt;
            land.WarnId = ocean.WarnId;
            land.WarnAt = ocean.WarnAt;
        }
        return land;
    }

    // Weighted draw candidates: the rows that may start now, in list order.
    public static List<WeatherDef> Eligible(
        IList<WeatherDef> all, int biome, float dayFraction, bool isDay, bool isNight, bool bossFight, bool enabled)
    {
        var output = new List<WeatherDef>();
        // A null list or a disabled roll yields an empty list, never null, so the result can go
        // straight to either Pick.
        if (all is null || !enabled) return output;
        for (var i = 0; i < all.Count; i++)
        {
            var def = all[i];
            // List order is kept. WeatherSeasonRules.Pick walks candidates in that order, so the
            // same roll maps to the same row only while the order stays the same.
            if (CanStart(def, biome, dayFraction, isDay, isNight, bossFight, enabled)) output.Add(def);
        }
        return output;
    }

    // Picks by an index wrapped into [0, count); null when there is nothing to pick.
    public static WeatherDef? Pick(IList<WeatherDef>? eligible, int index)
    {
        if (eligible is null || eligible.Count == 0) return null;
        // The C# remainder keeps the sign. Index -1 with three rows stays -1 and is shifted to 2,
        // while index 7 becomes 1.
        index %= eligible.Count;
        if (index < 0) index += eligible.Count;
        return eligible[index];
    }

    // Absolute end for a live weather row.
    public static double EndTime(double now, WeatherDef def) =>
        (def.Permanent || def.DurationSec <= 0f)
            ? double.PositiveInfinity
            : now + def.DurationSec;

    // Severe weather starts after the warning lead; other weather has no warning.
    public static double WarnStart(double now, WeatherDef def) =>
        def.IsSevere ? now + WarningLeadSec : 0d;
    /// <summary>
    /// A positive-infinite or NaN end reports infinite time left. A past end clamps to zero instead
    /// of going negative.
    /// </summary>
    public static float TimeLeft(double now, double endsAt)
    { if (double.IsPositiveInfinity(endsAt) || double.IsNaN(endsAt)) return float.PositiveInfinity;
        return (float)Math.Max(0d, endsAt - now); }

    public static bool Active(State state, double now)
    {
        // With no id nothing is active, even if EndsAt is set. An infinite EndsAt stays active
        // forever.
        if (string.IsNullOrEmpty(state.Id)) return false;
        return double.IsPositiveInfinity(state.EndsAt) || now < state.EndsAt;
    }

    // A warning runs during the lead before its start, unless that weather is already active.
    public static bool WarningActive(State state, double now)
    {
        // A WarnAt of zero, which WarnStart returns for non-severe weather, means no warning.
        if (string.IsNullOrEmpty(state.WarnId) || state.WarnAt <= 0d) return false;
        // The id match ignores case, so a differently cased WarnId still counts as the weather
        // already running.
        if (Active(state, now) && string.Equals(state.Id, state.WarnId, StringComparison.OrdinalIgnoreCase)) return false;
        // A start at 1000 shows its warning from 820 up to, but not at, 1000.
        return now >= state.WarnAt - WarningLeadSec && now < state.WarnAt;
    }

    public static string FormatClock(float dayFraction, bool clock24) =>
        Core.WeatherDisplay.FormatClock(dayFraction, clock24);

    // Whole seconds below a minute, ceiling minutes up to a day, em-dash beyond.
    public static string FormatRemaining(float seconds)
    {
        // Anything over 86400 seconds, including infinity, shows an em-dash, and negatives show as
        // 0 s. Exactly 86400 still shows 1440 m.
        if (float.IsPositiveInfinity(seconds) || seconds > 86400f) return "—";
        if (seconds < 0f) seconds = 0f;
        if (seconds < 60f)
            return ((int)seconds).ToString(System.Globalization.CultureInfo.InvariantCulture) + " s";
        // Minutes round up: 61 seconds shows 2 m and 120 shows 2 m, while 59.9 truncates to 59 s.
        var minutes = (int)Math.Ceiling(seconds / 60f);
        return minutes.ToString(System.Globalization.CultureInfo.InvariantCulture) + " m";
    }

    // Packed layout, pipe-separated:
    // Id | EndsAt | WarnId | WarnAt [| NextId | NextAt] [| Shift]
    // with the times round-tripped. The optional fields trail the core ones, so
    // an older packing parses unchanged.
    public static string Pack(State state)
    {
        // A fully empty state packs to an empty string.
        if (string.IsNullOrEmpty(state.Id) && string.IsNullOrEmpty(state.WarnId) &&
            state.NextAt == 0d && state.Shift == 0) return "";
        var cur = state.Id + "|" + state.EndsAt.ToString("R", System.Globalization.CultureInfo.InvariantCulture) +
               "|" + state.WarnId + "|" + state.WarnAt.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        // The next pair is written only when NextAt is nonzero, so a next id with a zero time is
        // left out. The "R" format lets each double parse back to the same value.
        if (state.NextAt != 0d)
            cur += "|" + state.NextId + "|" + state.NextAt.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        // Shift goes last. With a next pair the string has seven fields and without one it has
        // five, which is how Unpack tells where the shift is.
        if (state.Shift != 0) cur += "|" + state.Shift.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return cur;
    }

    // Unknown ids are dropped and malformed fields skipped rather than thrown on.
    public static State Unpack(string? raw, Func<string, bool>? known)
    {
        var state = new State();
        if (string.IsNullOrEmpty(raw)) return state;
        // Split never returns an empty array, so parts always has at least one element.
        var parts = raw.Split('|');
        if (parts.Length < 1) return state;
        var cur = parts[0].Trim();
        // Each id is trimmed and kept only if the known filter accepts it (a null filter accepts
        // all). It is then stored under the catalog's spelling.
        if (cur.Length > 0 && (known is null || known(cur))) state.Id = Canonical(cur);
        if (parts.Length > 1 && double.TryParse(parts[1],
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var endsAt)) state.EndsAt = endsAt;
        if (parts.Length > 2)
        {
            var warn = parts[2].Trim();
            if (warn.Length > 0 && (known is null || known(warn))) state.WarnId = Canonical(warn);
        }
        if (parts.Length > 3 && double.TryParse(parts[3],
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var warnAt)) state.WarnAt = warnAt;
        // Optional pair and trailing shift, two layouts.
        var shift = parts.Length == 5 || parts.Length == 7 ? parts.Length - 1 : -1;
        // Five fields mean the fifth is the shift with no next pair: "W1|500||0|3" gives Shift 3.
        // Seven fields put the next pair at 4 and 5 and the shift at 6. Six fields give a next
        // pair and no shift.
        if (parts.Length > 5)
        {
            var next = parts[4].Trim();
            if (next.Length > 0 && (known is null || known(next))) state.NextId = Canonical(next);
            if (double.TryParse(parts[5],
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var nextAt)) state.NextAt = nextAt;
        }
        // A shift that does not parse as an integer stays at zero, as do unparsable times.
        if (shift >= 0 && int.TryParse(parts[shift],
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var cursor)) state.Shift = cursor;
        // Dropping an unknown current id also clears its end time. This keeps to ValidSync's rule
        // that no id means a zero end.
        if (string.IsNullOrEmpty(state.Id)) state.EndsAt = 0d;
        return state;
    }

    // The catalog's canonical id for any known spelling; unknown ids pass through.
    private static string Canonical(string id)
    {
        var def = WeatherCatalog.Find(id);
        return def.HasValue ? def.Value.Id : id;
    }

    public static bool KnownId(string id) => WeatherCatalog.Find(id) is not null;

    // Under the Deep North override, weather the Deep North does not allow shows as W13.
    public static string DisplayId(string globalId, int biome, bool deepNorthOverride)
    {
        // When the override is on and the biome has bit 64 set, any weather whose row does not
        // allow biome 64 is shown as W13. Ids the catalog does not know also become W13.
        if (deepNorthOverride && (biome & DeepNorthBiome) != 0)
        {
            var def = WeatherCatalog.Find(globalId);
            return def is not null && def.Value.AllowsBiome(DeepNorthBiome) ? def.Value.Id : WeatherLookRules.Fimbulwinter;
        }
        // Outside that case the id passes through as given, with null turned into an empty string.
        return globalId ?? "";
    }

    public static string Displayed(bool effectsOn, string globalId, int biome) =>
        effectsOn ? ShownId(globalId, biome) : "";

    // Empty unless the biome allows the weather.
    public static string ShownId(string globalId, int biome)
    {
        // A biome with bit 64 always takes the override path, so W13 may show there even when the
        // biome's other bits allow the weather.
        if ((biome & DeepNorthBiome) != 0) return DisplayId(globalId, biome, true);
        var def = WeatherCatalog.Find(globalId);
        // Biome 0 and unknown ids show nothing.
        return def is not null && biome != 0 && def.Value.AllowsBiome(biome) ? def.Value.Id : "";
    }

    /// <summary>
    /// Times are absolute, on the same clock as now in the methods above. An empty Id or WarnId
    /// means none, and an infinite EndsAt marks a weather with no end.
    /// </summary>
    public struct State
    {
        public string Id;
        public double EndsAt;
        public string WarnId;
        public double WarnAt;
        public string NextId;
        public double NextAt;
        public int Shift;
    }

    const int DeepNorthBiome = 64;

    /// <summary>Normalized 0..1 day progress for the HUD track.</summary>
    public static float DayTrack(float dayFraction)
    {
        if (dayFraction < 0f) return 0f;
        if (dayFraction > 1f) return 1f;
        return dayFraction;
    }
}

// Building, Full and Clearing stages of a timed weather. Each edge stage lasts a
// quarter of the duration, at most sixty seconds.
public static class WeatherStageRules
{
    public static (double FullStart, double ClearStart) FullWindow(double end, double duration)
    {
        // Example: a 120-second weather ending at 1000 has an edge of 30, so Full runs from 910 to
        // 970. A 600-second weather has an edge of 60.
        var edge = Math.Min(60d, duration / 4d);
        return (end - duration + edge, end - edge);
    }

    /// <summary>
    /// Returns the stage and the time at which that stage ends. An infinite end means Full with no
    /// end, and an unknown row or a passed end means None.
    /// </summary>
    public static (WeatherStage Stage, double Until) Resolve(WeatherRules.State state, double now)
    {
        if (string.IsNullOrEmpty(state.Id)) return (WeatherStage.None, double.PositiveInfinity);
        if (double.IsPositiveInfinity(state.EndsAt)) return (WeatherStage.Full, double.PositiveInfinity);
        var def = WeatherCatalog.Find(state.Id);
        if (def is null || now >= state.EndsAt) return (WeatherStage.None, double.PositiveInfinity);
        var start = state.EndsAt - def.Value.DurationSec;
        var (fullStart, clearStart) = FullWindow(state.EndsAt, def.Value.DurationSec);
        // The start is EndsAt minus the duration. Before it the stage is None, lasting until that
        // start.
        if (now < start) return (WeatherStage.None, start);
        if (now < fullStart) return (WeatherStage.Building, fullStart);
        if (now < clearStart) return (WeatherStage.Full, clearStart);
        return (WeatherStage.Clearing, state.EndsAt);
    }
}

// Shooting stars for the starfall environment, drawn with stock snow's particle material.
internal static class WeatherStarfall
{
    private const string Environment = "CyriBex_W45";
    private static ParticleSystem _stars;
    private static float _nextBurst;

    /// <summary>
    /// Every gate must pass: the starfall environment is both wanted and current, the player is
    /// outdoors, no override is forced, and the shown weather is at Full. Any failure destroys the
    /// particles and resets the burst timer, so the next qualifying refresh emits at once.
    /// </summary>
    internal static void Refresh()
    {
        var env = EnvMan.instance;
        var player = Player.m_localPlayer;
        var camera = GameCamera.instance;
        if (WeatherVisuals.Wanted != Environment || player == null || camera == null || player.InInterior() || env == null ||
            WeatherVisuals.RegionalOverride || !string.IsNullOrEmpty(env.m_forceEnv) || !string.IsNullOrEmpty(env.GetEnvironmentOverride()) ||
            env.GetCurrentEnvironment()?.m_name != Environment ||
            WeatherStageRules.Resolve(Weather.DisplayState(player), Weather.Now()).Item1 != WeatherStage.Full)
        { Release(); return; }
        // Bursts are spaced fifteen seconds apart.
        if (Time.unscaledTime < _nextBurst) return;
        // Unscaled time keeps the 15-second spacing in real time even when the game's time scale
        // changes. The timer is set before creation, so a failed Create waits a full interval
        // before retrying.
        _nextBurst = Time.unscaledTime + 15f;
        if (_stars == null) _stars = Create(env);
        if (_stars == null) return;
        // Aim ahead of the camera on the horizontal plane.
        var forward = Vector3.ProjectOnPlane(camera.transform.forward, Vector3.up).normalized;
        // A camera looking straight up or down leaves a near-zero projection, so the player's
        // facing is used instead.
        if (forward.sqrMagnitude < 0.01f) forward = player.transform.forward;
        var right = Vector3.Cross(Vector3.up, forward);
        // The origin is 210 units ahead and 55 up. The two stars start on either side of it and
        // both fall rightward; the second lives 0.65 seconds instead of the default 0.85.
        var origin = player.transform.position + forward * 210f + Vector3.up * 55f;
        _stars.Emit(new ParticleSystem.EmitParams
        { position = origin - right * 35f + Vector3.up * 16f, velocity = right * 20f - Vector3.up * 9f }, 1);
        _stars.Emit(new ParticleSystem.EmitParams
        { position = origin + right * 26f, velocity = right * 17f - Vector3.up * 7f, startLifetime = 0.65f }, 1);
    }

    private static ParticleSystem Create(EnvMan env)
    {
        // Without a Snow environment or its particle list there is nothing to borrow, so no system
        // is created.
        var props = env.GetEnv("Snow")?.m_psystems;
        if (props is null) return null;
        // Borrow the first stock snow particle material.
        Material appearance = null;
        foreach (var prop in props)
        {
            if (prop == null)
                continue;
            var inheritedRenderer = prop.GetComponentInChildren<ParticleSystemRenderer>(true);
            if (inheritedRenderer == null || inheritedRenderer.sharedMaterial == null)
                continue;
            appearance = inheritedRenderer.sharedMaterial;
            break;
        }
        if (appearance == null)
            return null;
        var go = new GameObject("CyriBex Starfall");
        // The object stays inactive while it is parented and configured, and is switched on only
        // after the material is set.
        go.SetActive(false);
        go.transform.SetParent(env.transform, worldPositionStays: false);
        var ps = go.AddComponent<ParticleSystem>();
        var main = ps.main;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startSize = 0.9f;
        main.startLifetime = 0.85f;
        // Emission is off, so particles come only from Emit calls, and at most four are alive at
        // once.
        main.maxParticles = 4;
        var emission = ps.emission;
        emission.enabled = false;
        var renderer = go.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = appearance;
        // Stretch mode draws each particle as a streak along its velocity.
        renderer.renderMode = ParticleSystemRenderMode.Stretch;
        renderer.lengthScale = 2.5f;
        renderer.velocityScale = 0.08f;
        go.SetActive(true);
        ps.Play();
        return ps;
    }

    internal static void Release()
    {
        // Live particles are cleared before the object is destroyed. Repeated calls do nothing
        // further once the field is null.
        if (_stars != null) { _stars.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); Object.Destroy(_stars.gameObject); }
        _stars = null;
        _nextBurst = 0f;
    }
}
