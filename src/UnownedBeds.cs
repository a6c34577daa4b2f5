/*
 * Changes bed use. With the setting on, a plain use sleeps without claiming or moving spawn. A
 * transpiler on Bed.Interact routes the claim's exposure checks through a cached policy, and lets
 * alternate use on the current bed skip the native current-bed branch. A hover postfix rewrites
 * the prompt to match. The policy is recomputed when a setting changes or the ZNet, presence or
 * module revision changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;
using static CyriBex.Core.ModuleSetParity;

namespace CyriBex.World;

/// <summary>Lets a bed be slept in without claiming it or setting spawn, and lets a claim skip the exposure
/// check where the shared policy allows it.</summary>
internal static class UnownedBeds
{
    static Setting<bool> _on, _claim;
    /// <summary>
    /// Together with _policyDirty, these fields are the snapshot ClaimNeedsExposure compares to
    /// decide whether to recompute.
    /// </summary>
    static int _policyRevision = -1;
    static bool Enabled => _on != null && _on.Value;
    static bool _policyDirty = true;
    static ZNet _policyNet;
    static ServerPresence _policyPresence;
    static bool _needsExposure;

    public static void Init(SettingsPage page)
    {
        _on = page.Toggle("unowned_beds", "Sleep without setting spawn", true, SettingPolicy.ServerSynced, false);
        _claim = page.Toggle("claim_beds_without_roof", "Claim beds without a roof", true, SettingPolicy.ServerSynced, true);

        var patcher = new Harmony("miteren.cyribex.world.unownedbeds");
        LedgerTrack.Patch(patcher, "world unowned beds");
        patcher.PatchAll(typeof(Patches));
        patcher.PatchAll(typeof(Hover));
        Settings.AnyChanged += PolicyChanged;
        Ledger.Add("world unowned beds state", () =>
        {
            Settings.AnyChanged -= PolicyChanged;
            _on = null;
            _claim = null;
            _policyNet = null;
            _policyDirty = true;
        });
    }

    [HarmonyPatch(typeof(Bed), "Interact")]
    static class Patches
    {
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Claim(IEnumerable<CodeInstruction> instructions)
        {
            // Route the claim's exposure checks through the policy. A changed shape keeps every native check.
            var source = instructions.ToList();
            var check = AccessTools.Method(typeof(Bed), "CheckExposure");
            var claims = source.Where(i => i.Calls(check)).ToList();
            // Returns which of the CheckExposure calls belong to the claim, or null when the call
            // count does not match the expected shape.
            var positions = BedClaimRules.ClaimExposureIndexes(claims.Count);
            if (positions == null)
            {
                MwLog.Warn("world: bed exposure shape changed; keeping native claims");
                return source;
            }
            foreach (var position in positions)
            {
                // The stack already holds the bed and the player, so a static call to
                // ClaimExposure(Bed, Player) takes the place of the instance call.
                claims[position].opcode = OpCodes.Call;
                claims[position].operand = AccessTools.Method(typeof(UnownedBeds), nameof(ClaimExposure));
            }
            var current = AccessTools.Method(typeof(Bed), "IsCurrent");
            var currentChecks = source.FindAll(i => i.Calls(current));
            // The insertion point is right after the single IsCurrent call and before its brfalse.
            // Any other number of IsCurrent calls leaves the method untouched.
            var spawnStart = currentChecks.Count == 1 ? source.IndexOf(currentChecks[0]) + 1 : source.Count;
            if (spawnStart == source.Count || (source[spawnStart].opcode != OpCodes.Brfalse && source[spawnStart].opcode != OpCodes.Brfalse_S))
            {
                MwLog.Warn("world: current bed check changed; keeping native current bed branch");
                return source;
            }
            // Argument 3 is alt, so UseNativeSleep takes the IsCurrent result plus alt and leaves
            // the bool the branch tests.
            source.InsertRange(spawnStart, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_3),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(UnownedBeds), nameof(UseNativeSleep)))
            });
            return source;
        }

        [HarmonyPrefix]
        static bool Sleep(Bed __instance, Humanoid human, bool repeat, bool alt, ref bool __result, bool __runOriginal = true)
        {
            if (!__runOriginal) return false;
            // Anything missing, a non-player, or a repeat or alternate use falls through to native
            // Interact.
            if (__instance == null || EnvMan.instance == null || __instance.m_spawnPoint == null
                || !__instance.m_nview || !__instance.m_nview.IsValid() || __instance.m_nview.GetZDO() == null
                || human is not Player player || !UnownedBedRules.CanUse(Enabled, repeat, alt)) return true;

            __result = false;
            if (!EnvMan.CanSleep())
            {
                human.Message(MessageHud.MessageType.Center, "$msg_cantsleep");
                return false;
            }
            // The checks run in order and stop at the first failure. A successful attach never
            // touches ownership or spawn.
            if (__instance.CheckEnemies(player) && __instance.CheckExposure(player) && __instance.CheckFire(player) && __instance.CheckWet(player))
                human.AttachStart(__instance.m_spawnPoint, __instance.gameObject, true, true, false, "attach_bed", new Vector3(0, 0.5f, 0), null);
            return false;
        }
    }

    static bool ClaimNeedsExposure()
    {
        var world = ZNet.instance;
        var presence = ModuleSetParity.Presence;
        int revision = ModuleSetParity.ModuleRevision;
        // Recomputes when a setting has changed or the network, presence or module revision
        // differs from the snapshot.
        if (_policyDirty || _policyNet != world || _policyPresence != presence || _policyRevision != revision)
        {
            _needsExposure = BedClaimRules.NeedsExposure(
                _claim != null && _claim.Value, ModuleSetParity.ServerModule("world") == ModulePresence.Server, true);
            _policyNet = world;
            _policyPresence = presence;
            _policyRevision = revision;
            _policyDirty = false;
        }
        return _needsExposure;
    }

    static void PolicyChanged() => _policyDirty = true;

    /// <summary>
    /// When the policy drops the exposure requirement, a claim succeeds without the roof check.
    /// </summary>
    static bool ClaimExposure(Bed bed, Player player)
        => !ClaimNeedsExposure() || bed.CheckExposure(player);

    /// <summary>Decides whether the native current-bed branch is taken.</summary>
    static bool UseNativeSleep(bool current, bool alternate)
        => UnownedBedRules.UseNativeSleep(Enabled, current, alternate);

    [HarmonyPatch(typeof(Bed), "GetHoverText")]
    static class Hover
    {
        [HarmonyPostfix]
        static void Text(Bed __instance, ref string __result)
        {
            // The native text is left as it is when the feature is off or the bed is not fully set
            // up.
            if (!Enabled || __instance == null || EnvMan.instance == null || __instance.m_spawnPoint == null
                || !__instance.m_nview || !__instance.m_nview.IsValid() || __instance.m_nview.GetZDO() == null) return;

            bool gamepad = ZInput.IsGamepadActive();
            string localized = UnownedBedRules.SleepHover(gamepad, ZInput.IsNonClassicFunctionality(),
                __instance.GetOwner() == 0L, __instance.GetOwnerName(), __instance.IsMine());
            // The text holds $ tokens, so it is localized here when a Localization instance
            // exists.
            __result = Localization.instance != null ? Localization.instance.Localize(localized) : localized;
        }
    }
}
