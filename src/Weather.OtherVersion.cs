/*
 * Runs per-biome weather as shared state owned by the server. A hidden Watcher object ticks twice
 * per second: on the server it prunes and advances the states of biomes players occupy, updates
 * cold shifts, then packs the whole dictionary into one string that is stored as a global key and
 * broadcast by routed RPC. Clients take that string from the RPC, after checking that it came from
 * the server and that every state is valid, or by polling the global key, and replace their
 * dictionary with it. Changed listeners and the display are notified on changes, and Harmony
 * prefixes reset the session on world entry and exit and let only the host change weather keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.World
{
    public static class Weather
    {
        /// <summary>
        /// Persist stores this name, a space and the packed states as one global key; PullKey reads
        /// the value back by this name.
        /// </summary>
        public const string Key = "MWWeather";
        public const string RpcName = "CyriBex.World.Weather";

        private static Setting<bool> _on;
        private static Setting<float> _frequency;
        /// <summary>
        /// States keyed by biome number. StateFor reads it, and ApplyPacked overwrites it
        /// wholesale.
        /// </summary>
        private static readonly Dictionary<int, WeatherRules.State> States = new Dictionary<int, WeatherRules.State>();
        /// <summary>
        /// The last packed string written or applied. Persist and PullKey compare against it so
        /// unchanged data is neither rewritten nor reapplied.
        /// </summary>
        private static string _lastPacked = "";
        private static Harmony _harmony;
        private static ZRoutedRpc _rpc;
        /// <summary>
        /// Remembers the Enabled value at the last OnSetting raise, so a frequency-only change does
        /// not notify listeners.
        /// </summary>
        private static bool _effectsOn = true;
        private static readonly System.Random Rng = new System.Random();

        public static event Action Changed;
        public static bool Enabled => _on != null && _on.Value;
        /// <summary>
        /// Clamped to at least 0.1; before Init or after cleanup it reads 0.5.
        /// </summary>
        public static float Frequency => _frequency != null ? Math.Max(0.1f, _frequency.Value) : 0.5f;
        private static int LocalBiome => Player.m_localPlayer != null ? (int)Player.m_localPlayer.GetCurrentBiome() : 0;
        public static WeatherRules.State State => StateFor(LocalBiome);
        /// <summary>
        /// When disabled, every biome reads as a default state, so callers see no weather even
        /// while States still holds entries.
        /// </summary>
        public static WeatherRules.State StateFor(int biome) => Enabled ? BiomeWeatherRules.At(States, biome) : default(WeatherRules.State);
        public static WeatherDef? ActiveAt(int biome)
        {
            var state = StateFor(biome);
            // Null when the state is inactive at Now() or its id is not in the catalog.
            return WeatherRules.Active(state, Now()) ? WeatherCatalog.Find(state.Id) : null;
        }
        public static WeatherDef? ActiveDef => ActiveAt(LocalBiome);

        public static void Init(SettingsPage page)
        {
            _on = page.Toggle("weather", "Weather effects", true, SettingPolicy.Coordinated, false);
            _frequency = page.Slider("weather_frequency", "Weather frequency", 0.5f, 0.25f, 3f, 0.05f, SettingPolicy.Coordinated, true);
            _on.Changed += OnSetting;
            _frequency.Changed += OnSetting;
            _harmony = new Harmony("miteren.cyribex.world.weather");
            _harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(_harmony, "world weather");

            // DontDestroyOnLoad keeps the ticking object alive across scene loads; the ledger
            // tracks it for removal.
            var go = new GameObject("CyriBex.Weather");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<Watcher>();
            LedgerTrack.Object(go, "world weather watcher");
            // ResetSession raises once more before Changed is set to null, so listeners get a
            // final notification that the weather is cleared.
            Ledger.Add("world weather state", () =>
            {
                if (_on != null) _on.Changed -= OnSetting;
                if (_frequency != null) _frequency.Changed -= OnSetting;
                ResetSession();
                _on = null;
                _frequency = null;
                Changed = null;
            });
        }

        private sealed class Watcher : MonoBehaviour
        {
            private float _next;
            private void Update()
            {
                // Unscaled time keeps the throttle running when Time.timeScale is changed.
                if (Time.unscaledTime < _next) return;
                _next = Time.unscaledTime + 0.5f;
                WeatherHud.Refresh();
                // The HUD refreshes even without a network session. PullKey runs before HostTick,
                // so on the server a global key that differs from what it last wrote is adopted
                // before states are advanced and written back.
                if (ZNet.instance == null) return;
                EnsureRpc();
                PullKey();
                if (IsServer()) HostTick();
                WeatherAlerts.Refresh();
            }
        }

        public static CyriBex.Core.WeatherDisplayData DisplayData()
        {
            var state = DisplayState(Player.m_localPlayer);
            WeatherDef alert;
            // A warning shows only for a catalog entry that is severe and whose warning window is
            // active now; otherwise alert stays default and its name and severity are empty.
            var hasWarning = WeatherCatalog.TryGet(state.WarnId ?? "", out alert) &&
                           alert.IsSevere &&
                           WeatherRules.WarningActive(state, Now());
            var data = new CyriBex.Core.WeatherDisplayData
            {
                WarnId = state.WarnId,
                WarnName = WorldHudText.Text("mw_weather_" + (state.WarnId ?? "").ToLowerInvariant(), alert.Name),
                Severity = alert.Severity,
                HasWarning = hasWarning,
                WarningSeconds = (float)Math.Max(0, state.WarnAt - Now()),
            };
            WeatherEnvironmentForecast.Fill(ref data, state);
            return data;
        }

        /// <summary>
        /// Null for environment names without the prefix or whose id is not in the catalog.
        /// </summary>
        public static string EnvironmentName(string environment)
        {
            if (string.IsNullOrEmpty(environment) || !environment.StartsWith("CyriBex_", StringComparison.Ordinal)) return null;
            // For example "CyriBex_W13" gives the id "W13".
            var id = environment.Substring("CyriBex_".Length);
            var def = WeatherCatalog.Find(id);
            if (def == null) return null;
            return WorldHudText.Text("mw_weather_" + def.Value.Id.ToLowerInvariant(), def.Value.Name);
        }

        public static double Now()
        {
            // Every timestamp in a state uses this clock, so comparisons elsewhere must use Now
            // rather than another time source.
            return SleepWeather.Now();
        }

        /// <summary>
        /// One-line status for the local biome, for example "weather=clear left=… warn=- on=True
        /// freq=0.50" when nothing is active and frequency is 0.5.
        /// </summary>
        public static string Describe()
        {
            var now = Now();
            var state = State;
            var active = WeatherRules.Active(state, now);
            var id = active ? state.Id : "";
            var left = active ? WeatherRules.TimeLeft(now, state.EndsAt) : 0f;
            var warn = WeatherRules.WarningActive(state, now) ? state.WarnId : "";
            return "weather=" + (string.IsNullOrEmpty(id) ? "clear" : id) +
                   " left=" + WeatherRules.FormatRemaining(left) +
                   " warn=" + (string.IsNullOrEmpty(warn) ? "-" : warn) +
                   " on=" + Enabled +
                   " freq=" + Frequency.ToString("0.00", CultureInfo.InvariantCulture);
        }

        public static void Clear(bool broadcast)
        {
            States.Clear();
            Persist(broadcast);
        }

        /// <summary>
        /// TickBiome passes broadcast false because HostTick persists once after all biomes are
        /// processed.
        /// </summary>
        private static void Start(int biome, WeatherDef def, double now, bool broadcast)
        {
            var state = WeatherForecastRules.Start(def, now);
            state.Shift = (int)ColdRules.ForDisplayed(def.Id, biome, true);
            States[biome] = state;
            if (broadcast) Persist(true);
        }

        /// <summary>
        /// Points both the warning and the next event at def's warning start; if that moment is
        /// already reached, the weather starts at once instead.
        /// </summary>
        private static void ScheduleWarning(int biome, WeatherDef def, double now, bool broadcast)
        {
            var state = StateFor(biome);
            state.WarnId = def.Id;
            state.WarnAt = WeatherRules.WarnStart(now, def);
            state.NextId = def.Id;
            state.NextAt = state.WarnAt;
            States[biome] = state;
            if (state.WarnAt <= now)
            {
                Start(biome, def, now, broadcast);
                return;
            }
            if (broadcast) Persist(true);
        }

        private static void OnSetting()
        {
            // The server clears and broadcasts when switched off; clients hide weather through the
            // Enabled check in StateFor.
            if (!Enabled && IsServer()) Clear(true);
            if (Enabled == _effectsOn) return;
            _effectsOn = Enabled;
            Raise();
        }

        private static bool IsServer()
        {
            // With no ZNet (offline or in menus) this instance counts as the authority.
            return ZNet.instance == null || ZNet.instance.IsServer();
        }

        private static void EnsureRpc()
        {
            // The handler belongs to one ZRoutedRpc instance. When a new instance appears, the
            // handler is removed from the old one and any entry under the same stable hash is
            // removed from the new one, so Register starts clean.
            if (ZRoutedRpc.instance == null || _rpc == ZRoutedRpc.instance) return;
            if (_rpc != null) _rpc.m_functions.Remove(RpcName.GetStableHashCode());
            ZRoutedRpc.instance.m_functions.Remove(RpcName.GetStableHashCode());
            RoutedRpcGuard.Register(RpcName);
            ZRoutedRpc.instance.Register<string>(RpcName, OnRpc);
            _rpc = ZRoutedRpc.instance;
        }

        private static void OnRpc(long sender, string packed)
        {
            // The server is the source of this data, so it ignores the echo.
            if (IsServer()) return;
            var peer = ZNet.instance.GetServerPeer();
            // The sender must match the server peer's uid, or 0 when there is no server peer.
            if (!WeatherRules.AcceptSender(sender, peer == null ? 0L : peer.m_uid)) return;
            Dictionary<int, WeatherRules.State> decoded;
            // One invalid state rejects the whole packet; ApplyPacked then decodes the string
            // again.
            if (!BiomeWeatherRules.TryUnpack(packed, out decoded) ||
                System.Linq.Enumerable.Any(decoded.Values, s => !WeatherRules.ValidSync(s, Now()))) return;
            ApplyPacked(packed);
        }

        private static void Persist(bool broadcast)
        {
            var packed = BiomeWeatherRules.Pack(States);
            // The case-insensitive match with the last string suppresses rewrites, raises and
            // broadcasts when nothing changed.
            if (string.Equals(packed, _lastPacked, StringComparison.OrdinalIgnoreCase)) return;
            _lastPacked = packed;
            if (ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey(Key + " " + packed);
            Raise();
            if (!broadcast || !IsServer()) return;
            EnsureRpc();
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, packed ?? "");
        }

        /// <summary>
        /// Replaces States with the decoded set and raises only when the packed form differs.
        /// _lastPacked takes the raw input so later comparisons match it.
        /// </summary>
        private static void ApplyPacked(string packed)
        {
            Dictionary<int, WeatherRules.State> next;
            if (!BiomeWeatherRules.TryUnpack(packed, out next))
            {
                var state = WeatherRules.Unpack(packed, WeatherRules.KnownId);
                // A "v2;" string that failed biome decoding is dropped, leaving States untouched.
                if (packed != null && packed.StartsWith("v2;", StringComparison.OrdinalIgnoreCase)) return;
                foreach (var biome in BiomeWeatherRules.Biomes)
                {
                    var def = WeatherCatalog.Find(state.Id);
                    if (def != null && def.Value.AllowsBiome(biome))
                        next[biome] = new WeatherRules.State { Id = def.Value.Id, EndsAt = state.EndsAt, NextAt = state.EndsAt };
                }
            }
            // Packed forms are compared instead of the dictionaries so that entry order does not
            // count as a change.
            var changed = BiomeWeatherRules.Pack(States) != BiomeWeatherRules.Pack(next);
            States.Clear();
            foreach (var item in next) States.Add(item.Key, item.Value);
            _lastPacked = packed ?? "";
            if (changed) Raise();
        }

        /// <summary>
        /// Prunes the known world keys in every stats entry of the current profile; does nothing
        /// without a game or profile.
        /// </summary>
        private static void PruneProfileKeys()
        {
            var profile = Game.instance == null ? null : Game.instance.GetPlayerProfile();
            if (profile == null) return;
            foreach (var stats in profile.m_playerStats)
                if (stats != null) WorldProfileKeyRules.Prune(stats.m_knownWorldKeys);
        }

        private static void Raise()
        {
            // Copies the delegate first so a listener unsubscribing during the call cannot leave a
            // null to invoke.
            var changed = Changed;
            if (changed != null) changed();
            WeatherDisplay.NotifyChanged();
        }

        private static void PullKey()
        {
            if (ZoneSystem.instance == null) return;
            string packed;
            // A missing key counts as an empty string, so a key that is removed clears the local
            // states on the next poll.
            if (!ZoneSystem.instance.GetGlobalKey(Key, out packed)) packed = "";
            var value = packed ?? "";
            if (string.Equals(value, _lastPacked, StringComparison.Ordinal)) return;
            ApplyPacked(value);
        }

        /// <summary>
        /// Order matters: first drop the states of unoccupied biomes that are inactive and whose
        /// next event is due, then tick the occupied biomes, update every cold shift, and persist
        /// once. For example, an unoccupied biome whose weather ended at 100 with NextAt 100 is
        /// removed at now 120. Key lists are copied because the dictionary changes inside the
        /// loops.
        /// </summary>
        private static void HostTick()
        {
            if (!IsServer() || ZNet.instance == null || EnvMan.instance == null) return;
            EnsureRpc();
            if (!Enabled)
            {
                if (States.Count > 0) Clear(true);
                return;
            }
            var now = Now();
            var occupied = OccupiedBiomes();
            foreach (var biome in new List<int>(States.Keys))
                if (!occupied.Contains(biome) && !WeatherRules.Active(States[biome], now) && States[biome].NextAt <= now)
                    States.Remove(biome);
            foreach (var biome in occupied) TickBiome(biome, now);
            foreach (var biome in new List<int>(States.Keys))
            {
                var state = States[biome];
                var shift = ColdRules.ShiftAfter(state, now, biome);
                if (state.Shift == shift) continue;
                state.Shift = shift;
                States[biome] = state;
            }
            Persist(true);
        }

        /// <summary>
        /// The local player's biome plus that of every ready peer with a character, using the
        /// character's position when its record is known and the peer's reference position
        /// otherwise. Without a WorldGenerator, only the local biome is counted.
        /// </summary>
        private static HashSet<int> OccupiedBiomes()
        {
            var result = new HashSet<int>();
            var local = Player.m_localPlayer;
            if (local != null) BiomeWeatherRules.Collect(result, (int)local.GetCurrentBiome());
            var generator = WorldGenerator.instance;
            if (generator == null) return result;
            foreach (var peer in ZNet.instance.GetConnectedPeers())
            {
                if (!peer.IsReady() || peer.m_characterID == ZDOID.None) continue;
                var z = ZDOMan.instance?.GetZDO(peer.m_characterID);
                var pos = z != null ? z.GetPosition() : peer.m_refPos;
                BiomeWeatherRules.Collect(result, (int)generator.GetBiomeSector(pos).Biome);
            }
            return result;
        }

        private static void TickBiome(int biome, double now)
        {
            if (!BiomeWeatherRules.KnownBiome(biome)) return;
            var state = StateFor(biome);
            var action = WeatherForecastRules.Step(state, now);
            if (action == WeatherStep.Inactive) return;
            WeatherDef next;
            // A due start goes ahead only if the planned id is in the catalog and may roll now;
            // otherwise, including a blocked start, a new forecast is planned.
            if (action == WeatherStep.Start && WeatherCatalog.TryGet(state.NextId, out next) && CanRoll(next, biome))
            {
                Start(biome, next, now, false);
                return;
            }
            Plan(biome, now);
        }

        private static bool CanRoll(WeatherDef def, int biome)
        {
            return WeatherRules.CanStart(def, biome, EnvMan.instance.GetDayFraction(), EnvMan.IsDay(), EnvMan.IsNight(), BossFightNearby(), Enabled) &&
                   WeatherSeasonRules.Weight(def.Id, Seasons.Current, Seasons.Enabled) > 0f;
        }

        /// <summary>
        /// Schedules the next event at least 180 seconds ahead and judges it by that future time:
        /// the offset clock modulo day length gives the day fraction, rescaled unless debug time of
        /// day is on, and the future day gives the season. With ClearInterval 120, the event is at
        /// now + 180.
        /// </summary>
        private static void Plan(int biome, double now)
        {
            var env = EnvMan.instance;
            var at = now + Math.Max(180, WeatherRules.ClearInterval(Frequency));
            var fraction = env.m_debugTimeOfDay ? env.GetDayFraction() : env.RescaleDayFraction((float)(((at + SleepWeather.Offset) % env.m_dayLengthSec) / env.m_dayLengthSec));
            var eligible = WeatherRules.Eligible(WeatherCatalog.All, biome, fraction, false, false, BossFightNearby(), Enabled);
            var date = Seasons.Calculate(env.GetDay(at + SleepWeather.Offset));
            var raw = WeatherSeasonRules.Pick(eligible, date.Season, Seasons.Enabled, Rng.NextDouble());
            States[biome] = WeatherForecastRules.Plan(raw, at);
        }

        /// <summary>
        /// True when any living boss is within 80 units of any player; false when there are no
        /// players.
        /// </summary>
        internal static bool BossFightNearby()
        {
            var players = Player.GetAllPlayers();
            if (players == null || players.Count == 0) return false;
            var characters = Character.GetAllCharacters();
            if (characters == null) return false;
            for (var i = 0; i < characters.Count; i++)
            {
                var boss = characters[i];
                if (boss == null || boss.IsDead() || !boss.IsBoss()) continue;
                for (var j = 0; j < players.Count; j++)
                {
                    var player = players[j];
                    if (player != null && Vector3.Distance(player.transform.position, boss.transform.position) < 80f) return true;
                }
            }
            return false;
        }

        public static WeatherDef? DisplayDef(Player player)
        {
            // With no player, it falls back to the local biome's active definition.
            if (player == null) return ActiveDef;
            var biome = (int)player.GetCurrentBiome();
            var active = ActiveAt(biome);
            var id = WeatherRules.Displayed(Enabled, active.HasValue ? active.Value.Id : null, biome);
            WeatherDef def;
            return WeatherCatalog.TryGet(id, out def) ? def : (WeatherDef?)null;
        }

        public static WeatherRules.State DisplayState(Player player)
        {
            var def = DisplayDef(player);
            // When the displayed definition is "W13", the stored biome state is returned under
            // that id with an infinite end time, so the display never counts it down.
            if (player != null && def.HasValue && def.Value.Id == "W13")
            {
                var state = StateFor((int)player.GetCurrentBiome());
                state.Id = "W13";
                state.EndsAt = double.PositiveInfinity;
                return state;
            }
            return player != null ? StateFor((int)player.GetCurrentBiome()) : default(WeatherRules.State);
        }

        /// <summary>
        /// Clearing _lastPacked makes the next PullKey apply whatever key exists, and syncing
        /// _effectsOn keeps OnSetting from raising a second time.
        /// </summary>
        private static void ResetSession()
        {
            WeatherEnvironmentForecast.Reset();
            if (_rpc != null) _rpc.m_functions.Remove(RpcName.GetStableHashCode());
            _rpc = null;
            States.Clear();
            _lastPacked = "";
            _effectsOn = Enabled;
            Raise();
        }

        private static class Patches
        {
            [HarmonyPatch(typeof(ZoneSystem), "RPC_SetGlobalKey")]
            [HarmonyPrefix]
            private static bool WeatherKeyAuthority(long sender, string name, bool __runOriginal = true)
            {
                // Outside weather keys, or on a client, the request passes; on the host, a weather
                // key is set only when the sender is the host's own uid.
                if (!__runOriginal) return false;
                return !BiomeWeatherRules.IsWeatherKey(name) || !Weather.IsServer() ||
                       WeatherRules.AcceptSender(sender, ZNet.GetUID());
            }

            [HarmonyPatch(typeof(ZoneSystem), "RPC_RemoveGlobalKey")]
            [HarmonyPrefix]
            private static bool WeatherKeyRemoval(long sender, string name, bool __runOriginal = true)
            {
                // The same rule as for setting, applied to removal.
                if (!__runOriginal) return false;
                return !BiomeWeatherRules.IsWeatherKey(name) || !Weather.IsServer() ||
                       WeatherRules.AcceptSender(sender, ZNet.GetUID());
            }

            [HarmonyPatch(typeof(ZoneSystem), "GlobalKeyAdd")]
            [HarmonyPostfix]
            private static void GlobalKeyAdded(string keyStr)
            {
                // Adding a transient key prunes those keys from the profile's stored world keys.
                if (WorldProfileKeyRules.Transient(keyStr))
                    SafeRegister.Run("World.ProfileKeys", PruneProfileKeys);
            }

            [HarmonyPatch(typeof(ZNet), "Awake")]
            [HarmonyPrefix]
            private static void WorldEntry()
            {
                // Clears state from a previous world before the new session starts.
                ResetSession();
            }

            [HarmonyPatch(typeof(ZNet), "OnDestroy")]
            [HarmonyPrefix]
            private static void WorldDestroyed()
            {
                SafeRegister.Run("Weather.OnDestroy", ResetSession);
            }

            [HarmonyPatch(typeof(ZNet), "StopAll")]
            [HarmonyPrefix]
            private static void WorldStopped()
            {
                SafeRegister.Run("Weather.StopAll", ResetSession);
            }

            [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
            [HarmonyPostfix]
            private static void OnConnect()
            {
                // Registers the handler on the current RPC instance when a peer connects to the
                // server.
                if (!IsServer()) return;
                EnsureRpc();
            }

            [HarmonyPatch(typeof(Game), "Start")]
            [HarmonyPostfix]
            private static void OnGameStart()
            {
                // On game start, the server adopts any weather key already present before its
                // first tick.
                SafeRegister.Run("World.ProfileKeys", PruneProfileKeys);
                EnsureRpc();
                if (IsServer()) PullKey();
            }
        }
    }
}
