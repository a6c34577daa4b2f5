/*
 * Holds a fixed table of weather definitions with their biome masks, timing, severity and gameplay
 * modifiers, plus lookups by id or name. A one-time config migration halves the weather frequency
 * setting when it still holds 1. Rows are built through a helper that fills neutral defaults and
 * doubles each listed duration, and the shortest positive sight distance is computed once from the
 * finished table.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.World
{
public static class WeatherDefaults
{
    /// <summary>
    /// Settings.weather_frequency must already be bound; if it is not, the method returns before
    /// setting the migration flag, so the rewrite is tried again on a later call.
    /// </summary>
    internal static void Move(ConfigFile config)
    {
        var migration = config.Bind("Migrations", "weather_balance", false,
            "Weather pacing default updated once.");
        ConfigEntry<float> frequency;
        if (!config.TryGetEntry("Settings", "weather_frequency", out frequency))
            return;

        frequency.Value = MoveFrequency(migration.Value, frequency.Value);
        migration.Value = true;
    }

    public static float MoveFrequency(bool moved, float value)
    {
        // Only an unmigrated value of exactly 1 changes: (false, 1) gives 0.5, (false, 0.8) stays
        // 0.8 and (true, 1) stays 1, so any other user value is kept.
        return moved || value != 1f ? value : 0.5f;
    }
}

/// <summary>
/// Multiplier fields such as ColdMult, GrowthMult and SailMult are neutral at 1 and additive fields
/// such as StaminaRegen and MoveSpeed at 0, as the catalog helper's defaults show; Biomes is a
/// bitmask of the catalog's biome constants.
/// </summary>
public readonly struct WeatherDef
{
    public readonly string Id, Name, Tag;
    public readonly int Biomes;
    public readonly WeatherWhen When;
    public readonly int Severity;
    public readonly bool Benign, Permanent, Implemented;
    public readonly float DurationSec;
    public readonly float StaminaRegen, MoveSpeed, ColdMult;
    public readonly float Damage, DamageEvery;
    public readonly WeatherDamage DamageKind;
    public readonly float GrowthMult, SightMeters, NoiseMult, RestedMult, EitrRegen, RunStaminaMult, SailMult, FishBite;
    public readonly int ForageBonus;

    public WeatherDef(string id, string name, string tag, int biomes, WeatherWhen when, int severity,
        bool benign, bool permanent, bool implemented, float durationSec, float staminaRegen, float moveSpeed,
        float coldMult, float damage, float damageEvery, WeatherDamage damageKind, float growthMult,
        float sightMeters, float noiseMult, float restedMult, float eitrRegen, float runStaminaMult,
        float sailMult = 1f, float fishBite = 1f, int forageBonus = 0)
    {
        Id = id; Name = name; Tag = tag; Biomes = biomes; When = when; Severity = severity; Benign = benign;
        Permanent = permanent; Implemented = implemented; DurationSec = durationSec;
        StaminaRegen = staminaRegen; MoveSpeed = moveSpeed; ColdMult = coldMult; Damage = damage;
        DamageEvery = damageEvery; DamageKind = damageKind; GrowthMult = growthMult;
        SightMeters = sightMeters; NoiseMult = noiseMult; RestedMult = restedMult; EitrRegen = eitrRegen;
        RunStaminaMult = runStaminaMult;
        SailMult = sailMult; FishBite = fishBite; ForageBonus = forageBonus;
    }

    /// <summary>
    /// A zero mask allows every biome; otherwise any shared bit matches, e.g. Meadows | Plains is
    /// 17, so biome 16 matches while biome 4 gives 17 &amp; 4 = 0.
    /// </summary>
    public bool AllowsBiome(int biome) { return Biomes == 0 || (Biomes & biome) != 0; }

    /// <summary>
    /// Severity 3 or more counts only for non-benign weather, so Gale at 3 qualifies while Heatwave
    /// at 1 does not.
    /// </summary>
    public bool IsSevere { get { return Severity >= 3 && !Benign; } }
}

public static class WeatherCatalog
{
    /// <summary>
    /// Each value is a power of two so biomes combine with | into WeatherDef.Biomes masks.
    /// </summary>
    public const int Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32,
        DeepNorth = 64, Ocean = 256, Mistlands = 512;

    public const float DefaultDurationSec = 10f * 60f;

    /// <summary>
    /// Arguments after duration fill WeatherDef fields positionally, so a row must list every
    /// earlier optional value to set a later one; W2 passes through to the run-stamina slot to set
    /// 1.1. Every entry is marked implemented, and the duration is doubled, so a 5f * 60f row
    /// stores 600 seconds, the figure alert timing subtracts from the end time.
    /// </summary>
    private static WeatherDef D(string id, string name, string tag, int biomes, WeatherWhen when, int severity,
        bool benign, bool permanent, float duration, float stamina = 0f, float move = 0f, float cold = 1f,
        float dmg = 0f, float every = 0f, WeatherDamage kind = WeatherDamage.None, float growth = 1f,
        float sight = 0f, float noise = 1f, float rested = 1f, float eitr = 0f, float runSta = 1f,
        float sail = 1f, float fish = 1f, int forage = 0)
    { return new WeatherDef(id, name, tag, biomes, when, severity, benign, permanent, true, duration * 2f,
        stamina, move, cold, dmg, every, kind, growth, sight, noise, rested, eitr, runSta, sail, fish, forage); }

    /// <summary>
    /// Returns the smallest positive SightMeters, or float.MaxValue if no entry sets one; with this
    /// table it is 10, from Blizzard.
    /// </summary>
    private static float ShortestSight()
    {
        var value = float.MaxValue;
        for (int i = 0; i < All.Length; i++)
            if (All[i].SightMeters > 0f && All[i].SightMeters < value) value = All[i].SightMeters;
        return value;
    }

    /// <summary>
    /// Rows follow D's positional order: stamina, move, cold, damage, damage interval, damage kind,
    /// growth, sight, noise, rested, eitr, run stamina, sail, fish bite, forage. Fimbulwinter is
    /// the only permanent entry and has zero duration.
    /// </summary>
    public static readonly WeatherDef[] All =
    {
        D("W1", "Heatwave", "HOT", Meadows | Plains, WeatherWhen.Day, 1, false, false, 6f * 60f, -.2f),
        D("W2", "Dust Storm", "SEVERE", Mountain | Plains, WeatherWhen.Any, 4, false, false, 5f * 60f, 0, -.1f, 1, 0, 0, WeatherDamage.None, 1, 15f, 1, 1, 0, 1.1f),
        D("W3", "Hailstorm", "SEVERE", Meadows | Mountain | BlackForest, WeatherWhen.Any, 4, false, false, 5f * 60f, 0, 0, 1, 3f, 5f, WeatherDamage.Blunt),
        D("W4", "Fog Bank", "FOG", Swamp | BlackForest, WeatherWhen.DawnDusk, 1, false, false, 7f * 60f, 0, 0, 1, 0, 0, WeatherDamage.None, 1, 25f, .6f),
        D("W5", "Blizzard", "SEVERE", Mountain | DeepNorth, WeatherWhen.Any, 5, false, false, 5f * 60f, 0, 0, 2f, 0, 0, WeatherDamage.None, 1, 10f),
        D("W6", "Monsoon", "WET", Meadows | Swamp, WeatherWhen.Any, 2, false, false, 6f * 60f, -.1f),
        D("W7", "Aurora Night", "AURORA", Meadows | Mountain | DeepNorth, WeatherWhen.Night, 1, true, false, 8f * 60f, 0, 0, .7f, 0, 0, WeatherDamage.None, 1, 0, 1, 1.25f),
        D("W8", "Ember Storm", "SEVERE", AshLands, WeatherWhen.Any, 5, false, false, 4f * 60f, 0, 0, 1, 4f, 1f, WeatherDamage.Fire),
        D("W9", "Spore Drift", "SPORE", Swamp | Mistlands, WeatherWhen.DawnDusk, 2, false, false, 6f * 60f, 0, 0, 1, 1f, 2f, WeatherDamage.Poison, 2f),
        D("W10", "Gale", "SEVERE", Meadows | Plains | Ocean, WeatherWhen.Any, 3, false, false, 5f * 60f, 0, -.1f, 1, 0, 0, WeatherDamage.None, 1, 0, 1, 1, 0, 1, 1.25f),
        D("W11", "Deep Snow", "SNOW", DeepNorth, WeatherWhen.Any, 2, false, false, 7f * 60f, 0, -.18f, 1, 0, 0, WeatherDamage.None, 1, 0, 1, 1, 0, 1.15f),
        D("W12", "Helbreath", "SEVERE", DeepNorth, WeatherWhen.Any, 5, false, false, 4f * 60f, 0, 0, 3f, 2f, 1f, WeatherDamage.Frost),
        D("W13", "Fimbulwinter", "SEVERE", DeepNorth, WeatherWhen.Any, 5, false, true, 0f, -.25f, 0, 3f, 3f, 5f, WeatherDamage.Frost),
        D("W14", "Hoarfrost Fog", "FROST", Mountain | DeepNorth, WeatherWhen.Dawn, 2, false, false, 6f * 60f, 0, 0, 1.15f, 0, 0, WeatherDamage.None, 1, 20f),
        D("W15", "Glimmerfrost", "GLINT", Mountain | DeepNorth, WeatherWhen.Day, 1, true, false, 7f * 60f, .1f, 0, 1, 0, 0, WeatherDamage.None, 1, 0, 1.15f),
        D("W16", "Morning Dew", "DEW", Meadows, WeatherWhen.Dawn, 1, true, false, 5f * 60f, 0, 0, 1, 0, 0, WeatherDamage.None, 1.1f, 0, .9f),
        D("W17", "Thunderstorm", "SEVERE", Meadows | Swamp | BlackForest, WeatherWhen.Any, 4, false, false, 5f * 60f, 0, 0, 1, 13f, 20f, WeatherDamage.Lightning),
        D("W18", "Gloomfall", "GLOOM", BlackForest, WeatherWhen.Day, 2, false, false, 7f * 60f, 0, 0, 1, 0, 0, WeatherDamage.None, 1, 35f),
        D("W19", "Bog Surge", "BOG", Swamp, WeatherWhen.Any, 2, false, false, 6f * 60f, 0, -.15f),
        D("W20", "Rimesleet", "SLEET", Mountain, WeatherWhen.Any, 2, false, false, 6f * 60f, 0, 0, 1.5f),
        D("W21", "Prairie Fire", "SEVERE", Plains, WeatherWhen.Day, 4, false, false, 4f * 60f, 0, 0, 1, 3f, 3f, WeatherDamage.Fire),
        D("W22", "Arcmist", "SEVERE", Mistlands, WeatherWhen.Any, 4, false, false, 5f * 60f, 0, 0, 1, 25f, 20f, WeatherDamage.Lightning),
        D("W23", "Ashfall", "ASH", AshLands, WeatherWhen.Any, 2, false, false, 7f * 60f, -.1f, 0, 1, 0, 0, WeatherDamage.None, 1, 30f, .8f),
        D("W24", "Brimstone Rain", "SEVERE", AshLands, WeatherWhen.Any, 5, false, false, 4f * 60f, 0, 0, 1, 5f, 3f, WeatherDamage.Fire),
        D("W25", "Dead Calm", "CALM", Ocean, WeatherWhen.Any, 1, false, false, 7f * 60f, 0, 0, 1, 0, 0, WeatherDamage.None, 1, 0, 1, 1, 0, 1, .5f),
        D("W26", "Rogue Swell", "SEVERE", Ocean, WeatherWhen.Any, 4, false, false, 5f * 60f, 0, 0, 1, 0, 0, WeatherDamage.None, 1, 0, 1, 1, 0, 2f),
        D("W27", "Gentle Rain", "RAIN", Meadows | BlackForest, WeatherWhen.Any, 1, true, false, 8f * 60f, 0, 0, 1, 0, 0, WeatherDamage.None, 1.5f),
        D("W28", "Fishing Wind", "BREEZE", Meadows | Ocean, WeatherWhen.Any, 1, true, false, 8f * 60f, 0, 0, 1, 0, 0, WeatherDamage.None, 1, 0, 1, 1, 0, 1, 1, 2f),
        D("W29", "Brisk Air", "BRISK", Mountain | Plains, WeatherWhen.Any, 1, true, false, 8f * 60f, .25f, .1f),
        D("W30", "Clear Skies", "CLEAR", Meadows | Plains, WeatherWhen.Day, 1, true, false, 8f * 60f, 0, 0, 1, 0, 0, WeatherDamage.None, 1, 0, 1, 1.5f),
        D("W31", "Rich Fog", "RICH", Swamp | BlackForest, WeatherWhen.DawnDusk, 1, true, false, 7f * 60f, 0, 0, 1, 0, 0, WeatherDamage.None, 1, 0, 1, 1, 0, 1, 1, 1, 1),
        D("W32", "Northerly Calm", "CALM", DeepNorth, WeatherWhen.Any, 1, true, false, 8f * 60f, .2f, 0, .5f),
        D("W33", "Fair Sailing", "FAIR", Ocean, WeatherWhen.Any, 1, true, false, 8f * 60f, 0, 0, 1, 0, 0, WeatherDamage.None, 1, 0, 1, 1, 0, 1, 1.25f),
        D("W34", "Eitr Mist", "EITR", Mistlands, WeatherWhen.Any, 1, true, false, 8f * 60f, 0, 0, 1, 0, 0, WeatherDamage.None, 1, 0, 1, 1, .4f),
    };

    /// <summary>
    /// Static initializers run in text order, so this must stay below All; placed above it,
    /// ShortestSight would read a null array.
    /// </summary>
    public static readonly float MinSight = ShortestSight();

    /// <summary>
    /// A null or empty id returns null; otherwise the first entry whose Id or Name matches
    /// case-insensitively is returned, so "w3" and "hailstorm" both find Hailstorm. Tags are not
    /// searched.
    /// </summary>
    public static WeatherDef? Find(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        for (int i = 0; i < All.Length; i++)
            if (string.Equals(All[i].Id, id, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(All[i].Name, id, StringComparison.OrdinalIgnoreCase)) return All[i];
        return null;
    }

    public static bool TryGet(string id, out WeatherDef def)
    {
        var found = Find(id);
        // A miss leaves def as default(WeatherDef), with null strings and zero numbers, so callers
        // must check the return value.
        def = found.HasValue ? found.Value : default(WeatherDef);
        return found.HasValue;
    }
}
}
