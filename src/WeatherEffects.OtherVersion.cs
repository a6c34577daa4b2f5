using System;
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.World;

/// <summary>
/// Gameplay side of weather. Most effects are one multiplier applied inside the native code
/// that owns the stat, so other mods that also change the stat keep their share.
/// Weather damage is dealt by this class's own ticker.
/// </summary>
public static class WeatherEffects
{
    /// <summary>
    /// Must match a private field name on Fish; the SwimTimer accessor below is built from it when
    /// the class initializes.
    /// </summary>
    public const string SwimTimerField = "m_swimTimer";
    public const string WaypointFloatField = "m_waypointFF";

    private static Harmony _harmony;
    /// <summary>
    /// Seconds of exposure toward the next damage tick. It is reset whenever damage stops applying,
    /// so every new exposure waits a full interval.
    /// </summary>
    private static float _dmgAcc;

    public static void Init()
    {
        _harmony = new Harmony("miteren.cyribex.world.weather.effects");
        _harmony.PatchAll(typeof(Patches));
        LedgerTrack.Patch(_harmony, "world weather effects");

        // Covers only the database that is live at Init. Databases created or copied later are
        // covered by the ObjectDB Awake and CopyOtherDB postfixes.
        RegisterHot(ObjectDB.instance);
        Ledger.Add("world heatwave status", ClearHot);

        GameObject ticker = new GameObject("CyriBex.WeatherEffects");
        // Kept across scene loads, so one ticker drives damage and Hot for the whole session.
        UnityEngine.Object.DontDestroyOnLoad(ticker);
        ticker.AddComponent<Ticker>();
        LedgerTrack.Object(ticker, "world weather effects ticker");
        // Clearing _dmgId as well means the next weather seen counts as new and starts from zero.
        Ledger.Add("world weather effects state", () => { _dmgAcc = 0f; _dmgId = ""; });
    }

    /// <summary>The weather to apply on this client right now.</summary>
    public static WeatherDef? Local() => Weather.Enabled ? Weather.DisplayDef(Player.m_localPlayer) : null;

    /// <summary>True when the player exists and is not inside an interior.</summary>
    public static bool Outdoors(Player player)
    {
        return player != null && !player.InInterior();
    }

    // ---- stamina and eitr regen ------------------------------------------------

    public static float StaminaMult(WeatherDef? def, Player player = null)
    {
        if (def == null) return 1f;
        // W1 ignores StaminaRegen entirely; its multiplier comes from the heatwave state for this
        // player.
        if (def.Value.Id == "W1")
        {
            return HeatwaveState(def, player).StaminaMultiplier;
        }
        // StaminaRegen is a fraction added to 1, for example -0.3 gives 0.7. The 0.05 floor keeps
        // regen from reaching zero or going negative, so -1.2 still gives 0.05.
        return Math.Max(0.05f, 1f + def.Value.StaminaRegen);
    }

    public static float EitrMult(WeatherDef? def)
    {
        if (def == null) return 1f;
        return Math.Max(0.05f, 1f + def.Value.EitrRegen);
    }

    public static float MoveAdd(WeatherDef? def)
    {
        // A fraction of current speed, applied in Speed as speed + speed * add. For example, 0.1
        // turns 5 into 5.5.
        return def == null ? 0f : def.Value.MoveSpeed;
    }

    /// <summary>Growth rate multiplier for plants and regrowing pickables, never below 0.01.</summary>
    public static float GrowthMult(WeatherDef? def)
    {
        if (def == null) return 1f;
        return Math.Max(0.01f, def.Value.GrowthMult);
    }

    /// <summary>Stamina drain while running. One multiplier, read where the drain is decided.</summary>
    public static float RunStaminaMult(WeatherDef? def)
    {
        if (def == null) return 1f;
        return Math.Max(0.05f, def.Value.RunStaminaMult);
    }

    /// <summary>Noise events and the dread of what is nearby. One multiplier, one end.</summary>
    public static float NoiseMult(WeatherDef? def)
    {
        if (def == null) return 1f;
        return Math.Max(0.05f, def.Value.NoiseMult);
    }

    /// <summary>Rested lasts longer above 1. Read as SE_Rested ticks down.</summary>
    public static float RestedMult(WeatherDef? def)
    {
        if (def == null) return 1f;
        return Math.Max(0.05f, def.Value.RestedMult);
    }

    // ---- damage ----------------------------------------------------------------

    private static void TickDamage(Player player, float dt)
    {
        WeatherDef? def = Local();
        // Every failing condition also resets the accumulator, so stepping under shelter and back
        // out restarts the wait.
        if (player == null || !Outdoors(player) || player.InShelter() || def == null
            || def.Value.Damage <= 0f || def.Value.DamageEvery <= 0f)
        {
            _dmgAcc = 0f;
            return;
        }
        // A change of weather restarts the count, so time spent under one weather never pays
        // toward another's interval.
        if (!string.Equals(_dmgId, def.Value.Id, StringComparison.Ordinal)) { _dmgId = def.Value.Id; _dmgAcc = 0f; }

        _dmgAcc += dt;
        if (_dmgAcc < def.Value.DamageEvery) return;
        // Subtracting keeps the overshoot. With an interval of 2 and an accumulator of 2.3, one
        // hit lands and 0.3 carries over. A long frame still deals only one hit, and the surplus
        // is paid out over the following frames.
        _dmgAcc -= def.Value.DamageEvery;

        WeatherDamage kind = def.Value.DamageKind;
        // The interval has already been consumed here, so a None kind just skips that tick.
        if (kind == WeatherDamage.None) return;

        float v = def.Value.Damage;
        // Wet players take half again as much lightning damage.
        if (kind == WeatherDamage.Lightning && player.GetSEMan() != null
            && player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet)) v *= 1.5f;

        // Fire damage is skipped outright for players whose gear ignores or is immune to fire.
        if (kind == WeatherDamage.Fire)
        {
            HitData.DamageModifier fire = player.GetDamageModifiers().GetModifier(HitData.DamageType.Fire);
            if (fire == HitData.DamageModifier.Ignore || fire == HitData.DamageModifier.Immune) return;
        }

        var hit = new HitData();
        hit.m_point = player.GetCenterPoint();
        hit.m_dir = Vector3.down;
        hit.m_hitType = DamageHitType(kind);
        switch (kind)
        {
            case WeatherDamage.Fire: hit.m_damage.m_fire = v; break;
            case WeatherDamage.Frost: hit.m_damage.m_frost = v; break;
            case WeatherDamage.Lightning: hit.m_damage.m_lightning = v; break;
            case WeatherDamage.Poison: hit.m_damage.m_poison = v; break;
            // Blunt and any kind without its own case deal blunt damage.
            default: hit.m_damage.m_blunt = v; break;
        }
        player.Damage(hit);
    }

    /// <summary>Valheim's own hit type for a weather damage kind.</summary>
    internal static HitData.HitType DamageHitType(WeatherDamage kind)
    {
        switch (kind)
        {
            case WeatherDamage.Fire: return HitData.HitType.Burning;
            case WeatherDamage.Frost: return HitData.HitType.Freezing;
            case WeatherDamage.Poison: return HitData.HitType.Poisoned;
            case WeatherDamage.Blunt: return HitData.HitType.Impact;
            // Lightning has no case here and so maps to Undefined.
            default: return HitData.HitType.Undefined;
        }
    }

    // ---- what weather is at a world position -------------------------------------

    /// <summary>The weather over the biome at a world position.</summary>
    public static WeatherDef? At(Vector3 position)
    {
        if (!Weather.Enabled) return null;
        WorldGenerator world = WorldGenerator.instance;
        // Null when there is no world generator, so callers treat that the same as weather being
        // off.
        if (world == null) return null;
        int biome = (int)world.GetBiomeSector(position, false).Biome;
        WeatherDef? chosen = Weather.ActiveAt(biome);
        // The active id, or null when nothing is active, goes together with the biome to
        // WeatherPlayRules.At for the final result.
        return WeatherPlayRules.At(chosen == null ? null : chosen.Value.Id, biome);
    }

    /// <summary>
    /// When a fish without a float picks a hookable waypoint, the first float in water within
    /// range whose weather shortens the wait scales the fish's swim timer down.
    /// </summary>
    private static void ShortenBiteWait(Fish fish)
    {
        // Only fish not yet tied to a float are shortened.
        if (WaypointFloat(fish) != null) return;

        Vector3 at = fish.transform.position;
        foreach (FishingFloat bobber in FishingFloat.GetAllInstances())
        {
            if (bobber == null || !bobber.IsInWater() || Vector3.Distance(at, bobber.transform.position) > bobber.m_range) continue;

            // The weather is read at the float's position, not the fish's.
            float scale = WeatherPlayRules.BiteWaitScale(At(bobber.transform.position));
            // Scales of 1 or more are ignored, so weather can only shorten the wait.
            if (scale >= 1f) continue;

            ref float swim = ref SwimTimer(fish);
            swim *= scale;
            // Only the first qualifying float applies, so scales never stack. A scale of 0.5 turns
            // a 20 second timer into 10.
            return;
        }
    }

    // ---- Heat: the rule behind the stamina regen above ---------------------------

    /// <summary>
    /// The whole of a heatwave for one player, read off the same facts about their body and
    /// the shelter around them, so every caller in this file gets the same answer.
    /// </summary>
    private static HeatwaveRules.State HeatwaveState(WeatherDef? def, Player player)
    {
        // Every flag below depends on this one. A remote or dead player always gets all-false
        // facts.
        bool local = player != null && player == Player.m_localPlayer && !player.IsDead();
        string weather = def == null ? null : def.Value.Id;
        bool ours = local;
        bool open = local && WeatherEffects.Outdoors(player);
        bool roofed = local && (player.m_underRoof || player.InShelter());
        bool wet = local && player.GetSEMan() != null && player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet);
        return HeatwaveRules.Evaluate(weather, ours, open, roofed, wet);
    }

    // ---- Heatwave's one Hot -----------------------------------------------------

    internal const string HotName = "MW_Hot";
    /// <summary>
    /// Derived from HotName, which RegisterHot also gives the effect as its name, so the two must
    /// stay in step.
    /// </summary>
    private static readonly int HotHash = HotName.GetStableHashCode();
    private static StatusEffect _hot;
    /// <summary>
    /// Every status list Hot was added to, so ClearHot can take it out of all of them.
    /// </summary>
    private static readonly List<List<StatusEffect>> HotLists = new List<List<StatusEffect>>();

    private sealed class HotEffect : StatusEffect
    {
        public override bool CanAdd(Character character)
        {
            return character is Player player && HeatwaveState(Local(), player).Hot;
        }

        public override bool IsDone()
        {
            // Ends the effect as soon as the heat condition lapses, even if its own time has not
            // run out.
            return !CanAdd(m_character) || base.IsDone();
        }
    }

    /// <summary>
    /// Adds the Hot status effect to a database, creating it once and borrowing the Burning icon.
    /// </summary>
    private static void RegisterHot(ObjectDB db)
    {
        if (db == null || db.m_StatusEffects == null) return;
        // Created once and shared by every database. Only the icon is refreshed per database.
        if (_hot == null)
        {
            _hot = ScriptableObject.CreateInstance<HotEffect>();
            _hot.name = HotName;
            _hot.m_name = "Hot";
            _hot.m_tooltip = Lang.T("world.stamina_regeneration_20_wet_dries_twice_as_fast", "Stamina regeneration -20%. Wet dries twice as fast outdoors. Prevents Cold and Freezing.");
        }
        StatusEffect burning = db.GetStatusEffect(SEMan.s_statusEffectBurning);
        // Without a Burning effect that has an icon, Hot keeps whatever icon it already had, which
        // is none on first creation.
        if (burning != null && burning.m_icon != null) _hot.m_icon = burning.m_icon;
        SafeRegister.Add(db.m_StatusEffects, _hot);
        // Compared by reference, so the same list is recorded only once.
        if (!HotLists.Contains(db.m_StatusEffects)) HotLists.Add(db.m_StatusEffects);
    }

    private static void RefreshHot(Player player)
    {
        SEMan sem = player.GetSEMan();
        if (sem == null) return;
        if (!HeatwaveState(Local(), player).Hot) { sem.RemoveStatusEffect(HotHash); return; }
        // resetTime false keeps this per-frame call from restarting the effect.
        sem.AddStatusEffect(HotHash, resetTime: false, 0, 0f, -1);
        // Heat keeps Cold and Freezing off.
        sem.RemoveStatusEffect(SEMan.s_statusEffectCold, true);
        sem.RemoveStatusEffect(SEMan.s_statusEffectFreezing, true);
    }

    private static void ClearHot()
    {
        Player player = Player.m_localPlayer;
        player?.GetSEMan()?.RemoveStatusEffect(HotHash);
        // Undone from every database we registered into, not only the live one.
        foreach (List<StatusEffect> list in HotLists)
        {
            // Removed from every list before the object is destroyed, so no list keeps a destroyed
            // entry.
            list.Remove(_hot);
        }
        HotLists.Clear();
        if (_hot != null) UnityEngine.Object.Destroy(_hot);
        // A later RegisterHot creates a fresh instance.
        _hot = null;
    }

    // ---- stored state -------------------------------------------------------------

    private static string _dmgId = "";

    /// <summary>
    /// These hashes are keys in each plant's and pickable's ZDO. Changing the text strands the
    /// values already stored on existing objects.
    /// </summary>
    private static readonly int GrowthAtKey = "mw.world.growth_at".GetStableHashCode();
    private static readonly int GrowthRateKey = "mw.world.growth_rate".GetStableHashCode();

    private static readonly AccessTools.FieldRef<Fish, float> SwimTimer = AccessTools.FieldRefAccess<Fish, float>(SwimTimerField);

    private static readonly AccessTools.FieldRef<Fish, FishingFloat> WaypointFloat = AccessTools.FieldRefAccess<Fish, FishingFloat>(WaypointFloatField);

    // ---- applying through the local player's own ticker ---------------------------

    private sealed class Ticker : MonoBehaviour
    {
        private void Update()
        {
            // Nothing is applied before a local player exists or without a network instance.
            if (Player.m_localPlayer == null || ZNet.instance == null) return;
            RefreshHot(Player.m_localPlayer);
            WeatherEffects.TickDamage(Player.m_localPlayer, Time.deltaTime);
        }
    }

    private static class Patches
    {
        private static Player _scope;

        // ---- Heatwave: cold while updating the local player -------------------------
        /// <summary>Remembers the local player while its environment effects update.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.UpdateEnvStatusEffects))]
        [HarmonyPrefix]
        private static void EnterEnv(Player __instance)
        {
            // Only the local player sets a scope. For anyone else, IsCold and IsFreezing leave the
            // native result as it is.
            _scope = __instance == Player.m_localPlayer ? __instance : null;
        }

        // Finalizer, not postfix: the scope is cleared even when the native method throws.
        [HarmonyPatch(typeof(Player), nameof(Player.UpdateEnvStatusEffects))]
        [HarmonyFinalizer]
        private static void LeaveEnv() => _scope = null;

        /// <summary>Lower than normal priority, so it runs after other mods' normal postfixes.</summary>
        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.IsCold))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.LowerThanNormal)]
        private static void IsCold(ref bool __result)
        {
            Player p = _scope;
            // Calls made outside UpdateEnvStatusEffects keep the native answer.
            if (p == null) return;
            PlayerCold.Read(p, out bool mental, out bool physical);
            // Without the module on the server, the player's own cold reading stands.
            if (ModuleSetParity.ServerLacksCyriBex) { __result = mental; return; }
            // Reads the host's state for the player's biome rather than the displayed weather.
            __result = WeatherEffects.HeatwaveState(HostWeather(p), p).Cold(mental);
        }

        /// <summary>The same heat relief for Freezing.</summary>
        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.IsFreezing))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.LowerThanNormal)]
        private static void IsFreezing(ref bool __result)
        {
            Player p = _scope;
            if (p == null) return;
            PlayerCold.Read(p, out bool mental, out bool physical);
            if (ModuleSetParity.ServerLacksCyriBex) { __result = physical; return; }
            __result = WeatherEffects.HeatwaveState(HostWeather(p), p).Cold(physical);
        }

        /// <summary>The weather the host holds for the player's current biome.</summary>
        private static WeatherDef? HostWeather(Player player)
        {
            int biome = (int)player.GetCurrentBiome();
            WeatherDef def;
            // Null when the catalog has no entry for the id.
            return WeatherCatalog.TryGet(Weather.StateFor(biome).Id, out def) ? (WeatherDef?)def : null;
        }

        // ---- stamina and eitr: strength, not capacity --------------------------------

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyStaminaRegen))]
        [HarmonyPostfix]
        private static void Stamina(SEMan __instance, ref float staminaMultiplier)
        {
            Player p = Player.m_localPlayer;
            // Only the local player's own SEMan is scaled. Other characters pass through
            // unchanged.
            if (p == null || p.GetSEMan() != __instance) return;
            staminaMultiplier *= WeatherEffects.StaminaMult(Local(), p);
        }

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyEitrRegen))]
        [HarmonyPostfix]
        private static void Eitr(SEMan __instance, ref float eitrMultiplier)
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.GetSEMan() != __instance) return;
            eitrMultiplier *= WeatherEffects.EitrMult(Local());
        }

        // ---- movement ----------------------------------------------------------------

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectSpeedMods))]
        [HarmonyPostfix]
        private static void Speed(SEMan __instance, ref float speed)
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.GetSEMan() != __instance) return;
            float add = WeatherEffects.MoveAdd(Local());
            // Near-zero changes and non-positive speeds are left alone. The result is floored at
            // 0, so add -1.2 on speed 5 gives 0, not -1.
            if (Math.Abs(add) < 0.0001f || speed <= 0f) return;
            speed = Mathf.Max(0f, speed + speed * add);
        }

        // ---- noise / mob attraction / mob detection (one value) --------------------

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyNoise))]
        [HarmonyPostfix]
        private static void Noise(SEMan __instance, float baseNoise, ref float noise)
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.GetSEMan() != __instance) return;
            noise *= WeatherEffects.NoiseMult(Local());
        }

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyRunStaminaDrain))]
        [HarmonyPostfix]
        private static void RunStamina(SEMan __instance, ref float drain)
        {
            Player p = Player.m_localPlayer;
            // A drain of zero or less is left as it is.
            if (p == null || p.GetSEMan() != __instance || drain <= 0f) return;
            drain *= WeatherEffects.RunStaminaMult(Local());
        }

        // ---- growth -----------------------------------------------------------------

        // The owner moves the stored plant time back by the extra seconds the weather earned.
        [HarmonyPatch(typeof(Plant), nameof(Plant.UpdateHealth))]
        [HarmonyPostfix]
        private static void Grow(Plant __instance)
        {
            ZNetView nv = __instance.m_nview;
            // Only the owner writes, so exactly one client credits growth for each plant.
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || ZNet.instance == null) return;
            var zdo = nv.GetZDO();
            var step = Credit(zdo, ZNet.instance.GetTime().Ticks,
                WeatherEffects.GrowthMult(WeatherEffects.At(__instance.transform.position)),
                __instance.m_status == Plant.Status.Healthy, 30.0);
            if (step.ExtraSeconds == 0.0) return;
            long planted = zdo.GetLong(ZDOVars.s_plantTime, 0L);
            // A plant time of 0 means none is stored, so there is nothing to move back.
            if (planted == 0L) return;
            // Moving the plant time earlier makes the plant count as older. 12.5 extra seconds
            // move it back by 125,000,000 ticks.
            zdo.Set(ZDOVars.s_plantTime, planted - (long)(step.ExtraSeconds * TimeSpan.TicksPerSecond));
        }

        [HarmonyPatch(typeof(Pickable), nameof(Pickable.UpdateRespawn))]
        [HarmonyPostfix]
        private static void Regrow(Pickable __instance)
        {
            ZNetView nv = __instance.m_nview;
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || ZNet.instance == null) return;
            var step = Credit(nv.GetZDO(), ZNet.instance.GetTime().Ticks,
                WeatherEffects.GrowthMult(WeatherEffects.At(__instance.transform.position)),
                __instance.m_picked && __instance.m_respawnTimeMinutes > 0f, 90.0);
            if (step.ExtraSeconds == 0.0) return;
            var zdo = nv.GetZDO();
            long pickedTime = zdo.GetLong(ZDOVars.s_pickedTime, 0L);
            if (pickedTime <= 1L) return; // pinned unpicked or permanently hidden: no timer to shorten
            // The floor of 2 keeps the result above the 0 and 1 values that the check above skips.
            zdo.Set(ZDOVars.s_pickedTime, Math.Max(2L, pickedTime - (long)(step.ExtraSeconds * TimeSpan.TicksPerSecond)));
        }

        // Credits the time since the last watch at the stored rate, then stores the new watch.
        private static WeatherPlayRules.GrowthStep Credit(ZDO zdo, long now, float rate, bool eligible, double maxStep)
        {
            // An object seen for the first time reads as ticks 0 and rate 0.
            var watch = new WeatherPlayRules.GrowthWatch(
                zdo.GetLong(GrowthAtKey, 0L), zdo.GetFloat(GrowthRateKey, 0f));
            var step = WeatherPlayRules.WatchGrowth(watch, now, rate, eligible, maxStep);
            if (!step.Changed) return step;
            zdo.Set(GrowthAtKey, step.Next.Ticks);
            // The rate is written only when it moves by 0.001 or more, so tiny float drift costs
            // no ZDO write.
            if (step.Next.Ticks != 0L && Math.Abs(watch.Rate - step.Next.Rate) >= 0.001f)
                zdo.Set(GrowthRateKey, step.Next.Rate);
            return step;
        }

        // ---- sight ---------------------------------------------------------------------

        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.CanSeeTarget), new Type[]
        {
            typeof(Transform), typeof(Vector3), typeof(float), typeof(float), typeof(bool), typeof(bool), typeof(Character)
        })]
        [HarmonyPostfix]
        private static void FogSight(Transform me, bool mistVision, Character target, ref bool __result)
        {
            // Only sight of players that the native check already granted, and only without mist
            // vision, can be taken away.
            if (!__result || mistVision || !(target is Player)) return;
            float dist = Vector3.Distance(target.transform.position, me.position);
            // Within MinSight a player is never hidden.
            if (dist <= WeatherCatalog.MinSight) return;

            if (WeatherPlayRules.FogHides(WeatherEffects.At(target.transform.position), dist, mistVision))
                __result = false;
        }

        // ---- rested ----------------------------------------------------------------

        [HarmonyPatch(typeof(StatusEffect), nameof(StatusEffect.UpdateStatusEffect))]
        [HarmonyPrefix]
        private static void RestedSlow(StatusEffect __instance, ref float dt)
        {
            if (!(__instance is SE_Rested)) return;
            float mult = WeatherEffects.RestedMult(Local());
            // Multipliers at or below 1 never speed Rested up.
            if (mult <= 1.001f) return; // no change: touch nothing
            // A multiplier of 1.5 turns a 0.03 second frame into 0.02.
            dt /= mult; // slower dt = each engine-second drains less than a second
        }

        // ---- sailing ------------------------------------------------------------------

        [HarmonyPatch(typeof(Ship), nameof(Ship.GetSailForce))]
        [HarmonyPostfix]
        private static void Sail(Ship __instance, float sailSize, ref Vector3 __result)
        {
            float mult = WeatherPlayRules.SailForceMult(WeatherEffects.At(__instance.transform.position), sailSize);
            // Multipliers within 0.001 of 1 leave the force unchanged.
            if (Math.Abs(mult - 1f) < 0.001f) return;
            __result *= mult;
        }

        // ---- fishing ------------------------------------------------------

        [HarmonyPatch(typeof(Fish), nameof(Fish.RandomizeWaypoint))]
        [HarmonyPostfix]
        private static void BiteWait(Fish __instance, bool canHook, bool __result)
        {
            // Only successful picks of a hookable waypoint can shorten the wait.
            if (!__result || !canHook) return;
            WeatherEffects.ShortenBiteWait(__instance);
        }

        // ---- foraging --------------------------------------------------------------

        [HarmonyPatch(typeof(Pickable), nameof(Pickable.RPC_Pick))]
        [HarmonyPrefix]
        private static void Forage(Pickable __instance, ref int bonus)
        {
            var nv = __instance.GetComponent<ZNetView>();
            // Non-owners pass no weather and owned false. The result is added to any bonus already
            // set.
            bool owned = nv != null && nv.IsValid() && nv.IsOwner();
            bonus += WeatherPlayRules.PickBonus(
                owned ? At(__instance.transform.position) : null,
                owned,
                __instance.GetPicked());
        }

        // ---- own ObjectDB registration ------------------------------------------------------------

        /// <summary>
        /// Registers Hot whenever an ObjectDB wakes or copies another.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        [HarmonyPostfix]
        private static void HotAwake(ObjectDB __instance)
        {
            SafeRegister.Run("WeatherHot.Awake", () => WeatherEffects.RegisterHot(__instance));
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        [HarmonyPostfix]
        private static void HotCopy(ObjectDB __instance)
        {
            SafeRegister.Run("WeatherHot.Copy", () => WeatherEffects.RegisterHot(__instance));
        }

        [HarmonyPatch(typeof(SE_Wet), nameof(SE_Wet.UpdateStatusEffect))]
        [HarmonyPostfix]
        private static void HeatDrying(SE_Wet __instance, float dt)
        {
            Player p = Player.m_localPlayer;
            if (p == null || __instance.m_character != p) return;
            // Adds extra elapsed time on top of the native tick, so Wet runs out sooner while the
            // heat rule allows it.
            __instance.m_time += WeatherEffects.HeatwaveState(Local(), p).ExtraWetTime(dt);
        }

    }
}
