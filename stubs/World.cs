// Stand-in for the game's world, environment, character and piece types. EnvMan keeps the environment
// list, the current environment and the day clock (from ZNet's world time); ZoneSystem keeps the global
// keys; Player and SEMan keep the status effects; the pieces keep their ZDO values. Update runs with the
// frame tick (UnityEngine.Frames.Tick), as the engine would run it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnvSetup
{
    public string m_name = "";
    public bool m_default, m_isWet, m_isCold, m_isFreezing, m_isColdAtNight, m_isFreezingAtNight, m_alwaysDark;
    public Color m_ambColorDay = Color.gray, m_ambColorNight = Color.black;
    public Color m_fogColorDay = Color.white, m_fogColorMorning = Color.white, m_fogColorEvening = Color.white, m_fogColorNight = Color.black;
    public Color m_fogColorSunDay = Color.white, m_fogColorSunMorning = Color.white, m_fogColorSunEvening = Color.white;
    public Color m_sunColorDay = Color.white, m_sunColorMorning = Color.white, m_sunColorEvening = Color.white, m_sunColorNight = Color.black;
    public float m_fogDensityDay = 0.001f, m_fogDensityMorning = 0.001f, m_fogDensityEvening = 0.001f, m_fogDensityNight = 0.001f;
    public float m_lightIntensityDay = 1.2f, m_lightIntensityNight;
    public float m_auroraIntensityMorning, m_auroraIntensityEvening, m_auroraIntensityNight;
    public float m_windMin, m_windMax = 1f;
    public GameObject m_envObject;
    public GameObject[] m_psystems = new GameObject[0];
    public bool m_psystemsOutsideOnly;
    public EnvSetup Clone() { return (EnvSetup)MemberwiseClone(); }
}

public class EnvEntry { public string m_environment = ""; public EnvSetup m_env; public float m_weight = 1f; public bool m_ashlandsOverride, m_deepnorthOverride; }

public class BiomeEnvSetup { public string m_name = ""; public Heightmap.Biome m_biome; public List<EnvEntry> m_environments = new List<EnvEntry>(); }

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public static bool s_isCold, s_isFreezing, s_isWet;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();
    public long m_dayLengthSec = 1200;
    public long m_environmentDuration = 20;
    public long m_environmentPeriod;
    public EnvSetup m_currentEnv, m_prevEnv, m_nextEnv;
    public string m_forceEnv = "";
    public float m_transitionTimer = 2f;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public bool m_skipTime;
    public double m_skipTarget;
    public BiomeSector m_currentBiome = Heightmap.Biome.Meadows;
    public bool m_inAshlandsOrDeepnorth;
    bool _skipping;
    private void Awake() { instance = this; }
    [MethodImpl(MethodImplOptions.NoInlining)] private void OnDestroy() { if (instance == this) { instance = null; } }
    private void Update()
    {
        long sec = (long)(ZNet.instance == null ? 0 : ZNet.instance.GetTimeSeconds());
        if (_skipping) { UpdateTimeSkip(Time.deltaTime); }
        if (m_nextEnv != null) { m_prevEnv = m_currentEnv; m_currentEnv = m_nextEnv; m_nextEnv = null; m_transitionTimer = 0f; }
        UpdateEnvironment(sec, m_currentBiome);
    }
    public EnvSetup GetEnv(string name) { return m_environments.FirstOrDefault(e => e.m_name == name); }
    public EnvSetup GetCurrentEnvironment() { return m_currentEnv; }
    /// <summary>When the period moves on (or was expired to -1), queues the forced environment or a weighted pick among the biome's, seeded by the period; then applies the current one. The queue moves to current on the next frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateEnvironment(long sec, Heightmap.Biome biome)
    {
        long period = sec / Math.Max(1, m_environmentDuration);
        if (period != m_environmentPeriod || m_currentEnv == null)
        {
            m_environmentPeriod = period;
            EnvSetup env = m_forceEnv.Length > 0 ? GetEnv(m_forceEnv) : null;
            if (env == null)
            {
                List<EnvEntry> entries = GetAvailableEnvironments(biome);
                UnityEngine.Random.State saved = UnityEngine.Random.state;
                UnityEngine.Random.InitState((int)period);
                env = entries != null && entries.Count > 0 ? SelectWeightedEnvironment(entries) : m_environments.FirstOrDefault(e => e.m_default) ?? m_environments.FirstOrDefault();
                UnityEngine.Random.state = saved;
            }
            if (env != null && env != m_currentEnv) { QueueEnvironment(env); }
        }
        if (m_currentEnv != null) { SetEnv(m_currentEnv, 1f, 0f, 0f, 0f, Time.deltaTime); }
    }
    public List<EnvEntry> GetAvailableEnvironments(Heightmap.Biome biome) { BiomeEnvSetup b = m_biomes.FirstOrDefault(x => x.m_biome == biome); return b == null ? null : b.m_environments; }
    /// <summary>A wheel over the entries' weights, drawn from the engine's random state.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public EnvSetup SelectWeightedEnvironment(List<EnvEntry> environments)
    {
        float roll = UnityEngine.Random.Range(0f, environments.Sum(e => e.m_weight));
        foreach (EnvEntry e in environments) { roll -= e.m_weight; if (roll <= 0f) { return e.m_env; } }
        return environments.LastOrDefault()?.m_env;
    }
    public string GetEnvironmentOverride() { return m_forceEnv.Length > 0 ? m_forceEnv : null; }
    /// <summary>
    /// This stub returns the fraction unchanged, while the game's EnvMan remaps it so daytime takes
    /// a larger share of the clock.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public float RescaleDayFraction(float fraction) { return fraction; }
    [MethodImpl(MethodImplOptions.NoInlining)] public EnvSetup InterpolateEnvironment(EnvSetup a, EnvSetup b, float i) { EnvSetup e = a.Clone(); e.m_fogDensityDay = a.m_fogDensityDay + (b.m_fogDensityDay - a.m_fogDensityDay) * i; e.m_fogColorDay = Color.Lerp(a.m_fogColorDay, b.m_fogColorDay, i); e.m_name = i < 0.5f ? a.m_name : b.m_name; return e; }
    public void QueueEnvironment(EnvSetup env) { m_nextEnv = env; }
    /// <summary>
    /// This stub only sets the wet, cold and freezing flags and the day fog and ignores the
    /// intensity arguments and dt, while the game's SetEnv also blends the sun, ambient and fog
    /// colours by time of day.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        s_isWet = env.m_isWet;
        s_isCold = env.m_isCold || (IsNight() && env.m_isColdAtNight);
        s_isFreezing = env.m_isFreezing || (IsNight() && env.m_isFreezingAtNight);
        RenderSettings.fogColor = env.m_fogColorDay;
        RenderSettings.fogDensity = env.m_fogDensityDay;
    }
    public int GetDay() { return GetDay(ZNet.instance == null ? 0 : ZNet.instance.GetTimeSeconds()); }
    public int GetDay(double time) { return (int)(time / m_dayLengthSec); }
    public float GetDayFraction() { return m_debugTimeOfDay ? m_debugTime : RescaleDayFraction((float)((ZNet.instance == null ? 0 : ZNet.instance.GetTimeSeconds()) % m_dayLengthSec / m_dayLengthSec)); }
    public static bool IsDay() { return instance != null && instance.GetDayFraction() >= 0.25f && instance.GetDayFraction() < 0.75f; }
    public static bool IsNight() { return !IsDay(); }
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool IsCold() { return s_isCold && !s_isFreezing; }
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool IsFreezing() { return s_isFreezing; }
    public static bool IsWet() { return s_isWet; }
    public static bool CanSleep() { return IsNight() || (instance != null && instance.GetDayFraction() > 0.7f); }
    public bool IsTimeSkipping() { return _skipping; }
    /// <summary>Starts the sleep skip: the world's clock moves on to the next morning over the following frames.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void SkipToMorning()
    {
        double now = ZNet.instance.GetTimeSeconds();
        double morning = (GetDay(now) + 1) * (double)m_dayLengthSec + m_dayLengthSec * 0.25;
        m_skipTarget = morning;
        m_skipTime = true;
        _skipping = true;
    }
    /// <summary>
    /// This stub jumps the world time straight to the target in one frame, while the game advances
    /// it step by step with dt until the target is reached.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateTimeSkip(float dt)
    {
        if (!_skipping) { return; }
        ZNet.instance.WorldTime = m_skipTarget;
        _skipping = false;
        m_skipTime = false;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    /// <summary>Global keys by their lower-cased name, each with the value written after the name.</summary>
    public readonly Dictionary<string, string> m_globalKeysValues = new Dictionary<string, string>();
    public readonly HashSet<Vector2s> m_loadedZones = new HashSet<Vector2s>();
    public float m_waterLevel = 30f;
    private void Awake() { instance = this; }
    [MethodImpl(MethodImplOptions.NoInlining)] private void OnDestroy() { if (instance == this) { instance = null; } }
    public static Vector2s GetZone(Vector3 point) { return new Vector2s(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f)); }
    public static Vector2s GetSectorIndex(Vector3 point) { return GetZone(point); }
    public bool GetGroundHeight(Vector3 p, out float height) { height = WorldGenerator.instance == null ? 32f : WorldGenerator.instance.GetHeight(p.x, p.z); return true; }
    public bool IsZoneLoaded(Vector2s zone) { return m_loadedZones.Contains(zone); }
    static string Name(string keyStr) { int space = keyStr.IndexOf(' '); return (space < 0 ? keyStr : keyStr.Substring(0, space)).ToLowerInvariant(); }
    public bool GetGlobalKey(string name) { return m_globalKeysValues.ContainsKey(Name(name)); }
    public bool GetGlobalKey(string name, out string value) { return m_globalKeysValues.TryGetValue(Name(name), out value); }
    public bool GetGlobalKey(GlobalKeys key) { return GetGlobalKey(key.ToString()); }
    public void SetGlobalKey(string name) { RPC_SetGlobalKey(ZDOMan.GetSessionID(), name); }
    public void RemoveGlobalKey(string name) { RPC_RemoveGlobalKey(ZDOMan.GetSessionID(), name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void RPC_SetGlobalKey(long sender, string name) { GlobalKeyAdd(name, true); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void RPC_RemoveGlobalKey(long sender, string name) { m_globalKeysValues.Remove(Name(name)); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void GlobalKeyAdd(string keyStr, bool canSaveToServerOptionKeys = true)
    {
        int space = keyStr.IndexOf(' ');
        m_globalKeysValues[Name(keyStr)] = space < 0 ? "" : keyStr.Substring(space + 1);
        // The profile learns each key of the world it stands in.
        PlayerProfile profile = Game.instance == null || ZNet.instance == null ? null : Game.instance.GetPlayerProfile();
        if (profile == null) { return; }
        if (!profile.Stats.TryGetValue(ZNet.instance.GetWorldUID(), out PlayerStats stats)) { profile.Stats[ZNet.instance.GetWorldUID()] = stats = new PlayerStats(); }
        stats.m_knownWorldKeys[keyStr] = 1f;
    }
    public readonly Dictionary<Vector2s, float> m_zoneTTL = new Dictionary<Vector2s, float>();
    public float m_zoneTTL_seconds = 4f;
    /// <summary>Unloads a loaded zone that has held no object instance for the TTL.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateTTL(float dt)
    {
        foreach (Vector2s zone in m_loadedZones.ToList())
        {
            if (ZNetScene.instance.HaveInstanceInSector(zone)) { m_zoneTTL[zone] = 0f; continue; }
            m_zoneTTL[zone] = (m_zoneTTL.TryGetValue(zone, out float t) ? t : 0f) + dt;
            if (m_zoneTTL[zone] > m_zoneTTL_seconds) { m_loadedZones.Remove(zone); m_zoneTTL.Remove(zone); }
        }
    }
    private void Update() { UpdateTTL(Time.deltaTime); }
}

public class BiomeSector
{
    public Heightmap.Biome Biome;
    public BiomeSector(Heightmap.Biome biome) { Biome = biome; }
    public static implicit operator Heightmap.Biome(BiomeSector s) { return s == null ? Heightmap.Biome.None : s.Biome; }
    public static implicit operator BiomeSector(Heightmap.Biome b) { return new BiomeSector(b); }
}

public static class AltBiomeWorldData
{
    public const float CellSize = 64f;
    public static int WorldSpaceToMapSpace(float v) { return (int)Math.Round(v / CellSize); }
}

public class WorldGenerator
{
    public static WorldGenerator instance;
    /// <summary>Biomes by distance from the centre, in rings of 2000 metres.</summary>
    public Func<float, float, Heightmap.Biome> BiomeAt = (x, z) =>
    {
        float d = Mathf.Sqrt(x * x + z * z);
        return d < 2000f ? Heightmap.Biome.Meadows : d < 4000f ? Heightmap.Biome.BlackForest : d < 6000f ? Heightmap.Biome.Plains : Heightmap.Biome.Mountain;
    };
    public BiomeSector GetBiomeSector(Vector3 p, bool includeOcean = true) { return new BiomeSector(BiomeAt(p.x, p.z)); }
    public BiomeSector GetBiomeSector(int mapX, int mapY, bool includeOcean) { return new BiomeSector(BiomeAt(mapX * AltBiomeWorldData.CellSize, mapY * AltBiomeWorldData.CellSize)); }
    /// <summary>
    /// This stub gives 32 for every position, while the game returns the generated terrain height.
    /// </summary>
    public float GetHeight(float x, float z) { return 32f; }
}

public class Heightmap : MonoBehaviour, IMonoUpdater
{
    [Flags] public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
    public static readonly List<IMonoUpdater> Instances = new List<IMonoUpdater>();
    public Mesh m_renderMesh = new Mesh();
    public Mesh m_collisionMesh = new Mesh();
    public Material m_material;
    public Biome[] m_cornerBiomes = { Biome.Meadows, Biome.Meadows, Biome.Meadows, Biome.Meadows };
    private void Awake() { Instances.Add(this); }
    private void OnDestroy() { Instances.Remove(this); }
    public static Color GetBiomeColor(Biome biome) { return new Color(((int)biome & 7) / 7f, ((int)biome >> 3 & 7) / 7f, ((int)biome >> 6 & 7) / 7f, 0f); }
    /// <summary>
    /// This stub always reports a height of 32 and success, while the game's Heightmap looks up the
    /// terrain at the point.
    /// </summary>
    public static bool GetHeight(Vector3 p, out float height) { height = 32f; return true; }
    /// <summary>Gives the render mesh the heightmap's own vertex colours: each vertex takes its nearest corner biome's colour.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void RebuildRenderMesh()
    {
        var uvs = new List<Vector2>();
        m_renderMesh.GetUVs(0, uvs);
        m_renderMesh.SetColors(uvs.Select(uv => (Color32)GetBiomeColor(m_cornerBiomes[(uv.x >= 0.5f ? 1 : 0) + (uv.y >= 0.5f ? 2 : 0)])).ToList());
    }
    public bool IsDistantLod;
}
