/*
 * On clients, replaces ZNetScene.RemoveObjects with a prefix that repeats the earmark pass to find
 * views that are no longer near or distant. The prefix detaches their ZDOs and deactivates their
 * game objects, then puts them in a shared queue instead of destroying them at once. A Worker kept
 * across scene loads drains that queue each frame, up to 25 objects, or all of them when there is
 * no local player or it is teleporting. The Shutdown postfix and the ledger teardown both call
 * Flush, so queued objects are destroyed when the world closes. The _deferred and _destroyed
 * counters keep running totals for Status.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.World
{
    /// <summary>Spread deterministic destruction spikes without changing filters, state, or persistent ownership.</summary>
    public static class CleanupStutterRules
    {
        public const int DefaultBudget = 25;
        /// <summary>
        /// Servers are never guarded and keep the native RemoveObjects.
        /// </summary>
        public static bool ShouldGuard(bool enabled, bool isServer) { return enabled && !isServer; }
        /// <summary>
        /// Only a non-persistent ZDO owned by this peer is destroyed, matching what the prefix
        /// passes to ZDOMan.
        /// </summary>
        public static bool ShouldDestroyZDO(bool persistent, bool isOwner) { return !persistent && isOwner; }
        /// <summary>
        /// Returns how many queued objects to destroy this frame. For example, 60 queued with a
        /// budget of 25 gives 25; on the loading screen, or with a budget of 0 or less, it gives
        /// all 60.
        /// </summary>
        public static int Batch(int queued, int budget, bool loadingScreen)
        {
            if (queued <= 0) return 0;
            if (loadingScreen || budget <= 0) return queued;
            return queued < budget ? queued : budget;
        }
    }

    internal static class CleanupStutterGuard
    {
        private sealed class Worker : UnityEngine.MonoBehaviour
        {
            private void Update()
            {
                if (Queue.Count == 0) return;
                // The queue is cleared without destroying objects once the net scene is gone.
                if (ZNet.instance == null || ZNetScene.instance == null) {
                    // The world is shutting down; drop the remaining queued objects.
                    Queue.Clear();
                    return;
                }
                Drain();
            }
        }
        static bool _on;
        static HarmonyLib.Harmony _harmony;
        /// <summary>
        /// Filled by Enqueue in removal order and drained from the front by Drain, so the oldest
        /// objects are destroyed first.
        /// </summary>
        static readonly List<UnityEngine.GameObject> Queue = new List<UnityEngine.GameObject>();
        /// <summary>
        /// Reused each RemoveObjects call to collect views, so the instance dictionary is not
        /// changed while it is being enumerated.
        /// </summary>
        static readonly List<ZNetView> Removed = new List<ZNetView>();
        static int _deferred, _destroyed;

        public static bool Enabled { get { return _on; } }
        public static int Budget { get { return CleanupStutterRules.DefaultBudget; } }
        public static bool Active
        {
            // Needs a ZNet instance, and is false on servers even when enabled.
            get { return ZNet.instance != null && CleanupStutterRules.ShouldGuard(Enabled, ZNet.instance.IsServer()); }
        }

        public static void Init()
        {
            _on = true;
            _harmony = new HarmonyLib.Harmony("miteren.cyribex.world.cleanupstutterguard");
            _harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(_harmony, "world cleanup stutter guard");
            UnityEngine.GameObject driver = new UnityEngine.GameObject("CyriBex.CleanupStutterGuard");
            // DontDestroyOnLoad keeps the Worker's Update running across scene loads, so the queue
            // keeps draining.
            UnityEngine.Object.DontDestroyOnLoad(driver);
            driver.AddComponent<Worker>();
            LedgerTrack.Object(driver, "world cleanup stutter guard worker");
            // Teardown turns the guard off, destroys everything queued, and resets the lists and
            // counters.
            Ledger.Add("world cleanup stutter guard state", delegate
            { _on = false; Flush(); Queue.Clear(); Removed.Clear(); _deferred = _destroyed = 0; });
        }

        public static string Status()
        {
            return "cleanup active=" + Active + " on=" + Enabled + " budget=" +
                   Budget + " queued=" + Queue.Count + " deferred=" + _deferred + " destroyed=" + _destroyed;
        }

        static void Enqueue(UnityEngine.GameObject gameObject)
        {
            // Unity's null check also treats an already destroyed object as null, so such objects
            // are never queued.
            if (gameObject == null) return;
            // Hide the object now; its destruction is spread over later frames.
            gameObject.SetActive(false);
            Queue.Add(gameObject); _deferred++;
        }

        public static void Flush()
        {
            // Destroys every queued object regardless of the per-frame budget, skipping any
            // already destroyed.
            for (int i = 0; i < Queue.Count; i++)
                if (Queue[i] != null) { UnityEngine.Object.Destroy(Queue[i]); _destroyed++; }
            Queue.Clear();
        }
        static bool LoadingScreen()
        {
            Player local = Player.m_localPlayer;
            // No local player or a teleport counts as loading, which lets Batch clear the whole
            // queue in one frame.
            return local == null || local.IsTeleporting();
        }
        static void Drain()
        {
            int count = CleanupStutterRules.Batch(Queue.Count, Budget, LoadingScreen());
            for (int i = 0; i < count; i++) { UnityEngine.GameObject item = Queue[i];
                if (item != null) { UnityEngine.Object.Destroy(item); _destroyed++; } }
            // Removes the processed objects from the front in one step after the loop, so indices
            // stay valid while destroying.
            if (count > 0) Queue.RemoveRange(0, count);
        }

        private static class Patches
        {
            // A postfix cannot prevent the native immediate destruction. This prefix reproduces the same
            // remove-earmark algorithm but defers only the completed game object's engine work.
            [HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
            [HarmonyPrefix]
            static bool RemoveObjects(ZNetScene __instance, List<ZDO> currentNearObjects,
                                      List<ZDO> currentDistantObjects, bool __runOriginal = true)
            {
                // A prefix that runs earlier has already cancelled the original, so this one does
                // nothing.
                if (!__runOriginal) return false;
                if (ZNet.instance == null || !CleanupStutterRules.ShouldGuard(CleanupStutterGuard.Enabled,
                    ZNet.instance.IsServer())) return true;
                Dictionary<ZDO, ZNetView> instances = __instance.m_instances;
                if (instances == null) return true;
                // Each current near and distant ZDO is stamped with this frame's count truncated
                // to a byte. Any instance whose ZDO lacks that stamp is treated as out of range.
                byte marker = unchecked((byte)Time.frameCount);
                for (int i = 0; i < currentNearObjects.Count; i++) currentNearObjects[i].TempRemoveEarmark = marker;
                for (int i = 0; i < currentDistantObjects.Count; i++) currentDistantObjects[i].TempRemoveEarmark = marker;
                Removed.Clear();
                foreach (ZNetView view in instances.Values)
                {
                    ZDO zdo = view != null ? view.GetZDO() : null;
                    // Views that are null, or whose ZDO is null, are not collected for removal.
                    if (zdo != null && zdo.TempRemoveEarmark != marker) Removed.Add(view);
                }
                for (int i = 0; i < Removed.Count; i++)
                {
                    // The ZDO is read before ResetZDO detaches it, because the ownership check and
                    // the dictionary removal both need it.
                    ZNetView view = Removed[i]; ZDO zdo = view.GetZDO();
                    view.ResetZDO();
                    if (CleanupStutterRules.ShouldDestroyZDO(zdo.Persistent, zdo.IsOwner()) && ZDOMan.instance != null)
                        ZDOMan.instance.DestroyZDO(zdo);
                    // The dictionary is keyed by ZDO, so the saved reference is used, not the
                    // view's now-reset one.
                    instances.Remove(zdo);
                    // The game object is deactivated and left to the Worker to destroy, while the
                    // ZDO bookkeeping above is already done.
                    CleanupStutterGuard.Enqueue(view.gameObject);
                }
                Removed.Clear();
                // Returning false skips the native RemoveObjects, which would otherwise destroy
                // the same objects at once.
                return false;
            }

            [HarmonyPatch(typeof(ZNetScene), "Shutdown")]
            [HarmonyPostfix]
            static void Shutdown()
            {
                // Quit/menu must not retain destroyed-object disabled clones for another frame.
                CleanupStutterGuard.Flush();
            }
        }
    }
}
