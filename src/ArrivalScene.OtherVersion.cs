/*
 * Limits how long a client spends creating scene objects on each ZNetScene.CreateObjects call
 * while the loading screen is shown. The Begin prefix turns the slider value into a Stopwatch tick
 * budget. The transpilers put a call to AllowNext before the single CreateObject call in the near
 * and distant creation loops. Once the budget is spent, that call sends the method to its final
 * return, and the remaining objects are left for later calls. The fields _started, _budget and
 * _attempted are shared by Begin, AllowNext and End, and Begin resets them on every call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.World
{
    /// <summary>Fall back to engine queueing once a loading scene has used its object budget.</summary>
    public static class ArrivalSceneRules
    {
        public static long BudgetTicks(float milliseconds, long frequency)
        {
            // Zero, negative or NaN milliseconds all give 0, which means no budget.
            if (!(milliseconds > 0f)) return 0L;
            // Milliseconds are capped at 8 and converted to ticks. For example, 2 ms at a
            // frequency of 10,000,000 gives 20,000 ticks. The minimum of 1 keeps any positive
            // setting from turning into the "no budget" value of 0.
            return Math.Max(1L, (long)(Math.Min(milliseconds, 8f) * (frequency / 1000d)));
        }

        public static bool MayCreate(long budget, long elapsed, bool attempted)
        {
            // A budget of 0 never limits, and the first attempt is always allowed, so each call
            // creates at least one object before time is checked.
            return budget <= 0L || !attempted || elapsed < budget;
        }
    }

    internal static class ArrivalScene
    {
        static Setting<float> _milliseconds;
        static long _started;
        static long _budget;
        static bool _attempted;

        internal static void Init(SettingsPage page)
        {
            _milliseconds = page.Slider("arrival_scene_budget", "Arrival object budget (ms)", 0f,
                                        0f, 8f, 0.5f, settingPolicy: SettingPolicy.World);
            // The zero position of the slider is labelled as native behaviour, matching the 0
            // budget that AllowNext treats as unlimited.
            page.LabelZero(_milliseconds, "Native");
            // Nulling the setting makes Begin read 0 through its null-conditional, which leaves
            // creation unbudgeted after teardown.
            Ledger.Add("world arrival scene state", delegate { _milliseconds = null; _budget = 0L; });
            var harmony = new Harmony("miteren.cyribex.world.arrivalscene");
            LedgerTrack.Patch(harmony, "world arrival scene");
            // The transpiler throws when the creation loop does not match its expected shape.
            // Unpatching then removes the prefix and finalizer as well, so no partial patch stays
            // active.
            try { harmony.PatchAll(typeof(Patches)); }
            catch (Exception ex)
            {
                harmony.UnpatchSelf();
                MwLog.Warn("Arrival object budget unavailable: " + ex.GetBaseException().Message);
            }
        }

        static bool AllowNext()
        {
            // No budget means every creation goes ahead, so there is no timing overhead outside
            // loading screens.
            if (_budget == 0L) return true;
            // The clock starts at the first creation attempt of this call, not when Begin runs.
            if (!_attempted) _started = Stopwatch.GetTimestamp();
            if (!ArrivalSceneRules.MayCreate(_budget, Stopwatch.GetTimestamp() - _started,
                                             _attempted)) return false;
            // This is set only after a successful check, so the next call measures against
            // _started.
            _attempted = true;
            return true;
        }

        static class Patches
        {
            [HarmonyPatch(typeof(ZNetScene), "CreateObjects")]
            [HarmonyPrefix]
            static void Begin(ZNetScene __instance)
            {
                // Every CreateObjects call starts unbudgeted; a budget is set below only if all
                // conditions hold.
                _started = _budget = 0L;
                _attempted = false;
                float milliseconds = _milliseconds?.Value ?? 0f;
                if (!(milliseconds > 0f)) return;
                // Dedicated servers and clients outside the loading screen keep native creation.
                if (ZNet.instance == null || ZNet.instance.IsDedicated() ||
                    !__instance.InLoadingScreen()) return;
                _budget = ArrivalSceneRules.BudgetTicks(milliseconds, Stopwatch.Frequency);
            }

            [HarmonyPatch(typeof(ZNetScene), "CreateObjects")]
            [HarmonyFinalizer]
            static void End()
            {
                // As a finalizer this runs even if CreateObjects throws, so AllowNext goes back to
                // unlimited outside the call.
                _budget = 0L;
            }

            [HarmonyPatch(typeof(ZNetScene), "CreateObjectsSorted")]
            [HarmonyTranspiler]
            static IEnumerable<CodeInstruction> BudgetNear(IEnumerable<CodeInstruction> instructions,
                                                           ILGenerator generator)
            {
                return BudgetCreation(instructions, generator);
            }

            [HarmonyPatch(typeof(ZNetScene), "CreateDistantObjects")]
            [HarmonyTranspiler]
            static IEnumerable<CodeInstruction> BudgetDistant(IEnumerable<CodeInstruction> instructions,
                                                              ILGenerator generator)
            {
                return BudgetCreation(instructions, generator);
            }

            /// <summary>
            /// Shared rewrite for both creation loops; it returns the changed instruction list or
            /// throws.
            /// </summary>
            static IEnumerable<CodeInstruction> BudgetCreation(IEnumerable<CodeInstruction> instructions,
                                                               ILGenerator generator)
            {
                var codes = instructions.ToList();
                var create = AccessTools.Method(typeof(ZNetScene), "CreateObject");
                var allow = AccessTools.Method(typeof(ArrivalScene), nameof(AllowNext));
                int index = codes.FindIndex(i => i.Calls(create));
                // Requires exactly one CreateObject call, an ldarg.0 two instructions before it
                // with no exception blocks, no labels on the two instructions that follow it, and
                // a method that ends in ret. Any other shape throws, which Init catches.
                if (index < 2 || codes.Count(i => i.Calls(create)) != 1 ||
                    codes[index - 2].opcode != OpCodes.Ldarg_0 ||
                    codes[index - 2].blocks.Count != 0 ||
                    codes[index - 1].labels.Count != 0 || codes[index].labels.Count != 0 ||
                    codes[codes.Count - 1].opcode != OpCodes.Ret)
                    throw new InvalidOperationException("Scene object creation loop changed");
                var done = generator.DefineLabel();
                // The final ret is the exit target for the budget check.
                codes[codes.Count - 1].labels.Add(done);
                var loop = codes[index - 2];
                var create_next = generator.DefineLabel();
                var gate = new CodeInstruction(OpCodes.Call, allow);
                // Labels that pointed at the loop body's ldarg.0 move to the gate, so every jump
                // into the body passes through AllowNext first.
                gate.labels.AddRange(loop.labels);
                loop.labels.Clear();
                // The original ldarg.0 now carries create_next, the branch target used when
                // creation is allowed.
                loop.labels.Add(create_next);
                // Inserts a call to AllowNext, a branch to create_next when it returns true, and
                // otherwise a leave to done. Using leave instead of a plain branch keeps the exit
                // valid if the call sits inside a protected region, and runs any finally on the
                // way out.
                codes.InsertRange(index - 2, new[] { gate, new CodeInstruction(OpCodes.Brtrue, create_next),
                                                     new CodeInstruction(OpCodes.Leave, done) });
                return codes;
            }
        }
    }
}
