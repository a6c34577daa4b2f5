/*
 * Lets a player sleep in a bed without claiming it as a spawn point, by patching Bed.Interact and
 * Bed.GetHoverText through Harmony. Init registers two coordinated toggles, applies both patch
 * classes and hooks setting changes so a cached claim-exposure decision is recomputed; a ledger
 * entry later unhooks and clears that state. A transpiler rewrites Interact so chosen
 * CheckExposure calls go through ClaimExposure, and so the IsCurrent branch first passes through
 * UseNativeSleep. A prefix takes over the plain sleep interaction, and a postfix swaps in its own
 * hover text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.World
{
    internal static class UnownedBeds
    {
        private static Setting<bool> _on;
        private static Setting<bool> _claim;

        /// <summary>
        /// False before Init and after the ledger cleanup nulls _on, so in those windows every
        /// patch falls back to native behaviour.
        /// </summary>
        private static bool Enabled => _on != null && _on.Value;

        public static void Init(SettingsPage page)
        {
            _on = page.Toggle("unowned_beds", "Sleep without setting spawn", true, SettingPolicy.Coordinated, false);
            _claim = page.Toggle("claim_beds_without_roof", "Claim beds without a roof", true, SettingPolicy.Coordinated, true);
            var harmony = new Harmony("miteren.cyribex.world.unownedbeds");
            LedgerTrack.Patch(harmony, "world unowned beds");
            harmony.PatchAll(typeof(Patches));
            harmony.PatchAll(typeof(Hover));
            // The ledger entry below removes this handler again; without that, a later Init would
            // add a second subscription.
            Settings.AnyChanged += PolicyChanged;
            Ledger.Add("world unowned beds state", () =>
            {
                Settings.AnyChanged -= PolicyChanged;
                _on = null;
                _claim = null;
                // Clearing the cached net and marking the policy dirty forces ClaimNeedsExposure
                // to recompute instead of reusing a value from the old settings.
                _policyNet = null;
                _policyDirty = true;
            });
        }

        /// <summary>
        /// Cache key for _needsExposure: the session, server presence and module revision it was
        /// computed for. _policyDirty starts true, so the first call always computes.
        /// </summary>
        private static ZNet _policyNet;
        private static ServerPresence _policyPresence;
        private static int _policyRevision = -1;
        private static bool _policyDirty = true;
        private static bool _needsExposure;

        private static void PolicyChanged()
        {
            _policyDirty = true;
        }

        /// <summary>
        /// Recomputes only when a setting changed or the ZNet instance, server presence or module
        /// revision differs from the cached one; otherwise it returns the cached flag.
        /// </summary>
        private static bool ClaimNeedsExposure()
        {
            var net = ZNet.instance;
            var presence = ModuleSetParity.Presence;
            var revision = ModuleSetParity.ModuleRevision;
            if (_policyDirty || _policyNet != net || _policyPresence != presence || _policyRevision != revision)
            {
                _needsExposure = BedClaimRules.NeedsExposure(
                    _claim != null && _claim.Value,
                    ModuleSetParity.ServerModule("world") == ModulePresence.Explicit,
                    true);
                _policyNet = net;
                _policyPresence = presence;
                _policyRevision = revision;
                _policyDirty = false;
            }
            return _needsExposure;
        }

        /// <summary>
        /// Has the shape of the instance call Bed.CheckExposure(Player), so the bed and player
        /// already on the IL stack become its two arguments. When no exposure is needed it returns
        /// true without checking.
        /// </summary>
        private static bool ClaimExposure(Bed bed, Player player)
        {
            return !ClaimNeedsExposure() || bed.CheckExposure(player);
        }

        /// <summary>
        /// Receives the IsCurrent result and Interact's alt argument from the inserted IL; its
        /// return value is what the following brfalse tests.
        /// </summary>
        private static bool UseNativeSleep(bool current, bool alternate)
        {
            return UnownedBedRules.UseNativeSleep(Enabled, current, alternate);
        }

        [HarmonyPatch(typeof(Bed), "Interact")]
        private static class Patches
        {
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Claim(IEnumerable<CodeInstruction> instructions)
            {
                var source = instructions.ToList();
                var check = AccessTools.Method(typeof(Bed), "CheckExposure");
                var exposures = source.Where(i => i.Calls(check)).ToList();
                // Maps how many CheckExposure calls were found to which of them to redirect; null
                // means the count is not one it knows, and the method is left unchanged.
                var exposureCalls = BedClaimRules.ClaimExposureIndexes(exposures.Count);
                if (exposureCalls == null)
                {
                    MwLog.Warn("world: bed exposure shape changed; keeping native claims");
                    return source;
                }
                foreach (var index in exposureCalls)
                {
                    // Call rather than Callvirt, because ClaimExposure is static.
                    exposures[index].opcode = OpCodes.Call;
                    exposures[index].operand = AccessTools.Method(typeof(UnownedBeds), nameof(ClaimExposure));
                }

                var current = AccessTools.Method(typeof(Bed), "IsCurrent");
                var currentMatches = source.FindAll(i => i.Calls(current));
                // Exactly one IsCurrent call must exist, and a brfalse must follow it. For
                // example, IsCurrent at index 40 gives insertion at 41: Ldarg_3 pushes alt
                // (argument 0 is the bed), UseNativeSleep takes both bools, and brfalse tests its
                // result. The exposure redirects made above stay in place even if this check
                // fails.
                var currentIndex = currentMatches.Count == 1 ? source.IndexOf(currentMatches[0]) + 1 : source.Count;
                if (currentIndex == source.Count ||
                    source[currentIndex].opcode != OpCodes.Brfalse && source[currentIndex].opcode != OpCodes.Brfalse_S)
                {
                    MwLog.Warn("world: current bed check changed; keeping native current bed branch");
                    return source;
                }

                source.InsertRange(currentIndex, new[]
                {
                    new CodeInstruction(OpCodes.Ldarg_3),
                    new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(UnownedBeds), nameof(UseNativeSleep))),
                });
                return source;
            }

            [HarmonyPrefix]
            private static bool Sleep(Bed __instance, Humanoid human, bool repeat, bool alt, ref bool __result, bool __runOriginal = true)
            {
                // An earlier prefix already skipped the original; keep it skipped and leave
                // __result alone.
                if (!__runOriginal)
                {
                    return false;
                }
                if (__instance == null || EnvMan.instance == null || __instance.m_spawnPoint == null ||
                    !__instance.m_nview || !__instance.m_nview.IsValid() || __instance.m_nview.GetZDO() == null)
                {
                    return true;
                }
                if (!(human is Player player) || !UnownedBedRules.CanUse(Enabled, repeat, alt))
                {
                    return true;
                }

                // From here the native method is skipped. Nothing below assigns ownership or a
                // spawn point: the player is only attached to the bed, 0.5 units above its spawn
                // point.
                __result = false;
                if (!EnvMan.CanSleep())
                {
                    human.Message(MessageHud.MessageType.Center, "$msg_cantsleep");
                    return false;
                }
                // Short-circuit order: a later check runs only if every earlier one passed.
                if (__instance.CheckEnemies(player) && __instance.CheckExposure(player) && __instance.CheckFire(player) && __instance.CheckWet(player))
                {
                    human.AttachStart(__instance.m_spawnPoint, __instance.gameObject, true, true, false, "attach_bed", new Vector3(0f, 0.5f, 0f), null);
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(Bed), "GetHoverText")]
        private static class Hover
        {
            [HarmonyPostfix]
            private static void Text(Bed __instance, ref string __result)
            {
                // Replaces the whole hover text, not appended to it, and only while the feature is
                // on and the bed's network view is valid.
                if (!Enabled || __instance == null || EnvMan.instance == null || __instance.m_spawnPoint == null ||
                    !__instance.m_nview || !__instance.m_nview.IsValid() || __instance.m_nview.GetZDO() == null)
                {
                    return;
                }
                var gamepad = ZInput.IsGamepadActive();
                var alternate = ZInput.IsNonClassicFunctionality();
                var key = UnownedBedRules.SleepHover(
                    gamepad,
                    alternate,
                    __instance.GetOwner() == 0L,
                    __instance.GetOwnerName(),
                    __instance.IsMine());
                // Falls back to the raw key when no localization instance exists.
                __result = Localization.instance != null ? Localization.instance.Localize(key) : key;
            }
        }
    }
}
