/*
 * Holds back owner-side movement updates for Rigidbody-driven ZSyncTransform objects whose pose
 * changed too little to matter, while the native send interval still decides when OwnerSync runs.
 * A prefix on OwnerSync samples the object and asks MovementPayloadRules whether the change is
 * worth sending. If it is not, the prefix clears the three sync flags for that one call; a
 * finalizer then restores them, or records the sample as the last published one when the call went
 * through. Per-object State sits in a weak table keyed by the sync component, and a second weak
 * table maps each ZDO to its sync so an ownership hand-off or a disable can flush a held-back pose
 * first. SyncNow raises a force counter, so any OwnerSync running inside it is treated as forced.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.World
{
    /// <summary>
    /// Native ZNetView rate allowance remains the only submission governor. This layer removes a
    /// normal Rigidbody pose delta only after the native sender has an unsent value and exact
    /// published provenance. Unknown, externally owned and boundary states publish as native.
    /// </summary>
    internal static class MovementPayload
    {
        /// <summary>
        /// Weak tables let entries vanish together with their ZSyncTransform or ZDO, so destroyed
        /// objects need no explicit removal here.
        /// </summary>
        private static ConditionalWeakTable<ZSyncTransform, State> _states = new();
        private static ConditionalWeakTable<ZDO, Owner> _owners = new();
        private static Setting<bool> _on;
        /// <summary>
        /// Running counts of OwnerSync calls that published and calls that were masked; Reset
        /// zeroes both.
        /// </summary>
        private static int _allowed;
        private static int _suppressed;

        public static void Init(Setting<bool> enabled)
        {
            _on = enabled;
            Harmony harmony = new("miteren.cyribex.world.movementpayload");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "world movement payload");
            // The teardown callback flushes every held-back pose first, then drops the setting so
            // Prepare treats the feature as off, then clears all state.
            Ledger.Add("world movement payload state", delegate
            {
                FlushAll();
                _on = null;
                Reset();
            });
        }

        private static void Reset()
        {
            // Replacing both tables discards every tracked State and Owner at once; the next
            // enabled OwnerSync starts a fresh State with HasPublished false, so its first call is
            // forced.
            _states = new();
            _owners = new();
            _allowed = _suppressed = 0;
        }

        private static void FlushAll()
        {
            // Iterates over a copy, so the loop does not walk the live instance list while SyncNow
            // runs.
            foreach (IMonoUpdater updater in ZSyncTransform.Instances.ToArray())
                if (updater is ZSyncTransform sync)
                    Flush(sync);
        }

        private static void Flush(ZSyncTransform sync)
        {
            // Resends only objects that have published at least once and are still owned here: an
            // object that never published has nothing held back, and a non-owner does not send.
            if (sync != null && _states.TryGetValue(sync, out State state) && state.HasPublished &&
                sync.m_nview != null && sync.m_nview.IsValid() && sync.m_nview.IsOwner())
                sync.SyncNow();
        }

        /// <summary>
        /// Published is the last sample actually sent and is the baseline for every threshold;
        /// Observed is the previous call's sample and is used only to detect motion and stops.
        /// Force counts active SyncNow calls.
        /// </summary>
        private sealed class State
        {
            public Sample Published;
            public Sample Observed;
            public double PublishedAt;
            public ushort OwnerRevision;
            public bool HasPublished;
            public bool WasMoving;
            public int Force;
        }

        /// <summary>
        /// Wraps a weak reference so a ZDO entry never keeps its ZSyncTransform alive.
        /// </summary>
        private sealed class Owner
        {
            public WeakReference<ZSyncTransform> Sync;
        }

        /// <summary>
        /// Passed from prefix to finalizer through Harmony's __state; a default Frame with State
        /// null means the call was left to native code. Position, Rotation and Velocity keep the
        /// original sync flags so a masked call can restore them.
        /// </summary>
        private struct Frame
        {
            public State State;
            public Sample Sample;
            public bool Position, Rotation, Velocity, Masked;
            public double Now;
            public ushort OwnerRevision;
        }

        private struct Sample
        {
            public Vector3 Position, Velocity, AngularVelocity;
            public Quaternion Rotation;
        }

        private static Sample Read(ZSyncTransform sync)
        {
            // Without a Rigidbody, rotation falls back to the transform and angular velocity to
            // zero.
            return new Sample
            {
                Position = sync.GetPosition(),
                Rotation = sync.m_body != null ? sync.m_body.rotation : sync.transform.rotation,
                Velocity = sync.GetVelocity(),
                AngularVelocity = sync.m_body != null ? sync.m_body.angularVelocity : Vector3.zero
            };
        }

        private static void Prepare(ZSyncTransform sync, out Frame frame)
        {
            frame = default;
            // When the feature is off but a State still exists, Prepare goes on, so the pending
            // difference goes out as a forced publish and the finalizer then drops the State.
            if (((_on == null || !_on.Value) && !_states.TryGetValue(sync, out _)) ||
                sync.m_nview == null || !sync.m_nview.IsValid()) return;

            ZDO z = sync.m_nview.GetZDO();
            // Losing ownership discards the baseline; if ownership comes back, HasPublished is
            // false and the first send is forced.
            if (!z.IsOwner()) { _states.Remove(sync); return; }
            // Scale sync, a parent transform, a fall below y -5000 and any active character-parent
            // link all leave the call to native code.
            if (!sync.m_wasOwner || sync.m_syncScale || sync.transform.parent != null ||
                sync.transform.position.y < -5000f ||
                (sync.m_characterParentSync && (sync.GetRelativePosition(z,
                    out ZDOID _, out _, out Vector3 _, out Quaternion _, out Vector3 _) ||
                 !sync.m_tempParentCached.IsNone())))
            {
                // Outside the enclosed Rigidbody case native ownership or transform movement can
                // advance at unrelated rates; reset so a later return publishes the current truth.
                if (_states.Remove(sync) && sync.m_syncRotation) sync.transform.hasChanged = true;
                return;
            }

            bool enabled = _on != null && _on.Value;
            if (!enabled && !_states.TryGetValue(sync, out _)) return;
            // From here on a State exists, so the finalizer will either restore the flags or
            // record the publish.
            State state = _states.GetValue(sync, _ => new State());
            Sample now = Read(sync);
            double currentTime = Time.realtimeSinceStartupAsDouble;

            // Motion counts when either squared speed exceeds 0.000001 (a speed of 0.001) or the
            // pose differs at all from the previous call's, which also catches movement with no
            // reported velocity.
            bool moving = now.Velocity.sqrMagnitude > 0.000001f ||
                          now.AngularVelocity.sqrMagnitude > 0.000001f ||
                          (state.HasPublished && (!now.Position.Equals(state.Observed.Position) ||
                                                  !now.Rotation.Equals(state.Observed.Rotation)));
            // Distances are measured against the last published sample, not the previous call's,
            // so slow drift adds up: 0.005 units per call reaches the 0.02 position threshold on
            // the fourth call, or sooner once 0.1 s pass. Channels this object does not sync
            // contribute 0.
            MovementPayloadRules.Change change = new()
            {
                Position = sync.m_syncPosition ? Vector3.Distance(now.Position, state.Published.Position) : 0d,
                Rotation = sync.m_syncRotation ? Quaternion.Angle(now.Rotation, state.Published.Rotation) : 0d,
                Velocity = (sync.m_syncPosition || sync.m_syncBodyVelocity)
                    ? Vector3.Distance(now.Velocity, state.Published.Velocity) : 0d,
                AngularVelocity = sync.m_syncBodyVelocity
                    ? Vector3.Distance(now.AngularVelocity, state.Published.AngularVelocity) : 0d,
                Stopped = (state.WasMoving && !moving) ||
                          MovementPayloadRules.Stopped(state.Observed.Velocity.sqrMagnitude, now.Velocity.sqrMagnitude) ||
                          MovementPayloadRules.Stopped(state.Observed.AngularVelocity.sqrMagnitude, now.AngularVelocity.sqrMagnitude),
                ContextChanged = state.OwnerRevision != z.OwnerRevision ||
                                 (sync.m_syncPosition && !ZoneSystem.GetSectorIndex(now.Position).Equals(z.GetSectorIndex()))
            };
            // Observed advances on every call, published or not, so Stopped compares consecutive
            // calls.
            state.Observed = now; state.WasMoving = moving;
            // Forced covers a disabled feature, the first publish and any call inside SyncNow;
            // ContextChanged also publishes when the owner revision moved since the last publish
            // or the position left the ZDO's sector.
            bool publish = MovementPayloadRules.ShouldPublish(change, currentTime - state.PublishedAt,
                                                              !enabled || !state.HasPublished || state.Force > 0);
            frame = new Frame
            {
                State = state, Sample = now, Now = currentTime, OwnerRevision = z.OwnerRevision,
                Position = sync.m_syncPosition, Rotation = sync.m_syncRotation, Velocity = sync.m_syncBodyVelocity,
                Masked = !publish
            };

            // Points the ZDO at the sync now driving it, replacing a dead or different reference,
            // so ChangingOwner flushes the right component.
            Owner owner = _owners.GetValue(z, _ => new Owner());
            if (owner.Sync == null || !owner.Sync.TryGetTarget(out ZSyncTransform target) || target != sync)
                owner.Sync = new WeakReference<ZSyncTransform>(sync);

            if (!publish)
            {
                // With all three flags off for this call, the unsent change stays measured against
                // Published and grows until a threshold, a stop or the 0.1 s limit lets it
                // through.
                sync.m_syncPosition = sync.m_syncRotation = sync.m_syncBodyVelocity = false;
                _suppressed++;
            }
            else if (sync.m_syncRotation) sync.transform.hasChanged = true;
        }

        private static class Patches
        {
            // OwnerSync consumes the native interval. ZSyncTransform sends rotation when
            // transform.hasChanged is true, rather than through a zero rotation threshold; keep
            // that last sampled value unchanged until the positional rotation rule publishes it.
            [HarmonyPatch(typeof(ZSyncTransform), "OwnerSync")] [HarmonyPrefix]
            private static void BeforeSync(ZSyncTransform __instance, out Frame __state)
            { Prepare(__instance, out __state); }

            [HarmonyPatch(typeof(ZSyncTransform), "OwnerSync")] [HarmonyFinalizer]
            private static void AfterSync(ZSyncTransform __instance, Frame __state, Exception __exception)
            {
                // Nothing to restore or record when Prepare left the call to native code.
                if (__state.State == null) return;
                if (__state.Masked)
                {
                    // Restored even when OwnerSync threw, because a finalizer runs on both paths;
                    // flags left false would stop this object syncing.
                    __instance.m_syncPosition = __state.Position;
                    __instance.m_syncRotation = __state.Rotation;
                    __instance.m_syncBodyVelocity = __state.Velocity;
                }
                else if (__exception == null)
                {
                    // Recorded only for an unmasked call that completed; an unmasked call that
                    // threw drops the State, so the next call is forced.
                    __state.State.Published = __state.Sample;
                    __state.State.PublishedAt = __state.Now;
                    __state.State.OwnerRevision = __state.OwnerRevision;
                    __state.State.HasPublished = true;
                    _allowed++;
                    // Keep published provenance only while the preference is enabled. After a
                    // disable, the native send is neither masked nor harvested, so the view is pruned.
                    if (_on == null || !_on.Value) _states.Remove(__instance);
                }
                else _states.Remove(__instance);
            }

            [HarmonyPatch(typeof(ZSyncTransform), "SyncNow")] [HarmonyPrefix]
            private static void ForceSync(ZSyncTransform __instance, out State __state)
            {
                __state = null;
                // Force is a counter rather than a flag, so nested SyncNow calls each undo only
                // their own increment in EndForce.
                if (_states.TryGetValue(__instance, out State state)) { __state = state; state.Force++; }
            }

            [HarmonyPatch(typeof(ZSyncTransform), "SyncNow")] [HarmonyFinalizer]
            private static void EndForce(State __state) { if (__state != null) __state.Force--; }

            [HarmonyPatch(typeof(ZDO), nameof(ZDO.SetOwner))] [HarmonyPrefix]
            private static void ChangingOwner(ZDO __instance, long uid)
            {
                // Runs before ownership passes to a different peer while this client still owns
                // the ZDO. It flushes only if the remembered sync still belongs to this ZDO, so
                // the current owner sends the held-back pose.
                if (__instance.IsOwner() && __instance.GetOwner() != uid &&
                    _owners.TryGetValue(__instance, out Owner owner) && owner.Sync.TryGetTarget(out ZSyncTransform sync) &&
                    sync != null && sync.m_nview != null && sync.m_nview.GetZDO() == __instance)
                    Flush(sync);
            }

            /// <summary>
            /// Flushes before dropping the State so a disabled object's held-back pose is still
            /// sent.
            /// </summary>
            [HarmonyPatch(typeof(ZSyncTransform), nameof(ZSyncTransform.OnDisable))] [HarmonyPrefix]
            private static void Disabling(ZSyncTransform __instance) { Flush(__instance); _states.Remove(__instance); }

            /// <summary>
            /// Drops all tracking when ZDOMan shuts down; no flush is attempted here.
            /// </summary>
            [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ShutDown))] [HarmonyPostfix]
            private static void Shutdown() { Reset(); }
        }

        public static string Status()
        {
            return "movement on=" + (_on != null && _on.Value)
                + " allowed=" + _allowed
                + " suppressed=" + _suppressed;
        }
    }
}
