// Stand-in for the game's items, pieces, production stations, events and other world objects. Each keeps
// its values in fields or its ZDO and does its own small part of the game's work (a smelter turns ore into
// bars over its seconds per product, a plant grows over its grow time, a random event runs its duration).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public class ItemData
    {
        public int m_stack = 1;
        public SharedData m_shared = new SharedData();
        public class SharedData
        {
            public string m_name = "";
            public float m_weight = 1f;
            public Sprite[] m_icons = new Sprite[0];
        }
        public Sprite GetIcon() { return m_shared.m_icons.FirstOrDefault(); }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    [MethodImpl(MethodImplOptions.NoInlining)] public void Awake() { instance = this; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void CopyOtherDB(ObjectDB other) { m_items = other.m_items.ToList(); m_StatusEffects = other.m_StatusEffects.ToList(); }
    public GameObject GetItemPrefab(string name) { return m_items.FirstOrDefault(i => i.name == name); }
    public StatusEffect GetStatusEffect(int hash) { return m_StatusEffects.FirstOrDefault(s => s.NameHash() == hash); }
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public long m_creator;
    public ZNetView m_nview;
    public static readonly List<Piece> s_allPieces = new List<Piece>();
    private void Awake() { m_nview = GetComponent<ZNetView>(); s_allPieces.Add(this); }
    private void OnDestroy() { s_allPieces.Remove(this); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetCreator(long uid) { m_creator = uid; m_nview?.GetZDO()?.Set(ZDOVars.s_creator, uid); }
    public bool IsPlacedByPlayer() { return m_creator != 0; }
}

public class Bed : MonoBehaviour
{
    public ZNetView m_nview;
    public Transform m_spawnPoint;
    /// <summary>
    /// The sleep checks read these three flags as the host sets them. The game's bed works each one
    /// out from its surroundings instead: roof cover, enemies nearby and a fire nearby.
    /// </summary>
    public bool Roofed = true, EnemiesNear, FireNear = true;
    private void Awake() { m_nview = GetComponent<ZNetView>(); m_spawnPoint = transform; }
    public long GetOwner() { return m_nview.GetZDO().GetLong(ZDOVars.s_owner); }
    public string GetOwnerName() { return m_nview.GetZDO().GetString(ZDOVars.s_ownerName); }
    public bool IsMine() { Player p = Player.m_localPlayer; return p != null && GetOwner() == p.GetPlayerID(); }
    public bool IsCurrent() { return IsMine() && Player.m_localPlayer.m_bedSpawn == m_nview.GetZDO().m_uid; }
    public void SetOwner(long uid, string name) { m_nview.GetZDO().Set(ZDOVars.s_owner, uid); m_nview.GetZDO().Set(ZDOVars.s_ownerName, name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public bool CheckEnemies(Player human) { if (EnemiesNear) { human.Message(MessageHud.MessageType.Center, "$msg_bedenemiesnearby"); } return !EnemiesNear; }
    public bool CheckExposure(Player human) { if (!Roofed) { human.Message(MessageHud.MessageType.Center, "$msg_cantsleep $msg_bedneedroof"); } return Roofed; }
    public bool CheckFire(Player human) { if (!FireNear) { human.Message(MessageHud.MessageType.Center, "$msg_bednofire"); } return FireNear; }
    [MethodImpl(MethodImplOptions.NoInlining)] public bool CheckWet(Player human) { bool wet = human.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet); if (wet) { human.Message(MessageHud.MessageType.Center, "$msg_bedwet"); } return !wet; }
    [MethodImpl(MethodImplOptions.NoInlining)] public string GetHoverText() { return GetOwner() == 0 ? "$piece_bed_unclaimed" : GetOwnerName() + "'s $piece_bed"; }
    /// <summary>Claims an unowned bed as spawn, sleeps in the current spawn bed, or makes one's own bed the spawn.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat) { return false; }
        Player player = human as Player;
        if (GetOwner() == 0L)
        {
            if (!CheckExposure(player)) { return false; }
            SetOwner(player.GetPlayerID(), player.GetPlayerName());
            player.m_bedSpawn = m_nview.GetZDO().m_uid;
            return false;
        }
        if (!IsMine()) { return false; }
        if (IsCurrent())
        {
            if (!EnvMan.CanSleep()) { human.Message(MessageHud.MessageType.Center, "$msg_cantsleep"); return false; }
            if (!CheckEnemies(player) || !CheckExposure(player) || !CheckFire(player) || !CheckWet(player)) { return false; }
            human.AttachStart(m_spawnPoint, gameObject, true, true, false, "attach_bed", new Vector3(0f, 0.5f, 0f));
            return false;
        }
        if (!CheckExposure(player)) { return false; }
        player.m_bedSpawn = m_nview.GetZDO().m_uid;
        return false;
    }
}

public class Fermenter : MonoBehaviour
{
    public enum Status { Empty, Fermenting, Exposed, Ready }
    public ZNetView m_nview;
    public float m_fermentationDuration = 2400f;
    /// <summary>
    /// Exposure is this flag alone in this stub. In the game, a fermenter's exposure comes from the
    /// roof cover over it.
    /// </summary>
    public bool Exposed;
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    public int GetContent() { return m_nview.GetZDO().GetInt(ZDOVars.s_content); }
    public double GetFermentationTime()
    {
        DateTime start = new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_startTime));
        return start.Ticks == 0 ? -1.0 : (ZNet.instance.GetTime() - start).TotalSeconds;
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public Status GetStatus()
    {
        if (GetContent() == 0) { return Status.Empty; }
        if (GetFermentationTime() > m_fermentationDuration) { return Status.Ready; }
        return Exposed ? Status.Exposed : Status.Fermenting;
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void RPC_AddItem(long sender, string name)
    {
        if (GetStatus() != Status.Empty) { return; }
        m_nview.GetZDO().Set(ZDOVars.s_content, StableHash.Of(name));
        m_nview.GetZDO().Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks);
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ResetFermentationTimer() { if (GetStatus() == Status.Fermenting) { m_nview.GetZDO().Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks); } }
    [MethodImpl(MethodImplOptions.NoInlining)] public void RPC_Tap(long sender) { if (GetStatus() == Status.Ready) { DropAllItems(); } }
    [MethodImpl(MethodImplOptions.NoInlining)] public void DropAllItems() { m_nview.GetZDO().Set(ZDOVars.s_content, 0); m_nview.GetZDO().Set(ZDOVars.s_startTime, 0L); }
}

public class Fireplace : MonoBehaviour
{
    public ZNetView m_nview;
    public float m_secPerFuel = 3f;
    public GameObject m_enabledObject;
    double _last = -1;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Awake() { m_nview = GetComponent<ZNetView>(); }
    public float GetFuel() { return m_nview.GetZDO().GetFloat(ZDOVars.s_fuel); }
    private void Update() { UpdateFireplace(); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateFireplace()
    {
        if (m_nview == null || !m_nview.IsOwner()) { return; }
        double now = ZNet.instance.GetTimeSeconds();
        float dt = _last < 0 ? 0f : (float)(now - _last);
        _last = now;
        float fuel = Mathf.Max(0f, GetFuel() - dt / m_secPerFuel);
        m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel);
    }
}

public class Smelter : MonoBehaviour
{
    public ZNetView m_nview;
    public float m_secPerProduct = 30f;
    public float m_fuelPerProduct = 2f;
    public int Produced;
    double _last = -1;
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    public int GetQueueSize() { return m_nview.GetZDO().GetInt(ZDOVars.s_content); }
    public void AddOre(int n) { m_nview.GetZDO().Set(ZDOVars.s_content, GetQueueSize() + n); }
    private void Update() { UpdateSmelter(); }
    /// <summary>Burns fuel and bakes the queued ore while both last; each full bake turns one ore into a product.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateSmelter()
    {
        if (m_nview == null || !m_nview.IsOwner()) { return; }
        double now = ZNet.instance.GetTimeSeconds();
        float dt = _last < 0 ? 0f : (float)(now - _last);
        _last = now;
        ZDO zdo = m_nview.GetZDO();
        float fuel = zdo.GetFloat(ZDOVars.s_fuel);
        if (GetQueueSize() <= 0 || fuel <= 0f) { return; }
        float bake = zdo.GetFloat(ZDOVars.s_bakeTimer) + dt;
        fuel = fuel - dt / (m_secPerProduct / m_fuelPerProduct);
        if (bake >= m_secPerProduct) { bake = 0f; AddOre(-1); Produced++; }
        zdo.Set(ZDOVars.s_bakeTimer, bake);
        zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel));
    }
}

public class CookingStation : MonoBehaviour
{
    [Serializable] public class ItemConversion { public float m_cookTime = 10f; }
    public ZNetView m_nview;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform[] m_slots = new Transform[1];
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    private void Update() { UpdateCooking(); }
    /// <summary>
    /// The body is empty in this stub, so nothing is ever cooked. The game's station advances the
    /// cooking of the items in its slots here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateCooking() { }
}

public class Beehive : MonoBehaviour
{
    public ZNetView m_nview;
    public float m_secPerUnit = 1200f;
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    private void Update() { UpdateBees(); }
    /// <summary>
    /// The body is empty in this stub, so the hive never makes honey. The game's hive adds honey
    /// over time here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateBees() { }
}

public class Plant : MonoBehaviour
{
    public enum Status { Healthy }
    public ZNetView m_nview;
    public float m_growTime = 3000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public Status m_status;
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetGrowTime() { return m_growTime; }
    /// <summary>
    /// This stub always sets Healthy. The game's plant checks its surroundings here and can mark
    /// itself unhealthy, which stops its growth.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateHealth(double timeSincePlanted) { m_status = Status.Healthy; }
}

public class Pickable : MonoBehaviour
{
    public ZNetView m_nview;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;
    public int Dropped;
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    public bool m_picked;
    public bool GetPicked() { return m_nview.GetZDO().GetBool("picked"); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void RPC_Pick(long sender, int bonus)
    {
        if (GetPicked()) { return; }
        Dropped += m_amount + bonus;
        m_nview.GetZDO().Set("picked", true);
        m_nview.GetZDO().Set(ZDOVars.s_pickedTime, ZNet.instance.GetTime().Ticks);
    }
    /// <summary>
    /// The body is empty in this stub, so a picked item never comes back. The game's pickable
    /// respawns once m_respawnTimeMinutes have passed since it was picked.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateRespawn() { }
}

public class ItemStand : MonoBehaviour
{
    public ZNetView m_nview;
    public string m_visualName = "";
    public StatusEffect m_guardianPower;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Awake() { m_nview = GetComponent<ZNetView>(); }
    public int GetAttachedItem() { return m_visualName.Length == 0 ? 0 : StableHash.Of(m_visualName); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetVisualItem(string itemName, int variant, int quality) { m_visualName = itemName ?? ""; }
}

public class OfferingBowl : MonoBehaviour
{
    public string m_name = "";
    public ItemDrop m_bossItem;
    public int m_bossItems = 1;
    public bool m_useItemStands;
    public string m_useItemText = "";
    public int Spawned;
    /// <summary>Takes the boss items from the user's inventory and summons when the used item is the boss item.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_bossItem == null || item.m_shared.m_name != m_bossItem.m_itemData.m_shared.m_name) { return false; }
        if (user.GetInventory().CountItems(item.m_shared.m_name) < m_bossItems) { user.Message(MessageHud.MessageType.Center, "$msg_incompleteoffering"); return false; }
        user.GetInventory().RemoveItem(item.m_shared.m_name, m_bossItems);
        // This stub only counts the summon. The game's altar spawns the boss creature here.
        Spawned++;
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public string GetHoverText() { return m_name + "\n[E] " + m_useItemText; }
    /// <summary>A plain use only tells what the altar wants; the offering is made by using the item on it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public bool Interact(Humanoid user, bool hold, bool alt) { if (!hold) { user.Message(MessageHud.MessageType.Center, m_useItemText); } return false; }
}

public class Trader : MonoBehaviour
{
    [Serializable] public class TradeItem { public ItemDrop m_prefab; public int m_stack = 1; public int m_price = 100; public string m_requiredGlobalKey = ""; public string m_tooltip = ""; public EffectList m_buyPlayerEffects = new EffectList(); }
    public List<TradeItem> m_items = new List<TradeItem>();
    [MethodImpl(MethodImplOptions.NoInlining)] public List<TradeItem> GetAvailableItems()
    {
        return m_items.Where(i => string.IsNullOrEmpty(i.m_requiredGlobalKey) || ZoneSystem.instance.GetGlobalKey(i.m_requiredGlobalKey)).ToList();
    }
}

public class Ship : MonoBehaviour
{
    public static readonly List<Ship> s_currentShips = new List<Ship>();
    public ZNetView m_nview;
    public Vector3 Wind = Vector3.forward;
    private void Awake() { m_nview = GetComponent<ZNetView>(); s_currentShips.Add(this); }
    private void OnDestroy() { s_currentShips.Remove(this); }
    /// <summary>
    /// Returns the wind scaled by sailSize, ignoring dt and the ship's heading. The game's sail
    /// force depends on the angle between the wind and the ship.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public Vector3 GetSailForce(float sailSize, float dt) { return Wind * sailSize; }
}

public class Fish : MonoBehaviour
{
    public float m_swimTimer;
    public FishingFloat m_waypointFF;
    public bool Hooked;
    /// <summary>
    /// This stub only records whether hooking is allowed. The game's fish also picks a new point to
    /// swim to.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public bool RandomizeWaypoint(bool canHook, DateTime now) { Hooked = canHook; return canHook; }
}

public class FishingFloat : MonoBehaviour
{
    public float m_range = 20f;
    public bool InWater = true;
    public bool IsInWater() { return InWater; }
    static readonly List<FishingFloat> s_all = new List<FishingFloat>();
    private void Awake() { s_all.Add(this); }
    private void OnDestroy() { s_all.Remove(this); }
    public static List<FishingFloat> GetAllInstances() { return s_all; }
}

public class BaseAI : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool CanSeeTarget(Transform me, Vector3 eyePoint, float hearRange, float viewRange, bool isAlerted, bool mistVision, Character target)
    {
        // Only the view range counts here. The game's check also weighs view angle, hearing range,
        // line of sight and alert state, so in this stub a target behind the viewer or behind a
        // wall is still seen.
        return target != null && Vector3.Distance(me.position, target.transform.position) <= viewRange;
    }
}

public class SpawnSystem : MonoBehaviour
{
    [Serializable] public class SpawnData { public string m_name = ""; public GameObject m_prefab; public bool m_enabled = true; public string m_requiredGlobalKey = ""; }
    public readonly List<string> Spawned = new List<string>();
    /// <summary>
    /// Records a name and creates nothing. The game's spawn system instantiates the creature at the
    /// spawn point.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner) { Spawned.Add(critter.m_prefab != null ? critter.m_prefab.name : critter.m_name); }
}

public class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public float m_duration = 60f;
    public float m_time;
    public string m_startMessage = "";
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();
    public RandomEvent Clone() { RandomEvent e = (RandomEvent)MemberwiseClone(); e.m_spawn = m_spawn.ToList(); return e; }
    public float GetTime() { return m_time; }
    public string GetHudText() { return m_name; }
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public List<RandomEvent> m_events = new List<RandomEvent>();
    public RandomEvent m_randomEvent;
    public float m_eventIntervalMin = 46f;
    public float m_eventChance = 20f;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) { instance = null; } }
    private void Update() { UpdateRandomEvent(Time.deltaTime); }
    public RandomEvent GetActiveEvent() { return m_randomEvent; }
    public RandomEvent GetEvent(string name) { return m_events.FirstOrDefault(e => e.m_name == name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetRandomEvent(RandomEvent ev, Vector3 pos) { m_randomEvent = ev; if (ev != null) { ev.m_time = 0f; } }
    private float m_eventTimer;
    /// <summary>Runs the active event out, else every m_eventIntervalMin minutes rolls m_eventChance
    /// and starts a random event that is enabled, has its world keys and a ready player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateRandomEvent(float dt)
    {
        if (m_randomEvent != null)
        {
            m_randomEvent.m_time += dt;
            if (m_randomEvent.m_time > m_randomEvent.m_duration) { SetRandomEvent(null, Vector3.zero); }
            return;
        }
        m_eventTimer += dt;
        if (m_eventTimer < m_eventIntervalMin * 60f) { return; }
        m_eventTimer = 0f;
        if (UnityEngine.Random.Range(0f, 100f) > m_eventChance) { return; }
        List<RandomEvent> ready = m_events.Where(e => e.m_enabled && HaveGlobalKeys(e) && Player.GetAllPlayers().Any(p => PlayerIsReadyForEvent(p, e))).ToList();
        if (ready.Count > 0) { SetRandomEvent(ready[UnityEngine.Random.Range(0, ready.Count)], Vector3.zero); }
    }
    /// <summary>
    /// This check and PlayerIsReadyForEvent pass every event in this stub. The game's checks test
    /// the event's required world keys and each player's state.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public bool HaveGlobalKeys(RandomEvent ev) { return true; }
    [MethodImpl(MethodImplOptions.NoInlining)] public bool PlayerIsReadyForEvent(Player player, RandomEvent ev) { return true; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Load(ZPackage pkg, int version) { string name = pkg.ReadString(); float time = pkg.ReadSingle(); RandomEvent ev = GetEvent(name); if (ev != null) { SetRandomEvent(ev.Clone(), Vector3.zero); m_randomEvent.m_time = time; } }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public PlayerProfile m_playerProfile = new PlayerProfile();
    public float m_respawnLoadDuration = 8f;
    public bool m_respawnAfterDeath;
    public Vector3 Spawn;
    private void Awake() { instance = this; }
    [MethodImpl(MethodImplOptions.NoInlining)] private void Start() { }
    public PlayerProfile GetPlayerProfile() { return m_playerProfile; }
    /// <summary>The loading wait the last respawn showed.</summary>
    public float LoadWait;
    [MethodImpl(MethodImplOptions.NoInlining)] public bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt) { LoadWait = m_respawnLoadDuration; point = Spawn; usedLogoutPoint = false; return true; }
}

public class VisEquipment : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateLodgroup() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void RefreshSnowLevel() { }
}

public class WaterVolume : MonoBehaviour
{
    public static readonly List<WaterVolume> Instances = new List<WaterVolume>();
    public MeshRenderer m_waterSurface;
    public float Level = 30f;
    private void Awake() { Instances.Add(this); }
    private void OnDestroy() { Instances.Remove(this); }
    /// <summary>
    /// The surface is flat, with no waves: every point and every waveFactor gives Level.
    /// </summary>
    public float GetWaterSurface(Vector3 point, float waveFactor = 1f) { return Level; }
}

public class ZSFX : MonoBehaviour
{
    public static readonly List<ZSFX> Instances = new List<ZSFX>();
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minPitch = 1f, m_maxPitch = 1f, m_minVol = 1f, m_maxVol = 1f;
    public AudioSource m_audioSource;
    public ClosedCaptions.CaptionType m_captionType;
    public ZDOID m_sfxCreator = ZDOID.None;
    private void Awake() { Instances.Add(this); m_audioSource = GetComponent<AudioSource>(); }
    private void OnDestroy() { Instances.Remove(this); }
    public float GetVolumeModifier() { return 1f; }
}

public interface IMonoUpdater { }

public class ZSyncTransform : MonoBehaviour, IMonoUpdater
{
    public Rigidbody m_body;
    public ZSyncTransform m_characterParentSync;
    public ZDOID m_tempParentCached = ZDOID.None;
    public Vector3 GetVelocity() { return Vector3.zero; }
    public Vector3 GetPosition() { return transform.position; }
    public bool GetRelativePosition(ZDO zdo, out ZDOID parent, out string attachJoint, out Vector3 relativePos, out Quaternion relativeRot, out Vector3 relativeVel) { parent = ZDOID.None; attachJoint = ""; relativePos = Vector3.zero; relativeRot = Quaternion.identity; relativeVel = Vector3.zero; return false; }
    public static readonly List<ZSyncTransform> Instances = new List<ZSyncTransform>();
    public bool m_syncPosition = true, m_syncRotation = true, m_syncScale, m_syncBodyVelocity;
    public ZNetView m_nview;
    public bool m_wasOwner;
    public int Writes;
    private void Awake() { m_nview = GetComponent<ZNetView>(); Instances.Add(this); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnDisable() { Instances.Remove(this); }
    private void Update() { bool owner = m_nview != null && m_nview.IsOwner(); if (owner) { OwnerSync(); } m_wasOwner = owner; }
    /// <summary>Writes the transform into the ZDO when it moved.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void OwnerSync()
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo == null) { return; }
        // Only the position is written. The game's sync also writes rotation and, as its m_sync
        // flags say, scale and velocity.
        if (m_syncPosition && zdo.GetPosition() != transform.position) { zdo.SetPosition(transform.position); Writes++; }
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SyncNow() { OwnerSync(); }
}

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;
    public float m_amountScale = 1f;
    class PatchData { public bool m_reset; }
    readonly Dictionary<Vector2Int, PatchData> m_patches = new Dictionary<Vector2Int, PatchData>();
    public int Cleared;
    /// <summary>
    /// This stub only counts the call. The game's clutter system removes the clutter it has
    /// spawned.
    /// </summary>
    public void ClearAll() { Cleared++; }
    public Vector3 GetVegPatchCenter(Vector2Int patch) { return new Vector3(patch.x * 16f, 0f, patch.y * 16f); }
    [Serializable] public class Clutter { public string m_name = ""; public GameObject m_prefab; public bool m_enabled = true; }
    public List<Clutter> m_clutter = new List<Clutter>();
    private void Awake() { instance = this; }
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public UnityEngine.Audio.AudioMixer m_masterMixer = new UnityEngine.Audio.AudioMixer();
    private void Awake() { instance = this; }
}

public struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public bool Equals(Vector2s o) { return x == o.x && y == o.y; }
    public override bool Equals(object o) { return o is Vector2s v && Equals(v); }
    public override int GetHashCode() { return x * 65536 + y; }
    public static bool operator ==(Vector2s a, Vector2s b) { return a.Equals(b); }
    public static bool operator !=(Vector2s a, Vector2s b) { return !a.Equals(b); }
}

public class EffectList
{
    [Serializable] public class EffectData { public GameObject m_prefab; public bool m_enabled = true; }
    public EffectData[] m_effectPrefabs = new EffectData[0];
}

public class EffectArea : MonoBehaviour
{
    [Flags] public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16 }
    public Type m_type;
    /// <summary>The first enabled area of the type whose sphere collider holds the point.</summary>
    public static EffectArea IsPointInsideArea(Vector3 point, Type type)
    {
        return FindObjectsOfType<EffectArea>().FirstOrDefault(a => a.isActiveAndEnabled && (a.m_type & type) != 0
            && a.GetComponent<SphereCollider>() is SphereCollider s && Vector3.Distance(a.transform.position, point) <= s.radius);
    }
}

public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public bool Enabled = true;
    private void Awake() { m_allAreas.Add(this); }
    private void OnDestroy() { m_allAreas.Remove(this); }
    public bool IsEnabled() { return Enabled; }
    public bool IsInside(Vector3 point, float radius) { return Vector3.Distance(transform.position, point) < m_radius + radius; }
}

public class Floating : MonoBehaviour
{
    public static float GetWaterLevel(Vector3 point, ref WaterVolume previous) { if (previous == null) { previous = WaterVolume.Instances.FirstOrDefault(); } return previous == null ? -10000f : previous.GetWaterSurface(point); }
}

public class TombStone : MonoBehaviour { }
public class Vagon : MonoBehaviour { }
public class Teleport : MonoBehaviour { }
public class TeleportWorld : MonoBehaviour { }
public class DungeonGenerator : MonoBehaviour { }
public class LocationProxy : MonoBehaviour { }
public class TreeBase : MonoBehaviour { }
public class TreeLog : MonoBehaviour { }

public enum GlobalKeys { PlayerEvents, Preset }

public class Thunder : MonoBehaviour { public EffectList m_thunderEffect = new EffectList(); }
public class FollowPlayer : MonoBehaviour { }
public class Projectile : MonoBehaviour { }
public class Aoe : MonoBehaviour { }
public class CinderSpawner : MonoBehaviour { }
public class Cinder : MonoBehaviour { }
