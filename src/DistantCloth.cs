/*
 * Every half second, on the local player's update, decides for each player whether to switch off
 * their cloth components and make their animator cull transform updates. When reduction does not
 * apply, it restores the captured original state. A player's State is recorded the first time they
 * are seen, so restoring puts back exactly the enabled flags and culling mode that were there. An
 * equipment LOD update or a remote player's destruction restores and discards that player's
 * record. The local player's destruction, a setting change or the ledger teardown restores
 * everything.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using CyriBex.Core;

namespace CyriBex.World
{
    /// <summary>Pure distant-cloth rules, free of Valheim/Unity object dependencies.</summary>
    public static class DistantClothRules
    {
        /// <summary>
        /// Reduction applies only when it is enabled, the player is remote, nobody is fighting, and
        /// the player is farther than 60 units away. 3600 is 60 squared, compared against the
        /// squared distance.
        /// </summary>
        public static bool Reduce(bool enabled, bool local, float distanceSquared, bool fighting)
        { return enabled && !local && !fighting && distanceSquared > 3600f; }
    }

    /// <summary>Reduces only remote Magica cloth before its renderers are updated.</summary>
    internal static class DistantCloth
    {
        private sealed class State
        {
            /// <summary>
            /// Each cloth behaviour mapped to the enabled flag it had at capture time.
            /// </summary>
            public readonly Dictionary<Behaviour, bool> Cloth = new Dictionary<Behaviour, bool>();
            public readonly Dictionary<Cloth, bool> Legacy = new Dictionary<Cloth, bool>();
            /// <summary>
            /// Reduced records whether the components are currently switched off, so repeated ticks
            /// skip the player and Restore acts only once.
            /// </summary>
            public Animator Animator; public AnimatorCullingMode Culling; public bool Reduced;
        }
        private static class Patches
        {
            [HarmonyPatch(typeof(Player), "Update"), HarmonyPostfix]
            private static void Tick(Player __instance)
            {
                // Only the local player's postfix runs the pass, at most every 0.5 s of unscaled
                // time, so a zero time scale does not stop it.
                if (__instance != Player.m_localPlayer || Time.unscaledTime < _due) return;
                _due = Time.unscaledTime + 0.5f;
                foreach (var player in Player.GetAllPlayers())
                {
                    if (player == null) continue;
                    // A player seen for the first time has their original state captured before
                    // anything is changed.
                    State state; if (!States.TryGetValue(player, out state)) States[player] = state = Capture(player);
                    // If either the remote player or the local one is attacking or blocking, full
                    // cloth stays on.
                    bool fighting = player.InAttack() || player.IsBlocking() || __instance.InAttack() || __instance.IsBlocking();
                    // _on is null when Init received no page, so reduction is then always enabled.
                    if (!DistantClothRules.Reduce(_on == null || _on.Value, player == __instance, (player.transform.position - __instance.transform.position).sqrMagnitude, fighting))
                    { Restore(state); continue; }
                    if (state.Reduced) continue;
                    foreach (var item in state.Cloth.Keys) if (item != null) item.enabled = false;
                    foreach (var item in state.Legacy.Keys) if (item != null) item.enabled = false;
                    if (state.Animator != null) state.Animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
                    state.Reduced = true;
                }
            }
            [HarmonyPatch(typeof(VisEquipment), "UpdateLodgroup"), HarmonyPrefix]
            private static void Equipment(VisEquipment __instance)
            {
                // After restoring, the record is discarded so the next tick recaptures whatever
                // cloth the new equipment brought.
                Player player = __instance.GetComponentInParent<Player>(); State state;
                if (player != null && States.TryGetValue(player, out state)) { Restore(state); States.Remove(player); }
            }
            [HarmonyPatch(typeof(Player), "OnDestroy"), HarmonyPrefix]
            private static void Leaving(Player __instance)
            {
                // When the local player is destroyed, every record is restored and cleared,
                // because all distances are measured from that player.
                if (__instance == Player.m_localPlayer) { RestoreAll(); return; }
                State state; if (States.TryGetValue(__instance, out state)) { Restore(state); States.Remove(__instance); }
            }
        }
        /// <summary>
        /// Keyed by Player. Records persist until removed, including those of players who were
        /// never reduced.
        /// </summary>
        private static readonly Dictionary<Player, State> States = new Dictionary<Player, State>();
        private static Setting<bool> _on;
        /// <summary>
        /// The next unscaled time at which a tick may run. Resetting it to 0 makes the next update
        /// run at once.
        /// </summary>
        private static float _due;

        /// <summary>Without a page (1.5.1 retired the distant_cloth setting) the reduction is always on.</summary>
        public static void Init(SettingsPage page = null)
        {
            _on = page?.Toggle("distant_cloth", "Reduce distant player cloth", true);
            // Toggling the setting restores and clears all records, and the next tick reapplies
            // the rule under the new value.
            if (_on != null) _on.Changed += RestoreAll;
            var harmony = new Harmony("miteren.cyribex.world.distantcloth"); LedgerTrack.Patch(harmony, "world distant cloth");
            // The ledger cleanup restores every player, unhooks the setting handler and drops the
            // setting.
            harmony.PatchAll(typeof(Patches)); Ledger.Add("world distant cloth state", delegate { RestoreAll(); if (_on != null) _on.Changed -= RestoreAll; _on = null; });
        }

        private static void Restore(State state)
        {
            // States that were never reduced are left alone, so calling Restore on every tick
            // costs little.
            if (!state.Reduced) return;
            foreach (var entry in state.Cloth) if (entry.Key != null) entry.Key.enabled = entry.Value;
            foreach (var entry in state.Legacy) if (entry.Key != null) entry.Key.enabled = entry.Value;
            if (state.Animator != null) state.Animator.cullingMode = state.Culling;
            state.Reduced = false;
        }
        /// <summary>
        /// Clears the table after restoring, so players are recaptured from their current
        /// components on the next tick.
        /// </summary>
        private static void RestoreAll() { foreach (var state in States.Values) Restore(state); States.Clear(); _due = 0f; }
        private static State Capture(Player player)
        {
            var state = new State { Animator = player.m_animator };
            // Inactive components are included, so cloth that was already disabled is recorded as
            // disabled and restored that way.
            foreach (var item in player.GetComponentsInChildren<MagicaCloth2.MagicaCloth>(true)) state.Cloth[item] = item.enabled;
            // Unity's built-in cloth components are tracked separately.
            foreach (var item in player.GetComponentsInChildren<Cloth>(true)) state.Legacy[item] = item.enabled;
            if (state.Animator != null) state.Culling = state.Animator.cullingMode;
            return state;
        }
    }
}
