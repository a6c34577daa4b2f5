/*
 * Trims the list of objects the server is about to sync to one peer, deferring updates that
 * DungeonLayerRules decides to hold back from the peer's reference height and each object's
 * height, and flags critical objects so the rules can treat them apart. Each call of the sync-list
 * postfix is one round on a per-peer rule object: BeginRound with height, time and settings,
 * ShouldDefer for each object, then EndRound. Any setting change, world shutdown or teardown runs
 * Reset. Reset drops every peer state and cached prefab verdict, then reparses the always-sync
 * prefab list.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.World {
  internal static class DungeonLayers {
    static Setting<bool> _on;
    static Setting<float> _hysteresis;
    static Setting<float> _grace;
    static Setting<float> _wait;
    static Setting<string> _prefabs;
    static HashSet<string> _always = new HashSet<string>();
    /// <summary>
    /// Per-prefab verdicts of AlwaysSend, keyed by prefab hash; Reset clears it so a changed prefab
    /// list is judged afresh.
    /// </summary>
    static readonly Dictionary<int, bool> Critical = new Dictionary<int, bool>();
    /// <summary>
    /// Rule state per peer; the weak table keeps an entry only while its peer object lives, so a
    /// dropped peer's state needs no explicit removal.
    /// </summary>
    static ConditionalWeakTable<ZDOMan.ZDOPeer,
                DungeonLayerRules.Peer<ZDOID>>
        _peers =
            new ConditionalWeakTable<ZDOMan.ZDOPeer,
                DungeonLayerRules.Peer<ZDOID>>();
    public static void Init(SettingsPage page) {
      _on = page.Toggle("dungeon_layers",
                        "Filter dungeon layer updates",
                        false,
                        SettingPolicy.Advertised,
                        true);
      _prefabs =
          page.Text("dungeon_layer_prefabs",
                    "Always sync prefabs",
                    DungeonLayerRules.DefaultPrefabs,
                    SettingPolicy.Advertised,
                    true);
      _hysteresis = page.Slider("dungeon_layer_hysteresis",
                                "Layer height margin (meters)",
                                DungeonLayerRules.DefaultHysteresis,
                                0f,
                                500f,
                                10f,
                                SettingPolicy.Advertised,
                                true);
      _grace = page.Slider("dungeon_layer_grace",
                           "Layer transition grace (seconds)",
                           DungeonLayerRules.DefaultGrace,
                           2f,
                           30f,
                           1f,
                           SettingPolicy.Advertised,
                           true);
      _wait = page.Slider("dungeon_layer_wait",
                          "Other layer maximum deferral (seconds)",
                          DungeonLayerRules.DefaultMaxWait,
                          1f,
                          30f,
                          1f,
                          SettingPolicy.Advertised,
                          true);
      // Any setting change discards all peer state and verdicts, so a round never mixes old and
      // new margins or prefab lists.
      _on.Changed += Reset;
      _prefabs.Changed += Reset;
      _hysteresis.Changed += Reset;
      _grace.Changed += Reset;
      _wait.Changed += Reset;
      Reset();
      Harmony harmony = new Harmony("miteren.cyribex.world.dungeonlayers");
      harmony.PatchAll(typeof(Patches));
      LedgerTrack.Patch(harmony, "world dungeon layers");
      // Unsubscribes before nulling the settings; the closing Reset then runs with _prefabs null,
      // so ParsePrefabs receives null and the peer table starts empty.
      Ledger.Add("world dungeon layer state", delegate() {
        _on.Changed -= Reset;
        _prefabs.Changed -= Reset;
        _hysteresis.Changed -= Reset;
        _grace.Changed -= Reset;
        _wait.Changed -= Reset;
        _on = null;
        _prefabs = null;
        _wait = null;
        _grace = null;
        _hysteresis = null;
        Reset();
      });
    }
    static void Reset() {
      _peers =
          new ConditionalWeakTable<ZDOMan.ZDOPeer,
              DungeonLayerRules.Peer<ZDOID>>();
      Critical.Clear();
      // The prefab list is read only here, so edits take effect through the Changed hook.
      _always = DungeonLayerRules.ParsePrefabs(_prefabs == null
                                                   ? null
                                                   : _prefabs.Value);
    }
    static bool AlwaysSend(ZDO zdo) {
      int prefab = zdo.GetPrefab();
      if (Critical.TryGetValue(prefab, out bool cached))
        return cached;
      GameObject source = ZNetScene.instance == null
                              ? null
                              : ZNetScene.instance.GetPrefab(prefab);
      // An unresolvable prefab counts as critical and is not cached, so it is looked up again in a
      // later round.
      if (source == null)
        return true;
      // A listed name, or a prefab carrying Player, TombStone, Ship, Vagon or LocationProxy, or
      // having Teleport, TeleportWorld or DungeonGenerator anywhere below it (inactive children
      // included), is critical.
      cached =
          DungeonLayerRules.AlwaysSend(_always, source.name)
          || source.GetComponent<Player>() != null
          || source.GetComponent<TombStone>() != null
          || source.GetComponent<Ship>() != null
          || source.GetComponent<Vagon>() != null
          || source.GetComponentInChildren<Teleport>(true) != null
          || source.GetComponentInChildren<TeleportWorld>(true) != null
          || source.GetComponentInChildren<DungeonGenerator>(true) != null
          || source.GetComponent<LocationProxy>() != null;
      Critical.Add(prefab, cached);
      return cached;
    }
    static void Filter(ZDOMan.ZDOPeer peer, List<ZDO> toSync) {
      // Leaves the list untouched unless a network instance exists and the rules report the filter
      // active for the toggle and the server role.
      if (ZNet.instance == null
          || !DungeonLayerRules.Active(_on != null && _on.Value,
                                       ZNet.instance.IsServer()))
        return;
      DungeonLayerRules.Peer<ZDOID> state =
          _peers.GetValue(peer, _ => new DungeonLayerRules.Peer<ZDOID>());
      ZNetPeer network = peer.m_peer;
      double now = Time.timeAsDouble;
      // Opens this round with the peer's reference height, the current time and the margin and
      // grace settings; EndRound closes it once every object is judged.
      state.BeginRound(network.GetRefPos().y,
                       now,
                       _hysteresis.Value,
                       _grace.Value);
      int kept = 0;
      for (int i = 0; i < toSync.Count; ++i) {
        ZDO zdo = toSync[i];
        // Objects queued for forced send, owned by this peer's client, or from a critical prefab
        // reach ShouldDefer marked critical.
        bool critical =
            peer.m_forceSend.Contains(zdo.m_uid) || zdo.GetOwner() == network.m_uid
            || AlwaysSend(zdo);
        // seen tells whether the peer already holds some version of this object; when it does not,
        // info stays default and the revision is 0.
        bool seen = peer.m_zdos.TryGetValue(zdo.m_uid,
                                            out ZDOMan.ZDOPeer.PeerZDOInfo
                                                info);
        // Owner revision in the high 32 bits, data revision in the low 32: owner 3 and data 7 give
        // 3 × 4294967296 + 7 = 12884901895.
        ulong revision =
            (ulong)info.m_ownerRevision << 32 | info.m_dataRevision;
        if (!state.ShouldDefer(zdo.m_uid,
                               zdo.GetPosition().y,
                               seen,
                               critical,
                               now,
                               _wait.Value,
                               revision))
          toSync[kept++] = zdo;
      }
      // Cuts the tail left after compaction in one call.
      if (kept < toSync.Count)
        toSync.RemoveRange(kept, toSync.Count - kept);
      state.EndRound();
    }
    static class Patches {
      /// <summary>
      /// Ordered before the patch registered under the peerscheduler id, so that patch sees the
      /// already filtered list.
      /// </summary>
      [HarmonyPatch(typeof(ZDOMan), "CreateSyncList")]
      [HarmonyPostfix]
      [HarmonyBefore("miteren.cyribex.world.peerscheduler")]
      static void SyncList(ZDOMan.ZDOPeer peer, List<ZDO> toSync) {
        Filter(peer, toSync);
      }
      [HarmonyPatch(typeof(ZDOMan), "ShutDown")]
      [HarmonyPostfix]
      static void Shutdown() {
        Reset();
      }
    }
  }
}
