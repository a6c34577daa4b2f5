/*
 * Registers the limit slider, patches Valheim through Harmony, and stores the computed limit in
 * _sessionCap when ZNet wakes. Each transpiler finds one exact load of the constant 10 and
 * rewrites it into a call to Limit, so the admission check and the lobby size both read the stored
 * value. When a site does not appear exactly once, the method stays unpatched and a warning is
 * logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using CyriBex.Core;
using Steamworks;

namespace CyriBex.World
{
    // Raises Valheim's player limit, both where peers are admitted and on the Steam lobby.
    // Crossplay sessions keep the native limit of 10. The limit is captured when the network
    // starts, so a change applies from the next start on.
    internal static class PlayerCap
    {
        private static Setting<float> _cap;

        public static void Init(SettingsPage page)
        {
            // The slider runs from 1 to 64 in steps of 1 and defaults to 10.
            _cap = page.Slider("player_cap", "Player limit", 10f, 1f, 64f, 1f,
                SettingPolicy.AuthoritySnapshot);

            Harmony harmony = new Harmony("miteren.cyribex.world.playercap");

            LedgerTrack.Patch(harmony, "world player cap");
            harmony.PatchAll(typeof(Patches));

            // The registered callback clears the setting reference and sets the session limit back
            // to the native 10.
            Ledger.Add("world player cap state", () =>
            {
                _cap = null;
                _sessionCap = 10;
            });
        }

        /// <summary>
        /// Patched IL calls this in place of a constant load, so it must stay static, take no
        /// parameters and return int.
        /// </summary>
        private static int Limit()
        {
            return _sessionCap;
        }

        private static int _sessionCap = 10;

        private static class Patches
        {
            // Captures the limit once per network session, when the network object wakes.
            [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
            [HarmonyPrefix]
            private static void Begin()
            {
                // Before Init has set _cap, this falls back to the native 10.
                _sessionCap = PlayerCapRules.Limit(_cap == null ? 10f : _cap.Value,
                    ZNet.m_onlineBackend == OnlineBackendType.PlayFab);
            }

            [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Admission(
                IEnumerable<CodeInstruction> instructions)
            {
                List<CodeInstruction> code = instructions.ToList();

                MethodInfo count = AccessTools.Method(
                    typeof(ZNet),
                    nameof(ZNet.GetNrOfPlayers));

                // Matches only a constant 10 that directly follows the GetNrOfPlayers call, which
                // is the value the player count is compared against.
                int[] sites = Enumerable.Range(1, code.Count - 1)
                    .Where(i => code[i - 1].Calls(count)
                        && code[i].LoadsConstant(10L))
                    .ToArray();

                if (sites.Length != 1)
                {
                    MwLog.Warn("world: player cap admission shape changed; " +
                        "keeping native limit");

                    return code;
                }

                // Swaps the constant compared against the player count for this session's limit;
                // Valheim's rejection paths stay as they are.
                CodeInstruction load = code[sites[0]];

                // The existing instruction is edited in place, so any labels or blocks attached to
                // it remain valid.
                load.opcode = OpCodes.Call;
                load.operand = AccessTools.Method(typeof(PlayerCap),
                    nameof(PlayerCap.Limit));

                return code;
            }

            [HarmonyPatch(typeof(ZSteamMatchmaking), nameof(ZSteamMatchmaking.RegisterServer))]
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Lobby(
                IEnumerable<CodeInstruction> instructions)
            {
                List<CodeInstruction> code = instructions.ToList();

                MethodInfo create = AccessTools.Method(
                    typeof(SteamMatchmaking),
                    nameof(SteamMatchmaking.CreateLobby));

                // The constant directly before CreateLobby is its member-count argument.
                int[] sites = Enumerable.Range(0, code.Count - 1)
                    .Where(i => code[i].LoadsConstant(10L)
                        && code[i + 1].Calls(create))
                    .ToArray();

                if (sites.Length != 1)
                {
                    MwLog.Warn("world: player cap lobby shape changed; " +
                        "keeping native lobby");

                    return code;
                }

                CodeInstruction load = code[sites[0]];

                load.opcode = OpCodes.Call;
                load.operand = AccessTools.Method(typeof(PlayerCap),
                    nameof(PlayerCap.Limit));

                return code;
            }
        }
    }

    public static class PlayerCapRules
    {
        /// <summary>
        /// The value is truncated, then clamped to 1–64: 12.7 gives 12, 0.5 gives 1 and 100 gives
        /// 64. Crossplay, NaN or infinity give 10.
        /// </summary>
        public static int Limit(float configured, bool crossplay)
        {
            return crossplay
                || float.IsNaN(configured)
                || float.IsInfinity(configured)
                    ? 10
                    : Math.Max(1, Math.Min(64, (int)configured));
        }
    }
}
