/*
 * On the server, reorders each peer's outgoing object list before the game sends it. The
 * CreateSyncList postfix turns every object into a ranked candidate from ownership, relevance to
 * the player, combat flags, distance and time since it was last synced, then rewrites toSync in
 * the order the per-peer queue returns. The SendZDOs postfix then reports objects that no longer
 * need sending, so the queue can drop them. Per-peer state lives in a weak table keyed by the peer
 * object. Toggling the setting or shutting down replaces that table and clears the vehicle cache.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.World {
    internal static class PeerScheduler {
        private static Setting<bool> _on;
        private static Setting<float> _wait;
        private static Setting<float> _boost;
        private static ConditionalWeakTable<ZDOMan.ZDOPeer, PeerState> _peers = new ConditionalWeakTable<ZDOMan.ZDOPeer, PeerState>();
        private static readonly Dictionary<int, bool> Vehicles = new Dictionary<int, bool>();
        private static int _rounds;
        private static int _lastPending;

        /// <summary>
        /// Delegates to ShouldSchedule with the setting and the server flag, and is false while no
        /// ZNet instance exists.
        /// </summary>
        public static bool Active => ZNet.instance != null && PeerSchedulerRules.ShouldSchedule(_on?.Value == true, ZNet.instance.IsServer());
        public static void Init(SettingsPage page) {
            _on = page.Toggle("peer_scheduler", "Prioritize ZDO updates per player", false);
            _wait = page.Slider("peer_scheduler_wait", "ZDO maximum priority wait (seconds)", 5f, 1f, 30f, 1f);
            _boost = page.Slider("peer_scheduler_boost", "ZDO priority distance boost (meters)", 100f, 0f, 500f, 10f);
            _on.Changed += Reset;
            var h = new Harmony("miteren.cyribex.world.peerscheduler");
            h.PatchAll(typeof(Patches));
            LedgerTrack.Patch(h, "world peer scheduler");
            Ledger.Add("world peer scheduler state", () => { _on.Changed -= Reset; _on = null; _boost = _wait = null; Reset(); });
        }

        /// <summary>
        /// A new weak table drops every peer's queue at once instead of visiting each entry.
        /// </summary>
        private static void Reset() { _peers = new ConditionalWeakTable<ZDOMan.ZDOPeer, PeerState>(); Vehicles.Clear(); _rounds = _lastPending = 0; }
        public static string Status() => "scheduler active=" + Active + " on=" + (_on?.Value == true) + " rounds=" + _rounds + " lastPending=" + _lastPending;

        private static bool IsVehicle(ZDO zdo) {
            int prefab = zdo.GetPrefab();
            // Answers are cached per prefab hash. A prefab the scene cannot resolve returns false
            // and is not cached, so it is checked again next time.
            if (Vehicles.TryGetValue(prefab, out var vehicle)) return vehicle;
            var go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (go == null) return false;
            vehicle = go.GetComponent<Ship>() != null || go.GetComponent<Vagon>() != null;
            Vehicles.Add(prefab, vehicle);
            return vehicle;
        }

        private static void Order(ZDOMan.ZDOPeer peer, List<ZDO> toSync) {
            if (!Active) return;
            // Candidate, ranking and queue lists are reused across rounds, so each round only
            // clears them.
            var state = _peers.GetValue(peer, _ => new PeerState());
            var ranked = state.Ranked;
            ranked.Clear();
            var now = Time.time;
            var owner = peer.m_peer;
            var reference = owner.GetRefPos();
            int forced = 0;
            // Forced sends lead the list; count them so they are flagged as forced.
            while (forced < toSync.Count && peer.m_forceSend.Contains(toSync[forced].m_uid)) forced++;
            for (int i = 0; i < toSync.Count; i++) {
                var zdo = toSync[i];
                bool known = peer.m_zdos.TryGetValue(zdo.m_uid, out var known_info);
                // Seconds since the last sync, clamped to 0..100, with 100 for objects never sent.
                // It lowers the distance score by 1.5 per second: 60 m away and synced 20 s ago
                // scores 30, and never sent at 60 m scores -90.
                float freshness = known ? Mathf.Max(0, Mathf.Min(100, now - known_info.m_syncTime)) : 100;
                bool tamed = zdo.GetBool(ZDOVars.s_tamed, false);
                ranked.Add(new PeerSchedulerRules.Candidate<ZDOID> {
                    Id = zdo.m_uid, Revision = ((ulong)zdo.OwnerRevision << 32) | zdo.DataRevision, Known = known, Forced = i < forced,
                    VanillaPriority = zdo.Type == ZDO.ObjectType.Prioritized && zdo.HasOwner() && !(zdo.GetOwner() == owner.m_uid),
                    Relevant = PeerSchedulerRules.Relevant(owner.m_uid, zdo.GetOwner(), owner.m_playerID, zdo.GetLong(ZDOVars.s_user, 0L), owner.m_playerName, tamed ? zdo.GetString(ZDOVars.s_follow, "") : null, IsVehicle(zdo), tamed),
                    Combat = zdo.GetBool(ZDOVars.s_alert, false) || zdo.GetBool(ZDOVars.s_haveTargetHash, false),
                    DistanceScore = Vector3.Distance(zdo.GetPosition(), reference) - freshness * 1.5,
                });
            }
            int[] indices = state.Queue.Order(ranked, now, _wait.Value, _boost.Value);
            // toSync is copied first because the loop below overwrites it in place. Only the first
            // indices.Length slots are rewritten.
            state.Candidates.Clear(); state.Candidates.AddRange(toSync);
            for (int i = 0; i < indices.Length; i++) toSync[i] = state.Candidates[indices[i]];
            _lastPending = state.Queue.Count; _rounds++;
        }

        private sealed class PeerState { public readonly PeerSchedulerRules.Queue<ZDOID> Queue = new PeerSchedulerRules.Queue<ZDOID>(); public readonly List<ZDO> Candidates = new List<ZDO>(); public readonly List<PeerSchedulerRules.Candidate<ZDOID>> Ranked = new List<PeerSchedulerRules.Candidate<ZDOID>>(); }

        private static class Patches {
            [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.CreateSyncList)), HarmonyPostfix] private static void SyncList(ZDOMan.ZDOPeer peer, List<ZDO> toSync) => Order(peer, toSync);
            [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.SendZDOs)), HarmonyPostfix]
            private static void Sent(ZDOMan.ZDOPeer peer) {
                if (!Active || !_peers.TryGetValue(peer, out var state)) return;
                // Runs after the game has sent, and marks as sent every candidate the peer no
                // longer needs.
                foreach (var zdo in state.Candidates) if (!peer.ShouldSend(zdo)) state.Queue.Sent(zdo.m_uid);
                _lastPending = state.Queue.Count;
            }
            [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ShutDown)), HarmonyPostfix] private static void Shutdown() => Reset();
        }
    }
}
