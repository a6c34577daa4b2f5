/*
 * Scales station timing, crop yield, fuel burn, weather, raids, trader stock and night light by
 * the current season. The values come either from the active season preset or from admin-edited
 * text tables. Init registers a toggle and ten tables hidden behind one editor button, installs
 * the Harmony patches and the StationProduction delegates, and adds a ledger entry that undoes all
 * of it. Each getter hands its table text to a per-table cache for parsing and returns a neutral
 * value while the feature is off. The patches wrap native update methods: a prefix scales stored
 * progress or durations, and a finalizer puts the native values back, so the seasonal change lasts
 * only for that one call. Fermenters instead keep a per-batch record in their ZDO, which is built
 * from a history of production rates stamped with network time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.World
{
    public static class SeasonModifiers
    {
        /// <summary>
        /// Null before Init and after teardown, and On treats null as off, so every getter is
        /// neutral in those windows.
        /// </summary>
        private static Setting<bool> _on;
        /// <summary>
        /// Each table is stored as admin-editable text and is parsed only when a getter asks for
        /// it, through the matching cache below.
        /// </summary>
        private static Setting<string> _production;
        private static Setting<string> _yield;
        private static Setting<string> _fuel;
        private static Setting<string> _weatherWeights;
        private static Setting<string> _raidChance;
        private static Setting<string> _raidEvents;
        private static Setting<string> _traderStock;
        private static Setting<string> _nightRatio;
        private static Setting<string> _lightBrightness;
        private static Setting<string> _lightTint;
        private static Harmony _harmony;

        /// <summary>
        /// Getters pass their cache the setting's current text, a name used in warnings, a parser
        /// and Warn on every call; the teardown entry calls Reset on each cache.
        /// </summary>
        private static readonly SeasonListCache<Dictionary<Season, float>> _productionList = new SeasonListCache<Dictionary<Season, float>>();
        private static readonly SeasonListCache<Dictionary<Season, float>> _yieldList = new SeasonListCache<Dictionary<Season, float>>();
        private static readonly SeasonListCache<Dictionary<Season, float>> _fuelList = new SeasonListCache<Dictionary<Season, float>>();
        /// <summary>
        /// Weather maps each season to its own name-to-weight map, parsed by
        /// SeasonWeatherRules.Parse.
        /// </summary>
        private static readonly SeasonListCache<Dictionary<Season, Dictionary<string, float>>> _weatherList = new SeasonListCache<Dictionary<Season, Dictionary<string, float>>>();
        private static readonly SeasonListCache<Dictionary<Season, float>> _raidChanceList = new SeasonListCache<Dictionary<Season, float>>();
        /// <summary>
        /// Raid events and trader stock share this list type and both parse through
        /// SeasonListRules.Parse.
        /// </summary>
        private static readonly SeasonListCache<Dictionary<Season, List<SeasonListRules.Entry>>> _raidEventsList =
            new SeasonListCache<Dictionary<Season, List<SeasonListRules.Entry>>>();
        private static readonly SeasonListCache<Dictionary<Season, float>> _nightList = new SeasonListCache<Dictionary<Season, float>>();
        private static readonly SeasonListCache<Dictionary<Season, float>> _brightnessList = new SeasonListCache<Dictionary<Season, float>>();
        /// <summary>
        /// Tints are parsed to ints per season by SeasonRules.ParseLightTints, not to floats like
        /// the other tables.
        /// </summary>
        private static readonly SeasonListCache<Dictionary<Season, int>> _tintList = new SeasonListCache<Dictionary<Season, int>>();
        private static readonly SeasonListCache<Dictionary<Season, List<SeasonListRules.Entry>>> _traderList =
            new SeasonListCache<Dictionary<Season, List<SeasonListRules.Entry>>>();

        /// <summary>
        /// Adapter handed to every cache so parse problems go to the shared log.
        /// </summary>
        private static void Warn(string line)
        {
            MwLog.Warn(line);
        }

        /// <summary>
        /// All three must hold: Init has run, the toggle is set, and seasons are enabled globally;
        /// switching seasons off makes every getter neutral without changing the toggle.
        /// </summary>
        private static bool On
        {
            get { return _on != null && _on.Value && Seasons.Enabled; }
        }

        internal static bool ModifiersOn
        {
            get { return On; }
        }

        public static void Init(SettingsPage page)
        {
            _on = page.Toggle("season_modifiers", "Seasonal modifiers", true, SettingPolicy.Server, false);
            _production = page.Text("season_production_speed", "Season production speed", SeasonModifierRules.DefaultProductionText, SettingPolicy.Server, true);
            _yield = page.Text("season_yield", "Season harvest yield", SeasonModifierRules.DefaultYieldText, SettingPolicy.Server, true);
            _fuel = page.Text("season_fuel_use", "Season fuel burn rate", SeasonModifierRules.DefaultFuelText, SettingPolicy.Server, true);
            _weatherWeights = page.Text("season_weather_weights", "Season weather weights", SeasonWeatherRules.DefaultTemplate, SettingPolicy.Server, true);
            _raidChance = page.Text("season_raid_chance", "Season raid chance", SeasonRaidRules.DefaultChanceTemplate, SettingPolicy.Server, true);
            _raidEvents = page.Text("season_raid_events", "Season raid events", SeasonListRules.DefaultRaidTemplate, SettingPolicy.Server, true);
            _traderStock = page.Text("season_trader_stock", "Season trader stock", SeasonListRules.DefaultTraderTemplate, SettingPolicy.Server, true);
            _nightRatio = page.Text("season_night_ratio", "Season night ratio", SeasonProfileRules.DefaultNightText, SettingPolicy.Server, true);
            _lightBrightness = page.Text("season_light_brightness", "Season light brightness", "", SettingPolicy.Server, true);
            _lightTint = page.Text("season_light_tint", "Season light tint", "", SettingPolicy.Server, true);
            // The same array feeds both the hide loop and the editor delegate, so a new table must
            // be added here to be hidden and editable.
            Setting[] tables = {
                _production, _yield, _fuel, _weatherWeights, _raidChance,
                _raidEvents, _traderStock, _nightRatio, _lightBrightness, _lightTint };
            // These tables belong with the season controls, not as separate cards on every preset page.
            foreach (Setting table in tables) page.Hide(table);
            ButtonSetting editor = page.Button("season_tables", "Season preset editor", "Edit",
                delegate { SettingsPanel.Open(Lang.T("world.season_preset_editor", "Season preset"), tables, "world"); }, true);
            // The editor button shows only while the master toggle is available.
            page.Depends(editor, _on);
            // Both subscriptions record every rate change in the fermenter history, including the
            // toggle going off, which Production reports as 1; teardown removes both.
            _production.Changed += TrackProduction;
            _on.Changed += TrackProduction;

            // PatchAll runs the smelter transpiler during patching, so _burnLive is settled before
            // any patched method or the delegates below run.
            _harmony = new Harmony("mwdev.cyribex.world.seasonmods");
            _harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(_harmony, "world season modifiers");
            StationProduction.CookingSpeed = Production;
            // Reports 1 when the burn transpiler failed, which matches BeforeSmelter leaving the
            // smelter at native speed in that case.
            StationProduction.SmelterSpeed = delegate { return Patches.SmelterBurnLive ? Production() : 1f; };
            // readOnly keeps outside readers from recording rates or writing a batch record.
            StationProduction.FermentationDuration = delegate(Fermenter station) { return Patches.BatchDuration(station, false, true); };

            // Undoes Init in place: unsubscribes, clears history, drops the delegates, nulls the
            // settings so On turns false, and resets every parse cache.
            Ledger.Add("world season modifiers state", delegate
            {
                // Closed first because the open panel holds the table settings that are nulled
                // below.
                SettingsPanel.Close();
                _production.Changed -= TrackProduction;
                _on.Changed -= TrackProduction;
                Patches.FermenterSpeeds.Clear();
                StationProduction.CookingSpeed = null;
                StationProduction.SmelterSpeed = null;
                StationProduction.FermentationDuration = null;
                _on = null; _production = null; _yield = null; _fuel = null;
                _productionList.Reset(); _yieldList.Reset(); _fuelList.Reset();
                _weatherWeights = null; _raidChance = null; _raidEvents = null; _traderStock = null;
                _weatherList.Reset(); _raidChanceList.Reset(); _raidEventsList.Reset(); _traderList.Reset();
                _nightRatio = null; _lightBrightness = null; _lightTint = null;
                _nightList.Reset(); _brightnessList.Reset(); _tintList.Reset();
            });
        }

        // Packs speak detailed seasons now, so the resolution lives in SeasonProfileRules.
        private static float Resolve(Setting<string> setting, SeasonListCache<Dictionary<Season, float>> cache,
            string name, Season? season = null, float builtIn = 1f)
        {
            // Off or unregistered gives 1, not builtIn, so the built-in season profile only takes
            // part while the feature is on.
            if (setting == null || !On) return 1f;
            Dictionary<Season, float> values = cache.Get(
                setting.Value, name, SeasonModifierRules.Parse, Warn);
            // The season defaults to the current one; callers pass the profile's own figure for
            // that season as builtIn, or leave it at 1.
            return SeasonProfileRules.Resolve(true, values,
                season ?? Seasons.Current, builtIn);
        }

        /// <summary>
        /// Takes an explicit season so callers can ask about a season other than the current one.
        /// </summary>
        internal static float NightRatio(Season season)
        {
            return Resolve(_nightRatio, _nightList, "Season night ratio", season,
                SeasonProfileRules.NightRatio(season));
        }

        internal static float LightBrightness(Season season)
        {
            return Resolve(_lightBrightness, _brightnessList, "Season light brightness", season);
        }

        internal static int LightTint(Season season)
        {
            // Off or unregistered returns the fixed value 0xFFFFFF; otherwise
            // SeasonRules.LightTint picks from the parsed tints.
            if (!On || _lightTint == null) return 0xFFFFFF;
            Dictionary<Season, int> tints = _tintList.Get(
                _lightTint.Value, "Season light tint", SeasonRules.ParseLightTints, Warn);
            return SeasonRules.LightTint(tints, season);
        }

        internal static void TrackProduction()
        {
            // Skips before Init, after teardown and outside a network session, because history
            // entries are stamped with network time.
            if (_production == null || ZNet.instance == null) return;
            // Production already applies the toggle and the preset, so the recorded rate is
            // exactly what stations will use.
            Patches.FermenterSpeeds.Observe(Production(), ZNet.instance.GetTime().Ticks);
        }

        internal static float Production()
        {
            if (!On) return 1f;
            // An active preset replaces the text table entirely; its arrays are indexed by the
            // season's enum value, so if the season casts to 2, Production[2] is read and then
            // passed through Clamp.
            SeasonPreset preset = SeasonPresets.Active;
            return preset == null
                ? Resolve(_production, _productionList, "Season production speed", null, SeasonProfileRules.Production(Seasons.Current))
                : SeasonModifierRules.Clamp(preset.Production[(int)Seasons.Current]);
        }

        internal static float Honey()
        {
            if (!On) return 1f;
            // Without a preset, hives read the production table but fall back to the honey profile
            // figure; with a preset they use the same value as Production.
            return SeasonPresets.Active == null
                ? Resolve(_production, _productionList, "Season production speed", null, SeasonProfileRules.Honey(Seasons.Current))
                : Production();
        }

        // Absence returns null: the native cultivator cadence stays valid vanilla at rate 1.
        internal static float? CropRateOverride()
        {
            // Returns null rather than 1, so callers can tell that no override applies.
            if (!On || _production == null) return null;
            // With a preset the clamped preset value is used even when it is 1.
            if (SeasonPresets.Active != null) return Production();
            Dictionary<Season, float> values = _productionList.Get(
                _production.Value, "Season production speed", SeasonModifierRules.Parse, Warn);
            float rate;
            // Only an explicit entry for the current season counts, with no profile fallback: a
            // table that has no entry for this season yields null.
            return values != null && values.TryGetValue(Seasons.Current, out rate) ? rate : null;
        }

        internal static float Yield()
        {
            if (!On) return 1f;
            SeasonPreset preset = SeasonPresets.Active;
            return preset == null
                ? Resolve(_yield, _yieldList, "Season harvest yield")
                : SeasonModifierRules.Clamp(preset.Yield[(int)Seasons.Current]);
        }

        internal static float Fuel()
        {
            if (!On) return 1f;
            SeasonPreset preset = SeasonPresets.Active;
            return preset == null
                ? Resolve(_fuel, _fuelList, "Season fuel burn rate", null, SeasonProfileRules.Fuel(Seasons.Current))
                : SeasonModifierRules.Clamp(preset.Fuel[(int)Seasons.Current]);
        }

        internal static Dictionary<string, float> WeatherTerms(Season? season = null)
        {
            Season current = season ?? Seasons.Current;
            SeasonPreset preset = SeasonPresets.Active;
            // The preset's weather map for this season, or null when there is no preset or the
            // preset has no weather table.
            Dictionary<string, float> packDefault = preset == null || preset.Weather == null ? null : preset.Weather[(int)current];
            Dictionary<string, float> values = null;
            // The text table is read only with no preset, the feature on and the setting
            // registered; the type test also rejects a null parse, and a missing season leaves
            // values null.
            if (preset == null && On && _weatherWeights != null &&
                _weatherList.Get(_weatherWeights.Value, "Season weather weights",
                    SeasonWeatherRules.Parse, Warn) is Dictionary<Season, Dictionary<string, float>> byName)
                byName.TryGetValue(current, out values);
            // SeasonModifierRules.ActiveWeatherTerms makes the final choice between the pack
            // default and the table, given the toggle state and whether a preset exists.
            return SeasonModifierRules.ActiveWeatherTerms(On, preset != null, packDefault, values);
        }

        internal static float RaidChance()
        {
            // RaidChance and RaidInterval read the same table through the same cache and differ
            // only in builtIn.
            return Resolve(_raidChance, _raidChanceList, "Season raid chance", null, SeasonProfileRules.Raids(Seasons.Current));
        }

        internal static float RaidInterval()
        {
            // builtIn here is the fixed value 2f/3f, not a per-season profile figure.
            return Resolve(_raidChance, _raidChanceList, "Season raid chance", null, 2f / 3f);
        }

        internal static List<SeasonListRules.Entry> RaidEvents()
        {
            // Null stands for every "no roster" case: feature off, setting missing, table
            // unparsed, season absent or an empty list, so callers test only for null.
            if (!On || _raidEvents == null) return null;
            Dictionary<Season, List<SeasonListRules.Entry>> rosters = _raidEventsList.Get(
                _raidEvents.Value, "Season raid events", SeasonListRules.Parse, Warn);
            List<SeasonListRules.Entry> roster;
            return rosters != null && rosters.TryGetValue(Seasons.Current, out roster) && roster.Count > 0 ? roster : null;
        }

        internal static List<SeasonListRules.Entry> TraderItems()
        {
            // Same rule as RaidEvents: an empty item list for the season returns null, not an
            // empty list.
            if (!On || _traderStock == null) return null;
            Dictionary<Season, List<SeasonListRules.Entry>> stock = _traderList.Get(
                _traderStock.Value, "Season trader stock", SeasonListRules.Parse, Warn);
            List<SeasonListRules.Entry> items;
            return stock != null && stock.TryGetValue(Seasons.Current, out items) && items.Count > 0 ? items : null;
        }

        // A non-owner leaves every native timer untouched.
        private static ZDO ZdoOf(MonoBehaviour behaviour)
        {
            // Unity's == null is also true for a destroyed component, so a destroyed station gives
            // null here too.
            ZNetView view = behaviour == null ? null : behaviour.GetComponent<ZNetView>();
            return view == null || !view.IsOwner() ? null : view.GetZDO();
        }

        /// <summary>
        /// Each prefix and finalizer pair passes values through the static fields below. The prefix
        /// clears its Held flag first and sets it only after it changes something, so a finalizer
        /// undoes only what the prefix of the same call did.
        /// </summary>
        private static class Patches
        {
            /// <summary>
            /// ZDO string key holding the fermenter batch record; reads default to "" and a
            /// finished drain writes "" back.
            /// </summary>
            private const string BatchWireKey = "MW_FermenterBatch_v1";
            private static bool _smelterHeld;
            /// <summary>
            /// Smelter state for one call: the native seconds per product, the raw bake timer, the
            /// burn factor and the speed used.
            /// </summary>
            private static float _smelterDone, _smelterBake, _smelterFactor, _smelterSpeed;
            private static bool _beehiveHeld;
            private static float _beehiveUnit, _beehiveSpeed;
            private static bool _cookHeld;
            private static float[] _cookTimes;
            private static float _cookFuel, _cookBurn, _cookSpeed;
            private static bool _fireHeld;
            private static float _fireFuel;
            private static bool _pickHeld;
            private static int _pickAmount;
            /// <summary>
            /// False once the transpiler rejected the fuel step, for the rest of the session.
            /// </summary>
            internal static bool SmelterBurnLive { get { return _burnLive; } }
            [HarmonyPatch(typeof(Smelter), "UpdateSmelter"), HarmonyPrefix]
            private static void BeforeSmelter(Smelter __instance)
            {
                // Both rates are read on every tick, so a setting change applies from the next
                // update.
                float speed = Production();
                float burn = Fuel();
                _smelterHeld = false;
                // && binds tighter than ||, so this skips when the burn patch is off or when both
                // rates are 1; with the patch off, smelter speed also stays native.
                if (!_burnLive || speed == 1f && burn == 1f) return;
                ZDO zdo = ZdoOf(__instance);
                // Only the owner scales, because only the owner's ZDO writes count.
                if (zdo == null) return;
                _smelterHeld = true;
                _smelterSpeed = speed;
                _smelterDone = __instance.m_secPerProduct;
                _smelterBake = zdo.GetFloat(global::ZDOVars.s_bakeTimer, 0f);
                // The factor is computed only here, so BurnStep falls back to 1 on any call where
                // the prefix skipped.
                _smelterFactor = SeasonModifierRules.BurnFactor(burn, speed);
                // Stored progress is rescaled to match the shortened duration below, and
                // AfterSmelter converts it back with the same speed.
                zdo.Set(global::ZDOVars.s_bakeTimer, SeasonModifierRules.ScaledProgress(_smelterBake, speed));
                __instance.m_secPerProduct = SeasonModifierRules.SpeedDuration(_smelterDone, speed);
            }

            /// <summary>
            /// Replaces a Sub in UpdateSmelter. The stack holds the fuel and the Div result, and a
            /// static float(float, float) call pops both and pushes one, as Sub did, so the IL
            /// around it stays valid.
            /// </summary>
            internal static float BurnStep(float fuel, float nativeDebit)
            {
                if (!_burnLive) return fuel - nativeDebit;
                return SeasonModifierRules.FuelAfterStep(fuel, nativeDebit,
                    _smelterHeld ? _smelterFactor : 1f);
            }

            [HarmonyPatch(typeof(Smelter), "UpdateSmelter"), HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> BurnEachStep(IEnumerable<CodeInstruction> instructions)
            {
                // Each instruction is reduced to Div, Sub or Other, so the matching rules in
                // SeasonModifierRules work on a plain list.
                var code = instructions.ToList();
                var ops = new List<SeasonModifierRules.FuelOp>(code.Count);
                for (int i = 0; i < code.Count; i++)
                {
                    OpCode op = code[i].opcode;
                    ops.Add(op == OpCodes.Div ? SeasonModifierRules.FuelOp.Div
                        : op == OpCodes.Sub ? SeasonModifierRules.FuelOp.Sub : SeasonModifierRules.FuelOp.Other);
                }
                // If the found sites are rejected, seasonal burn is switched off globally and the
                // original IL is returned unchanged, so no partial rewrite runs.
                if (!SeasonModifierRules.ApplySmelterBurn(SeasonModifierRules.FuelSites(ops)))
                {
                    _burnLive = false;
                    MwLog.Warn("UpdateSmelter fuel step was not found once; seasonal smelter burn is off for this session");
                    return instructions;
                }
                // A fuel debit is exactly the adjacent Div-by-deltaTime and Sub pair in this method.
                for (int i = 0; i < ops.Count - 1; i++)
                    if (ops[i] == SeasonModifierRules.FuelOp.Div && ops[i + 1] == SeasonModifierRules.FuelOp.Sub)
                        code[i + 1] = new CodeInstruction(OpCodes.Call,
                            AccessTools.Method(typeof(Patches), "BurnStep"));
                // Instruction count and order are kept; only matched Sub opcodes become calls.
                return code;
            }

            [HarmonyPatch(typeof(Smelter), "UpdateSmelter"), HarmonyFinalizer]
            private static void AfterSmelter(Smelter __instance)
            {
                // A Harmony finalizer runs even if UpdateSmelter throws, so the native duration is
                // restored whenever the prefix held it.
                if (!_smelterHeld) return;
                _smelterHeld = false;
                // The duration is restored first, before any ownership check, because it is set on
                // the component and not in the ZDO.
                __instance.m_secPerProduct = _smelterDone;
                ZDO zdo = ZdoOf(__instance);
                if (zdo == null) return;
                // Converts back with the speed the prefix used, not a fresh read, so a setting
                // change during the call cannot skew the restore.
                zdo.Set(global::ZDOVars.s_bakeTimer, SeasonModifierRules.RestoredProgress(
                    zdo.GetFloat(global::ZDOVars.s_bakeTimer, 0f), _smelterSpeed));
            }

            [HarmonyPatch(typeof(ZNet), "Awake"), HarmonyPrefix]
            private static void ResetFermenterHistory() { FermenterSpeeds.Clear(); }

            // One completion time is written once per batch. Later rate changes are metered without
            // changing that completion time.
            internal static float BatchDuration(Fermenter fermenter, bool newBatch = false, bool readOnly = false)
            {
                ZNetView view = fermenter.m_nview;
                ZDO zdo = view == null ? null : view.GetZDO();
                // Without a ZDO, without a session, or with an empty fermenter (s_content 0), the
                // native duration is returned untouched.
                if (zdo == null || ZNet.instance == null || zdo.GetInt(global::ZDOVars.s_content, 0) == 0)
                    return fermenter.m_fermentationDuration;
                long now = ZNet.instance.GetTime().Ticks;
                float current = Production();
                // Normal callers record the current rate in the shared history; readOnly callers
                // leave it as it is.
                if (!readOnly) FermenterSpeeds.Observe(current, now);
                bool owner = view.IsOwner();
                // The decision is made from the stored record, the native start time, the current
                // time, the ZDO owner, local ownership, server module parity, the native duration,
                // the current rate, the rate history and whether a batch is starting.
                FermenterBatchRules.Decision decision = FermenterBatchRules.Resolve(
                    zdo.GetString(BatchWireKey, ""), zdo.GetLong(global::ZDOVars.s_startTime, 0L),
                    now, zdo.GetOwner(), owner, ModuleSetParity.ServerLacksCyriBex,
                    fermenter.m_fermentationDuration, current, FermenterSpeeds, newBatch);
                // Non-owner UI reads the locally known create time; only the owner persists the batch.
                if (owner && !readOnly && decision.Write != null)
                    zdo.Set(BatchWireKey, decision.Write);
                // Every peer gets the computed duration; only the write is limited to the owner.
                return decision.Duration;
            }

            [HarmonyPatch(typeof(Fermenter), "GetStatus"), HarmonyPrefix]
            private static void BeforeFermenter(Fermenter __instance, out float? __state)
            {
                __state = null;
                // Called without readOnly, so an owner's status read can also record the rate and
                // store the record.
                float batch = BatchDuration(__instance);
                // The duration is swapped only when it differs, and __state stays null so the
                // finalizer does nothing.
                if (batch == __instance.m_fermentationDuration) return;
                __state = __instance.m_fermentationDuration;
                __instance.m_fermentationDuration = batch;
            }

            [HarmonyPatch(typeof(Fermenter), "GetStatus"), HarmonyFinalizer]
            private static void AfterFermenter(Fermenter __instance, float? __state)
            { if (__state.HasValue) __instance.m_fermentationDuration = __state.Value; }

            // Native Interact validates and debits the item locally before asking the owner to add it.
            // The first item is this owner-side gate, running after ReqCooking when that module is on.
            [HarmonyPatch(typeof(Fermenter), "RPC_AddItem"), HarmonyPrefix,
             HarmonyPriority(Priority.Last), HarmonyAfter("mwdev.cyribex.crafting.cooking")]
            private static void BeforeFermenterAdd(Fermenter __instance, out bool __state)
            {
                // __state is true only when this peer owns the fermenter and it was empty before
                // the add.
                ZNetView view = __instance.m_nview;
                __state = view != null && view.IsOwner() && view.GetZDO() != null &&
                    view.GetZDO().GetInt(global::ZDOVars.s_content, 0) == 0;
            }

            [HarmonyPatch(typeof(Fermenter), "RPC_AddItem"), HarmonyPostfix]
            private static void AfterFermenterAdd(Fermenter __instance, bool __state, bool __runOriginal)
            { if (__runOriginal && __state && __instance.GetContent() != 0) BatchDuration(__instance, true); }

            [HarmonyPatch(typeof(Fermenter), "ResetFermentationTimer"), HarmonyPostfix]
            private static void FermenterTimerReset(Fermenter __instance)
            {
                ZNetView view = __instance.m_nview;
                // Only the owner writes, and only when the server also runs CyriBex.
                if (view == null || !view.IsOwner() || ZNet.instance == null || ModuleSetParity.ServerLacksCyriBex) return;
                ZDO zdo = view.GetZDO();
                if (zdo == null || zdo.GetInt(global::ZDOVars.s_content, 0) == 0) return;
                // ResetTimer returns a new record, or null when the stored record should stay as
                // it is.
                string wire = FermenterBatchRules.ResetTimer(
                    zdo.GetString(BatchWireKey, ""), zdo.GetLong(global::ZDOVars.s_startTime, 0L),
                    ZNet.instance.GetTime().Ticks, zdo.GetOwner());
                if (wire != null) zdo.Set(BatchWireKey, wire);
            }

            /// <summary>
            /// Shared by the tap and drop-all postfixes; it clears only on the owner and only when
            /// the server runs CyriBex.
            /// </summary>
            private static void ClearFermenterBatch(Fermenter fermenter)
            {
                ZNetView view = fermenter.m_nview;
                if (view == null || !view.IsOwner() || ModuleSetParity.ServerLacksCyriBex) return;
                ZDO zdo = view.GetZDO();
                // Child removal uses the same empty state. Clear only a completed drain.
                if (zdo != null && zdo.GetInt(global::ZDOVars.s_content, 0) == 0 &&
                    zdo.GetString(BatchWireKey, "") != "")
                    zdo.Set(BatchWireKey, "");
            }

            [HarmonyPatch(typeof(Fermenter), "RPC_Tap"), HarmonyPostfix]
            private static void FermenterTapped(Fermenter __instance) { ClearFermenterBatch(__instance); }

            [HarmonyPatch(typeof(Fermenter), "DropAllItems"), HarmonyPostfix]
            private static void FermenterEmptied(Fermenter __instance) { ClearFermenterBatch(__instance); }

            [HarmonyPatch(typeof(Beehive), "UpdateBees"), HarmonyPrefix]
            private static void BeforeBeehive(Beehive __instance)
            {
                // Hives use Honey, which can differ from Production when there is no preset, and
                // have no fuel step.
                float speed = Honey();
                _beehiveHeld = false;
                if (speed == 1f) return;
                ZDO zdo = ZdoOf(__instance);
                if (zdo == null) return;
                _beehiveHeld = true;
                _beehiveSpeed = speed;
                _beehiveUnit = __instance.m_secPerUnit;
                // Same scale-then-restore pattern as the smelter, applied to s_product and
                // m_secPerUnit.
                zdo.Set(global::ZDOVars.s_product, SeasonModifierRules.ScaledProgress(
                    zdo.GetFloat(global::ZDOVars.s_product, 0f), speed));
                __instance.m_secPerUnit = SeasonModifierRules.SpeedDuration(_beehiveUnit, speed);
            }

            [HarmonyPatch(typeof(Beehive), "UpdateBees"), HarmonyFinalizer]
            private static void AfterBeehive(Beehive __instance)
            {
                if (!_beehiveHeld) return;
                _beehiveHeld = false;
                __instance.m_secPerUnit = _beehiveUnit;
                ZDO zdo = ZdoOf(__instance);
                if (zdo == null) return;
                zdo.Set(global::ZDOVars.s_product, SeasonModifierRules.RestoredProgress(
                    zdo.GetFloat(global::ZDOVars.s_product, 0f), _beehiveSpeed));
            }

            [HarmonyPatch(typeof(CookingStation), "UpdateCooking"), HarmonyPrefix]
            private static void BeforeCooking(CookingStation __instance)
            {
                float speed = Production();
                float burn = Fuel();
                _cookHeld = false;
                // Runs when either rate differs from 1; only the owner continues.
                if (speed == 1f && burn == 1f) return;
                ZDO zdo = ZdoOf(__instance);
                if (zdo == null) return;
                _cookHeld = true;
                _cookBurn = burn;
                _cookSpeed = speed;
                // Fuel is snapshotted before the native update, so the finalizer can rescale what
                // the native code used through FuelAfter.
                _cookFuel = zdo.GetFloat(global::ZDOVars.s_fuel, 0f);
                // Progress keys follow the slot index: with three slots these are slot0, slot1 and
                // slot2.
                int slots = __instance.m_slots.Length;
                for (int i = 0; i < slots; i++)
                {
                    string key = "slot" + i;
                    zdo.Set(key, SeasonModifierRules.ScaledProgress(zdo.GetFloat(key, 0f), speed));
                }
                List<CookingStation.ItemConversion> conversions = __instance.m_conversion;
                // Conversion entries are changed in place, so each native cook time is saved for
                // the finalizer to put back.
                _cookTimes = new float[conversions.Count];
                for (int i = 0; i < conversions.Count; i++)
                {
                    _cookTimes[i] = conversions[i].m_cookTime;
                    conversions[i].m_cookTime = SeasonModifierRules.SpeedDuration(_cookTimes[i], speed);
                }
            }

            [HarmonyPatch(typeof(CookingStation), "UpdateCooking"), HarmonyFinalizer]
            private static void AfterCooking(CookingStation __instance)
            {
                if (!_cookHeld) return;
                _cookHeld = false;
                List<CookingStation.ItemConversion> conversions = __instance.m_conversion;
                // Bounded by both lengths, so a conversion list whose size changed during the call
                // cannot index past the saved array.
                for (int i = 0; i < conversions.Count && i < _cookTimes.Length; i++)
                    conversions[i].m_cookTime = _cookTimes[i];
                _cookTimes = null;
                ZDO zdo = ZdoOf(__instance);
                if (zdo == null) return;
                int slots = __instance.m_slots.Length;
                for (int i = 0; i < slots; i++)
                {
                    string key = "slot" + i;
                    zdo.Set(key, SeasonModifierRules.RestoredProgress(zdo.GetFloat(key, 0f), _cookSpeed));
                }
                // FuelAfter gets the fuel before the update, the fuel after it and the burn rate,
                // and its result replaces what the native code left.
                zdo.Set(global::ZDOVars.s_fuel, SeasonModifierRules.FuelAfter(
                    _cookFuel, zdo.GetFloat(global::ZDOVars.s_fuel, 0f), _cookBurn));
            }

            [HarmonyPatch(typeof(Fireplace), "UpdateFireplace"), HarmonyPrefix]
            private static void BeforeFireplace(Fireplace __instance)
            {
                // Fireplaces scale only the component's seconds per fuel, with no owner check and
                // no ZDO write.
                float burn = Fuel();
                _fireHeld = false;
                if (burn == 1f) return;
                _fireHeld = true;
                _fireFuel = __instance.m_secPerFuel;
                // The burn rate goes through the same SpeedDuration helper used for production
                // speed.
                __instance.m_secPerFuel = SeasonModifierRules.SpeedDuration(_fireFuel, burn);
            }

            [HarmonyPatch(typeof(Fireplace), "UpdateFireplace"), HarmonyFinalizer]
            private static void AfterFireplace(Fireplace __instance)
            {
                if (!_fireHeld) return;
                _fireHeld = false;
                __instance.m_secPerFuel = _fireFuel;
            }

            [HarmonyPatch(typeof(Pickable), "RPC_Pick"), HarmonyPrefix]
            private static void BeforePick(Pickable __instance)
            {
                // The pick amount is swapped just for this RPC and restored afterwards; there is
                // no owner check here.
                float mul = Yield();
                _pickHeld = false;
                if (mul == 1f) return;
                _pickHeld = true;
                _pickAmount = __instance.m_amount;
                // SeasonModifierRules.Amount turns the native count and the yield multiplier into
                // the count used for this pick.
                __instance.m_amount = SeasonModifierRules.Amount(_pickAmount, mul);
            }

            [HarmonyPatch(typeof(Pickable), "RPC_Pick"), HarmonyFinalizer]
            private static void AfterPick(Pickable __instance)
            {
                if (!_pickHeld) return;
                _pickHeld = false;
                __instance.m_amount = _pickAmount;
            }

            // A failed exact-IL match must not become a partial seasonal burn.
            private static bool _burnLive = true;
            /// <summary>
            /// Rate history stamped with network ticks, fed by TrackProduction and BatchDuration,
            /// and cleared on ZNet Awake and at teardown.
            /// </summary>
            internal static readonly SeasonModifierRules.FermenterHistory FermenterSpeeds =
                new SeasonModifierRules.FermenterHistory();
        }
    }
}
