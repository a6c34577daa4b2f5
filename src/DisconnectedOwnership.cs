/*
 * Releases the objects a player owned when that player disconnects from the server. A postfix on
 * ZNet.Disconnect passes the peer's UID to Enqueue, which scans every ZDO and queues the ones that
 * UID owns. A Worker's Update then drains at most 250 entries per frame, rechecking each ZDO and
 * clearing its owner, plus its in-use mark when that is 1. Queue is shared between the patch and
 * the worker, and it is cleared when the feature is off or the network is gone.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.World
{
    public static class DisconnectedOwnershipRules
    {
        public const int BatchPerFrame = 250;
        public enum Plan
        {
            None,
            Free,
            ClearUse
        }

        public static bool ShouldHandle(
            bool enabled, bool isServer, long sessionId, long goneUid)
        {
            // A real known peer, never the local server session and never an
            // ambiguous unknown/zero identity.
            return enabled && isServer && goneUid != 0
                && goneUid != sessionId;
        }

        public static bool IsGoneOwned(long goneUid, long owner)
        {
            // Exact known UID only.
            return goneUid != 0 && owner == goneUid;
        }

        public static bool InUseLeft(int inUse)
        {
            // One means the removed player's stale resource reservation.
            return inUse == 1;
        }

        public static Plan PlanFor(long goneUid, long owner, int inUse)
        {
            if (!IsGoneOwned(goneUid, owner)) return Plan.None;
            // For example, a matching owner with inUse 0 gives Free, inUse 1 gives ClearUse, and
            // any other owner gives None.
            if (!InUseLeft(inUse)) return Plan.Free;
            return Plan.ClearUse;
        }

        public static int Batch(int queued)
        {
            // For example, 600 queued entries drain as 250, 250, then 100 over three frames; zero
            // or negative gives 0.
            return queued <= 0 ? 0 : Math.Min(queued, BatchPerFrame);
        }
    }

    /// <summary>
    /// Immediate disconnect seam plus a bounded catch-up. Queue is
    /// server-main-thread only; ZNet.Disconnect is invoked there and Update
    /// paces bounded object accounting without coroutines.
    /// </summary>
    internal static partial class DisconnectedOwnership
    {
        static Setting<bool> _on;
        static Harmony _harmony;
        static readonly List<Entry> Queue = new List<Entry>();
        /// <summary>
        /// The last UID enqueued and a running count of released objects; the Ledger delegate
        /// resets both.
        /// </summary>
        static long _lastGone;
        static int _released;

        public static bool Enabled
        {
            get { return _on != null && _on.Value; }
        }

        public static void Init(SettingsPage page)
        {
            _on = page.Toggle(
                "disconnected_ownership",
                "Release objects of disconnected players", true,
                SettingPolicy.OwnerHost, true);
            _harmony = new Harmony("miteren.cyribex.world.disconnectedownership");
            _harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(_harmony, "world disconnected ownership");
            // The worker's host object is kept across scene loads, so Update keeps draining after
            // a load.
            var host = new GameObject("CyriBex.DisconnectedOwnership");
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<Worker>();
            LedgerTrack.Object(host, "world disconnected ownership worker");
            Ledger.Add("world disconnected ownership state", delegate
            {
                _on = null;
                Queue.Clear();
                _lastGone = 0;
                _released = 0;
            });
        }

        static void Enqueue(long goneUid)
        {
            if (ZNet.instance == null || ZDOMan.instance == null) return;
            if (!DisconnectedOwnershipRules.ShouldHandle(
                Enabled, ZNet.instance.IsServer(),
                ZDOMan.GetSessionID(), goneUid)) return;
            _lastGone = goneUid;
            // Queue only the objects owned by the named UID.
            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
            {
                // If the same UID is enqueued twice, its objects are queued again, but by then
                // their owner is 0, so Drain's recheck plans None for them.
                if (DisconnectedOwnershipRules.IsGoneOwned(
                    goneUid, zdo.GetOwner()))
                    Queue.Add(new Entry { Uid = goneUid, Zdo = zdo });
            }
        }

        static void Drain()
        {
            int count = DisconnectedOwnershipRules.Batch(Queue.Count);
            // The front count entries are processed and then removed in one RemoveRange, so
            // entries skipped as invalid or no longer owned are dropped as well.
            for (int i = 0; i < count; i++)
            {
                Entry entry = Queue[i];
                ZDO zdo = entry.Zdo;
                // Liveness, identity and the captured disconnected UID are
                // revalidated at use.
                if (zdo == null || !zdo.IsValid()) continue;
                DisconnectedOwnershipRules.Plan plan =
                    DisconnectedOwnershipRules.PlanFor(
                        entry.Uid, zdo.GetOwner(),
                        zdo.GetInt(ZDOVars.s_inUse, 0));
                if (plan == DisconnectedOwnershipRules.Plan.None) continue;
                // ClearUse resets an in-use mark of 1 to 0 together with the owner; any other
                // in-use value is left as it is.
                if (plan == DisconnectedOwnershipRules.Plan.ClearUse)
                    zdo.Set(ZDOVars.s_inUse, 0, false);
                // Owner 0 leaves the object with no owner.
                zdo.SetOwner(0);
                _released++;
            }
            if (count > 0) Queue.RemoveRange(0, count);
        }

        struct Entry
        {
            public long Uid;
            public ZDO Zdo;
        }

        sealed class Worker : MonoBehaviour
        {
            void Update()
            {
                // Returns early when idle. When the feature is off or the network or ZDO manager
                // is gone, pending work is dropped rather than kept.
                if (Queue.Count == 0) return;
                if (ZNet.instance == null || ZDOMan.instance == null
                    || !Enabled)
                {
                    Queue.Clear();
                    return;
                }
                Drain();
            }
        }

        static class Patches
        {
            [HarmonyPatch(
                typeof(ZNet), "Disconnect")]
            [HarmonyPostfix]
            static void PeerGone(ZNetPeer peer)
            {
                // Exact optional UID gate only; the enqueue helper checks
                // the live authoritative session.
                if (peer != null) Enqueue(peer.m_uid);
            }
        }
    }
}
