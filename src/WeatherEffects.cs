/*
 * Applies the day's weather to play: cold, regeneration, movement, noise, resting, damage,
 * regrowth, fog sight, sailing, bites, forage yield and a Hot status. Init installs the Harmony
 * patches, registers Hot on the current ObjectDB and starts a hidden Ticker object. The Ticker
 * deals weather damage every 0.25 s and pulses storm strikes, and refreshes Hot every frame.
 * Patches on the local player use Local(), the displayed day; patches on things in the world use
 * At(position), the day held in that biome. Growth credit is kept on each object's ZDO under two
 * hashed keys, so the owner that writes it and any later owner read the same history.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.World;

/// <summary>
/// The play half of the weather feature - the same held state as <see cref="Weather"/>, but
/// the things that change what it is like to be out there rather than how the sky reads:
/// cold and freezing and the pace the body recovers, stamina, movement, plant and crop
/// growth, how far things see, sailing, fishing and foraging. Vanilla multiplies these by
/// fixed numbers; each change here is one more factor on the same
/// chain, so any other mod's effect is still applied.
/// </summary>
public static class WeatherEffects
{
	/// <summary>
	/// ZDO key for the tick time of the last growth credit, read and written only through Credit.
	/// </summary>
	private static readonly int GrowthAtKey = "mw.world.growth_at".GetStableHashCode();
	/// <summary>
	/// ZDO key for the growth rate that was in force at that tick.
	/// </summary>
	private static readonly int GrowthRateKey = "mw.world.growth_rate".GetStableHashCode();

	/// <summary>
	/// By-reference access to the fish's private swim timer, so ShortenBiteWait can scale it in
	/// place.
	/// </summary>
	private static readonly AccessTools.FieldRef<Fish, float> SwimTimer =
		AccessTools.FieldRefAccess<Fish, float>(SwimTimerField);

	/// <summary>
	/// The float a fish is already heading for; while this is set, ShortenBiteWait leaves the timer
	/// alone.
	/// </summary>
	private static readonly AccessTools.FieldRef<Fish, FishingFloat?> WaypointFloat =
		AccessTools.FieldRefAccess<Fish, FishingFloat?>(WaypointFloatField);

	private static Harmony? _harmony;
	/// <summary>
	/// The player and day id that the damage timer is armed for; a change to either re-arms the
	/// timer instead of hitting.
	/// </summary>
	private static Player? _damagePlayer;
	private static string _dmgId = "";
	/// <summary>
	/// The time of the next hit, in Time.timeAsDouble seconds.
	/// </summary>
	private static double _nextDamage;
	public const string SwimTimerField = "m_swimTimer";
	public const string WaypointFloatField = "m_waypointFF";

	public static void Init()
	{
		_harmony = new Harmony("miteren.cyribex.world.weather.effects");
		_harmony.PatchAll(typeof(Patches));
		LedgerTrack.Patch(_harmony, "world weather effects");
		// ObjectDB.instance may still be null here; RegisterHot then returns, and the Awake and
		// CopyOtherDB patches register Hot once a database exists.
		RegisterHot(ObjectDB.instance);
		Ledger.Add("world heatwave status", ClearHot);
		GameObject owner = new GameObject("CyriBex.WeatherEffects");
		UnityEngine.Object.DontDestroyOnLoad(owner);
		owner.AddComponent<Ticker>();
		LedgerTrack.Object(owner, "world weather effects ticker");
		// Forgetting the armed player makes the next tick re-arm a full interval rather than hit
		// at once.
		Ledger.Add("world weather effects state", () =>
		{
			_damagePlayer = null;
			_dmgId = "";
		});
	}

	/// <summary>The effect of the day this client is standing in, or nothing when there isn't one.</summary>
	public static WeatherDef? Local()
	{
		var player = Player.m_localPlayer;
		// The override counts even while the weather feature is off.
		if (player == null || (!Weather.Enabled && CheatWorld.WeatherOverride?.Invoke() == null))
		{
			return null;
		}

		var def = Weather.DisplayDef(player);
		// A day counts only in its Full stage, so building and clearing skies have no effect on
		// the player.
		return def.HasValue && WeatherStageRules.Resolve(Weather.DisplayState(player), Weather.Now()).Item1 == WeatherStage.Full ? def : null;
	}

	/// <summary>
	/// Any place outside an interior counts, with or without a roof; shelter is checked separately
	/// where it matters.
	/// </summary>
	public static bool Outdoors(Player player) => player != null && !player.InInterior();

	// --- survival ---

	/// <summary>The stamina regeneration multiplier for a day; a heatwave's comes from its own rules.</summary>
	public static float StaminaMult(WeatherDef? def, Player? player = null) =>
		def.HasValue ? (def.Value.Id == "W1" ? HeatwaveState(def, player).StaminaMultiplier : Math.Max(0.05f, 1f + def.Value.StaminaRegen)) : 1f;

	/// <summary>Eitr's regeneration multiplier for a day.</summary>
	public static float EitrMult(WeatherDef? def) => def.HasValue ? Math.Max(0.05f, 1f + def.Value.EitrRegen) : 1f;

	/// <summary>The share of movement speed a day adds or takes away.</summary>
	public static float MoveAdd(WeatherDef? def) => def.HasValue ? def.Value.MoveSpeed : 0f;

	/// <summary>The growth rate of plants and forage for a day, never below 0.01.</summary>
	public static float GrowthMult(WeatherDef? def) => def.HasValue ? Math.Max(0.01f, def.Value.GrowthMult) : 1f;

	/// <summary>The multiplier on the stamina running drains.</summary>
	public static float RunStaminaMult(WeatherDef? def) => def.HasValue ? Math.Max(0.05f, def.Value.RunStaminaMult) : 1f;

	/// <summary>The multiplier on the noise the player makes.</summary>
	public static float NoiseMult(WeatherDef? def) => def.HasValue ? Math.Max(0.05f, def.Value.NoiseMult) : 1f;

	/// <summary>How much more slowly the rested bonus runs down.</summary>
	public static float RestedMult(WeatherDef? def) => def.HasValue ? Math.Max(0.05f, def.Value.RestedMult) : 1f;

	/// <summary>Weather damage for the standing local player, dealt at the day's interval.</summary>
	private static void TickDamage(Player? player, double now)
	{
		// Local() is only consulted when a player exists.
		var def = player != null ? Local() : null;
		// If any condition fails the tracking is dropped, so stepping back outdoors starts a fresh
		// full interval. Storm days take no damage here.
		if (player == null || player.IsDead() || !Outdoors(player) || player.InShelter() ||
		    !def.HasValue || def.Value.Damage <= 0f || def.Value.DamageEvery <= 0f ||
		    def.Value.DamageKind == WeatherDamage.None || StormStrikeRules.IsStorm(def.Value.Id))
		{
			_damagePlayer = null;
			return;
		}

		// The first qualifying tick only arms the timer. With DamageEvery 5 and now 100, the first
		// hit comes on the first 0.25 s pulse at or after 105.
		if (_damagePlayer != player || _dmgId != def.Value.Id)
		{
			_damagePlayer = player;
			_dmgId = def.Value.Id;
			_nextDamage = now + def.Value.DamageEvery;
			return;
		}

		if (now < _nextDamage)
		{
			return;
		}

		// The next hit is scheduled from now, not from the old due time, so late pulses never fire
		// a burst of catch-up hits.
		_nextDamage = now + def.Value.DamageEvery;
		ApplyDamage(player, def.Value);
	}

	/// <summary>
	/// Deals one hit of the day's damage kind. It is called from TickDamage and also from other
	/// code in the assembly.
	/// </summary>
	internal static void ApplyDamage(Player player, WeatherDef def)
	{
		var amount = def.Damage;
		// Only fire has an immunity check here: an Ignore or Immune fire modifier skips the hit
		// before any gear handler runs.
		if (def.DamageKind == WeatherDamage.Fire)
		{
			var modifier = player.GetDamageModifiers().GetModifier(HitData.DamageType.Fire);
			if (modifier == HitData.DamageModifier.Ignore || modifier == HitData.DamageModifier.Immune)
			{
				return;
			}
		}

		// Worn gear may lessen what this day does; without a handler the amount stays.
		amount = WorldGearEffects.WeatherDamage?.Invoke(player, amount) ?? amount;
		// The hit lands at the player's centre, pointing downward.
		var hit = new HitData
		{
			m_point = player.GetCenterPoint(),
			m_dir = Vector3.down,
			m_hitType = DamageHitType(def.DamageKind)
		};
		// Kinds without their own case, including Blunt, go in as blunt damage.
		switch (def.DamageKind)
		{
			case WeatherDamage.Fire:
				hit.m_damage.m_fire = amount;
				break;
			case WeatherDamage.Frost:
				hit.m_damage.m_frost = amount;
				break;
			case WeatherDamage.Lightning:
				hit.m_damage.m_lightning = amount;
				break;
			case WeatherDamage.Poison:
				hit.m_damage.m_poison = amount;
				break;
			default:
				hit.m_damage.m_blunt = amount;
				break;
		}

		player.Damage(hit);
	}

	/// <summary>
	/// Lightning and any unlisted kind get the Undefined hit type.
	/// </summary>
	internal static HitData.HitType DamageHitType(WeatherDamage kind)
	{
		return kind switch
		{
			WeatherDamage.Fire => HitData.HitType.Burning,
			WeatherDamage.Frost => HitData.HitType.Freezing,
			WeatherDamage.Poison => HitData.HitType.Poisoned,
			WeatherDamage.Blunt => HitData.HitType.Impact,
			_ => HitData.HitType.Undefined
		};
	}

	/// <summary>The day held at a place: the override when one is set, else what the weather
	/// of the biome there gives, and nothing while it is building or clearing.</summary>
	public static WeatherDef? At(Vector3 position)
	{
		// An override applies everywhere except interiors, even when the weather feature is
		// disabled.
		var watched = CheatWorld.WeatherOverride?.Invoke();
		if (watched != null)
		{
			return Character.InInterior(position) ? null : WeatherCatalog.Find(watched);
		}

		if (!Weather.Enabled)
		{
			return null;
		}

		var gen = WorldGenerator.instance;
		if (gen == null)
		{
			return null;
		}

		// The biome found at the position picks which held state is read.
		var biome = (int)gen.GetBiomeSector(position).Biome;
		var state = Weather.StateFor(biome);
		var stage = WeatherStageRules.Resolve(state, Weather.Now()).Item1;
		// Building and Clearing give no day. Other non-Full stages call WeatherPlayRules.At with
		// no day id, so only the biome goes in.
		if (stage is WeatherStage.Building or WeatherStage.Clearing) return null;
		return WeatherPlayRules.At(stage == WeatherStage.Full ? state.Id : null, biome);
	}

	/// <summary>Scales a fish's swim timer by the bite-wait factor of the first float in range
	/// whose day shortens it.</summary>
	private static void ShortenBiteWait(Fish fish)
	{
		// A fish that already has a float waypoint keeps its timer.
		if (WaypointFloat(fish) != null)
		{
			return;
		}

		var at = fish.transform.position;
		// Only the first float that is in water, within its own m_range and has a factor below 1
		// is used. For example, a timer of 10 with a factor of 0.5 becomes 5, once per call.
		foreach (var hook in FishingFloat.GetAllInstances())
		{
			if (hook == null || !hook.IsInWater() || Vector3.Distance(at, hook.transform.position) > hook.m_range)
			{
				continue;
			}

			var factor = WeatherPlayRules.BiteWaitScale(At(hook.transform.position));
			if (factor < 1f)
			{
				ref var timer = ref SwimTimer(fish);
				timer *= factor;
				return;
			}
		}
	}

	// --- heatwave: the cold-prevention rule and the wet-drying rule ---

	private static readonly int HotHash = "MW_Hot".GetStableHashCode();
	/// <summary>
	/// Every status list Hot was added to, without duplicates, so ClearHot can take it out of each
	/// one.
	/// </summary>
	private static readonly List<List<StatusEffect>> HotLists = new List<List<StatusEffect>>();
	/// <summary>
	/// One Hot instance, shared by every ObjectDB it is registered with.
	/// </summary>
	private static StatusEffect? _hot;

	/// <summary>
	/// A player that is not the local one, or is dead, reaches the heatwave rules with every flag
	/// false; only the day id still goes in.
	/// </summary>
	private static HeatwaveRules.State HeatwaveState(WeatherDef? def, Player? player)
	{
		var local = player != null && player == Player.m_localPlayer && !player.IsDead();
		return HeatwaveRules.Evaluate(
			def?.Id,
			local,
			local && Outdoors(player!),
			local && (player!.m_underRoof || player.InShelter()),
			local && player!.GetSEMan()?.HaveStatusEffect(SEMan.s_statusEffectWet) == true
		);
	}

	private static void RegisterHot(ObjectDB? db)
	{
		if (db == null || db.m_StatusEffects == null)
		{
			return;
		}

		// Hot is created once and reused for every later database, until ClearHot destroys it.
		if (_hot == null)
		{
			var effect = ScriptableObject.CreateInstance<HotEffect>();
			effect.name = "MW_Hot";
			effect.m_name = "Hot";
			effect.m_tooltip = Lang.T("world.stamina_regeneration_20_wet_dries_twice_as_fast",
				"Stamina regeneration -20%. Wet dries twice as fast outdoors. Prevents Cold and Freezing.");
			_hot = effect;
		}

		// Hot borrows the burning icon whenever the database has one, which can differ from one
		// database to the next.
		var burning = db.GetStatusEffect(SEMan.s_statusEffectBurning);
		if (burning != null && burning.m_icon != null)
		{
			_hot.m_icon = burning.m_icon;
		}

		SafeRegister.Add(db.m_StatusEffects, _hot);
		if (!HotLists.Contains(db.m_StatusEffects))
		{
			HotLists.Add(db.m_StatusEffects);
		}
	}

	/// <summary>
	/// Runs every frame. When the heatwave rules say not hot, Hot is removed. When hot, Hot is
	/// added and Cold and Freezing are removed, which keeps Hot as the only temperature status.
	/// </summary>
	private static void RefreshHot(Player player)
	{
		var sem = player.GetSEMan();
		if (sem == null)
		{
			return;
		}

		if (!HeatwaveState(Local(), player).Hot)
		{
			sem.RemoveStatusEffect(HotHash);
			return;
		}

		sem.AddStatusEffect(HotHash);
		sem.RemoveStatusEffect(SEMan.s_statusEffectCold, true);
		sem.RemoveStatusEffect(SEMan.s_statusEffectFreezing, true);
	}

	/// <summary>
	/// Removes Hot from the player and from every list, then destroys and forgets it, so the next
	/// RegisterHot creates a new one.
	/// </summary>
	private static void ClearHot()
	{
		Player.m_localPlayer?.GetSEMan()?.RemoveStatusEffect(HotHash);
		foreach (var list in HotLists)
		{
			list.Remove(_hot!);
		}

		HotLists.Clear();
		if (_hot != null)
		{
			UnityEngine.Object.Destroy(_hot);
		}

		_hot = null;
	}

	/// <summary>
	/// CanAdd keeps Hot off unless the heatwave rules say hot. IsDone ends it as soon as that stops
	/// being true, even if its own time is not yet up.
	/// </summary>
	private sealed class HotEffect : StatusEffect
	{
		public override bool CanAdd(Character character)
		{
			return character is Player p && HeatwaveState(Local(), p).Hot;
		}

		public override bool IsDone()
		{
			return !CanAdd(m_character) || base.IsDone();
		}
	}

	// --- the periodic pulse: weather damage and storm strikes ---

	private sealed class Ticker : MonoBehaviour
	{
		/// <summary>
		/// Created on the first pulse that has a player, and cancelled and dropped when the Ticker
		/// is disabled.
		/// </summary>
		private StormStrikes? _strikes;

		private void OnEnable()
		{
			// First call after 0.25 s, then every 0.25 s.
			InvokeRepeating(nameof(DamagePulse), 0.25f, 0.25f);
		}

		private void OnDisable()
		{
			CancelInvoke(nameof(DamagePulse));
			_strikes?.Cancel();
			_strikes = null;
		}

		private void DamagePulse()
		{
			// Without a network instance the player passed on is null, so TickDamage drops its
			// tracking; strikes are still pulsed, with null.
			var player = ZNet.instance != null ? Player.m_localPlayer : null;
			TickDamage(player, Time.timeAsDouble);
			if (_strikes == null && player != null)
			{
				_strikes = new StormStrikes();
			}

			_strikes?.Pulse(player);
		}

		// --- heatwave: the per-frame layer that keeps Hot true and alone ---

		private void Update()
		{
			// Hot is refreshed only while a network instance and a local player exist.
			var player = Player.m_localPlayer;
			if (player == null || ZNet.instance == null)
			{
				return;
			}

			RefreshHot(player);
		}
	}

	private static class Patches
	{
		/// <summary>
		/// Non-null only while UpdateEnvStatusEffects runs for the local player. Other callers of
		/// IsCold and IsFreezing get their result unchanged.
		/// </summary>
		private static Player? _scope;

		// --- survival: cold and freezing, and whose regeneration the day changes ---

		[HarmonyPatch(typeof(Player), nameof(Player.UpdateEnvStatusEffects))]
		[HarmonyPrefix]
		private static void EnterEnv(Player __instance)
		{
			_scope = __instance == Player.m_localPlayer ? __instance : null;
		}

		[HarmonyPatch(typeof(Player), nameof(Player.UpdateEnvStatusEffects))]
		[HarmonyFinalizer]
		private static void LeaveEnv()
		{
			// A finalizer runs even when the method throws, so _scope cannot outlive the call.
			_scope = null;
		}

		/// <summary>
		/// The result is rebuilt from PlayerCold.Read's base value, not from the incoming __result,
		/// then passed through the heatwave rules.
		/// </summary>
		[HarmonyPatch(typeof(EnvMan), nameof(EnvMan.IsCold))]
		[HarmonyPostfix]
		[HarmonyPriority(Priority.LowerThanNormal)]
		private static void IsCold(ref bool __result)
		{
			var player = _scope;
			if (player == null)
			{
				return;
			}

			PlayerCold.Read(player, out var baseCold, out _);
			// When the server lacks the mod, the base value stands and no heatwave relief applies.
			if (ModuleSetParity.ServerLacksCyriBex)
			{
				__result = baseCold;
				return;
			}

			// Uses the host's held weather at the player rather than the displayed day.
			__result = HeatwaveState(HostWeather(player), player).Cold(baseCold);
		}

		[HarmonyPatch(typeof(EnvMan), nameof(EnvMan.IsFreezing))]
		[HarmonyPostfix]
		[HarmonyPriority(Priority.LowerThanNormal)]
		private static void IsFreezing(ref bool __result)
		{
			var player = _scope;
			if (player == null)
			{
				return;
			}

			PlayerCold.Read(player, out _, out var baseFreezing);
			if (ModuleSetParity.ServerLacksCyriBex)
			{
				__result = baseFreezing;
				return;
			}

			__result = HeatwaveState(HostWeather(player), player).Cold(baseFreezing);
		}

		/// <summary>
		/// Gives a day only when the state is in its Full stage and its id is found in the catalog.
		/// </summary>
		private static WeatherDef? HostWeather(Player player)
		{
			var state = Weather.StateAt(player);
			return WeatherStageRules.Resolve(state, Weather.Now()).Item1 == WeatherStage.Full && WeatherCatalog.TryGet(state.Id, out var def) ? def : null;
		}

		[HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyStaminaRegen))]
		[HarmonyPostfix]
		private static void Stamina(SEMan __instance, ref float staminaMultiplier)
		{
			// Only the local player's own SEMan is scaled; the same guard is used in each
			// regeneration and movement patch below.
			var player = Player.m_localPlayer;
			if (player == null || player.GetSEMan() != __instance)
			{
				return;
			}

			staminaMultiplier *= StaminaMult(Local(), player);
		}

		[HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyEitrRegen))]
		[HarmonyPostfix]
		private static void Eitr(SEMan __instance, ref float eitrMultiplier)
		{
			var player = Player.m_localPlayer;
			if (player == null || player.GetSEMan() != __instance)
			{
				return;
			}

			eitrMultiplier *= EitrMult(Local());
		}

		// --- movement, noise and running ---

		[HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectSpeedMods))]
		[HarmonyPostfix]
		private static void Speed(SEMan __instance, ref float speed)
		{
			var player = Player.m_localPlayer;
			if (player == null || player.GetSEMan() != __instance)
			{
				return;
			}

			// Changes under 0.0001 and speeds of zero or less are skipped. Speed 5 with add -0.2
			// becomes 4; an add of -1.5 is clamped to 0.
			var add = MoveAdd(Local());
			if (Math.Abs(add) < 0.0001f || speed <= 0f)
			{
				return;
			}

			speed = Mathf.Max(0f, speed + speed * add);
		}

		[HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyNoise))]
		[HarmonyPostfix]
		private static void Noise(SEMan __instance, float baseNoise, ref float noise)
		{
			var player = Player.m_localPlayer;
			if (player == null || player.GetSEMan() != __instance)
			{
				return;
			}

			noise *= NoiseMult(Local());
		}

		[HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyRunStaminaDrain))]
		[HarmonyPostfix]
		private static void RunStamina(SEMan __instance, ref float drain)
		{
			var player = Player.m_localPlayer;
			// A drain of zero or less is left as it is.
			if (player == null || player.GetSEMan() != __instance || drain <= 0f)
			{
				return;
			}

			drain *= RunStaminaMult(Local());
		}

		// --- growth ---

		/// <summary>
		/// Plants: the owner moves the planted time by the extra seconds the weather's growth
		/// rate credits, so the growth check reads the plant as older or younger.
		/// </summary>
		[HarmonyPatch(typeof(Plant), nameof(Plant.UpdateHealth))]
		[HarmonyPostfix]
		private static void Grow(Plant __instance)
		{
			// Only the ZDO owner credits growth, so one client at a time writes the plant's times.
			var nview = __instance.m_nview;
			if (nview == null || !nview.IsValid() || !nview.IsOwner() || ZNet.instance == null)
			{
				return;
			}

			var zdo = nview.GetZDO();
			var rate = GrowthMult(At(__instance.transform.position));
			// Faster days credit any healthy plant. Slower days hold back only plants that grow
			// into something pickable.
			var pausable = __instance.m_status == Plant.Status.Healthy;
			if (pausable && rate < 1f)
			{
				// Held back only when what it grows into can be picked.
				pausable = Array.Exists(__instance.m_grownPrefabs ?? Array.Empty<GameObject>(),
					prefab => prefab != null && prefab.GetComponent<Pickable>() != null);
			}

			// A single credit step is capped at 30 here, against 90 for forage.
			var step = Credit(zdo, ZNet.instance.GetTime().Ticks, rate, pausable, 30.0);
			if (step.ExtraSeconds == 0.0)
			{
				return;
			}

			// The age moves by the same signed amount.
			var planted = zdo.GetLong(ZDOVars.s_plantTime, 0L);
			// A plant with no recorded plant time is left alone.
			if (planted == 0L)
			{
				return;
			}

			// Positive extra seconds move the plant time earlier, so the plant reads as older. For
			// example, 12 seconds moves it back 120,000,000 ticks, at 10,000,000 ticks per second.
			zdo.Set(ZDOVars.s_plantTime, planted - (long)(step.ExtraSeconds * TimeSpan.FromSeconds(1.0).Ticks));
		}

		/// <summary>
		/// Foraging regrowth: a growth rate above 1x moves the picked time back, so the
		/// respawn comes sooner; a slower day never lengthens the wait.
		/// </summary>
		[HarmonyPatch(typeof(Pickable), nameof(Pickable.UpdateRespawn))]
		[HarmonyPostfix]
		private static void Regrow(Pickable __instance)
		{
			var nview = __instance.m_nview;
			if (nview == null || !nview.IsValid() || !nview.IsOwner() || ZNet.instance == null)
			{
				return;
			}

			// The rate is floored at 1, so slow days never push regrowth later.
			var rate = Math.Max(1f, GrowthMult(At(__instance.transform.position)));

			var step = Credit(nview.GetZDO(), ZNet.instance.GetTime().Ticks, rate,
				__instance.m_picked && __instance.m_respawnTimeMinutes > 0f /* a never-regrowing node has nothing to shorten */, 90.0);
			if (step.ExtraSeconds == 0.0)
			{
				return;
			}

			var zdo = nview.GetZDO();
			var picked = zdo.GetLong(ZDOVars.s_pickedTime, 0L);
			// Picked times of 1 or less are left alone, and the result below is kept at 2 or more,
			// so a shortened time never drops into that range.
			if (picked <= 1L)
			{
				return;
			}

			zdo.Set(ZDOVars.s_pickedTime, Math.Max(2L, picked - (long)(step.ExtraSeconds * TimeSpan.FromSeconds(1.0).Ticks)));
		}

		/// <summary>
		/// Reads the stored watch (last tick and rate), lets WatchGrowth work out the step, and
		/// writes back only when something changed. The rate is written only for a nonzero tick and
		/// a difference of at least 0.001.
		/// </summary>
		private static WeatherPlayRules.GrowthStep Credit(ZDO zdo, long now, float rate, bool eligible, double maxStep)
		{
			var watch = new WeatherPlayRules.GrowthWatch(zdo.GetLong(GrowthAtKey, 0L), zdo.GetFloat(GrowthRateKey, 0f));
			var step = WeatherPlayRules.WatchGrowth(watch, now, rate, eligible, maxStep);
			if (!step.Changed) return step; // equal writes are not writes

			zdo.Set(GrowthAtKey, step.Next.Ticks);
			if (step.Next.Ticks != 0 && Math.Abs(watch.Rate - step.Next.Rate) >= 0.001f) zdo.Set(GrowthRateKey, step.Next.Rate);
			return step;
		}

		/// <summary>
		/// Thick fog: a player far enough away in fog is not seen, unless the seer has mist
		/// vision. Only players are judged.
		/// </summary>
		[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.CanSeeTarget), typeof(Transform), typeof(Vector3), typeof(float), typeof(float),
			typeof(bool), typeof(bool), typeof(Character))]
		[HarmonyPostfix]
		private static void FogSight(Transform me, bool mistVision, Character target, ref bool __result)
		{
			if (!__result || mistVision || target is not Player)
			{
				return; // already blind, seeing through mist, or not judging a player
			}

			var distance = Vector3.Distance(target.transform.position, me.position);
			// Targets within MinSight are never hidden by fog.
			if (distance <= WeatherCatalog.MinSight)
			{
				return;
			}

			// The fog is judged by the day at the target's position, not the seer's.
			if (WeatherPlayRules.FogHides(At(target.transform.position), distance, mistVision))
			{
				__result = false;
			}
		}

		/// <summary>
		/// Some days make the rested bonus run down more slowly.
		/// </summary>
		[HarmonyPatch(typeof(StatusEffect), nameof(StatusEffect.UpdateStatusEffect))]
		[HarmonyPrefix]
		private static void RestedSlow(StatusEffect __instance, ref float dt)
		{
			// Dividing dt slows the rested timer: factor 2 turns dt 0.02 into 0.01, so the bonus
			// lasts about twice as long. Factors of 1.001 or less are ignored, so no day speeds
			// the run-down.
			if (__instance is not SE_Rested)
			{
				return;
			}

			var factor = RestedMult(Local());
			if (factor <= 1.001f)
			{
				return;
			}

			dt /= factor;
		}

		// --- seafaring ---

		/// <summary>
		/// The day at the ship's position scales the force its sail gives.
		/// </summary>
		[HarmonyPatch(typeof(Ship), nameof(Ship.GetSailForce))]
		[HarmonyPostfix]
		private static void Sail(Ship __instance, float sailSize, ref Vector3 __result)
		{
			var factor = WeatherPlayRules.SailForceMult(At(__instance.transform.position), sailSize);
			// Factors within 0.001 of 1 leave the force untouched.
			if (Math.Abs(factor - 1f) < 0.001f)
			{
				return;
			}

			__result *= factor;
		}

		/// <summary>
		/// Some days shorten the wait before a fish heads for a float in range.
		/// </summary>
		[HarmonyPatch(typeof(Fish), nameof(Fish.RandomizeWaypoint))]
		[HarmonyPostfix]
		private static void BiteWait(Fish __instance, bool canHook, bool __result)
		{
			if (!__result || !canHook)
			{
				return; // no waypoint picked, or not allowed to hook
			}

			ShortenBiteWait(__instance);
		}

		/// <summary>
		/// A pick handled by the node's owner may gain extra yield from the day there.
		/// </summary>
		[HarmonyPatch(typeof(Pickable), nameof(Pickable.RPC_Pick))]
		[HarmonyPrefix]
		private static void Forage(Pickable __instance, ref int bonus)
		{
			// A non-owner passes no day and false, leaving the outcome to PickBonus. The result is
			// added to any bonus already given before the pick runs.
			var nview = __instance.GetComponent<ZNetView>();
			var owner = nview != null && nview.IsValid() && nview.IsOwner();
			bonus += WeatherPlayRules.PickBonus(owner ? At(__instance.transform.position) : null, owner, __instance.GetPicked());
		}

		// --- the Hot status effect ---

		/// <summary>Registers the Hot status with an ObjectDB as it wakes.</summary>
		[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
		[HarmonyPostfix]
		private static void HotAwake(ObjectDB __instance)
		{
			// Runs RegisterHot on each waking database through SafeRegister.Run, under a label.
			SafeRegister.Run("WeatherHot.Awake", () => RegisterHot(__instance));
		}

		/// <summary>ObjectDB copies do not fire Awake, so the Hot status is registered there too.</summary>
		[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
		[HarmonyPostfix]
		private static void HotCopy(ObjectDB __instance)
		{
			SafeRegister.Run("WeatherHot.Copy", () => RegisterHot(__instance));
		}

		/// <summary>Extra drying of the local player's wet status on a heatwave day, as the heatwave rules give it.</summary>
		[HarmonyPatch(typeof(SE_Wet), nameof(SE_Wet.UpdateStatusEffect))]
		[HarmonyPostfix]
		private static void HeatDrying(SE_Wet __instance, float dt)
		{
			var player = Player.m_localPlayer;
			// Only the local player's own wet status is touched.
			if (player == null || __instance.m_character != player)
			{
				return;
			}

			// Adding time to m_time moves the wet status toward its end, so it dries faster. The
			// extra amount comes from the heatwave rules for this frame's dt.
			__instance.m_time += HeatwaveState(Local(), player).ExtraWetTime(dt);
		}
	}
}
