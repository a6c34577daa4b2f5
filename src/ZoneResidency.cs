/*
 * Keeps terrain zones the local player recently stayed in from being unloaded, when a local
 * setting is on. A prefix on ZoneSystem.UpdateTTL tracks the player's zone and records it when the
 * player leaves or teleports after at least 15 seconds there; a death records the death zone too.
 * A transpiler swaps the single unload check in UpdateTTL for KeepZone. KeepZone answers yes for
 * recorded zones and otherwise defers to the game's check. Records are cleared when the setting
 * changes or the ZoneSystem is destroyed.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.World
{
    /// <summary>
    /// Keeps recent terrain meshes resident without changing load or cleanup rules.
    /// </summary>
    internal static class ZoneResidency
    {
        static Setting<bool> _on;
        /// <summary>
        /// Remembered zones with their times; Holds decides whether a zone still counts at a given
        /// time.
        /// </summary>
        static readonly ZoneResidencyRules<Vector2s> Residence = new ZoneResidencyRules<Vector2s>();
        /// <summary>
        /// The player and zone being timed, with the unscaled time of entry; a null visitor
        /// restarts the timing.
        /// </summary>
        static Player _visitor;
        static Vector2s _zone;
        static float _entered;
        /// <summary>
        /// Unscaled time of the last Observe, read by KeepZone during the same UpdateTTL call.
        /// </summary>
        static float _now;

        internal static void Init(SettingsPage page)
        {
            _on = page.Toggle("zone_residency", "Keep recent terrain loaded",
                false, SettingPolicy.Local);
            _on.Changed += Clear;
            Ledger.Add("world zone residency state", () =>
            {
                _on.Changed -= Clear;
                Clear();
                _on = null;
            });
            Harmony harmony = new Harmony("miteren.cyribex.world.zoneresidency");
            LedgerTrack.Patch(harmony, "world zone residency");
            // If patching throws, including the transpiler's own check, every patch of this
            // Harmony instance is removed and the feature stays off with a warning.
            try
            {
                harmony.PatchAll(typeof(Patches));
            }
            catch (System.Exception error)
            {
                harmony.UnpatchSelf();
                MwLog.Warn("Zone residency unavailable: " + error.GetBaseException().Message);
            }
        }

        static void Clear()
        {
            Residence.Clear();
            _visitor = null;
        }

        /// <summary>
        /// Takes the same scene and zone as ZNetScene.HaveInstanceInSector so it can replace that
        /// call one for one.
        /// </summary>
        static bool KeepZone(ZNetScene scene, Vector2s zone)
        {
            if (_on != null && _on.Value && Residence.Holds(zone, _now)) return true;
            return scene.HaveInstanceInSector(zone);
        }

        static class Patches
        {
            [HarmonyPatch(typeof(ZoneSystem), "UpdateTTL")]
            [HarmonyPrefix]
            static void Observe(ZoneSystem __instance)
            {
                if (_on == null || !_on.Value) return;
                _now = Time.unscaledTime;
                Player player = Player.m_localPlayer;
                if (player == null || player.IsDead() || player.IsTeleporting())
                {
                    // A teleport counts as leaving: the zone is remembered if the same player
                    // spent at least 15 seconds in it and it is still loaded.
                    if (player != null && player.IsTeleporting() && _visitor == player
                        && _now - _entered >= 15f
                        && __instance.IsZoneLoaded(_zone))
                        Residence.Remember(_zone, _now, false);
                    _visitor = null;
                    return;
                }
                Vector2s zone = ZoneSystem.GetZone(player.transform.position);
                // Staying in the same zone changes nothing; the entry time resets only on a new
                // zone or player.
                if (_visitor == player && _zone == zone) return;
                // Entered at 100 s and left at 116 s gives 16 s, which is at least 15, so the old
                // zone is remembered at 116.
                if (_visitor == player && _now - _entered >= 15f
                    && __instance.IsZoneLoaded(_zone))
                    Residence.Remember(_zone, _now, false);
                _visitor = player;
                _zone = zone;
                _entered = _now;
            }

            [HarmonyPatch(typeof(ZoneSystem), "UpdateTTL")]
            [HarmonyTranspiler]
            static IEnumerable<CodeInstruction> UseRetention(IEnumerable<CodeInstruction> instructions)
            {
                MethodInfo native = AccessTools.Method(typeof(ZNetScene), "HaveInstanceInSector");
                MethodInfo keep = AccessTools.Method(typeof(ZoneResidency), "KeepZone");
                int replaced = 0;
                foreach (CodeInstruction instruction in instructions)
                {
                    if (instruction.Calls(native))
                    {
                        // The instance call becomes a static call; the scene already on the stack
                        // becomes KeepZone's first argument.
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = keep;
                        replaced++;
                    }
                    yield return instruction;
                }
                // Any count other than one replacement throws, so patching fails rather than
                // gating the wrong call.
                if (replaced != 1) throw new System.InvalidOperationException("Zone unload gate changed");
            }

            [HarmonyPatch(typeof(Player), "OnDeath")]
            [HarmonyPrefix]
            static void Death(Player __instance)
            {
                // Only the local player's death counts. Its zone is remembered whatever the time
                // spent there, with the second flag set, provided the zone is loaded.
                if (_on == null || !_on.Value || __instance != Player.m_localPlayer || ZoneSystem.instance == null) return;
                Vector2s zone = ZoneSystem.GetZone(__instance.transform.position);
                if (ZoneSystem.instance.IsZoneLoaded(zone)) Residence.Remember(zone, Time.unscaledTime, true);
            }

            [HarmonyPatch(typeof(ZoneSystem), "OnDestroy")]
            [HarmonyPostfix]
            static void Unload()
            {
                // Drops all records and the visitor when the ZoneSystem goes away.
                Clear();
            }
        }
    }
}
