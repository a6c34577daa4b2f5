/*
 * Tracks the season from the world day, the settings and an optional sleep gate, and keeps the
 * gate's settled day in step between host and clients. Calculate passes the world day, settled
 * day, gate, pin, per-season lengths and start season to SeasonRules.Resolve. Check stores the
 * result in _info and raises Changed when the season differs from the last one it saw, except on
 * its first call. The host packs the settled day into a global key and broadcasts it over a routed
 * RPC, and clients pick it up from the RPC and by polling the key. A Watcher polls every half
 * second, and Harmony patches remap the day clock, tint the lighting by season, limit who may
 * change the key, note sleep skips and reset the session around ZNet's lifetime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.World
{
    public static class Seasons
    {
        /// <summary>
        /// The key is written as this name, a space and the packed settled day, and it is looked up
        /// and removed by the name alone.
        /// </summary>
        public const string StateKey = "MWSeason";
        public const string RpcName = "CyriBex.World.Season";

        private static Setting<bool> _on;
        private static Setting<float> _days;
        private static Setting<string> _start;
        private static Setting<bool> _gate;
        private static Setting<string> _pin;
        /// <summary>
        /// Parsed copy of the start-season setting, kept so Calculate does not parse it on every
        /// call.
        /// </summary>
        private static Season _startSeason = Season.Spring;
        /// <summary>
        /// Result of the last Calculate that Check stored; Info, Current and Holding read it.
        /// </summary>
        private static SeasonClock.Info _info;
        private static Season _last;
        /// <summary>
        /// Stays false until the first Check, which records the season without raising Changed, so
        /// loading a world raises no change.
        /// </summary>
        private static bool _known;
        /// <summary>
        /// World day the sleep gate last settled on; 0 means none yet, and HostTick settles on the
        /// first day that is at least 1.
        /// </summary>
        private static int _settled;
        /// <summary>
        /// Set by the SkipToMorning postfix on the host and used up by HostTick once the skip has
        /// ended.
        /// </summary>
        private static bool _sleeping;
        public static event Action<Season> Changed;

        public static bool Enabled => _on != null && _on.Value;
        public static bool SleepGate => Enabled && _gate != null && _gate.Value;
        public static Season Start => _startSeason;
        /// <summary>
        /// The slider value is rounded and kept at least 1, so 7.6 gives 8; before Init it is 10.
        /// </summary>
        public static int DaysPerSeason =>
            _days != null ? Math.Max(1, (int)Math.Round(_days.Value)) : 10;
        internal static int[] Lengths => SeasonPresetRules.Lengths(SeasonPresets.Active, DaysPerSeason);
        /// <summary>
        /// A disabled system never pins, and "Off" stands in for the pin before Init.
        /// </summary>
        public static Season? Override => Enabled ? SeasonRules.ParsePin(_pin == null ? "Off" : _pin.Value) : null;
        /// <summary>
        /// True while the gate keeps an older season: the season worked out from the raw world day
        /// differs from the resolved one in _info. For example, a day that crosses into Summer
        /// while _info still shows Spring counts as holding until the gate settles.
        /// </summary>
        public static bool Holding =>
            SleepGate && SeasonClock.At(
                Enabled ? WorldDay() : 1, Lengths, _startSeason).Season != _info.Season;
        internal static int SettledDay => _settled;
        internal static void CancelSleep() => _sleeping = false;
        public static SeasonClock.Info Info => _info;
        public static Season Current => _info.Season;

        /// <summary>
        /// While disabled, day 1 is used, so the result is the opening day of the start season.
        /// </summary>
        internal static SeasonClock.Info Calculate(int worldDay) =>
            SeasonRules.Resolve(
                Enabled ? worldDay : 1, _settled, SleepGate, Override, Lengths, _startSeason);

        internal static int WorldDay()
        {
            // Gives day 0 outside a world, when EnvMan or ZNet is missing.
            if (!EnvMan.instance || !ZNet.instance) return 0;
            return EnvMan.instance.GetDay();
        }

        public static void Init(SettingsPage page)
        {
            _on = page.Toggle("seasons", "Seasons", true);
            _days = page.Slider("days_per_season", "Days per season", 10f, 1f, 60f, 1f);
            _start = page.Choice(
                "start_season", "Start season", "Spring", SeasonClock.Names);
            _gate = page.Toggle(
                "seasons_sleep_gate", "Season changes on sleep", false);
            _pin = page.Choice("season_override", "Season override", "Off", SeasonRules.PinNames);
            // Each setting change runs Check, so the season, the gate settlement and the
            // production tracking follow a change at once.
            _on.Changed += Check;
            _days.Changed += Check;
            _start.Changed += Check;
            _gate.Changed += Check;
            _pin.Changed += Check;
            // Taken before any Check so TrackGate does not read the gate's starting state as a
            // switch.
            _gateWas = SleepGate;
            _startSeason = _start == null
                ? Season.Spring : SeasonClock.Parse(_start.Value, Season.Spring);
            _info = Calculate(WorldDay());
            _harmony = new Harmony("miteren.cyribex.world.seasons");
            _harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(_harmony, "world seasons");
            // The watcher object is kept across scene loads so polling goes on through world
            // changes.
            var watcher = new GameObject("CyriBex.Seasons");
            UnityEngine.Object.DontDestroyOnLoad(watcher);
            watcher.AddComponent<Watcher>();
            LedgerTrack.Object(watcher, "world seasons watcher");
            // Cleanup nulls the settings, which turns Enabled off; the Check inside ResetSession
            // then resolves day 1 of Spring, and Changed is cleared only after it so no handler
            // sees that final state.
            Ledger.Add("world seasons state", () =>
            {
                if (_on != null) _on.Changed -= Check;
                if (_days != null) _days.Changed -= Check;
                if (_start != null) _start.Changed -= Check;
                if (_gate != null) _gate.Changed -= Check;
                if (_pin != null) _pin.Changed -= Check;
                _on = null; _days = null; _start = null; _gate = null; _pin = null;
                _known = false; _startSeason = Season.Spring; _gateWas = false;
                ResetSession();
                Changed = null;
            });
        }

        /// <summary>
        /// TrackGate runs first so a gate switch settles the day before this call computes the
        /// season.
        /// </summary>
        internal static void Check()
        {
            TrackGate();
            // An unreadable start value keeps the previous start season, unlike Init, which falls
            // back to Spring.
            _startSeason = _start == null
                ? Season.Spring : SeasonClock.Parse(_start.Value, _startSeason);
            SeasonClock.Info now = Calculate(WorldDay());
            _info = now;
            SeasonModifiers.TrackProduction();
            // Changed is raised only when the season itself changes; a new day inside the same
            // season only refreshes _info.
            if (_known && now.Season == _last) return;
            bool first = !_known;
            _known = true;
            _last = now.Season;
            if (!first) Changed?.Invoke(now.Season);
        }

        private static bool IsServer() => ZNet.instance == null || ZNet.instance.IsServer();

        private static bool _gateWas;

        private static void TrackGate()
        {
            // Settle calls Check, which calls TrackGate again; storing the new state before that
            // call makes the nested call return at once.
            bool now = SleepGate;
            if (now == _gateWas) return;
            bool was = _gateWas;
            _gateWas = now;
            // SeasonRules.GateTransition picks the settled day for the switch, and an unchanged
            // mark skips the write and broadcast.
            int mark = SeasonRules.GateTransition(was, now, IsServer(), WorldDay(), _settled);
            if (mark != _settled) Settle(mark);
        }

        internal static void DebugSlept()
        {
            // Takes effect only on the host in a world with the gate on, and settles on the
            // current day as a finished sleep would.
            if (!ZNet.instance || !IsServer() || !SleepGate) return;
            Settle(WorldDay());
        }

        private static void EnsureRpc()
        {
            // Nothing is done while the same ZRoutedRpc is registered; a new instance means a new
            // session and needs registering again.
            if (ZRoutedRpc.instance == null || _rpc == ZRoutedRpc.instance) return;
            if (_rpc != null)
                _rpc.m_functions.Remove(StringExtensionMethods.GetStableHashCode(RpcName));
            // Any entry under the hash is removed from the old and the new instance before
            // registering, so only this handler remains.
            ZRoutedRpc.instance.m_functions.Remove(StringExtensionMethods.GetStableHashCode(RpcName));
            RoutedRpcGuard.Register(RpcName);
            ZRoutedRpc.instance.Register<string>(RpcName, OnRpc);
            _rpc = ZRoutedRpc.instance;
        }

        private static void OnRpc(long sender, string packed)
        {
            // The host is the source of the value and ignores the message.
            if (IsServer()) return;
            ZNetPeer server = ZNet.instance.GetServerPeer();
            bool accepted = WeatherRules.AcceptSender(sender, server == null ? 0L : server.m_uid);
            // The message is used only from the server peer and only when it is not null and at
            // most 16 characters long.
            if (!accepted || packed == null || packed.Length > 16) return;
            ApplyPacked(packed);
        }

        private static void Settle(int day)
        {
            // The order matters: the day is stored, then written to the key and broadcast, and
            // only then is the season recomputed.
            _settled = day;
            Persist(true);
            Check();
        }

        private static void AsHost(Action write)
        {
            // The counter tells the key-change prefixes that this write comes from this code;
            // finally keeps it balanced when the write throws.
            _hostWrite++;
            try { write(); }
            finally { _hostWrite--; }
        }

        /// <summary>
        /// Last packed value written or applied; PullKey and ApplyPacked compare with it to skip
        /// values they have already handled.
        /// </summary>
        private static string _lastPacked = "";

        private static void Persist(bool broadcast)
        {
            string packed = SeasonRules.PackDay(_settled);
            _lastPacked = packed;
            if (ZoneSystem.instance != null)
            {
                AsHost(() =>
                {
                    // An empty packed value removes the key instead of writing it with no value.
                    if (string.IsNullOrEmpty(packed)) TryRemoveKey();
                    else ZoneSystem.instance.SetGlobalKey(StateKey + " " + packed);
                });
            }
            // Every caller writes the key locally, but only the host broadcasts, and only when
            // asked.
            if (!broadcast || !IsServer()) return;
            EnsureRpc();
            if (ZRoutedRpc.instance == null) return;
            // 0L is ZRoutedRpc.Everybody, so every peer gets the message; null is sent as an empty
            // string.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, new object[] { packed ?? "" });
        }

        private static void TryRemoveKey()
        {
            if (ZoneSystem.instance == null) return;
            ZoneSystem.instance.RemoveGlobalKey(StateKey);
        }

        private static void ApplyPacked(string packed)
        {
            // A day this world has not reached is rejected and logged once, with the text cut to
            // 12 characters.
            if (!SeasonRules.ValidSettledDay(packed, WorldDay()))
            {
                MwLog.WarnOnce("season settled day",
                    "season settled day " +
                    (packed.Length > 12 ? packed.Substring(0, 12) : packed) +
                    " is not a day this world has reached; ignored");
                return;
            }
            int day = SeasonRules.UnpackDay(packed);
            // A day equal to the current one is skipped only when its packed form also matches the
            // last one, so a differently formatted value is still normalised.
            if (day == _settled && string.Equals(
                    SeasonRules.PackDay(day), _lastPacked, StringComparison.Ordinal)) return;
            _settled = day;
            // Stores the re-packed form so the next PullKey compares with the canonical text.
            _lastPacked = SeasonRules.PackDay(_settled);
            Check();
        }

        private static void PullKey()
        {
            if (ZoneSystem.instance == null) return;
            string value;
            // A missing key reads as an empty string; if something was written before, that empty
            // value goes through ApplyPacked's validation.
            if (!ZoneSystem.instance.GetGlobalKey(StateKey, out value)) value = "";
            string packed = value ?? "";
            if (string.Equals(packed, _lastPacked, StringComparison.Ordinal)) return;
            ApplyPacked(packed);
        }

        private static void HostTick()
        {
            if (EnvMan.instance == null) return;
            // With the gate off, a pending sleep is dropped so turning the gate on later does not
            // settle on an old sleep.
            if (!SleepGate) { _sleeping = false; return; }
            // The first day that is at least 1 is settled at once, so the gate has a starting
            // point.
            if (_settled <= 0)
            {
                int day = WorldDay();
                if (day >= 1) Settle(day);
                return;
            }
            // Waits for the skip to end before settling: if a sleep on day 5 skips to the morning
            // of day 6, the next tick after the skip settles day 6.
            if (_sleeping && !EnvMan.instance.IsTimeSkipping())
            {
                _sleeping = false;
                Settle(WorldDay());
            }
        }

        private static void ResetSession()
        {
            // Clears the notice state, the RPC handler and the settled day, then runs Check so
            // _info matches the cleared state.
            Notice.Reset();
            if (_rpc != null) _rpc.m_functions.Remove(StringExtensionMethods.GetStableHashCode(RpcName));
            _rpc = null;
            _settled = 0;
            _lastPacked = "";
            _sleeping = false;
            Check();
        }

        private static Harmony _harmony;
        private static ZRoutedRpc _rpc;
        private static int _hostWrite;
        private static readonly SeasonNoticeRules Notice = new SeasonNoticeRules();
        private sealed class Watcher : MonoBehaviour
        {
            /// <summary>
            /// Unscaled time is used, so the half-second poll keeps running when the time scale is
            /// slowed or set to zero.
            /// </summary>
            private float _next;

            private void Update()
            {
                if (Time.unscaledTime < _next) return;
                _next = Time.unscaledTime + 0.5f;
                if (!ZNet.instance) return;
                // The RPC is registered before the key is pulled, and host sleep handling runs
                // before Check, so this tick's settlement is already in the season Check computes.
                EnsureRpc();
                SeasonPresets.Tick();
                PullKey();
                if (IsServer()) HostTick();
                Check();
                EnvMan env = EnvMan.instance;
                Player local = Player.m_localPlayer;
                if (env != null)
                {
                    SeasonNoticeRules notice = Notice;
                    Season season = Current;
                    int day = WorldDay();
                    int dayOfSeason = Info.Day;
                    // True once at least 15 percent of the current day has passed, which for a
                    // 1200 s day means from 180 s into it.
                    bool notable = ZNet.instance.GetTimeSeconds() % env.m_dayLengthSec
                        >= env.m_dayLengthSec * 0.15f;
                    // No season message is offered while a season is pinned or when there is no
                    // local player.
                    bool inWorld = Enabled && Override == null && local != null;
                    if (notice.Observe(season, day, dayOfSeason, notable, inWorld))
                        local.Message(MessageHud.MessageType.Center,
                            Lang.T("world.season_begins", "{0} begins",
                                SeasonStatusRules.SeasonName(Current, WorldHudText.Text)));
                }
            }
        }

        private static class Patches
        {
            [HarmonyPatch(typeof(EnvMan), "RescaleDayFraction"), HarmonyPrefix]
            private static bool SeasonalDayFraction(float fraction, ref float __result, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                if (!SeasonModifiers.ModifiersOn) return true;
                float ratio = SeasonModifiers.NightRatio(Calculate(WorldDay()).Season);
                // RemapDayFraction fills __result from the season's night ratio, and its return
                // value decides whether the game's own rescale still runs.
                return SeasonRules.RemapDayFraction(fraction, ratio, ref __result);
            }

            private struct LightState
            {
                public EnvSetup Env;
                public Color Day, Night, Morning, Evening, AmbientDay, AmbientNight;
                public float DayIntensity, NightIntensity;
            }

            [HarmonyPatch(typeof(EnvMan), "SetEnv"), HarmonyPrefix]
            private static void SeasonalLight(EnvSetup env, out LightState __state)
            {
                __state = default;
                if (!SeasonModifiers.ModifiersOn || env == null) return;
                Season season = Calculate(WorldDay()).Season;
                float lightness = SeasonModifiers.LightBrightness(season);
                int tint = SeasonModifiers.LightTint(season);
                // With neutral settings __state keeps a null Env, so the finalizer restores
                // nothing.
                if (lightness == 1f && tint == 0xFFFFFF) return;
                __state = new LightState
                {
                    Env = env, Day = env.m_sunColorDay, Night = env.m_sunColorNight,
                    Morning = env.m_sunColorMorning, Evening = env.m_sunColorEvening,
                    AmbientDay = env.m_ambColorDay, AmbientNight = env.m_ambColorNight,
                    DayIntensity = env.m_lightIntensityDay, NightIntensity = env.m_lightIntensityNight
                };
                // The tint holds red, green and blue in its three low bytes; for example 0xFF8000
                // gives (1, 0.502, 0).
                Color colour = new Color(
                    ((tint >> 16) & 0xFF) / 255f, ((tint >> 8) & 0xFF) / 255f,
                    (tint & 0xFF) / 255f, 1f);
                env.m_sunColorDay *= colour;
                env.m_sunColorNight *= colour;
                env.m_sunColorMorning *= colour;
                env.m_sunColorEvening *= colour;
                env.m_lightIntensityDay *= lightness;
                env.m_lightIntensityNight *= lightness;
                // The ambient colours have no intensity field in this patch, so the tint and the
                // brightness are folded into one colour for them.
                Color ambient = new Color(
                    colour.r * lightness, colour.g * lightness, colour.b * lightness, 1f);
                env.m_ambColorDay *= ambient;
                env.m_ambColorNight *= ambient;
            }

            /// <summary>
            /// As a finalizer it restores the colours even when SetEnv throws.
            /// </summary>
            [HarmonyPatch(typeof(EnvMan), "SetEnv"), HarmonyFinalizer]
            private static void RestoreSeasonalLight(LightState __state)
            {
                EnvSetup env = __state.Env;
                if (env == null) return;
                env.m_sunColorDay = __state.Day;
                env.m_sunColorNight = __state.Night;
                env.m_sunColorMorning = __state.Morning;
                env.m_sunColorEvening = __state.Evening;
                env.m_ambColorDay = __state.AmbientDay;
                env.m_ambColorNight = __state.AmbientNight;
                env.m_lightIntensityDay = __state.DayIntensity;
                env.m_lightIntensityNight = __state.NightIntensity;
            }

            /// <summary>
            /// Describes the routed packet being handled; the prefix saves the old value and the
            /// finalizer puts it back, so the note covers only the current packet, nested calls
            /// included.
            /// </summary>
            private static SeasonRules.Arrival _arrival;

            [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC"), HarmonyPrefix]
            private static void NoteArrival(ZRoutedRpc __instance, ZRpc rpc, ZPackage pkg, out SeasonRules.Arrival __state)
            {
                __state = _arrival;
                int method;
                // Only packets carrying the set-key or remove-key hash change the note.
                if (!MethodHash(pkg, out method)) return;
                if (method != SeasonRules.SetKeyHash
                    && method != SeasonRules.RemoveKeyHash) return;
                _arrival = SeasonRules.Note(
                    _arrival, method, RoutedSender.ArrivalPeer(__instance, rpc));
            }

            [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC"), HarmonyFinalizer]
            private static void RestoreArrival(SeasonRules.Arrival __state)
            {
                _arrival = __state;
            }

            /// <summary>
            /// Reads the four bytes at offset 36 from the reader's current position without
            /// consuming them: at least 40 bytes must remain, and the position is always put back.
            /// </summary>
            private static bool MethodHash(ZPackage pkg, out int hash)
            {
                hash = 0;
                BinaryReader reader = pkg == null ? null : pkg.m_reader;
                if (reader == null) return false;
                Stream stream = reader.BaseStream;
                long start = stream.Position;
                if (stream.Length - start < 40L)
                    return false;
                try
                {
                    stream.Position = start + 36L;
                    hash = reader.ReadInt32();
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
                finally
                {
                    stream.Position = start;
                }
            }

            [HarmonyPatch(typeof(ZoneSystem), "RPC_SetGlobalKey"), HarmonyPrefix]
            private static bool SeasonKeyAuthority(string name, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                // SeasonRules.AcceptKeyChange decides from the role, the key name, whether this
                // code is writing through AsHost, and the arrival note of the current packet.
                return SeasonRules.AcceptKeyChange(
                    IsServer(), name, _hostWrite > 0, _arrival.KeyPacket);
            }

            [HarmonyPatch(typeof(ZoneSystem), "RPC_RemoveGlobalKey"), HarmonyPrefix]
            private static bool SeasonKeyRemoval(string name, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                return SeasonRules.AcceptKeyChange(
                    IsServer(), name, _hostWrite > 0, _arrival.KeyPacket);
            }

            [HarmonyPatch(typeof(EnvMan), "SkipToMorning"), HarmonyPostfix]
            private static void SleptThrough()
            {
                // Only the host marks a sleep, and only while the gate is on; HostTick settles it
                // after the skip ends.
                if (IsServer() && SleepGate) _sleeping = true;
            }

            [HarmonyPatch(typeof(ZNet), "Awake"), HarmonyPrefix]
            private static void WorldEntry()
            {
                // The prefix clears the last session's state before the new ZNet starts, and the
                // postfix below runs after ZNet has set up its network role.
                ResetSession();
            }

            [HarmonyPatch(typeof(ZNet), "Awake"), HarmonyPostfix]
            private static void NetworkRoleEstablished()
            {
                SeasonPresets.OnNetworkInstance();
            }

            [HarmonyPatch(typeof(ZNet), "OnDestroy"), HarmonyPrefix]
            private static void WorldDestroyed()
            {
                // Each reset runs through SafeRegister.Run under its own label.
                SafeRegister.Run("Seasons.OnDestroy", ResetSession);
                SafeRegister.Run("SeasonPresets.OnDestroy", SeasonPresets.OnNetworkGone);
            }

            [HarmonyPatch(typeof(ZNet), "StopAll"), HarmonyPrefix]
            private static void WorldStopped()
            {
                SafeRegister.Run("Seasons.StopAll", ResetSession);
            }

            [HarmonyPatch(typeof(ZNet), "OnNewConnection"), HarmonyPostfix]
            private static void OnConnect()
            {
                // On the host, a new connection makes sure the RPC is registered before the
                // settled day is sent.
                if (!IsServer()) return;
                EnsureRpc();
            }

            [HarmonyPatch(typeof(Game), "Start"), HarmonyPostfix]
            private static void OnGameStart()
            {
                // Game start covers clients as well, which never pass the host-only check in
                // OnConnect.
                EnsureRpc();
            }
        }
    }
}
