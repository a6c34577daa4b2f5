// Stand-in for the game's characters, players and status effects: a Character with health and a SEMan
// holding its status effects, a Player with its profile data, and the effect and hit types. Update
// runs with the frame tick.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public enum DamageType { Blunt = 1, Fire = 32, Frost = 64, Lightning = 128, Poison = 256 }
    public enum HitType { Undefined, Fall, Burning, Freezing, Poisoned, Water, Impact, Cart }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore }
    public struct DamageModPair { public DamageType m_type; public DamageModifier m_modifier; }
    public struct DamageModifiers
    {
        public DamageModifier m_fire, m_frost, m_poison, m_lightning, m_blunt;
        public DamageModifier GetModifier(DamageType type)
        {
            switch (type) { case DamageType.Fire: return m_fire; case DamageType.Frost: return m_frost; case DamageType.Poison: return m_poison; case DamageType.Lightning: return m_lightning; case DamageType.Blunt: return m_blunt; default: return DamageModifier.Normal; }
        }
    }
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() { return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit; }
    }
    public DamageTypes m_damage;
    public HitType m_hitType;
    public Vector3 m_point, m_dir;
    public float GetTotalDamage() { return m_damage.GetTotalDamage(); }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;
    public Character m_character;
    public string m_startMessage = "";
    /// <summary>
    /// Gets its hash from StableHash.Of, so it will not match the game's own stable hash of the
    /// same name.
    /// </summary>
    public int NameHash() { return StableHash.Of(name); }
    public virtual void Setup(Character character) { m_character = character; m_time = 0f; }
    public virtual bool CanAdd(Character character) { return true; }
    public virtual bool IsDone() { return m_ttl > 0f && m_time > m_ttl; }
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void UpdateStatusEffect(float dt) { m_time += dt; }
    public virtual void ResetTime() { m_time = 0f; }
    public StatusEffect Clone() { return (StatusEffect)MemberwiseClone(); }
}

public class SE_Stats : StatusEffect
{
    public float m_staminaRegenMultiplier = 1f, m_healthRegenMultiplier = 1f, m_eitrRegenMultiplier = 1f;
    public float m_speedModifier, m_addMaxCarryWeight, m_runStaminaDrainModifier, m_noiseModifier;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
}

public class SE_Rested : SE_Stats { }
public class SE_Poison : StatusEffect { public float m_damageLeft, m_damagePerHit, m_timer; }

public class SE_Wet : SE_Stats
{
    [MethodImpl(MethodImplOptions.NoInlining)] public override void UpdateStatusEffect(float dt) { base.UpdateStatusEffect(dt); }
}

public class SEMan
{
    public static readonly int s_statusEffectWet = StableHash.Of("Wet"), s_statusEffectCold = StableHash.Of("Cold"),
        s_statusEffectFreezing = StableHash.Of("Freezing"), s_statusEffectBurning = StableHash.Of("Burning");
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public Character m_character;
    public SEMan(Character character) { m_character = character; }
    public bool HaveStatusEffect(int nameHash) { return m_statusEffects.Any(s => s.NameHash() == nameHash); }
    public bool HaveStatusEffect(string name) { return HaveStatusEffect(StableHash.Of(name)); }
    public StatusEffect GetStatusEffect(int nameHash) { return m_statusEffects.FirstOrDefault(s => s.NameHash() == nameHash); }
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetStatusEffect(nameHash);
        return prefab == null ? null : AddStatusEffect(prefab, resetTime);
    }
    /// <summary>
    /// This stub ignores itemLevel and skillLevel, and the new copy always starts at its default
    /// level. The game passes these two values on to the effect it adds, to set its level.
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect effect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect had = GetStatusEffect(effect.NameHash());
        if (had != null) { if (resetTime) { had.ResetTime(); } return had; }
        if (!effect.CanAdd(m_character)) { return null; }
        StatusEffect copy = effect.Clone();
        copy.name = effect.name;
        copy.Setup(m_character);
        m_statusEffects.Add(copy);
        return copy;
    }
    public bool RemoveStatusEffect(int nameHash, bool quiet = false) { return m_statusEffects.RemoveAll(s => s.NameHash() == nameHash) > 0; }
    public void Update(float dt)
    {
        foreach (StatusEffect s in m_statusEffects.ToList()) { s.UpdateStatusEffect(dt); if (s.IsDone()) { m_statusEffects.Remove(s); } }
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ModifyStaminaRegen(ref float staminaMultiplier) { foreach (SE_Stats s in m_statusEffects.OfType<SE_Stats>()) { staminaMultiplier *= s.m_staminaRegenMultiplier; } }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ModifyEitrRegen(ref float eitrMultiplier) { foreach (SE_Stats s in m_statusEffects.OfType<SE_Stats>()) { eitrMultiplier *= s.m_eitrRegenMultiplier; } }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ModifyNoise(float baseNoise, ref float noise) { foreach (SE_Stats s in m_statusEffects.OfType<SE_Stats>()) { noise += baseNoise * s.m_noiseModifier; } }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir) { foreach (SE_Stats s in m_statusEffects.OfType<SE_Stats>()) { drain += baseDrain * s.m_runStaminaDrainModifier; } }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        float mod = m_statusEffects.OfType<SE_Stats>().Sum(s => s.m_speedModifier);
        speed *= 1f + mod;
    }
    /// <summary>
    /// The body is empty here, so hitData comes back unchanged. In the game, the active status
    /// effects can adjust an outgoing hit.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
}

public class Skills { public enum SkillType { None, Run, Fishing, All = 999 } }

public class Character : MonoBehaviour
{
    public static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public float m_health = 100f;
    public bool m_boss;
    public bool m_tamed;
    public ZNetView m_nview;
    public Heightmap.Biome m_currentBiome = Heightmap.Biome.Meadows;
    protected SEMan m_seman;
    public readonly List<HitData> Hits = new List<HitData>();
    public bool Interior;
    public bool Sheltered;
    public Character() { m_seman = new SEMan(this); }
    protected virtual void Awake() { s_characters.Add(this); m_nview = GetComponent<ZNetView>(); }
    protected virtual void OnDestroy() { s_characters.Remove(this); }
    public static List<Character> GetAllCharacters() { return s_characters; }
    public SEMan GetSEMan() { return m_seman; }
    public bool IsDead() { return m_health <= 0f; }
    public bool IsBoss() { return m_boss; }
    public bool IsTamed() { return m_tamed; }
    public bool InInterior() { return Interior; }
    public static bool InInterior(Vector3 p) { return s_characters.Any(c => c.Interior && Vector3.Distance(c.transform.position, p) < 1f); }
    /// <summary>
    /// These four checks always return false in this stub, whatever the character is doing. In the
    /// game they report its current attack, block, run and teleport state.
    /// </summary>
    public bool InAttack() { return false; }
    public bool IsBlocking() { return false; }
    public bool IsRunning() { return false; }
    public bool IsTeleporting() { return false; }
    public Vector3 GetCenterPoint() { return transform.position + Vector3.up; }
    public HitData.DamageModifiers m_damageModifiers;
    public HitData.DamageModifiers GetDamageModifiers() { return m_damageModifiers; }
    public float GetHealth() { return m_health; }
    public void Damage(HitData hit) { Hits.Add(hit); m_health -= hit.GetTotalDamage(); }
    /// <summary>
    /// The message is only appended to MessageHud.Shown and nothing is displayed. In the game, a
    /// message to the local player appears on the HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { MessageHud.Shown.Add(msg); }
    public Heightmap.Biome GetCurrentBiome() { return m_currentBiome; }
    /// <summary>
    /// Always null here, even when the character is steering a ship. The game returns the ship it
    /// controls.
    /// </summary>
    public Ship GetControlledShip() { return null; }
    public ZDOID GetZDOID() { return m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None; }
}

public class Humanoid : Character
{
    public GameObject AttachedTo;
    /// <summary>
    /// Only the collider root and the attach point's position are kept. The other arguments are
    /// ignored, though the game uses them for animation, weapons, camera and detach placement.
    /// </summary>
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        AttachedTo = colliderRoot;
        transform.position = attachPoint == null ? transform.position : attachPoint.position;
    }
    public bool IsAttached() { return AttachedTo != null; }
    public Inventory GetInventory() { return m_inventory; }
    protected Inventory m_inventory = new Inventory();
}

public class Inventory
{
    readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>();
    public void AddItem(ItemDrop.ItemData item) { _items.Add(item); }
    /// <summary>
    /// The quality and isPrefabName arguments are ignored, so items match by shared name only. The
    /// game can filter by quality and can match prefab names.
    /// </summary>
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false) { return _items.FirstOrDefault(i => i.m_shared.m_name == name); }
    public int CountItems(string name) { return _items.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack); }
    public bool RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData i in _items.Where(i => i.m_shared.m_name == name).ToList())
        {
            int take = Math.Min(amount, i.m_stack); i.m_stack -= take; amount -= take;
            if (i.m_stack <= 0) { _items.Remove(i); }
            if (amount == 0) { return true; }
        }
        return amount == 0;
    }
}

public class PlayerStats { public readonly Dictionary<string, float> m_knownWorldKeys = new Dictionary<string, float>(); }

public class PlayerProfile
{
    public string m_playerName = "";
    public long m_playerID = 1;
    public Vector3? CustomSpawn, DeathPoint;
    public readonly Dictionary<long, PlayerStats> Stats = new Dictionary<long, PlayerStats>();
    public IEnumerable<PlayerStats> m_playerStats { get { return Stats.Values; } }
    public bool HaveCustomSpawnPoint() { return CustomSpawn.HasValue; }
    public Vector3 GetCustomSpawnPoint() { return CustomSpawn ?? Vector3.zero; }
    public bool HaveDeathPoint() { return DeathPoint.HasValue; }
    public Vector3 GetDeathPoint() { return DeathPoint ?? Vector3.zero; }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public readonly HashSet<string> m_uniques = new HashSet<string>();
    public readonly Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public string m_playerName = "";
    public long m_playerID = 1;
    public ZDOID m_bedSpawn = ZDOID.None;
    public static List<Player> GetAllPlayers() { return s_players; }
    protected override void Awake() { base.Awake(); s_players.Add(this); }
    [MethodImpl(MethodImplOptions.NoInlining)] protected override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); if (m_localPlayer == this) { m_localPlayer = null; } }
    [MethodImpl(MethodImplOptions.NoInlining)] private void Update() { UpdateEnvStatusEffects(Time.deltaTime); m_seman.Update(Time.deltaTime); }
    public string GetPlayerName() { return m_playerName; }
    public long GetPlayerID() { return m_playerID; }
    public bool HaveUniqueKey(string name) { return m_uniques.Contains(name); }
    public bool InShelter() { return Sheltered; }
    public Animator m_animator;
    public bool m_underRoof;
    /// <summary>Adds or removes the native wet, cold and freezing effects as the environment says; a heat area keeps cold off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateEnvStatusEffects(float dt)
    {
        bool warm = EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Heat) != null;
        Set(SEMan.s_statusEffectWet, EnvMan.IsWet() && !InShelter());
        Set(SEMan.s_statusEffectFreezing, EnvMan.IsFreezing() && !InShelter() && !warm);
        Set(SEMan.s_statusEffectCold, EnvMan.IsCold() && !InShelter() && !warm);
    }
    void Set(int hash, bool on)
    {
        if (on && !m_seman.HaveStatusEffect(hash)) { m_seman.AddStatusEffect(hash); }
        else if (!on && m_seman.HaveStatusEffect(hash)) { m_seman.RemoveStatusEffect(hash); }
    }
    /// <summary>
    /// The body is empty, so nothing happens on spawn in this stub, unlike the game's spawn
    /// handling.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnSpawned(bool spawnValkyrie) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnDeath() { m_health = 0f; }
    /// <summary>
    /// Writes only the custom data, as a count followed by key and value pairs, far less than the
    /// game's player save. Load expects exactly this layout in the same order.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void Save(ZPackage pkg) { pkg.Write(m_customData.Count); foreach (var kv in m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); } }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Load(ZPackage pkg) { int n = pkg.ReadInt(); m_customData.Clear(); for (int i = 0; i < n; i++) { m_customData[pkg.ReadString()] = pkg.ReadString(); } }
    public void SetPlayerID(long id, string name) { m_playerID = id; m_playerName = name; }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { Center = 2 }
    public static MessageHud instance;
    public static readonly List<string> Shown = new List<string>();
    private void Awake() { instance = this; }
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showIconInPlace = false, bool localize = true) { Shown.Add(text); }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_eventBar = new GameObject("EventBar");
    [MethodImpl(MethodImplOptions.NoInlining)] private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) { instance = null; } }
    private void Update() { UpdateEvent(Time.deltaTime); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateEvent(float dt)
    {
        RandomEvent ev = RandEventSystem.instance == null ? null : RandEventSystem.instance.GetActiveEvent();
        m_eventBar.SetActive(ev != null);
    }
}

public class Minimap : MonoBehaviour { public static Minimap instance; public UnityEngine.UI.RawImage m_mapImageLarge, m_mapImageSmall; private void Awake() { instance = this; } }

public class EnemyHud : MonoBehaviour { public static EnemyHud instance; public bool BossShown; public bool ShowingBossHud() { return BossShown; } private void Awake() { instance = this; } }
public class GameCamera : MonoBehaviour { public static GameCamera instance; private void Awake() { instance = this; } }
public class ClosedCaptions { public enum CaptionType { Default, Dialogue, Text } }
