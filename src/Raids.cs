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
    public static class RaidBanner
    {
        private static Setting<bool> _on;

        /// <summary>
        /// Before Init runs, the setting is null, so the banner counts as on.
        /// </summary>
        public static bool Enabled => _on == null || _on.Value;

        private static Harmony _harmony;

        private static GameObject _root;
        private static RectTransform _rt;
        private static TMPro.TextMeshProUGUI _title, _countdown;
        private static Image _barFill;

        public static bool IsShowing => Enabled && _root != null && _root.activeSelf;

        public static void Init(SettingsPage page)
        {
            _on = page.Toggle("raid_banner", "Raid banner", true);

            _harmony = new Harmony("miteren.cyribex.world.raidbanner");
            _harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(_harmony, "world raid banner");

            var host = new GameObject("CyriBex.RaidBannerHost");

            // Keeps the host and its Watcher alive across scene loads, so polling carries on
            // between worlds.
            UnityEngine.Object.DontDestroyOnLoad(host);

            host.AddComponent<Watcher>();

            LedgerTrack.Object(host, "world raid banner host");

            Ledger.Add("world raid banner state", TearDown);
        }

        // Tears down the UI on a late reload so the next Init builds a fresh copy.
        private static void TearDown()
        {
            if (_root != null)
                UnityEngine.Object.Destroy(_root);

            _root = null;
            _rt = null;
            _title = null;
            _countdown = null;
            _barFill = null;
            _on = null;
            _harmony = null;
            // Clears any forced banner too, so it can't carry over into the next Init.
            _forced = false;
        }

        // A forced banner stands in for a real event so the layout can be eyeballed in isolation;
        // it wins over a real event while alive.
        private static bool _forced;
        private static string _forcedName = "";
        private static float _forcedDuration;
        private static float _forcedTimeLeft;

        public static void Force(string name, float duration)
        {
            _forced = true;
            // An empty name falls back to a default event, and a zero or negative duration to 161
            // seconds.
            _forcedName = string.IsNullOrEmpty(name) ? "army_eikthyr" : name;
            _forcedDuration = duration > 0f ? duration : 161f;
            // Starts at the full duration, so the bar opens at fraction 1.
            _forcedTimeLeft = _forcedDuration;
        }

        public static void ClearForce()
        {
            _forced = false;
            _forcedName = "";
            _forcedDuration = 0f;
            _forcedTimeLeft = 0f;
        }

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

        /// <summary>
        /// Shows the matching event's localized start message, or the raw name when no event
        /// matches or localization isn't ready.
        /// </summary>
        private static string ForcedTitle(string name)
        {
            RandEventSystem rand = RandEventSystem.instance;

            if (rand != null && rand.m_events != null && Localization.instance != null)
                foreach (RandomEvent ev in rand.m_events)
                    if (ev != null && ev.m_name == name && !string.IsNullOrEmpty(ev.m_startMessage))
                        return Localization.instance.Localize(ev.m_startMessage);

            return name;
        }

        // Builds the banner once: title on top, draining line, countdown chip below.
        private static void EnsureUI()
        {
            if (_root != null)
                return;

            // Nothing is built until the HUD and canvas exist; Watcher retries every frame until
            // they do.
            if (Hud.instance == null || Root.Canvas == null)
                return;

            _root = new GameObject("CyriBex.RaidBanner",
                typeof(RectTransform));
            _root.transform.SetParent(Root.Canvas.transform, false);
            _rt = (RectTransform)_root.transform;

            // Anchored and pivoted at top centre, so -Top moves the banner down from the canvas's
            // top edge.
            _rt.anchorMin = _rt.anchorMax = new Vector2(0.5f, 1f);
            _rt.pivot = new Vector2(0.5f, 1f);
            _rt.sizeDelta = new Vector2(RaidRules.Width, RaidRules.Height);
            _rt.anchoredPosition = new Vector2(0f, -RaidRules.Top);

            HudParts.HideOnMap(_root);

            _title = HudParts.Label(_root.transform, "Title", "", RaidRules.TitleSize, 0f);

            HudText.Style(_title);

            // Long titles stay on one line and end in an ellipsis instead of spilling past
            // TitleHeight.
            _title.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            _title.overflowMode = TMPro.TextOverflowModes.Ellipsis;

            Band(_title.rectTransform, 0f, RaidRules.TitleHeight, 0f);

            _barFill = HudParts.Bar(_root.transform, "Line", 4f);

            _barFill.color = Theme.Bad;

            // The band is set on the fill's parent, so the whole bar moves, not just its fill.
            Band(_barFill.transform.parent as RectTransform, RaidRules.LineTop, RaidRules.Line, 0f);

            var chip = new GameObject("Time", typeof(RectTransform));

            chip.transform.SetParent(_root.transform, false);

            HudParts.Box(chip.transform, Theme.PanelHud, Theme.Border, Theme.Radius);

            Band(chip.transform as RectTransform, RaidRules.ChipTop, RaidRules.ChipHeight, RaidRules.ChipWidth);

            _countdown = UI.Kit.Label(chip.transform, "Countdown", "00:00");

            HudText.Style(_countdown, false);

            _countdown.fontSize = Theme.TextSize(TextRole.SmText);
            _countdown.color = Theme.Text;
            _countdown.alignment = TMPro.TextAlignmentOptions.Center;
            _countdown.rectTransform.anchorMin = Vector2.zero;
            _countdown.rectTransform.anchorMax = Vector2.one;
            _countdown.rectTransform.offsetMax = _countdown.rectTransform.offsetMin = Vector2.zero;

            // Starts hidden; Watcher shows it only while there is an event to draw.
            _root.SetActive(false);
        }

        /// <summary>
        /// A width of 0 stretches across the root (anchors 0 to 1, zero size delta). A positive
        /// width centres a fixed-width box. Top is measured down from the root's top edge.
        /// </summary>
        private static void Band(RectTransform rt, float top, float height, float width)
        {
            rt.anchorMin = new Vector2(width > 0f ? 0.5f : 0f, 1f);
            rt.anchorMax = new Vector2(width > 0f ? 0.5f : 1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(width, height);
            rt.anchoredPosition = new Vector2(0f, -top);
        }

        // Polls the forced or active event each frame and drives the banner from it.
        private sealed class Watcher : MonoBehaviour
        {
            private void Update()
            {
                // Turning the setting off only hides the banner; the UI stays built for when it is
                // turned back on.
                if (!Enabled)
                {
                    if (_root != null && _root.activeSelf)
                        _root.SetActive(false);

                    return;
                }

                EnsureUI();

                if (_root == null)
                    return;

                string title = null;
                float left = 0f;
                float total = 0f;
                bool showing = false;

                if (_forced)
                {
                    // Uses scaled frame time, so the forced countdown slows or stops with
                    // Time.timeScale.
                    _forcedTimeLeft -= Time.deltaTime;

                    // On expiry the banner hides for this frame; a real event is picked up from
                    // the next frame.
                    if (_forcedTimeLeft <= 0f)
                        ClearForce();
                    else
                    {
                        showing = true;
                        title = ForcedTitle(_forcedName);
                        left = _forcedTimeLeft;
                        total = _forcedDuration;
                    }
                }
                else if (RandEventSystem.instance != null)
                {
                    RandomEvent ev = RandEventSystem.instance.GetActiveEvent();
                    string hudText = ev?.GetHudText();

                    if (ev != null)
                    {
                        bool bossHud = EnemyHud.instance != null && EnemyHud.instance.ShowingBossHud();

                        // The event's own clock is tested here; the countdown below uses
                        // m_duration, which RaidDuration may have rewritten on clients.
                        if (RaidRules.ShowsEvent(bossHud, ev.GetTime(), hudText))
                        {
                            showing = true;
                            // Falls back to the unlocalized hud text when Localization isn't up.
                            title = Localization.instance != null ? Localization.instance.Localize(hudText) : hudText;
                            total = ev.m_duration;
                            left = Mathf.Max(0f, total - ev.m_time);
                        }
                    }
                }

                if (!showing)
                {
                    if (_root.activeSelf)
                        _root.SetActive(false);

                    return;
                }

                if (!_root.activeSelf)
                    _root.SetActive(true);

                if (_title != null && _title.text != title)
                    _title.text = title;

                if (_countdown != null)
                    _countdown.text = RaidRules.FormatCountdown(left);

                HudParts.SetBar(_barFill, RaidRules.DrainingBarFraction(left, total));
            }
        }

        private static class Patches
        {
            // Hides the vanilla event bar while this banner is showing, so the two don't overlap.
            [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateEvent))]
            [HarmonyPostfix]
            private static void HudUpdateEventPostfix(Hud __instance)
            {

                // As a postfix, this runs after vanilla's own handling of the bar, so hiding it
                // here wins for the frame.
                if (IsShowing && __instance != null && __instance.m_eventBar != null)
                    __instance.m_eventBar.SetActive(false);
            }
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
