/*
 * Cuts traffic from locally owned synced transforms by letting OwnerSync carry position, rotation
 * and velocity only when they changed enough, went stale, stopped or changed context. A prefix
 * compares the current sample with the last published one and, when nothing qualifies, clears the
 * transform's sync flags for that call. A finalizer restores those flags, or after a full publish
 * records what was sent. Per-transform State lives in a weak table, and a second table maps each
 * owned ZDO to its transform. An ownership change, disable or teardown can then first force a full
 * SyncNow, which raises Force so the prefix cannot mask it.
 */
using System;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;
using System.Linq;
using System.Runtime.CompilerServices;

namespace CyriBex.World {
  internal static class MovementPayload {
    static Setting<bool> _on;
    /// <summary>
    /// Removing an entry makes the next prepare a forced full publish, since a new State starts
    /// with HasPublished false.
    /// </summary>
    static ConditionalWeakTable<ZSyncTransform, State> _states =
        new ConditionalWeakTable<ZSyncTransform, State>();
    /// <summary>
    /// Links an owned ZDO to the transform that last prepared a sync for it; the key is weak and
    /// the value a weak reference, so neither keeps the other alive.
    /// </summary>
    static ConditionalWeakTable<ZDO, Owner> _owners =
        new ConditionalWeakTable<ZDO, Owner>();
    /// <summary>
    /// Counts of full publishes and masked syncs since the last Reset.
    /// </summary>
    static int _allowed;
    static int _suppressed;

    sealed class State {
      /// <summary>
      /// Published is the last sample actually sent; Observed is the sample seen at the last
      /// prepare, sent or not.
      /// </summary>
      public Sample Published;
      public Sample Observed;
      public double PublishedAt;
      public ushort OwnerRevision;
      public bool HasPublished;
      public bool WasMoving;
      /// <summary>
      /// Depth of SyncNow calls in progress on this transform; above zero, every prepare publishes.
      /// </summary>
      public int Force;
    }

    sealed class Owner {
      public WeakReference<ZSyncTransform> Sync;
    }

    struct Sample {
      public Vector3 Position;
      public Vector3 Velocity;
      public Vector3 AngularVelocity;
      public Quaternion Rotation;
    }

    struct Frame {
      public State State;
      public Sample Sample;
      public bool Position;
      public bool Rotation;
      public bool Velocity;
      /// <summary>
      /// Set when the sync flags were cleared for this call; the saved Position, Rotation and
      /// Velocity flags must then be put back.
      /// </summary>
      public bool Masked;
      public double Now;
      public ushort OwnerRevision;
    }

    public static void Init(Setting<bool> enabled) {
      _on = enabled;
      Harmony harmony =
          new Harmony("miteren.cyribex.world.movementpayload");
      harmony.PatchAll(typeof(Patches));
      LedgerTrack.Patch(harmony, "world movement payload");
      // Teardown first forces full syncs of pending state, then drops the setting and all tables.
      Ledger.Add("world movement payload state", delegate() {
        FlushAll();
        _on = null;
        Reset();
      });
    }

    static void Reset() {
      _states = new ConditionalWeakTable<ZSyncTransform, State>();
      _owners = new ConditionalWeakTable<ZDO, Owner>();
      _allowed = _suppressed = 0;
    }

    static void FlushAll() {
      IMonoUpdater[] transforms =
          ZSyncTransform.Instances.ToArray();
      for (int i = 0; i < transforms.Length; ++i)
        if (transforms[i] is ZSyncTransform sync)
          Flush(sync);
    }

    static void Flush(ZSyncTransform sync) {
      // Only transforms that have published at least once and are still valid and owned are
      // resynced.
      if (sync != null && _states.TryGetValue(sync, out State state)
          && state.HasPublished && sync.m_nview != null
          && sync.m_nview.IsValid() && sync.m_nview.IsOwner())
        sync.SyncNow();
    }

    static Sample Read(ZSyncTransform sync) {
      return new Sample {
        Position = sync.GetPosition(),
        Rotation = sync.m_body != null ? sync.m_body.rotation
                                       : sync.transform.rotation,
        Velocity = sync.GetVelocity(),
        AngularVelocity = sync.m_body != null ? sync.m_body.angularVelocity
                                              : Vector3.zero
      };
    }

    static void Prepare(ZSyncTransform sync, out Frame frame) {
      frame = new Frame();
      // With the filter off and no leftover state, or with an invalid view, the frame stays empty;
      // leftover state goes on so one last forced publish can retire it.
      if (((_on == null || !_on.Value)
           && !_states.TryGetValue(sync, out State retired))
          || sync.m_nview == null || !sync.m_nview.IsValid())
        return;
      ZDO zdo = sync.m_nview.GetZDO();
      if (!zdo.IsOwner()) {
        // Ownership loss abandons the old revision so a regain begins from an
        // unqualified full authoritative snapshot.
        _states.Remove(sync);
        return;
      }
      // Local authority: the transform was owner, does not sync scale, has no parent, is at or
      // above -5000 height, and with character parent sync has neither a relative position nor a
      // cached temporary parent.
      bool intendedOwned =
          sync.m_wasOwner && !sync.m_syncScale
          && sync.transform.parent == null
          && sync.transform.position.y >= -5000f
          && (!sync.m_characterParentSync
              || (!sync.GetRelativePosition(zdo,
                                            out ZDOID _,
                                            out string _,
                                            out Vector3 _,
                                            out Quaternion _,
                                            out Vector3 _)
                  && sync.m_tempParentCached.IsNone()));
      if (!intendedOwned) {
        // We are a temporary, noncanonical owner, not local authority.
        if (_states.Remove(sync) && sync.m_syncRotation)
          sync.transform.hasChanged = true;
        return;
      }
      bool active = _on != null && _on.Value;
      if (!active && !_states.TryGetValue(sync, out retired))
        return;
      State state = _states.GetValue(sync, _ => new State());
      Sample current = Read(sync);
      // Real time since startup, so staleness is measured apart from the game's time scale.
      double now = Time.realtimeSinceStartupAsDouble;
      // Moving means speed or angular speed above 0.001 (1e-6 squared), or a pose that differs
      // exactly from the last observed one.
      bool moving =
          current.Velocity.sqrMagnitude > 0.000001f
          || current.AngularVelocity.sqrMagnitude > 0.000001f
          || (state.HasPublished
              && (!current.Position.Equals(state.Observed.Position)
                  || !current.Rotation.Equals(state.Observed.Rotation)));
      // Distances run from the last published sample, so small steps add up until one crosses a
      // threshold, and unsynced channels give 0; stopping and a new owner revision or sector also
      // count.
      MovementPayloadRules.Change change =
          new MovementPayloadRules.Change {
            Position =
                sync.m_syncPosition
                    ? Vector3.Distance(current.Position,
                                       state.Published.Position)
                    : 0,
            Rotation =
                sync.m_syncRotation
                    ? Quaternion.Angle(current.Rotation, state.Published.Rotation)
                    : 0,
            Velocity =
                sync.m_syncPosition || sync.m_syncBodyVelocity
                    ? Vector3.Distance(current.Velocity, state.Published.Velocity)
                    : 0,
            AngularVelocity =
                sync.m_syncBodyVelocity
                    ? Vector3.Distance(current.AngularVelocity,
                                       state.Published.AngularVelocity)
                    : 0,
            Stopped =
                (state.WasMoving && !moving)
                || MovementPayloadRules.Stopped(
                    state.Observed.Velocity.sqrMagnitude,
                    current.Velocity.sqrMagnitude)
                || MovementPayloadRules.Stopped(
                    state.Observed.AngularVelocity.sqrMagnitude,
                    current.AngularVelocity.sqrMagnitude),
            ContextChanged =
                state.OwnerRevision != zdo.OwnerRevision
                || (sync.m_syncPosition
                    && !ZoneSystem.GetSectorIndex(current.Position)
                        .Equals(zdo.GetSectorIndex()))
          };
      // Observed advances on every call, published or not, so moving and stopping compare
      // consecutive calls.
      state.Observed = current;
      state.WasMoving = moving;
      // Forced when the filter is off (a retiring state), nothing has been published yet, or a
      // SyncNow is running.
      bool publish = MovementPayloadRules.ShouldPublish(
          change, now - state.PublishedAt,
          !active || !state.HasPublished || state.Force > 0);
      // Carries the original flags so the finalizer can restore them after a masked call.
      frame = new Frame {
        State = state,
        Sample = current,
        Now = now,
        OwnerRevision = zdo.OwnerRevision,
        Position = sync.m_syncPosition,
        Rotation = sync.m_syncRotation,
        Velocity = sync.m_syncBodyVelocity,
        Masked = !publish
      };
      // Points the ZDO at this transform, replacing a dead or different reference.
      Owner owner = _owners.GetValue(zdo, _ => new Owner());
      if (owner.Sync == null || !owner.Sync.TryGetTarget(out ZSyncTransform alive)
          || alive != sync)
        owner.Sync = new WeakReference<ZSyncTransform>(sync);
      if (publish) {
        // A committed full vector advances opaque Unity rotator changes.
        if (sync.m_syncRotation)
          sync.transform.hasChanged = true;
      } else {
        // The cleared flags hold only for this call; AfterSync restores them from the frame.
        sync.m_syncPosition = sync.m_syncRotation = sync.m_syncBodyVelocity = false;
        ++_suppressed;
      }
    }

    static class Patches {
      [HarmonyPatch(typeof(ZSyncTransform), "OwnerSync")]
      [HarmonyPrefix]
      static void BeforeSync(ZSyncTransform __instance, out Frame __state) {
        Prepare(__instance, out __state);
      }
      [HarmonyPatch(typeof(ZSyncTransform), "OwnerSync")]
      [HarmonyFinalizer]
      static void AfterSync(ZSyncTransform __instance, Frame __state,
                            Exception __exception) {
        // An empty frame means the prefix left this transform alone.
        if (__state.State == null)
          return;
        if (__state.Masked) {
          // Restore the trusted values only after native pack and CRC wrote the
          // masked ZDO; retained Unity dirty state is not endlessly retried.
          __instance.m_syncPosition = __state.Position;
          __instance.m_syncRotation = __state.Rotation;
          __instance.m_syncBodyVelocity = __state.Velocity;
          return;
        }
        // Only a sync that ended without exception records the sample as published; with the
        // filter off the state is dropped after this last publish, and a failed sync drops it so
        // the next call republishes in full.
        if (__exception == null) {
          __state.State.Published = __state.Sample;
          __state.State.PublishedAt = __state.Now;
          __state.State.OwnerRevision = __state.OwnerRevision;
          __state.State.HasPublished = true;
          ++_allowed;
          if (_on == null || !_on.Value)
            _states.Remove(__instance);
        } else
          _states.Remove(__instance);
      }
      [HarmonyPatch(typeof(ZSyncTransform), "SyncNow")]
      [HarmonyPrefix]
      static void ForceSync(ZSyncTransform __instance, out State __state) {
        // The finalizer receives this same State and decrements it even if SyncNow throws, keeping
        // the count balanced.
        __state = null;
        if (_states.TryGetValue(__instance, out State state)) {
          __state = state;
          ++state.Force;
        }
      }
      [HarmonyPatch(typeof(ZSyncTransform), "SyncNow")]
      [HarmonyFinalizer]
      static void EndForce(State __state) {
        if (__state != null)
          --__state.Force;
      }
      /// <summary>
      /// Flushes only when this client owns the ZDO, the new owner differs, and the mapped
      /// transform is alive and still bound to this ZDO.
      /// </summary>
      [HarmonyPatch(typeof(ZDO), "SetOwner")]
      [HarmonyPrefix]
      static void ChangingOwner(ZDO __instance, long uid) {
        // Transfer back any locally owned but unpublished state before the old
        // direct owner can read canonical ZDO.
        if (__instance.IsOwner() && __instance.GetOwner() != uid
            && _owners.TryGetValue(__instance, out Owner owner)
            && owner.Sync.TryGetTarget(out ZSyncTransform sync)
            && sync != null && sync.m_nview != null
            && sync.m_nview.GetZDO() == __instance)
          Flush(sync);
      }
      [HarmonyPatch(typeof(ZSyncTransform), "OnDisable")]
      [HarmonyPrefix]
      static void Disabling(ZSyncTransform __instance) {
        // Flushes before forgetting the state, so a disabled object leaves its latest values in
        // the ZDO.
        Flush(__instance);
        _states.Remove(__instance);
      }
      /// <summary>
      /// World shutdown discards every state, mapping and counter without flushing.
      /// </summary>
      [HarmonyPatch(typeof(ZDOMan), "ShutDown")]
      [HarmonyPostfix]
      static void Shutdown() { Reset(); }
    }
  }
}
