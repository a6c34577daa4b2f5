using System;
using System.Globalization;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.World
{
    // Draws the raid banner: the event's title, a line that drains over the event's duration,
    // and a countdown. The client polls its own copy of the active RandomEvent.
    public static partial class RaidBanner
    {
        // Diagnostic line telling whether the banner has an event to show and how long is left.
        public static string Status()
        {
            bool active = false;
            string name = "";
            float left = 0f;

            // A forced banner is reported ahead of any real event, matching what Watcher draws.
            if (_forced)
            {
                active = true;
                name = _forcedName;
                left = _forcedTimeLeft;
            }
            else if (RandEventSystem.instance != null)
            {
                RandomEvent ev = RandEventSystem.instance.GetActiveEvent();

                if (ev != null)
                {
                    active = true;
                    name = ev.m_name;
                    // Clamped so an event past its duration reads 00:00.
                    left = Mathf.Max(0f, ev.m_duration - ev.m_time);
                }
            }

            return "banner=" + (active ? "active" : "idle") +
                (active ? " event=" + name + " left=" + RaidRules.FormatCountdown(left) : "") +
                " on=" + Enabled;
        }
    }

    // The server rolls each event's duration and writes it to a world key; clients apply it to
    // their copy of the active event. While events are loaded back, a saved duration is reused.
    internal static class RaidDuration
    {
        internal const string Key = "MWRaidDuration";

        /// <summary>
        /// Only the server-side prefix rolls from this.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();
        private static bool _loading;

        internal static void Init()
        {
            Harmony harmony = new Harmony("miteren.cyribex.world.raidduration");

            LedgerTrack.Patch(harmony, "world raid duration");
            harmony.PatchAll(typeof(Patches));
            Ledger.Add("world raid duration state", () => { _loading = false; });
        }

        /// <summary>
        /// Returns 0 when there is no key, the value has the wrong shape, it names another event,
        /// or the duration is unparsable or outside 180 to 600. Callers treat 0 as "nothing saved".
        /// </summary>
        private static float Saved(string name)
        {
            if (ZoneSystem.instance == null
                || !ZoneSystem.instance.GetGlobalKey(Key, out string value))
                return 0f;

            // The value is "name|seconds". An event name containing '|' yields more than two parts
            // and is rejected.
            string[] parts = (value ?? "").Split('|');

            return parts.Length == 2
                && parts[0] == name
                && float.TryParse(parts[1], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float duration)
                && RaidRules.ValidDuration(duration) ? duration : 0f;
        }

        // On clients, rewrites the active event's duration from the world key when it holds a
        // valid duration for that event.
        private static void Apply()
        {
            // Only clients apply; the server already set the duration when the event started.
            if (ZNet.instance == null || ZNet.instance.IsServer())
                return;

            RandomEvent ev = RandEventSystem.instance?.m_randomEvent;

            if (ev == null)
                return;

            float duration = Saved(ev.m_name);

            // Without a valid saved value, the event keeps the duration it has.
            if (duration > 0f)
                ev.m_duration = duration;
        }

        private static class Patches
        {
            // On the server, gives each started event its own copy with a rolled duration, reusing
            // the saved one while loading, and clears the key when the event ends.
            [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.SetRandomEvent))]
            [HarmonyPrefix]
            private static void BeforeStart(ref RandomEvent ev, bool __runOriginal = true)
            {
                // If another prefix has already skipped the original, nothing is rolled or
                // written.
                if (!__runOriginal || ZNet.instance == null || !ZNet.instance.IsServer())
                    return;

                // A null event means the raid ended; dropping the key stops clients from applying
                // a stale duration.
                if (ev == null)
                {
                    ZoneSystem.instance?.RemoveGlobalKey(Key);
                    return;
                }

                // While loading, the saved duration is reused so a running raid keeps its length
                // instead of being rolled again.
                float duration = _loading ? Saved(ev.m_name) : 0f;

                if (duration == 0f)
                    duration = RaidRules.Duration(Rng.NextDouble());

                // Assigning through ref hands the original method the clone carrying the rolled
                // duration.
                ev = ev.Clone();
                ev.m_duration = duration;
                // For example, a roll of 0.5 gives 390 seconds and the key "MWRaidDuration
                // army_eikthyr|390". "R" keeps the float exact when parsed back.
                ZoneSystem.instance?.SetGlobalKey(
                    Key + " " + ev.m_name + "|" + duration.ToString("R", CultureInfo.InvariantCulture));
            }

            [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.SetRandomEvent))]
            [HarmonyPostfix]
            private static void AfterStart()
            {
                // Runs after the event is set, so a key that arrived earlier still reaches the new
                // event; KeyAdded covers a key that arrives later.
                Apply();
            }

            [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.Load))]
            [HarmonyPrefix]
            private static void BeforeLoad()
            {
                _loading = true;
            }

            // A finalizer, so the flag clears even when the load throws.
            [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.Load))]
            [HarmonyFinalizer]
            private static void AfterLoad()
            {
                _loading = false;
            }

            // A duration key arriving re-applies the duration to the active event.
            [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.GlobalKeyAdd))]
            [HarmonyPostfix]
            private static void KeyAdded(string keyStr)
            {
                if (RaidRules.IsDurationKey(keyStr))
                    Apply();
            }

            // On the server, only accepted senders may set or remove the duration key.
            [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.RPC_SetGlobalKey))]
            [HarmonyPrefix]
            private static bool ProtectSet(long sender, string name, bool __runOriginal = true)
            {
                // Non-duration keys and non-server peers pass through. Returning false skips
                // vanilla's handler, so the request is dropped.
                return __runOriginal && (!RaidRules.IsDurationKey(name)
                    || ZNet.instance == null || !ZNet.instance.IsServer()
                    || WeatherRules.AcceptSender(sender, ZNet.GetUID()));
            }

            [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.RPC_RemoveGlobalKey))]
            [HarmonyPrefix]
            private static bool ProtectRemove(long sender, string name, bool __runOriginal = true)
            {
                // Removal follows the same sender rule as setting.
                return __runOriginal && ProtectSet(sender, name, true);
            }
        }
    }
}
