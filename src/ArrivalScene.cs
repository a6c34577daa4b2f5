/*
 * Limits how long each ZNetScene.CreateObjects call may spend creating loaded objects during the
 * loading screen. A prefix computes a tick budget from the slider. A transpiler on the near and
 * distant creation loops inserts a call to AllowNext before each CreateObject and jumps to the
 * method's return when that call refuses. A finalizer zeroes the budget again. _started, _budget
 * and _attempted are shared by these calls, and a budget of zero means native, unbounded creation.
 * If patching throws, this instance's patches are removed and a warning is logged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using CyriBex.Core;

namespace CyriBex.World
{
    public static class ArrivalSceneRules
    {
        public static long BudgetTicks(float milliseconds, long frequency)
        {
            // Zero, negative or NaN milliseconds give 0, meaning no budget; otherwise the value is
            // capped at 8 ms and is at least one tick. For example, 2 ms at a frequency of
            // 10,000,000 gives 2 * 10,000 = 20,000 ticks.
            return !(milliseconds > 0) ? 0 : Math.Max(1,
                (long)(Math.Min(milliseconds, 8f) * (frequency / 1000.0)));
        }

        public static bool MayCreate(
            long budget, long elapsed, bool attempted)
        {
            // The first creation in a window is always allowed, so every call makes progress;
            // later ones are allowed only while elapsed stays under budget.
            return budget <= 0 || !attempted || elapsed < budget;
        }
    }

    /// <summary>
    /// Optional timeslice for the two native deserialized object loops.
    /// </summary>
    internal static class ArrivalScene
    {
        static Setting<float> _milliseconds;
        /// <summary>
        /// Timestamp of the first allowed creation in the current CreateObjects call.
        /// </summary>
        static long _started;
        static long _budget;
        /// <summary>
        /// False until the first creation of the window, which also restarts the clock.
        /// </summary>
        static bool _attempted;

        internal static void Init(SettingsPage page)
        {
            const float max = 8f;
            _milliseconds = page.Slider(
                "arrival_scene_budget", "Arrival object budget (ms)",
                0f, 0f, max, 0.5f,
                SettingPolicy.LocalHost, true);
            page.LabelZero(_milliseconds, "Native");
            Ledger.Add(
                "world arrival scene state",
                delegate
                {
                    _milliseconds = null;
                    _budget = 0;
                });
            var h = new Harmony("miteren.cyribex.world.arrivalscene");
            LedgerTrack.Patch(h, "world arrival scene");
            // BudgetCreation throws if either loop no longer has the expected shape, and
            // UnpatchSelf then removes every patch this instance applied, so no half-patched state
            // remains.
            try { h.PatchAll(typeof(Patches)); }
            catch (Exception e)
            {
                h.UnpatchSelf();
                MwLog.Warn(
                    "Arrival object budget unavailable: "
                    + e.GetBaseException().Message);
            }
        }

        static bool AllowNext()
        {
            if (_budget == 0) return true;
            // The clock starts at the first creation of the window, not at Begin.
            if (!_attempted) _started = Stopwatch.GetTimestamp();
            if (!ArrivalSceneRules.MayCreate(
                _budget, Stopwatch.GetTimestamp() - _started, _attempted))
                return false;
            _attempted = true;
            return true;
        }

        static class Patches
        {
            // Restart and disable the bounded window exactly here: the
            // finalizer must not leak the budget onto a later
            // instantiation.
            [HarmonyPatch(
                typeof(ZNetScene), "CreateObjects")]
            [HarmonyPrefix]
            static void Begin(ZNetScene __instance)
            {
                _started = _budget = 0;
                _attempted = false;
                float milliseconds = _milliseconds?.Value ?? 0;
                if (!(milliseconds > 0)) return;
                // Only a client or listen host in the loading screen gets a budget; a dedicated
                // server or normal play keeps _budget at 0.
                if (ZNet.instance == null || ZNet.instance.IsDedicated()
                    || !__instance.InLoadingScreen())
                    return;
                _budget = ArrivalSceneRules.BudgetTicks(
                    milliseconds, Stopwatch.Frequency);
            }

            [HarmonyPatch(
                typeof(ZNetScene), "CreateObjects")]
            [HarmonyFinalizer]
            static void End()
            {
                // A finalizer runs even when CreateObjects throws, so a budget never carries into
                // a later call outside the loading screen.
                _budget = 0;
            }

            [HarmonyPatch(
                typeof(ZNetScene), "CreateObjectsSorted")]
            [HarmonyTranspiler]
            static IEnumerable<CodeInstruction> BudgetNear(
                IEnumerable<CodeInstruction> instructions,
                ILGenerator generator)
            {
                return BudgetCreation(instructions, generator);
            }

            [HarmonyPatch(
                typeof(ZNetScene), "CreateDistantObjects")]
            [HarmonyTranspiler]
            static IEnumerable<CodeInstruction> BudgetDistant(
                IEnumerable<CodeInstruction> instructions,
                ILGenerator generator)
            {
                return BudgetCreation(instructions, generator);
            }

            static IEnumerable<CodeInstruction> BudgetCreation(
                IEnumerable<CodeInstruction> instructions,
                ILGenerator generator)
            {
                var code = instructions.ToList();
                var create = AccessTools.Method(
                    typeof(ZNetScene), "CreateObject");
                var allow = AccessTools.Method(
                    typeof(ArrivalScene), "AllowNext");
                int call = code.FindIndex(i => i.Calls(create));
                // The loop must contain exactly one CreateObject call, with ldarg.0 two
                // instructions before it, no labels or exception blocks across those three
                // instructions, and a final ret. Anything else throws, so the method stays
                // unpatched.
                if (call < 2
                    || code.Count(i => i.Calls(create)) != 1
                    || code[call - 2].opcode != OpCodes.Ldarg_0
                    || code[call - 2].blocks.Count != 0
                    || code[call - 1].labels.Count != 0
                    || code[call].labels.Count != 0
                    || code[code.Count - 1].opcode != OpCodes.Ret)
                    throw new InvalidOperationException(
                        "Scene object creation loop changed");
                var exit = generator.DefineLabel();
                // exit labels the final ret. Leave is used rather than br so the jump stays valid
                // even from inside a try block.
                code[code.Count - 1].labels.Add(exit);
                var start = code[call - 2];
                var proceed = generator.DefineLabel();
                var first = new CodeInstruction(OpCodes.Call, allow);
                // Labels that pointed at ldarg.0, such as a loop head, move to the new call, so
                // every jump into this point goes through AllowNext first; ldarg.0 itself gets the
                // proceed label.
                first.labels.AddRange(start.labels);
                start.labels.Clear();
                start.labels.Add(proceed);
                code.InsertRange(call - 2, new[]
                {
                    first,
                    new CodeInstruction(OpCodes.Brtrue, proceed),
                    new CodeInstruction(OpCodes.Leave, exit)
                });
                return code;
            }
        }
    }
}
