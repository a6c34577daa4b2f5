using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.World {
    /// <summary>
    /// Seasonal gameplay modifiers: production speed, harvest yield, fuel burn, weather weights, raid
    /// chance and events, trader stock, and light. Each factor comes from the active season preset
    /// when there is one, else from the season settings, and the result scales what the game uses
    /// for one update before the native value is put back.
    ///
    /// Smelter, beehive, and cooking progress is rescaled around each update so it carries across a
    /// changed rate, and fireplace fuel burns at the season's rate. Fermenting pins each batch's
    /// duration to its own history of production rates.
    /// </summary>
    public static class SeasonModifiers {
        static CyriBex.Core.Setting<bool> _on;
        private static void Warn(string line) { MwLog.Warn(line); }
        static CyriBex.Core.Setting<string> _production, _yield, _fuel, _weatherWeights;
        static CyriBex.Core.Setting<string> _raidChance, _raidEvents, _traderStock;
        static CyriBex.Core.Setting<string> _nightRatio, _lightBrightness, _lightTint;
        static Harmony _harmony;

        // Each season override is parsed once per distinct setting value.
        readonly static SeasonListCache<Dictionary<Season, float>> _productionList =
            new SeasonListCache<Dictionary<Season, float>>();
        readonly static SeasonListCache<Dictionary<Season, float>> _yieldList =
            new SeasonListCache<Dictionary<Season, float>>();
        readonly static SeasonListCache<Dictionary<Season, float>> _fuelList =
            new SeasonListCache<Dictionary<Season, float>>();
        readonly static SeasonListCache<Dictionary<Season, Dictionary<string, float>>> _weatherList =
            new SeasonListCache<Dictionary<Season, Dictionary<string, float>>>();
        readonly static SeasonListCache<Dictionary<Season, float>> _raidChanceList =
            new SeasonListCache<Dictionary<Season, float>>();
        readonly static SeasonListCache<Dictionary<Season, List<SeasonListRules.Entry>>> _raidEventsList =
            new SeasonListCache<Dictionary<Season, List<SeasonListRules.Entry>>>();
        readonly static SeasonListCache<Dictionary<Season, float>> _nightList =
            new SeasonListCache<Dictionary<Season, float>>();
        readonly static SeasonListCache<Dictionary<Season, float>> _brightnessList =
            new SeasonListCache<Dictionary<Season, float>>();
        readonly static SeasonListCache<Dictionary<Season, int>> _tintList =
            new SeasonListCache<Dictionary<Season, int>>();
        readonly static SeasonListCache<Dictionary<Season, List<SeasonListRules.Entry>>> _traderList =
            new SeasonListCache<Dictionary<Season, List<SeasonListRules.Entry>>>();

        /// <summary>
        /// Off unless both this feature's toggle and the season clock are on. Before Init, or after
        /// teardown, the null setting reads as off, so every factor below falls back to its neutral
        /// value.
        /// </summary>
        static bool On {
            get { return _on != null && _on.Value && Seasons.Enabled; }
        }
        internal static bool ModifiersOn { get { return On; } }

        public static void Init(SettingsPage page) {
            _on = page.Toggle("season_modifiers", "Seasonal modifiers", true, SettingPolicy.RequireShared, false);
            _production = page.Text("season_production_speed", "Season production speed", "", SettingPolicy.RequireShared, true);
            _yield = page.Text("season_yield", "Season harvest yield", "", SettingPolicy.RequireShared, true);
            _fuel = page.Text("season_fuel_use", "Season fuel burn rate", "", SettingPolicy.RequireShared, true);
            _weatherWeights = page.Text("season_weather_weights", "Season weather weights", "", SettingPolicy.RequireShared, true);
            _raidChance = page.Text("season_raid_chance", "Season raid chance", "", SettingPolicy.RequireShared, true);
            _raidEvents = page.Text("season_raid_events", "Season raid events", "", SettingPolicy.RequireShared, true);
            _traderStock = page.Text("season_trader_stock", "Season trader stock", "", SettingPolicy.RequireShared, true);
            _nightRatio = page.Text("season_night_ratio", "Season night ratio", "", SettingPolicy.RequireShared, true);
            _lightBrightness = page.Text("season_light_brightness", "Season light brightness", "", SettingPolicy.RequireShared, true);
            _lightTint = page.Text("season_light_tint", "Season light tint", "", SettingPolicy.RequireShared, true);
            // A changed rate is recorded in the fermenter history at the moment it changes.
            _production.Changed += TrackProduction;
            // Switching the feature on or off changes the effective rate too.
            _on.Changed += TrackProduction;
            _harmony = new Harmony("miteren.cyribex.world.seasonmods");
            _harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(_harmony, "world season modifiers");
            Ledger.Add("world season modifiers state", () => {
                // Unsubscribe before releasing the page: a Changed handler can fire later from an
                // unrelated settings write, and nulling the page does not release the handler list.
                _production.Changed -= TrackProduction;
                _on.Changed -= TrackProduction;
                Patches.FermenterSpeeds.Clear();
                // With the settings nulled, On is false and every getter returns its neutral value
                // until Init runs again.
                _on = null; _production = null; _yield = null; _fuel = null; _weatherWeights = null;
                _raidChance = null; _raidEvents = null; _traderStock = null;
                // The caches hold results parsed from the released page, so they are emptied and a
                // later Init parses afresh.
                _productionList.Reset(); _yieldList.Reset(); _fuelList.Reset();
                _weatherList.Reset(); _raidChanceList.Reset(); _raidEventsList.Reset();
                _traderList.Reset(); _nightList.Reset(); _brightnessList.Reset(); _tintList.Reset();
                _nightRatio = null; _lightBrightness = null; _lightTint = null;
            });
        }

        /// <summary>The factor one season setting produces for the season it names, defaulting to the
        /// current one, with the built-in value behind it. No change while the feature is off or the
        /// setting is missing.</summary>
        static float Resolve(CyriBex.Core.Setting<string> setting,
                             SeasonListCache<Dictionary<Season, float>> cache, string name,
                             Season? season = null, float builtIn = 1f) {
            // Off or uninitialised gives exactly 1. The patches compare with == against that value
            // to skip their rescaling entirely.
            if (setting == null || !On) {
                return 1f;
            }
            Dictionary<Season, float> factors = cache.Get(setting.Value, name,
                SeasonModifierRules.Parse, Warn);
            return SeasonProfileRules.Resolve(true, factors, season ?? Seasons.Current, builtIn);
        }

        /// <summary>The night-to-day ratio for a season.</summary>
        /// <param name="season">The season to describe.</param>
        internal static float NightRatio(Season season) {
            // The fallback is the season's own built-in ratio rather than 1, so an unconfigured
            // setting still varies by season.
            return Resolve(_nightRatio, _nightList, "Season night ratio", season,
                SeasonProfileRules.NightRatio(season));
        }
        /// <summary>The light brightness factor for a season.</summary>
        internal static float LightBrightness(Season season) {
            return Resolve(_lightBrightness, _brightnessList, "Season light brightness", season);
        }
        /// <summary>The setting's light tint for a season. White while off or unconfigured.</summary>
        internal static int LightTint(Season season) {
            if (!On || _lightTint == null) {
                return 0xFFFFFF;
            }
            return SeasonRules.LightTint(_tintList.Get(_lightTint.Value, "Season light tint",
                SeasonRules.ParseLightTints, Warn), season);
        }
        /// <summary>Records the current production rate in the fermenter history at the present
        /// game time.</summary>
        internal static void TrackProduction() {
            // Before a world is up there is no game time to stamp. BatchDuration observes the rate
            // on each call, so a change skipped here is recorded on the next one.
            if (_production == null || ZNet.instance == null) {
                return;
            }
            Patches.FermenterSpeeds.Observe(Production(), ZNet.instance.GetTime().Ticks);
        }

        internal static float Production() {
            if (!On) {
                return 1f;
            }
            var preset = SeasonPresets.Active;
            if (preset != null) {
                // Preset arrays are indexed by the season's ordinal, so each must hold an entry
                // for every season. Preset values go through Clamp; setting values go through
                // SeasonProfileRules.Resolve instead.
                return SeasonModifierRules.Clamp(preset.Production[(int)Seasons.Current]);
            }
            return Resolve(_production, _productionList, "Season production speed", null,
                SeasonProfileRules.Production(Seasons.Current));
        }

        /// <summary>Bees read the production setting with their own built-in value behind it, or the
        /// preset's production while a preset is active.</summary>
        internal static float Honey() {
            if (!On) {
                return 1f;
            }
            if (SeasonPresets.Active == null) {
                // This reads the same setting and cache as Production. A season the setting leaves
                // out falls back to the honey built-in rather than the production one.
                return Resolve(_production, _productionList, "Season production speed", null,
                    SeasonProfileRules.Honey(Seasons.Current));
            }
            return Production();
        }

        /// <summary>The crop rate override. An active preset always gives its production factor;
        /// else the production setting overrides only the seasons it names, and an unparsed value or
        /// no entry for the current season yields null.</summary>
        internal static float? CropRateOverride() {
            if (!On || _production == null) {
                return null;
            }
            // A preset always yields a value, so crops follow the preset even in seasons the
            // setting would leave out.
            if (SeasonPresets.Active != null) {
                return Production();
            }
            Dictionary<Season, float> factors = _productionList.Get(_production.Value,
                "Season production speed", SeasonModifierRules.Parse, Warn);
            float rate;
            // Null lets the caller keep the crop's own rate instead of taking a built-in factor.
            return factors != null && factors.TryGetValue(Seasons.Current, out rate) ? (float?)rate : null;
        }
        internal static float Yield() {
            if (!On) {
                return 1f;
            }
            var preset = SeasonPresets.Active;
            // Yield has no per-season built-in, so a season the setting does not name yields 1.
            return preset != null
                ? SeasonModifierRules.Clamp(preset.Yield[(int)Seasons.Current])
                : Resolve(_yield, _yieldList, "Season harvest yield", null, 1f);
        }

        internal static float Fuel() {
            if (!On) {
                return 1f;
            }
            var preset = SeasonPresets.Active;
            if (preset != null) {
                return SeasonModifierRules.Clamp(preset.Fuel[(int)Seasons.Current]);
            }
            return Resolve(_fuel, _fuelList, "Season fuel burn rate", null,
                SeasonProfileRules.Fuel(Seasons.Current));
        }

        /// <summary>Weather weight terms for the queried season, defaulting to the current one: the
        /// active preset's table when there is a preset, else the weather weights setting's entry for
        /// that season.</summary>
        internal static Dictionary<string, float> WeatherTerms(Season? season = null) {
            Season target = season ?? Seasons.Current;
            var preset = SeasonPresets.Active;
            Dictionary<string, float> preferred = null;
            // The preset table is read even while the feature is off. ActiveWeatherTerms receives
            // On and decides whether either table applies.
            if (preset != null && preset.Weather != null) {
                preferred = preset.Weather[(int)target];
            }
            Dictionary<string, float> source = null;
            // The setting is read only when there is no preset, so a preset's table is never mixed
            // with the setting's.
            if (preset == null && On && _weatherWeights != null) {
                Dictionary<Season, Dictionary<string, float>> byName = _weatherList.Get(_weatherWeights.Value, "Season weather weights", SeasonWeatherRules.Parse, Warn);
                if (byName != null) {
                    byName.TryGetValue(target, out source);
                }
            }
            return SeasonModifierRules.ActiveWeatherTerms(On, preset != null, preferred, source);
        }

        /// <summary>The raid chance factor for the current season, with the season's built-in raid
        /// value behind the setting.</summary>
        internal static float RaidChance() {
            return Resolve(_raidChance, _raidChanceList, "Season raid chance",
                null, SeasonProfileRules.Raids(Seasons.Current));
        }

        /// <summary>The raid interval factor, resolved from the same setting as
        /// <see cref="RaidChance"/> with a built-in value of 0.6666667.</summary>
        internal static float RaidInterval() {
            // This uses the same setting and cache as RaidChance, so one parse serves both; only
            // the built-in value behind it differs.
            return Resolve(_raidChance, _raidChanceList, "Season raid chance", null,
                0.6666667f);
        }

        /// <summary>The current season's raid events. Null when the season has no entries, and the
        /// base list is left alone.</summary>
        internal static List<SeasonListRules.Entry> RaidEvents() {
            if (!On || _raidEvents == null) {
                return null;
            }
            Dictionary<Season, List<SeasonListRules.Entry>> byName = _raidEventsList.Get(_raidEvents.Value, "Season raid events", SeasonListRules.Parse, Warn);
            List<SeasonListRules.Entry> list;
            // An empty entry counts as none. A season listed with no events leaves the base raid
            // list in force instead of emptying it.
            return byName != null && byName.TryGetValue(Seasons.Current, out list) && list.Count > 0
                ? list : null;
        }

        /// <summary>The season's trader stock, when it has one rule. Null means the base catalog's
        /// items run unchanged; a void setting leaves the stock alone.</summary>
        internal static List<SeasonListRules.Entry> TraderItems() {
            if (!On || _traderStock == null) {
                return null;
            }
            Dictionary<Season, List<SeasonListRules.Entry>> byName = _traderList.Get(_traderStock.Value, "Season trader stock", SeasonListRules.Parse, Warn);
            List<SeasonListRules.Entry> list;
            // This follows the same rule as raid events: an empty season entry gives null, so the
            // base catalog is kept rather than an empty stock.
            return byName != null && byName.TryGetValue(Seasons.Current, out list) && list.Count > 0
                ? list : null;
        }

        /// <summary>The synced ZDO to rebase against, but only where
        /// this client owns it, because writing one it does not own never
        /// syncs. Null for remote facilities and no network.</summary>
        static ZDO ZdoOf(MonoBehaviour behaviour) {
            var view = behaviour == null ? null : behaviour.GetComponent<ZNetView>();
            return view == null || !view.IsOwner() ? null : view.GetZDO();
        }

        /// <summary>
        /// The saved native values live in static fields, one set per facility kind, so each
        /// prefix/finalizer pair assumes one update of that kind runs at a time with no nesting.
        /// Finalizers run even when the native method throws, so the native values are put back
        /// either way.
        /// </summary>
        static class Patches {
            /// <summary>
            /// Renaming this key leaves the records of existing batches unread under the old key.
            /// </summary>
            const string FermenterBatchKey = "MW_FermenterBatch_v1";

            static bool _smelterHeld;
            static float _smelterDone, _smelterBake, _smelterFactor;
            static float _smelterSpeed, _smelterBurn;
            static bool _beehiveHeld;
            static float _beehiveUnit, _beehiveSpeed;
            static bool _cookHeld;
            static float[] _cookTimes;
            static float _cookFuel, _cookBurn, _cookSpeed;
            static bool _fireHeld;
            static float _fireFuel;
            static bool _pickHeld;
            static int _pickAmount;

            [HarmonyPatch(typeof(Smelter), nameof(Smelter.UpdateSmelter)), HarmonyPrefix]
            static void BeforeSmelter(Smelter __instance) {
                float production = SeasonModifiers.Production();
                float burn = SeasonModifiers.Fuel();
                // Cleared before any early return, so a finalizer never restores values saved by
                // an earlier update.
                _smelterHeld = false;
                // With the fuel step unpatched, the smelter runs wholly stock, production speed
                // included, not just burn.
                if (!_burnLive || (production == 1f && burn == 1f)) {
                    return;
                }
                ZDO zdo = SeasonModifiers.ZdoOf(__instance);
                // Remote smelters are skipped, since only the owner's rescaled timer would sync.
                if (zdo == null) {
                    return;
                }
                _smelterHeld = true;
                _smelterSpeed = production;
                _smelterBurn = burn;
                _smelterDone = __instance.m_secPerProduct;
                _smelterBake = zdo.GetFloat(ZDOVars.s_bakeTimer, 0f);
                // Computed once here for BurnStep, which runs in the middle of this same update.
                _smelterFactor = SeasonModifierRules.BurnFactor(burn, production);
                // The timer and seconds per product change together. AfterSmelter undoes both with
                // the saved _smelterSpeed, so a setting change during the update cannot unbalance
                // the pair.
                zdo.Set(ZDOVars.s_bakeTimer,
                    SeasonModifierRules.ScaledProgress(_smelterBake, production));
                __instance.m_secPerProduct =
                    SeasonModifierRules.SpeedDuration(_smelterDone, production);
            }

            /// <summary>Stands in for UpdateSmelter's fuel subtraction: while a smelter is held the
            /// debit is scaled by its burn factor, otherwise the native debit applies.</summary>
            internal static float BurnStep(float fuel, float nativeDebit) {
                if (!_burnLive) {
                    return fuel - nativeDebit;
                }
                return SeasonModifierRules.FuelAfterStep(fuel, nativeDebit,
                    _smelterHeld ? _smelterFactor : 1f);
            }

            /// <summary>Replaces the subtraction after each divide in UpdateSmelter's fuel step with a
            /// call to <see cref="BurnStep"/>. When the expected sites are not found the body stays
            /// unchanged and seasonal smelter burn is off for the session.</summary>
            [HarmonyPatch(typeof(Smelter), nameof(Smelter.UpdateSmelter)),
                HarmonyTranspiler]
            static IEnumerable<CodeInstruction> BurnEachStep(IEnumerable<CodeInstruction> instructions) {
                var codes = instructions.ToList();
                var ops = new List<SeasonModifierRules.FuelOp>(codes.Count);
                // Only Div and Sub matter for finding the sites, so every other opcode collapses
                // to Other and the rules see the bare shape of the body.
                for (int i = 0; i < codes.Count; i++) {
                    OpCode op = codes[i].opcode;
                    ops.Add(op == OpCodes.Div ? SeasonModifierRules.FuelOp.Div :
                            op == OpCodes.Sub ? SeasonModifierRules.FuelOp.Sub :
                                                SeasonModifierRules.FuelOp.Other);
                }
                // The rules judge from the opcode shape alone whether this is the expected body.
                // Patching goes ahead only when they accept it.
                if (!SeasonModifierRules.ApplySmelterBurn(
                        SeasonModifierRules.FuelSites(ops))) {
                    _burnLive = false;
                    CyriBex.Core.MwLog.Warn(
                        "UpdateSmelter fuel step was not found once; seasonal smelter burn is off for this session");
                    return instructions;   // whole body unchanged
                }
                // Each sub directly after a div is replaced. The static call takes the minuend and
                // subtrahend as its two arguments in the same order and pushes one float, so the
                // stack ends as the sub left it.
                for (int i = 0; i < ops.Count - 1; i++) {
                    if (ops[i] == SeasonModifierRules.FuelOp.Div &&
                            ops[i + 1] == SeasonModifierRules.FuelOp.Sub) {
                        codes[i + 1] = new CodeInstruction(OpCodes.Call,
                            AccessTools.Method(typeof(Patches), nameof(BurnStep)));
                    }
                }
                return codes;
            }

            [HarmonyPatch(typeof(Smelter), nameof(Smelter.UpdateSmelter)), HarmonyFinalizer]
            static void AfterSmelter(Smelter __instance) {
                if (!_smelterHeld) {
                    return;
                }
                _smelterHeld = false;
                // The field is put back before the ownership check, so it is restored even when
                // the ZDO can no longer be written.
                __instance.m_secPerProduct = _smelterDone;
                ZDO zdo = SeasonModifiers.ZdoOf(__instance);
                if (zdo == null) {
                    return;
                }
                // This uses the speed saved in the prefix, so the unscaling matches the scaling
                // even if the setting changed mid-update.
                zdo.Set(ZDOVars.s_bakeTimer,
                    SeasonModifierRules.RestoredProgress(
                        zdo.GetFloat(ZDOVars.s_bakeTimer, 0f), _smelterSpeed));
            }

            /// <summary>A different world opens on fresh rate history rather than the previous
            /// world's.</summary>
            [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake)), HarmonyPrefix]
            static void ResetFermenterHistory() => FermenterSpeeds.Clear();

            /// <summary>The fermentation duration for this batch, resolved from its stored record and
            /// the production rate history; the owner writes back any updated record. Returns the stock
            /// duration when the fermenter is empty or there is no network.</summary>
            static float BatchDuration(Fermenter fermenter, bool newBatch = false) {
                ZNetView view = fermenter.m_nview;
                ZDO zdo = view == null ? null : view.GetZDO();
                // An empty fermenter has no batch. Returning the stock duration makes
                // BeforeFermenter leave the field alone.
                if (zdo == null || ZNet.instance == null ||
                        zdo.GetInt(ZDOVars.s_content, 0) == 0) {
                    return fermenter.m_fermentationDuration;
                }
                long nowTicks = ZNet.instance.GetTime().Ticks;
                float factor = SeasonModifiers.Production();
                // Observing first puts the present rate in the history before the batch is
                // resolved, even when TrackProduction missed the change.
                FermenterSpeeds.Observe(factor, nowTicks);
                bool owner = view.IsOwner();
                FermenterBatchRules.Decision decision = FermenterBatchRules.Resolve(
                    zdo.GetString(FermenterBatchKey, ""),
                    zdo.GetLong(ZDOVars.s_startTime, 0L), nowTicks,
                    zdo.GetOwner(), owner, ModuleSetParity.ServerLacksCyriBex,
                    fermenter.m_fermentationDuration, factor, FermenterSpeeds, newBatch);
                // Non-owners still get a duration to show but never write, because a write from a
                // non-owner would not sync.
                if (owner && decision.Write != null) {
                    zdo.Set(FermenterBatchKey, decision.Write);
                }
                return decision.Duration;
            }

            [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.GetStatus)),
                HarmonyPrefix]
            static void BeforeFermenter(Fermenter __instance, out float? __state) {
                __state = null;
                float duration = BatchDuration(__instance);
                // An exact match means nothing to change, and the null state tells the finalizer
                // there is nothing to restore.
                if (duration == __instance.m_fermentationDuration) {
                    return;
                }
                // The native value travels in Harmony's per-call state, unlike the static fields
                // the other facilities use.
                __state = __instance.m_fermentationDuration;
                __instance.m_fermentationDuration = duration;
            }

            [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.GetStatus)),
                HarmonyFinalizer]
            static void AfterFermenter(Fermenter __instance, float? __state) {
                if (__state.HasValue) {
                    __instance.m_fermentationDuration = __state.Value;
                }
            }

            /// <summary>Notes whether the owned fermenter was empty before the add, so the
            /// whole-duration stamp is taken only once the batch truly becomes nonempty.</summary>
            [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.RPC_AddItem)),
                HarmonyPrefix]
            static void BeforeFermenterAdd(Fermenter __instance, out bool __state) {
                ZNetView view = __instance.m_nview;
                // Sampled before the add runs, because afterwards the content count is no longer
                // zero.
                __state = view != null && view.IsOwner() && view.GetZDO() != null &&
                    view.GetZDO().GetInt(ZDOVars.s_content, 0) == 0;
            }

            [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.RPC_AddItem)),
                HarmonyPostfix]
            static void AfterFermenterAdd(Fermenter __instance, bool __state) {
                // Only the add that turns an empty fermenter nonempty starts a new record. An add
                // to a running batch keeps its record.
                if (__state) {
                    BatchDuration(__instance, true);
                }
            }

            /// <summary>Updates the batch record when the fermentation timer is reset on a nonempty
            /// fermenter this client owns.</summary>
            [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.ResetFermentationTimer)),
                HarmonyPostfix]
            static void FermenterTimerReset(Fermenter __instance) {
                ZNetView view = __instance.m_nview;
                // This skips the same cases as ClearFermenterBatch: not the owner, or a server
                // without CyriBex. It also skips when there is no world, since a reset needs the
                // game time.
                if (view == null || !view.IsOwner() || ZNet.instance == null ||
                        ModuleSetParity.ServerLacksCyriBex) {
                    return;
                }
                ZDO zdo = view.GetZDO();
                // A reset on an empty fermenter has no batch record to update.
                if (zdo == null || zdo.GetInt(ZDOVars.s_content, 0) == 0) {
                    return;
                }
                string write = FermenterBatchRules.ResetTimer(
                    zdo.GetString(FermenterBatchKey, ""),
                    zdo.GetLong(ZDOVars.s_startTime, 0L), ZNet.instance.GetTime().Ticks,
                    zdo.GetOwner());
                if (write != null) {
                    zdo.Set(FermenterBatchKey, write);
                }
            }

            /// <summary>Clears the batch record once the fermenter is empty.</summary>
            static void ClearFermenterBatch(Fermenter fermenter) {
                ZNetView view = fermenter.m_nview;
                if (view == null || !view.IsOwner() || ModuleSetParity.ServerLacksCyriBex) {
                    return;
                }
                ZDO zdo = view.GetZDO();
                // Writes only when a record is stored, so an already cleared fermenter gets no
                // redundant ZDO change.
                if (zdo != null && zdo.GetInt(ZDOVars.s_content, 0) == 0 &&
                        zdo.GetString(FermenterBatchKey, "") != "") {
                    zdo.Set(FermenterBatchKey, "");
                }
            }

            [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.RPC_Tap)),
                HarmonyPostfix]
            static void FermenterTapped(Fermenter __instance) =>
                ClearFermenterBatch(__instance);

            [HarmonyPatch(typeof(Fermenter),
                nameof(Fermenter.DropAllItems)), HarmonyPostfix]
            static void FermenterEmptied(Fermenter __instance) =>
                ClearFermenterBatch(__instance);

            [HarmonyPatch(typeof(Beehive), nameof(Beehive.UpdateBees)),
                HarmonyPrefix]
            static void BeforeBeehive(Beehive __instance) {
                float factor = SeasonModifiers.Honey();
                _beehiveHeld = false;
                // At a neutral rate nothing is saved, so the finalizer does nothing.
                if (factor == 1f) {
                    return;
                }
                ZDO zdo = SeasonModifiers.ZdoOf(__instance);
                if (zdo == null) {
                    return;
                }
                _beehiveHeld = true;
                _beehiveSpeed = factor;
                _beehiveUnit = __instance.m_secPerUnit;
                // Beehives burn no fuel, so only the honey progress and seconds per unit are
                // scaled.
                zdo.Set(ZDOVars.s_product,
                    SeasonModifierRules.ScaledProgress(zdo.GetFloat(ZDOVars.s_product, 0f), factor));
                __instance.m_secPerUnit =
                    SeasonModifierRules.SpeedDuration(_beehiveUnit, factor);
            }

            [HarmonyPatch(typeof(Beehive), nameof(Beehive.UpdateBees)),
                HarmonyFinalizer]
            static void AfterBeehive(Beehive __instance) {
                if (!_beehiveHeld) {
                    return;
                }
                _beehiveHeld = false;
                __instance.m_secPerUnit = _beehiveUnit;
                ZDO zdo = SeasonModifiers.ZdoOf(__instance);
                if (zdo == null) {
                    return;
                }
                zdo.Set(ZDOVars.s_product,
                    SeasonModifierRules.RestoredProgress(
                        zdo.GetFloat(ZDOVars.s_product, 0f), _beehiveSpeed));
            }

            [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.UpdateCooking)),
                HarmonyPrefix]
            static void BeforeCooking(CookingStation __instance) {
                float production = SeasonModifiers.Production();
                float burn = SeasonModifiers.Fuel();
                _cookHeld = false;
                // Either rate alone is enough to hold the station. Fuel is corrected afterwards
                // even when production is 1.
                if (production == 1f && burn == 1f) {
                    return;
                }
                ZDO zdo = SeasonModifiers.ZdoOf(__instance);
                if (zdo == null) {
                    return;
                }
                _cookHeld = true;
                _cookBurn = burn;
                _cookSpeed = production;
                // This is the fuel before the update. AfterCooking passes it with the fuel left
                // afterwards, so the burn rate acts on what this update used.
                _cookFuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
                int slots = __instance.m_slots.Length;
                for (int i = 0; i < slots; i++) {
                    // Each slot's progress is stored under "slot0", "slot1", and so on, one key
                    // per entry in m_slots.
                    zdo.Set("slot" + i,
                        SeasonModifierRules.ScaledProgress(zdo.GetFloat("slot" + i, 0f), production));
                }
                List<CookingStation.ItemConversion> conversions = __instance.m_conversion;
                // A fresh array each update, sized to this station's conversion list.
                _cookTimes = new float[conversions.Count];
                for (int i = 0; i < conversions.Count; i++) {
                    _cookTimes[i] = conversions[i].m_cookTime;
                    conversions[i].m_cookTime =
                        SeasonModifierRules.SpeedDuration(_cookTimes[i], production);
                }
            }

            /// <summary>Restores the cook times and slot progress, and applies the season's burn rate
            /// to the fuel the update used.</summary>
            [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.UpdateCooking)),
                HarmonyFinalizer]
            static void AfterCooking(CookingStation __instance) {
                if (!_cookHeld) {
                    return;
                }
                _cookHeld = false;
                List<CookingStation.ItemConversion> conversions = __instance.m_conversion;
                // Bounded by both lengths, so a list that changed size during the update restores
                // only the entries that were saved.
                for (int i = 0; i < conversions.Count && i < _cookTimes.Length; i++) {
                    conversions[i].m_cookTime = _cookTimes[i];
                }
                _cookTimes = null;
                ZDO zdo = SeasonModifiers.ZdoOf(__instance);
                if (zdo == null) {
                    return;
                }
                for (int i = 0; i < __instance.m_slots.Length; i++) {
                    zdo.Set("slot" + i,
                        SeasonModifierRules.RestoredProgress(zdo.GetFloat("slot" + i, 0f),
                            _cookSpeed));
                }
                zdo.Set(ZDOVars.s_fuel,
                    SeasonModifierRules.FuelAfter(_cookFuel, zdo.GetFloat(
                        ZDOVars.s_fuel, 0f), _cookBurn));
            }

            /// <summary>Scales the fireplace's seconds per fuel by the season's burn rate for one
            /// update.</summary>
            [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.UpdateFireplace)),
                HarmonyPrefix]
            static void BeforeFireplace(Fireplace __instance) {
                float burn = SeasonModifiers.Fuel();
                _fireHeld = false;
                // Only a component field changes and no ZDO is written, so no ownership check is
                // needed. Remote fireplaces burn at the season rate as well.
                if (burn == 1f) {
                    return;
                }
                _fireHeld = true;
                _fireFuel = __instance.m_secPerFuel;
                __instance.m_secPerFuel = SeasonModifierRules.SpeedDuration(_fireFuel, burn);
            }

            [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.UpdateFireplace)),
                HarmonyFinalizer]
            static void AfterFireplace(Fireplace __instance) {
                if (!_fireHeld) {
                    return;
                }
                _fireHeld = false;
                __instance.m_secPerFuel = _fireFuel;
            }

            /// <summary>Scales the pick amount by the season's harvest yield for one pick.</summary>
            [HarmonyPatch(typeof(Pickable), nameof(Pickable.RPC_Pick)), HarmonyPrefix]
            static void BeforePick(Pickable __instance) {
                float yield = SeasonModifiers.Yield();
                _pickHeld = false;
                if (yield == 1f) {
                    return;
                }
                _pickHeld = true;
                _pickAmount = __instance.m_amount;
                // m_amount is an int, so Amount turns the scaled count back into a whole number of
                // items.
                __instance.m_amount = SeasonModifierRules.Amount(_pickAmount, yield);
            }

            [HarmonyPatch(typeof(Pickable), nameof(Pickable.RPC_Pick)), HarmonyFinalizer]
            static void AfterPick(Pickable __instance) {
                if (!_pickHeld) {
                    return;
                }
                _pickHeld = false;
                __instance.m_amount = _pickAmount;
            }
            // Set false when the smelter fuel step is not found: stock smelter burn then stays
            // unchanged for that session.
            static bool _burnLive = true;

            /// <summary>Production rate history the fermenter batches are resolved against.</summary>
            internal readonly static SeasonModifierRules.FermenterHistory FermenterSpeeds =
                new SeasonModifierRules.FermenterHistory();
        }
    }
}
