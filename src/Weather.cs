/*
 * Runs weather separately for each biome. The host is a server or a session with no network. Every
 * half second it plans and starts events for the biomes where players stand and recomputes each
 * biome's cold shift. It then packs all states into one global key and sends that string to peers
 * by routed RPC. Clients pick the string up from the global key or from a server-sent RPC and
 * replace their whole state map with it. The display and strike readers all use that shared map.
 * Each checks the cheat override first and blends in the Ocean state for a local player standing
 * beside the sea. Init must run first: it creates the settings, patches, the watcher object and
 * the teardown entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using System.Text;

namespace CyriBex.World;

// Per-biome weather. The host keeps one state per biome and syncs it to clients;
// the local player sees its biome's state, blended with the coast state near the shore.
public static class Weather
{
    /// <summary>
    /// Name of the global key. Persist stores the packed states as the key text "MWWeather
    /// &lt;packed&gt;", and PullKey reads back the value under this name.
    /// </summary>
    public const string Key = "MWWeather";
    /// <summary>
    /// The stable hash of this name is the handler id that EnsureRpc and ResetSession remove before
    /// re-registering.
    /// </summary>
    public const string RpcName = "CyriBex.World.Weather";

    private static Core.Setting<bool> _on;
    private static Core.Setting<float> _frequency;
    /// <summary>
    /// Biome id to state. The host edits single entries, while ApplyPacked replaces the whole map
    /// from a packed string.
    /// </summary>
    private static readonly Dictionary<int, WeatherRules.State> States = new();
    /// <summary>
    /// Last packed string written or applied. Persist compares it ignoring case and PullKey
    /// compares it ordinally, so unchanged data is skipped.
    /// </summary>
    private static string _lastPacked = "";
    /// <summary>
    /// Last seen value of Enabled. OnSetting raises Changed only when Enabled differs from it, so
    /// repeated calls with the same value stay quiet.
    /// </summary>
    private static bool _effectsOn = true;
    private static Harmony _harmony;
    private static ZRoutedRpc _rpc;
    /// <summary>
    /// Biome and coast lookups keyed by exact position. The cache lives only for one host tick and
    /// is cleared by ResetTickLocations.
    /// </summary>
    private static readonly Dictionary<Vector3, (int Biome, bool Coast)> TickLocations = new();
    private static readonly List<Vector3> LiveBosses = new();
    /// <summary>
    /// Filled lazily by CollectBossFights, at most once per host tick.
    /// </summary>
    private static readonly HashSet<int> BossFightBiomes = new();
    private static readonly System.Random Rng = new();
    private static bool _localCoast;
    private static bool _bossFightsCollected;
    private static bool _coastalBossFight;
    /// <summary>
    /// Cached result of the server module check. A revision of -1 forces the first read.
    /// </summary>
    private static bool _serverHasWorld;
    private static int _moduleRevision = -1;

    public static event Action Changed;

    public static bool Enabled
    {
        // False before Init, after teardown, when the toggle is off, or when a client's host lacks
        // the world module.
        get => _on != null && _on.Value && SessionHasWeather();
    }

    /// Local weather services are active on a server or a client whose host offers the world module.
    private static bool SessionHasWeather()
    {
        // IsServer is also true with no ZNet at all, so offline use always counts as having
        // weather.
        if (IsServer()) return true;
        int revision = Core.ModuleSetParity.ModuleRevision;
        // The module lookup repeats only after ModuleRevision changes.
        if (_moduleRevision != revision)
        {
            _serverHasWorld = Core.ModuleSetParity.ServerModule("world")
                              == Core.ModulePresence.Active;
            _moduleRevision = revision;
        }
        return _serverHasWorld;
    }

    /// <summary>
    /// Reads 0.5 before Init. Any stored value below 0.1 is raised to 0.1, so 0.05 reads as 0.1.
    /// </summary>
    public static float Frequency =>
        _frequency == null ? 0.5f : Math.Max(0.1f, _frequency.Value);

    private static int LocalBiome => Player.m_localPlayer != null
        ? (int)Player.m_localPlayer.GetCurrentBiome()
        : (int)Heightmap.Biome.None;

    /// <summary>
    /// The local player's state, with the coast state blended in by LocalState.
    /// </summary>
    public static WeatherRules.State State => LocalState(LocalBiome);

    /// The biome's stored state, or none while weather is disabled.
    public static WeatherRules.State StateFor(int biome) =>
        Enabled ? BiomeWeatherRules.At(States, biome) : default;

    public static WeatherDef? ActiveAt(int biome)
    {
        // The cheat override wins even while weather is disabled.
        string forced = Core.CheatWorld.WeatherOverride?.Invoke();
        if (forced != null) return WeatherCatalog.Find(forced);
        WeatherRules.State state = StateFor(biome);
        return WeatherRules.Active(state, Now()) ? WeatherCatalog.Find(state.Id) : null;
    }

    public static WeatherDef? ActiveDef => ActiveAt(LocalBiome);

    public static void Init(Core.SettingsPage page)
    {
        // Both settings are server-synced. The frequency slider runs from 0.25 to 3 in steps of
        // 0.05 and defaults to 0.5.
        _on = page.Toggle("weather", "Weather effects", true, Core.SettingPolicy.ServerSynced, false);
        _frequency = page.Slider("weather_frequency", "Weather frequency", WeatherRules.DefaultFrequency, 0.25f, 3f, 0.05f, Core.SettingPolicy.ServerSynced, true);
        // Only the effects this build implements are offered.
        Core.CheatWorld.WeatherCatalog = () => WeatherCatalog.All
            .Where(d => d.Implemented)
            .Select(d => (d.Id, WorldHudText.Text("mw_weather_" + d.Id.ToLowerInvariant(), d.Name)))
            .ToArray();

        _on.Changed += OnSetting;
        _frequency.Changed += OnSetting;

        // The watcher object survives scene loads, and its Update drives all periodic work.
        _harmony = new Harmony("miteren.cyribex.world.weather");
        _harmony.PatchAll(typeof(Patches));
        Core.LedgerTrack.Patch(_harmony, "world weather");
        var watcher = new GameObject("CyriBex.Weather");
        UnityEngine.Object.DontDestroyOnLoad(watcher);
        watcher.AddComponent<Watcher>();
        Core.LedgerTrack.Object(watcher, "world weather watcher");
        // Teardown runs ResetSession before clearing the settings, so ResetSession still reads
        // Enabled from live settings. Nulling the settings then makes Enabled false, and Changed
        // drops every subscriber.
        Core.Ledger.Add("world weather state", () =>
        {
            if (_on != null) _on.Changed -= OnSetting;
            if (_frequency != null) _frequency.Changed -= OnSetting;
            Core.CheatWorld.WeatherCatalog = null;
            ResetSession();
            _on = null;
            _frequency = null;
            Changed = null;
        });
    }

    /// The displayed conditions, warnings, and forecast.
    public static Core.WeatherDisplayData DisplayData()
    {
        // A null WarnId is looked up as "". A missing definition leaves warning at its default,
        // whose name and severity fill the fields while HasWarning stays false.
        WeatherRules.State state = DisplayState(Player.m_localPlayer);
        bool warns = WeatherCatalog.TryGet(state.WarnId ?? "", out var warning)
            && warning.IsSevere && WeatherRules.WarningActive(state, Now());
        string shown = EnvMan.instance?.GetCurrentEnvironment()?.m_name;
        var data = new Core.WeatherDisplayData
        {
            Id = WeatherRules.Active(state, Now()) ? state.Id : null,
            Environment = shown,
            Name = Core.WeatherEnvironmentRules.Name(shown, EnvironmentName),
            WarnId = state.WarnId,
            WarnName = WorldHudText.Text(
                "mw_weather_" + (state.WarnId ?? "").ToLowerInvariant(), warning.Name),
            Severity = warning.Severity,
            HasWarning = warns,
            WarningSeconds = (float)Math.Max(0d, state.WarnAt - Now()),
        };
        // WarningSeconds never goes negative. With WarnAt at 100 and now at 130 it reads 0.
        WeatherEnvironmentForecast.Fill(ref data, state);
        return data;
    }

    /// Native weather names belong to CyriBex.
    public static string EnvironmentName(string environment)
    {
        // Only names with the CyriBex_ prefix are translated. For "CyriBex_W13" the id "W13"
        // is looked up. Null lets the caller fall back to its own name.
        if (string.IsNullOrEmpty(environment) || !environment.StartsWith(WeatherVisualRules.Prefix, StringComparison.Ordinal)) return null;
        var def = WeatherCatalog.Find(environment.Substring(WeatherVisualRules.Prefix.Length));
        return def.HasValue
            ? WorldHudText.Text("mw_weather_" + def.Value.Id.ToLowerInvariant(), def.Value.Name)
            : null;
    }

    /// <summary>
    /// Every timing comparison in this class uses this one clock.
    /// </summary>
    public static double Now() => SleepWeather.Now();

    /// One line for logs and tests.
    public static string Describe()
    {
        double now = Now();
        WeatherRules.State state = State;
        // Describe uses the blended local state, so a coastal player sees the coast event here.
        string id = WeatherRules.Active(state, now) ? state.Id : "";
        float left = WeatherRules.Active(state, now) ? WeatherRules.TimeLeft(now, state.EndsAt) : 0f;
        string warn = WeatherRules.WarningActive(state, now) ? state.WarnId : "";
        return "weather=" + (string.IsNullOrEmpty(id) ? "clear" : id) +
            " left=" + WeatherRules.FormatRemaining(left) +
            " warn=" + (string.IsNullOrEmpty(warn) ? "-" : warn) +
            " on=" + Enabled +
            " freq=" + Frequency.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Persist still skips the key write and broadcast when the map was already empty and packs the
    /// same.
    /// </summary>
    public static void Clear(bool broadcast)
    {
        States.Clear();
        Persist(broadcast);
    }

    /// <summary>
    /// Replaces the biome's whole state, dropping any warning or plan. TickBiome passes broadcast
    /// false because HostTick persists once at the end of each tick.
    /// </summary>
    private static void Start(int biome, WeatherDef def, double now, bool broadcast)
    {
        var state = WeatherForecastRules.Start(def, now);
        state.Shift = (int)ColdRules.ForDisplayed(def.Id, biome, true);
        States[biome] = state;
        if (broadcast) Persist(true);
    }

    /// <summary>
    /// Marks the warning and the next event at the same time. When WarnStart has already passed,
    /// the event starts at once.
    /// </summary>
    private static void ScheduleWarning(int biome, WeatherDef def, double now, bool broadcast)
    {
        var state = StateFor(biome);
        state.WarnId = def.Id;
        state.WarnAt = WeatherRules.WarnStart(now, def);
        state.NextId = def.Id;
        state.NextAt = state.WarnAt;
        States[biome] = state;
        if (state.WarnAt <= now) Start(biome, def, now, broadcast);
        else if (broadcast) Persist(true);
    }

    private sealed class Watcher : MonoBehaviour
    {
        private float _next;

        /// <summary>
        /// Runs every 0.5 seconds of unscaled time, so a time-scale change does not slow it. The
        /// steps before the ZNet check also run outside a world. The networked steps only run when
        /// a world is loaded.
        /// </summary>
        private void Update()
        {
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.5f;
            // Catches Enabled changes that raise no setting event, such as a new module revision.
            if (Enabled != _effectsOn) OnSetting();
            RefreshCoast();
            WeatherHud.Refresh();
            if (ZNet.instance == null) return;
            EnsureRpc();
            // Runs on the host too. There the key already matches _lastPacked after Persist, so
            // the pull usually returns early.
            PullKey();
            if (IsServer()) HostTick();
            WeatherAlerts.Refresh();
            WeatherStarfall.Refresh();
        }
    }

    private static void OnSetting()
    {
        // A disabled host clears and broadcasts every time this runs, even when the toggle edge
        // was already handled.
        if (!Enabled && IsServer()) Clear(true);
        if (Enabled == _effectsOn) return;
        _effectsOn = Enabled;
        Raise();
    }

    private static bool IsServer() => ZNet.instance == null || ZNet.instance.IsServer();

    private static void EnsureRpc()
    {
        // Re-registers only when the routed-RPC instance changes. The handler id is removed from
        // both the old and the current instance first, so registration starts from an empty slot.
        if (ZRoutedRpc.instance == null || _rpc == ZRoutedRpc.instance) return;
        if (_rpc != null) _rpc.m_functions.Remove(RpcName.GetStableHashCode());
        ZRoutedRpc.instance.m_functions.Remove(RpcName.GetStableHashCode());
        Core.RoutedRpcGuard.Register(new[] { RpcName });
        ZRoutedRpc.instance.Register<string>(RpcName, OnRpc);
        _rpc = ZRoutedRpc.instance;
    }

    private static void OnRpc(long sender, string packed)
    {
        // Only clients apply pushes. A sender that fails the server-peer check is dropped, and an
        // id of 0 is compared when there is no server peer. A packet is also dropped whole if any
        // one state fails ValidSync.
        if (IsServer()) return;
        var server = ZNet.instance.GetServerPeer();
        if (!WeatherRules.AcceptSender(sender, server == null ? 0 : server.m_uid) ||
            !BiomeWeatherRules.TryUnpack(packed, out var next) ||
            next.Values.Any(s => !WeatherRules.ValidSync(s, Now()))) return;
        ApplyPacked(packed, next);
    }

    private static void Persist(bool broadcast)
    {
        // Writes the global key and raises Changed only when the packing differs. Only the host
        // broadcasts, to routed target 0.
        string packed = BiomeWeatherRules.Pack(States);
        if (string.Equals(packed, _lastPacked, StringComparison.OrdinalIgnoreCase)) return;
        _lastPacked = packed;
        if (ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey(Key + " " + packed);
        Raise();
        if (!broadcast || !IsServer()) return;
        EnsureRpc();
        if (ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, packed ?? "");
    }

    /// <summary>
    /// Tries the current save format first. Otherwise it reads a legacy single state and copies it
    /// into each biome whose definition allows it. For example, a legacy event with EndsAt 500
    /// gives each allowed biome EndsAt 500 and NextAt 500.
    /// </summary>
    private static void ApplySavedKey(string packed)
    {
        Dictionary<int, WeatherRules.State> migrated;
        if (!BiomeWeatherRules.TryUnpackSave(packed, out migrated))
        {
            var old = WeatherRules.Unpack(packed, WeatherRules.KnownId);
            // The prototype "v2;" format had durable clocks but no climate set. Do
            // not retain its implementation-derived timing as this schema's v2.
            if (packed != null && packed.StartsWith("v2;", StringComparison.OrdinalIgnoreCase)) return;
            foreach (int biome in BiomeWeatherRules.Biomes)
            {
                var def = WeatherCatalog.Find(old.Id);
                if (def.HasValue && def.Value.AllowsBiome(biome))
                    migrated[biome] = new WeatherRules.State
                    {
                        Id = def.Value.Id,
                        EndsAt = old.EndsAt,
                        NextAt = old.EndsAt // restart the inter-event debt rather than replaying a tick gap
                    };
            }
        }
        ApplyPacked(packed, migrated);
    }

    private static void ApplyPacked(string packed, Dictionary<int, WeatherRules.State> next)
    {
        // Comparing packed forms means Raise only fires when the map really changed.
        bool changed = BiomeWeatherRules.Pack(States) != BiomeWeatherRules.Pack(next);
        States.Clear();
        foreach (var pair in next) States.Add(pair.Key, pair.Value);
        // The raw string is stored so the next ordinal compare in PullKey matches it.
        _lastPacked = packed ?? "";
        if (changed) Raise();
    }

    private static void PruneProfileKeys()
    {
        // Prunes the known world keys of every stats entry in the current profile. It does nothing
        // when there is no game or profile.
        var profile = Game.instance == null ? null : Game.instance.GetPlayerProfile();
        if (profile == null) return;
        foreach (var stats in profile.m_playerStats)
            if (stats != null) WorldProfileKeyRules.Prune(stats.m_knownWorldKeys);
    }

    private static void Raise()
    {
        // The handler is copied first, so an unsubscribe during the check cannot null it mid-call.
        var handler = Changed;
        if (handler != null) handler();
        Core.WeatherDisplay.NotifyChanged();
    }

    // Client pull: the host reports every state as one global key.
    private static void PullKey()
    {
        if (ZoneSystem.instance == null) return;
        // A missing key is applied as "", just like a saved empty value.
        if (!ZoneSystem.instance.GetGlobalKey(Key, out string packed)) packed = "";
        if (string.Equals(packed ?? "", _lastPacked, StringComparison.Ordinal)) return;
        ApplySavedKey(packed ?? "");
    }

    private static void HostTick()
    {
        // Each tick runs these steps in order: clear when disabled, reset the per-tick caches,
        // drop idle unoccupied biomes, step occupied ones, refresh the shifts, then persist once.
        if (!IsServer() || ZNet.instance == null || EnvMan.instance == null) return;
        EnsureRpc();
        if (!Enabled)
        {
            if (States.Count > 0) Clear(true);
            return;
        }
        double now = Now();
        ResetTickLocations();
        var occupied = OccupiedBiomes();
        // Snapshot the keys so entries can be removed during the loop. A biome is dropped only
        // when no player is there, no event runs and its NextAt has passed. With NextAt at 900 and
        // now at 1000 it is dropped, but a later NextAt keeps the plan.
        foreach (int biome in States.Keys.ToArray())
            if (!occupied.Contains(biome) && !WeatherRules.Active(States[biome], now)
                && States[biome].NextAt <= now) States.Remove(biome);
        foreach (int biome in occupied) TickBiome(biome, now);
        // Recompute each biome's cold shift for the current time.
        foreach (int biome in States.Keys.ToArray())
        {
            var state = States[biome];
            int shift = ColdRules.ShiftAfter(state, now, biome);
            if (state.Shift != shift)
            {
                state.Shift = shift;
                States[biome] = state;
            }
        }
        Persist(true);
    }

    // The host's current biome and coast, plus the biome and coast of every
    // connected ready client's character.
    private static HashSet<int> OccupiedBiomes()
    {
        // BiomeWeatherRules.Collect adds the ids that stand for this biome. A coastal position
        // also adds Ocean, so the coast climate is ticked.
        var occupied = new HashSet<int>();
        var player = Player.m_localPlayer;
        if (player != null) BiomeWeatherRules.Collect(occupied, (int)player.GetCurrentBiome());
        if (_localCoast) occupied.Add((int)Heightmap.Biome.Ocean);
        var gen = WorldGenerator.instance;
        // Without a world generator, only the host's own entries are returned.
        if (gen == null) return occupied;
        foreach (var peer in ZNet.instance.GetConnectedPeers())
        {
            // Skips peers that are not ready or have no character. Otherwise the character's
            // position comes from its ZDO, or from the peer's reference position when there is no
            // ZDO.
            if (!peer.IsReady() || peer.m_characterID == ZDOID.None) continue;
            var zdo = ZDOMan.instance?.GetZDO(peer.m_characterID);
            Vector3 position = zdo == null ? peer.m_refPos : zdo.GetPosition();
            var place = Locate(gen, position);
            BiomeWeatherRules.Collect(occupied, place.Biome);
            if (place.Coast) occupied.Add((int)Heightmap.Biome.Ocean);
        }
        return occupied;
    }

    private static void TickBiome(int biome, double now)
    {
        // Biomes that BiomeWeatherRules.KnownBiome rejects are never ticked.
        if (!BiomeWeatherRules.KnownBiome(biome)) return;
        var state = StateFor(biome);
        WeatherStep step = WeatherForecastRules.Step(state, now);
        if (step == WeatherStep.None) return;
        // Only the planned climate may begin; otherwise a new slot is planned.
        if (step == WeatherStep.Start && WeatherCatalog.TryGet(state.NextId, out var planned) && CanRoll(planned, biome))
        {
            Start(biome, planned, now, false);
        }
        else Plan(biome, now);
    }

    private static bool CanRoll(WeatherDef def, int biome)
    {
        // A severe event is boss-blocked by a fight in this biome. The W38 event is also blocked
        // by a fight on any coastal tile. A season weight of zero also refuses the start.
        bool boss = def.IsSevere && (BossFightNearby(biome, false)
            || (def.Id == WeatherRules.Squall && BossFightNearby(biome, true)));
        return WeatherRules.CanStart(def, biome, EnvMan.instance.GetDayFraction(),
                EnvMan.IsDay(), EnvMan.IsNight(), boss, Enabled)
            && WeatherSeasonRules.Weight(def.Id, Seasons.Current, Seasons.Enabled) > 0f;
    }

    private static void Plan(int biome, double now)
    {
        var env = EnvMan.instance;
        // A planned slot is at least this many seconds away.
        const double PlanningGap = 180.0;
        // The slot lies at least 180 seconds ahead. If ClearInterval gives 120 the slot is
        // now+180, and if it gives 600 the slot is now+600.
        double absolute = now + Math.Max(PlanningGap, WeatherRules.ClearInterval(Frequency));
        // The day fraction is taken at the slot time, wrapped by day length and rescaled. When the
        // debug time of day is on, the current fraction is used instead.
        float fraction = env.m_debugTimeOfDay ? env.GetDayFraction()
            : env.RescaleDayFraction((float)((absolute + SleepWeather.Offset)
                % env.m_dayLengthSec / env.m_dayLengthSec));
        bool boss = BossFightNearby(biome, false);
        var eligible = WeatherRules.Eligible(WeatherCatalog.All, biome, fraction, false, false, boss, Enabled);
        // When the ocean has no boss fight of its own but a coastal tile does, W38 is still
        // dropped from the ocean's candidates. This matches the coast check in CanRoll.
        if (biome == (int)Heightmap.Biome.Ocean && !boss && BossFightNearby(biome, true))
            eligible.RemoveAll(def => def.Id == WeatherRules.Squall);

        // The season is the one at the slot time, not the current one. The pick uses a fresh
        // random draw each time.
        var season = Seasons.Calculate(env.GetDay(absolute + SleepWeather.Offset)).Season;
        States[biome] = WeatherForecastRules.Plan(
            WeatherSeasonRules.Pick(eligible, season, Seasons.Enabled, Rng.NextDouble()), absolute);
    }

    private static (int Biome, bool Coast) Locate(WorldGenerator gen, Vector3 position)
    {
        // Only exact position matches hit the cache.
        if (TickLocations.TryGetValue(position, out var cached)) return cached;
        int biome = (int)gen.GetBiomeSector(position, false).Biome;
        cached = (biome, IsCoast(gen, position, biome));
        TickLocations.Add(position, cached);
        return cached;
    }

    private static void ResetTickLocations()
    {
        TickLocations.Clear();
        LiveBosses.Clear();
        BossFightBiomes.Clear();
        _bossFightsCollected = false;
        _coastalBossFight = false;
    }

    private static bool BossFightNearby(int biome, bool coastOnly)
    {
        // The fight data is gathered at most once per tick.
        if (!_bossFightsCollected) CollectBossFights();
        return coastOnly ? _coastalBossFight : BossFightBiomes.Contains(biome);
    }

    private static void CollectBossFights()
    {
        // The flag is set first, so an early return still counts as collected for this tick.
        _bossFightsCollected = true;
        var gen = WorldGenerator.instance;
        var players = Player.GetAllPlayers();
        var characters = Character.GetAllCharacters();
        if (gen == null || players == null || players.Count == 0 || characters == null) return;
        foreach (var character in characters)
            if (character != null && character.IsBoss() && !character.IsDead())
                LiveBosses.Add(character.transform.position);
        if (LiveBosses.Count == 0) return;
        // For each player, the first living boss within fight range marks that player's biome, and
        // that player's coast flag. One match per player is enough, hence the break.
        foreach (var player in players)
        {
            if (player == null) continue;
            Vector3 position = player.transform.position;
            foreach (var boss in LiveBosses)
            {
                if (!WeatherForecastRules.WithinBossFight((position - boss).sqrMagnitude)) continue;
                var place = Locate(gen, position);
                BossFightBiomes.Add(place.Biome);
                _coastalBossFight |= place.Coast;
                break;
            }
        }
    }

    private static bool IsCoast(WorldGenerator gen, Vector3 position, int biome)
    {
        // Ocean tiles, unknown biomes and a missing generator never count as coast.
        if (gen == null || biome == (int)Heightmap.Biome.Ocean || !BiomeWeatherRules.KnownBiome(biome))
            return false;
        int x = AltBiomeWorldData.WorldSpaceToMapSpace(position.x);
        int y = AltBiomeWorldData.WorldSpaceToMapSpace(position.z);
        // A tile is coast when any of its eight neighbouring map cells is Ocean. The centre cell
        // is skipped.
        for (int x1 = -1; x1 <= 1; x1++)
            for (int y1 = -1; y1 <= 1; y1++)
                if ((x1 != 0 || y1 != 0)
                    && (int)gen.GetBiomeSector(x + x1, y + y1, false).Biome
                        == (int)Heightmap.Biome.Ocean) return true;
        return false;
    }


    /// True while a storm is active in any climate, or forced by the override.
    internal static bool StrikesActive(double now)
    {
        // A forced id that WeatherCatalog.Find does not resolve passes a null id to IsStorm.
        string forced = Core.CheatWorld.WeatherOverride?.Invoke();
        if (forced != null) return StormStrikeRules.IsStorm(WeatherCatalog.Find(forced)?.Id);
        if (!Enabled) return false;
        foreach (var state in States.Values)
            if (StormStrikeRules.IsStorm(state.Id) && WeatherRules.Active(state, now)) return true;
        return false;
    }

    /// The ordinary biome at a point. An active coast blizzard owns coastal tiles.
    internal static int StrikeBiome(Vector3 point, double now)
    {
        var gen = WorldGenerator.instance;
        if (gen == null) return (int)Heightmap.Biome.None;
        // While W38 is active in the Ocean state, coastal points count as Ocean.
        int biome = (int)gen.GetBiomeSector(point, false).Biome;
        var coast = StateFor((int)Heightmap.Biome.Ocean);
        return coast.Id == WeatherRules.Squall && WeatherRules.Active(coast, now)
            && IsCoast(gen, point, biome) ? (int)Heightmap.Biome.Ocean : biome;
    }

    /// A current world climate, optionally replaced by the active host's global test override.
    internal static WeatherRules.State StrikeWeatherIn(int biome)
    {
        string forced = Core.CheatWorld.WeatherOverride?.Invoke();
        // The forced state never ends. An id that cannot be found leaves Id null.
        return forced == null ? StateFor(biome) : new WeatherRules.State
        {
            Id = WeatherCatalog.Find(forced)?.Id,
            EndsAt = double.PositiveInfinity
        };
    }

    private static void RefreshCoast()
    {
        var player = Player.m_localPlayer;
        // False while disabled or with no local player. Changed is raised only when the flag
        // flips.
        bool coast = Enabled && player != null
            && IsCoast(WorldGenerator.instance, player.transform.position, LocalBiome);
        if (coast == _localCoast) return;
        _localCoast = coast;
        Raise();
    }

    private static WeatherRules.State LocalState(int biome)
    {
        var normal = StateFor(biome);
        // Players inside the Ocean biome, or away from the coast, get their own state unblended.
        return !_localCoast || biome == (int)Heightmap.Biome.Ocean
            ? normal
            : WeatherRules.AtCoast(normal, StateFor((int)Heightmap.Biome.Ocean), Now());
    }

    /// <summary>
    /// Other players get their biome's raw state, while the local player gets the blended one.
    /// </summary>
    internal static WeatherRules.State StateAt(Player player) =>
        player != Player.m_localPlayer
            ? StateFor((int)player.GetCurrentBiome())
            : State;

    internal static bool LocalCoast => _localCoast;

    internal static int LocalScheduleBiome(string id) =>
        WeatherRules.ScheduleBiome(id, LocalBiome, LocalCoast);

    public static WeatherDef? DisplayDef(Player player)
    {
        // A forced event is hidden for a player inside an interior. With no player, the local
        // active definition is returned.
        string forced = Core.CheatWorld.WeatherOverride?.Invoke();
        if (forced != null)
            return player != null && player.InInterior() ? null : WeatherCatalog.Find(forced);
        if (player == null) return ActiveDef;
        int biome = (int)player.GetCurrentBiome();
        var state = StateAt(player);
        string active = WeatherRules.Active(state, Now()) ? state.Id : null;
        // For the local player, W38 is mapped through LocalScheduleBiome before
        // WeatherRules.Displayed picks the definition.
        if (active == WeatherRules.Squall && player == Player.m_localPlayer)
            biome = LocalScheduleBiome(active);
        return WeatherCatalog.TryGet(WeatherRules.Displayed(Enabled, active, biome), out var def)
            ? def : null;
    }

    public static WeatherRules.State DisplayState(Player player)
    {
        string forced = Core.CheatWorld.WeatherOverride?.Invoke();
        if (forced != null)
            return player != null && player.InInterior() ? default
                : new WeatherRules.State
                {
                    Id = forced,
                    EndsAt = double.PositiveInfinity
                };
        if (player == null) return default;
        int biome = (int)player.GetCurrentBiome();
        var state = StateAt(player);
        // While enabled, DeepNorth with no active event shows W13 with no end time.
        if (Enabled && biome == (int)Heightmap.Biome.DeepNorth
            && !WeatherRules.Active(state, Now()))
        {
            state.Id = WeatherLookRules.Fimbulwinter;
            state.EndsAt = double.PositiveInfinity;
        }
        return state;
    }

    private static void ResetSession()
    {
        // Unregisters the handler on the old instance and clears every session field. An empty
        // _lastPacked makes the next pull apply the key, and a revision of -1 forces a fresh
        // module check.
        WeatherEnvironmentForecast.Reset();
        if (_rpc != null) _rpc.m_functions.Remove(RpcName.GetStableHashCode());
        _rpc = null;
        States.Clear();
        _lastPacked = "";
        _localCoast = false;
        ResetTickLocations();
        _moduleRevision = -1;
        _effectsOn = Enabled;   // resync the toggle edge watcher to this world
        Raise();
    }

    private static class Patches
    {
        [HarmonyPatch(typeof(ZoneSystem), "RPC_SetGlobalKey")]
        [HarmonyPrefix]
        private static bool WeatherKeyAuthority(long sender, string name, bool __runOriginal = true)
        {
            // When an earlier prefix already skipped the original, keep it skipped. On the host, a
            // weather key change only goes through when AcceptSender accepts the sender against
            // the host's own id. Other keys, and any key on a client, pass through.
            if (!__runOriginal) return false;
            return !BiomeWeatherRules.IsWeatherKey(name) || !IsServer()
                || WeatherRules.AcceptSender(sender, ZNet.GetUID());
        }

        [HarmonyPatch(typeof(ZoneSystem), "RPC_RemoveGlobalKey")]
        [HarmonyPrefix]
        private static bool WeatherKeyRemoval(long sender, string name, bool __runOriginal = true)
        {
            if (!__runOriginal) return false;
            return !BiomeWeatherRules.IsWeatherKey(name) || !IsServer()
                || WeatherRules.AcceptSender(sender, ZNet.GetUID());
        }

        [HarmonyPatch(typeof(ZoneSystem), "GlobalKeyAdd")]
        [HarmonyPostfix]
        private static void GlobalKeyAdded(string keyStr)
        {
            // Profile keys are pruned only when the added key is transient.
            if (!WorldProfileKeyRules.Transient(keyStr)) return;
            Core.SafeRegister.Run("World.ProfileKeys", PruneProfileKeys);
        }

        [HarmonyPatch(typeof(ZNet), "Awake")]
        [HarmonyPrefix]
        private static void WorldEntry() => ResetSession();

        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        [HarmonyPrefix]
        private static void WorldDestroyed() =>
            Core.SafeRegister.Run("Weather.OnDestroy", ResetSession);

        [HarmonyPatch(typeof(ZNet), "StopAll")]
        [HarmonyPrefix]
        private static void WorldStopped() => Core.SafeRegister.Run("Weather.StopAll", ResetSession);

        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        [HarmonyPostfix]
        private static void OnConnect()
        {
            // On the host, each new connection checks that the handler is registered on the
            // current RPC instance.
            if (!IsServer()) return;
            EnsureRpc();
        }

        [HarmonyPatch(typeof(Game), "Start")]
        [HarmonyPostfix]
        private static void OnGameStart()
        {
            // The host pulls at game start, so the saved global key restores every biome's state
            // before the first host tick.
            Core.SafeRegister.Run("World.ProfileKeys", PruneProfileKeys);
            EnsureRpc();
            if (IsServer()) PullKey();
        }
    }

    public static string DebugVerb(string arg, string second = null)
    {
        if (string.IsNullOrEmpty(arg) || arg == "status") return Describe();
        if (arg == "list")
        {
            var list = new StringBuilder();
            for (var i = 0; i < WeatherCatalog.All.Length; i++)
            {
                var def = WeatherCatalog.All[i];
                if (i > 0) list.Append(", ");
                list.Append(def.Id).Append('=').Append(def.Name);
            }
            return list.ToString();
        }
        // status and list work on any peer; every verb below changes state and is host only.
        if (!IsServer()) return "weather host only";
        if (arg == "clear")
        {
            Clear(true);
            return Describe();
        }
        if (arg == "warn")
        {
            WeatherDef def;
            var ready = false;
            if (!string.IsNullOrEmpty(second)) ready = WeatherCatalog.TryGet(second, out def);
            else
            {
                // Default value only for definite assignment; ready stays false unless a match
                // is found.
                def = new WeatherDef();
                // With no id given, the first severe weather in catalog order that allows the
                // local biome is used.
                foreach (var item in WeatherCatalog.All)
                {
                    if (!item.IsSevere || !item.AllowsBiome(LocalBiome)) continue;
                    def = item;
                    ready = true;
                    break;
                }
            }
            if (!ready || !def.IsSevere) return "no such severe weather " + second;
            if (!def.AllowsBiome(LocalBiome)) return "weather does not apply in this biome";
            ScheduleWarning(LocalBiome, def, Now(), true);
            return Describe();
        }
        WeatherDef selected;
        if (!WeatherCatalog.TryGet(arg, out selected)) return "unknown weather " + arg;
        // Permanent weather is never forced through this command.
        if (selected.Permanent) return "W13 is biome-local, not forced";
        if (!selected.AllowsBiome(LocalBiome)) return "weather does not apply in this biome";
        Start(LocalBiome, selected, Now(), true);
        return Describe();
    }
}
