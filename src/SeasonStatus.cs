/*
 * Puts a season line on the HUD dock and keeps it in step with the HUD. Init adds a client-only
 * setting that picks which timer the line shows. It subscribes Refresh to HudShell's enabled
 * switch and, outside batch mode, patches Hud.Awake so a newly built HUD gets the line again.
 * Refresh either hands Read to the dock under WidgetId or clears the line. Read gathers state from
 * Seasons and the day clock and leaves visibility and wording to SeasonStatusRules. The ledger
 * entry later removes the line, the subscription and both fields.
 */
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.World
{
    public static class SeasonStatus
    {
        public const string WidgetId = "world.season";
        public static readonly string[] TimerOptions = SeasonRules.TimerNames;
        private const string TimeLine = "travel.weather";
        /// <summary>
        /// Set only by Init and cleared by the ledger cleanup; Refresh reads it through Enabled, so
        /// a Hud.Awake after cleanup clears the line instead of adding it.
        /// </summary>
        private static bool _live;
        private static Setting<string> _timer;

        public static bool Enabled => _live;

        public static void Init(SettingsPage page)
        {
            _live = true;
            // The chosen name is stored as a string and parsed on every Read, so a new choice
            // shows on the next read of the line without registering it again.
            _timer = page.Choice("season_time_left", "Season time left", SeasonRules.DayOfSeasonName, TimerOptions,
                SettingPolicy.ClientOnly);
            HudShell.EnabledChanged += Refresh;
            if (!Application.isBatchMode)
            {
                Harmony harmony = new Harmony("miteren.cyribex.world.seasonline");
                harmony.PatchAll(typeof(Patches));
                LedgerTrack.Patch(harmony, "world season line");
            }
            // Runs once now so the line matches the current HUD state without waiting for an
            // EnabledChanged event or a Hud.Awake.
            Refresh();
            Ledger.Add("world season status state", () =>
            {
                // Cleanup clears the line first, while WidgetId is still registered, and then
                // drops the subscription so no later event can add it back.
                HudDock.ClearLine(WidgetId);
                HudShell.EnabledChanged -= Refresh;
                _live = false;
                _timer = null;
            });
        }

        internal static string Line()
        {
            // Gives other code in the assembly the same text the dock gets from Read.
            return Read();
        }

        private static string Read()
        {
            // The in-world test uses Unity's object truth test, so a destroyed player or manager
            // counts as absent; in any of these cases the line is an empty string.
            if (!SeasonStatusRules.Shows(
                    Enabled && Seasons.Enabled, HudParts.MinimapText,
                    Player.m_localPlayer && EnvMan.instance && ZNet.instance)) return "";
            // The fraction is the share of the current day already past: with a 1200 s day and a
            // world time of 1500 s it is 300 / 1200 = 0.25; a day length of zero gives 0 and
            // avoids a division by zero.
            long length = EnvMan.instance.m_dayLengthSec;
            double fraction = length > 0
                ? (ZNet.instance.GetTimeSeconds() % length) / length : 0;
            return SeasonStatusRules.TextLine(
                Seasons.Info, Seasons.Override, Seasons.Holding, SeasonRules.ParseTimer(_timer.Value),
                fraction, length, WorldHudText.Text);
        }

        private static void Refresh()
        {
            // Read is passed as a delegate, so the dock asks for fresh text each time rather than
            // keeping a fixed string.
            if (Enabled && HudShell.Enabled) HudDock.SetLine(WidgetId, 2, Read, TimeLine);
            else HudDock.ClearLine(WidgetId);
        }

        private static class Patches
        {
            /// <summary>
            /// A rebuilt Hud starts without the line, so the postfix calls Refresh after each
            /// Hud.Awake.
            /// </summary>
            [HarmonyPatch(typeof(Hud), "Awake"), HarmonyPostfix]
            private static void HudAwake()
            {
                Refresh();
            }
        }
    }
}
