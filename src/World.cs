using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using CyriBex.Core;

namespace CyriBex.World
{
    /// <summary>Pure logout rules.</summary>
    public static class DisconnectedOwnershipRules
    {
        public const int BatchPerFrame = 250;
        public static bool ShouldHandle(bool enabled, bool isServer, long sessionId, long goneUid)
        { return enabled && isServer && goneUid != 0L && goneUid != sessionId; }
        public static bool IsGoneOwned(long goneUid, long owner) { return goneUid != 0L && owner == goneUid; }
        /// <summary>
        /// Only the value 1 counts as in use. Other values are freed without being cleared.
        /// </summary>
        public static bool InUseLeft(int inUse) { return inUse == 1; }
        public enum Plan { None, Free, ClearUse }
        /// <summary>An occupancy flag left set by the gone owner is cleared along with the ownership.</summary>
        public static Plan PlanFor(long goneUid, long owner, int inUse)
        { return !IsGoneOwned(goneUid, owner) ? Plan.None : !InUseLeft(inUse) ? Plan.Free : Plan.ClearUse; }
        /// <summary>
        /// The batch is capped at 250. For example, 600 queued entries drain as 250, 250 and 100
        /// over three frames.
        /// </summary>
        public static int Batch(int queued) { return queued <= 0 ? 0 : queued < BatchPerFrame ? queued : BatchPerFrame; }
    }

    /// <summary>Frees only ZDO ownership left by the observed disconnected player.</summary>
    internal static class DisconnectedOwnership
    {
        private sealed class Worker : MonoBehaviour
        {
            private void Update()
            {
                if (Queue.Count == 0) return;
                // If the feature is turned off or the world is gone, pending entries are discarded
                // rather than kept for later.
                if (ZNet.instance == null || ZDOMan.instance == null || !Enabled) { Queue.Clear(); return; }
                Drain();
            }
        }
        private static class Patches
        {
            /// <summary>
            /// The postfix runs after the game's own disconnect handling.
            /// </summary>
            [HarmonyPatch(typeof(ZNet), "Disconnect"), HarmonyPostfix]
            private static void PeerGone(ZNetPeer peer) { if (peer != null) Enqueue(peer.m_uid); }
        }
        private struct Entry { public long Uid; public ZDO Zdo; }
        private static readonly List<Entry> Queue = new List<Entry>();
        private static Setting<bool> _on;
        private static Harmony _harmony;
        private static long _lastGone;
        private static int _released;

        public static bool Enabled { get { return _on != null && _on.Value; } }
        public static void Init(SettingsPage page)
        {
            _on = page.Toggle("disconnected_ownership", "Release objects of disconnected players", true, SettingPolicy.ServerFeature, true);
            _harmony = new Harmony("miteren.cyribex.world.disconnectedownership"); _harmony.PatchAll(typeof(Patches)); LedgerTrack.Patch(_harmony, "world disconnected ownership");
            var obj = new GameObject("CyriBex.DisconnectedOwnership"); UnityEngine.Object.DontDestroyOnLoad(obj); obj.AddComponent<Worker>();
            LedgerTrack.Object(obj, "world disconnected ownership worker");
            Ledger.Add("world disconnected ownership state", delegate { _on = null; Queue.Clear(); _lastGone = 0L; _released = 0; });
        }
        public static string Status() { return "release on=" + Enabled + " queued=" + Queue.Count + " lastGone=" + _lastGone + " released=" + _released; }
        private static void Enqueue(long goneUid)
        {
            if (ZNet.instance == null || ZDOMan.instance == null) return;
            if (!DisconnectedOwnershipRules.ShouldHandle(Enabled, ZNet.instance.IsServer(), ZDOMan.GetSessionID(), goneUid)) return;
            _lastGone = goneUid;
            // The whole object table is scanned once, at the time of the disconnect.
            foreach (var zdo in ZDOMan.instance.m_objectsByID.Values)
                if (DisconnectedOwnershipRules.IsGoneOwned(goneUid, zdo.GetOwner()))
                    Queue.Add(new Entry { Uid = goneUid, Zdo = zdo });
        }
        private static void Drain()
        {
            int count = DisconnectedOwnershipRules.Batch(Queue.Count);
            for (int i = 0; i < count; i++)
            {
                var item = Queue[i]; var zdo = item.Zdo; if (zdo == null || !zdo.IsValid()) continue;
                // The owner is checked again at drain time, so an object taken over by another
                // peer after the disconnect is left alone.
                var plan = DisconnectedOwnershipRules.PlanFor(item.Uid, zdo.GetOwner(), zdo.GetInt(ZDOVars.s_inUse));
                if (plan == DisconnectedOwnershipRules.Plan.None) continue;
                if (plan == DisconnectedOwnershipRules.Plan.ClearUse) zdo.Set(ZDOVars.s_inUse, 0);
                zdo.SetOwner(0L);
                _released++;
            }
            // Skipped entries are removed too. The loop always walks the front of the queue, so
            // removing the first count entries matches it.
            if (count > 0) Queue.RemoveRange(0, count);
        }
    }
}
