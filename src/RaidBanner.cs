/*
 * Shows a banner for the active random event with a title, a draining bar and a countdown, updated
 * each frame by a Watcher on a host object that survives scene loads. The UI is built lazily once
 * the HUD and canvas exist, and it is shown or hidden by toggling its root. A postfix on
 * Hud.UpdateEvent hides the native event bar whenever the banner is visible. Force starts a timed
 * preview that takes priority over real events, and TearDown destroys the UI and clears its
 * references.
 */
using System;
using HarmonyLib;
using CyriBex.Core;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CyriBex.World
{
    // A random-event banner with a draining time bar; the vanilla event bar is hidden while it shows.
    public static partial class RaidBanner
    {
        /// <summary>
        /// With no setting, before Init or after TearDown, the banner counts as enabled.
        /// </summary>
        public static bool Enabled => _on == null || _on.Value;
        /// <summary>
        /// Needs the feature on and a live, active root; the native-bar postfix relies on this.
        /// </summary>
        public static bool IsShowing => Enabled && _root != null && _root.activeSelf;
        static Setting<bool> _on;
        static Harmony _harmony;
        static GameObject _root;
        static RectTransform _rt;
        static TextMeshProUGUI _title, _countdown;
        static int _shownSecond = 0;
        static Image _barFill;

        public static void Init(SettingsPage page)
        {
            page.ShowOn("hud");
            page.Group("HUD");
            _on = page.Toggle("raid_banner", "Raid banner", true);
            page.Group(null);
            page.ShowOn(null);
            _harmony = new("miteren.cyribex.world.raidbanner");
            _harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(_harmony, "world raid banner");
            GameObject host = new("CyriBex.RaidBannerHost");
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<Watcher>();
            LedgerTrack.Object(host, "world raid banner host");
            Ledger.Add("world raid banner state", TearDown);
        }

        static void TearDown()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null; _rt = null; _title = null; _countdown = null; _barFill = null;
            _on = null; _harmony = null;
            _forced = false;
        }

        // Preview a banner for an event that is not really running.
        public static void Force(string name, float duration)
        {
            _forced = true;
            // Empty names and non-positive durations fall back to built-in defaults; the countdown
            // restarts at the full duration.
            _forcedName = string.IsNullOrEmpty(name) ? "army_eikthyr" : name;
            _forcedDuration = duration > 0f ? duration : 161f;
            _forcedTimeLeft = _forcedDuration;
        }
        public static void ClearForce() { _forced = false; _forcedName = ""; _forcedDuration = 0f; _forcedTimeLeft = 0f; }
        static bool _forced;
        // Find the matching RandomEvent to show its localized m_startMessage, falling back to the
        // raw name.
        static string ForcedTitle(string name)
        {
            // Uses the first event with this name and a non-empty start message; without one, or
            // before localization exists, the raw name is shown.
            RandEventSystem res = RandEventSystem.instance;
            if (res != null && res.m_events != null && Localization.instance != null)
            {
                foreach (RandomEvent e in res.m_events)
                    if (e != null && e.m_name == name && !string.IsNullOrEmpty(e.m_startMessage))
                        return Localization.instance.Localize(e.m_startMessage);
            }
            return name;
        }
        static float _forcedDuration, _forcedTimeLeft;

        static void EnsureUI()
        {
            // Built only once; if the HUD or root canvas is not ready, it returns with _root still
            // null and the Watcher tries again next frame.
            if (_root != null) return;
            if (Hud.instance == null || Root.Canvas == null) return;
            _root = new("CyriBex.RaidBanner", typeof(RectTransform));
            _root.transform.SetParent(Root.Canvas.transform, false);
            _rt = (RectTransform)_root.transform;
            // A 600 by 72 box anchored at the top centre of the canvas, its top 196 units below
            // the canvas top.
            _rt.anchorMin = _rt.anchorMax = new Vector2(0.5f, 1f);
            _rt.pivot = new Vector2(0.5f, 1f);
            _rt.sizeDelta = new Vector2(RaidRules.Width, RaidRules.Height);
            _rt.anchoredPosition = new Vector2(0, -RaidRules.Top);

            #region The raid banner (live text)
            HudParts.HideOnMap(_root);
            _title = HudParts.Label(_root.transform, "Title", "", RaidRules.TitleSize);
            HudText.Style(_title, bold: true);
            _title.textWrappingMode = TextWrappingModes.NoWrap;
            _title.overflowMode = TextOverflowModes.Ellipsis;
            // The title band spans the full width at the top and is 30 high.
            Band(_title.rectTransform, 0f, RaidRules.TitleHeight, 0f);

            // Time draining beneath the title, then MM:SS.
            _barFill = HudParts.Bar(_root.transform, "Line", 4f);
            _barFill.color = Theme.Bad;
            // Band positions the bar's parent rather than the fill image: 36 below the top and 8
            // high.
            Band((RectTransform)_barFill.transform.parent, RaidRules.LineTop, RaidRules.Line, 0f);

            GameObject timeBox = new("Time", typeof(RectTransform));
            timeBox.transform.SetParent(_root.transform, false);
            HudParts.Box(timeBox.transform, Theme.PanelHud, Theme.Border, Theme.Radius);
            // The time box is a centred band 64 wide, starting 50 below the top and 22 high.
            Band((RectTransform)timeBox.transform, RaidRules.ChipTop, RaidRules.ChipHeight, RaidRules.ChipWidth);
            // The cached second is reset whenever a new label is built, so a later different
            // second rewrites it.
            _shownSecond = 0;
            _countdown = UI.Kit.Label(timeBox.transform, "Countdown", "00:00");
            HudText.Style(_countdown);
            _countdown.fontSize = Theme.TextSize(TextRole.Emphasis);
            _countdown.color = Theme.Text;
            _countdown.alignment = TextAlignmentOptions.Center;
            RectTransform cdRt = _countdown.rectTransform;
            cdRt.anchorMin = Vector2.zero;
            cdRt.anchorMax = Vector2.one;
            // Full anchors with zero offsets make the label fill the time box.
            cdRt.offsetMin = cdRt.offsetMax = Vector2.zero;
            #endregion

            // Starts hidden; the Watcher activates it once there is something to show.
            _root.SetActive(false);
        }

        static string _forcedName = "";

        // Runs independently of Hud.UpdateEvent and reads the active event itself every frame.
        sealed class Watcher : MonoBehaviour
        {
            void Update()
            {
                // While disabled the root is hidden and nothing is built or read.
                if (!Enabled)
                {
                    if (_root != null && _root.activeSelf) _root.SetActive(false);
                    return;
                }
                EnsureUI();
                if (_root == null) return;
                string name = null;
                float left = 0f;
                float duration = 0f;
                bool show = false;
                if (_forced)
                {
                    // The preview counts down by frame time; on the frame it reaches zero it is
                    // cleared, and nothing shows that frame.
                    _forcedTimeLeft -= Time.deltaTime;
                    if (_forcedTimeLeft <= 0f) ClearForce();
                    else
                    {
                        show = true;
                        name = ForcedTitle(_forcedName);
                        left = _forcedTimeLeft;
                        duration = _forcedDuration;
                    }
                }
                else
                {
                    RandEventSystem res = RandEventSystem.instance;
                    if (res != null)
                    {
                        RandomEvent e = res.GetActiveEvent();
                        string msg = e?.GetHudText();
                        // RaidRules.ShowsEvent gets the boss-HUD state, the event's time and its
                        // HUD text, and decides whether this event gets a banner.
                        if (e != null && RaidRules.ShowsEvent(EnemyHud.instance != null && EnemyHud.instance.ShowingBossHud(), e.GetTime(), msg))
                        {
                            show = true;
                            name = Localization.instance != null ? Localization.instance.Localize(msg) : msg;
                            duration = e.m_duration;
                            // Time left is duration minus m_time, clamped at 0: a 300 s event at
                            // 120 s shows 180 s left.
                            left = Mathf.Max(0f, duration - e.m_time);
                        }
                    }
                }
                if (!show)
                {
                    if (_root.activeSelf) _root.SetActive(false);
                    return;
                }
                if (!_root.activeSelf) _root.SetActive(true);
                // Text is set only when it differs, and the countdown only when its whole second
                // changes, so unchanged frames skip text updates.
                if (_title != null && _title.text != name) _title.text = name;
                int second = RaidRules.CountdownSecond((float)left);
                if (_countdown != null && _shownSecond != second)
                {
                    _countdown.text = RaidRules.FormatSecond(second);
                    _shownSecond = second;
                }
                // The bar is refreshed every frame, unlike the text.
                HudParts.SetBar(_barFill, RaidRules.DrainingBarFraction(left, duration));
            }
        }

        static class Patches
        {
            [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateEvent))]
            [HarmonyPostfix]
            static void HudUpdateEventPostfix(Hud __instance)
            {
                // As a postfix this runs after each native UpdateEvent, so any re-activation of
                // the native bar during that call is undone while the banner shows.
                if (IsShowing && __instance != null && __instance.m_eventBar != null)
                    __instance.m_eventBar.SetActive(false);
            }
        }
        // Top-anchored band: full width when width is 0, centred at that width otherwise.
        static void Band(RectTransform rt, float top, float height, float width)
        {
            // Width 0 stretches the anchors across the parent, so a sizeDelta.x of 0 means full
            // width; a positive width anchors at the centre with that fixed width.
            rt.anchorMin = new Vector2(width > 0 ? 0.5f : 0f, 1f);
            rt.anchorMax = new Vector2(width > 0 ? 0.5f : 1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(width, height);
            // top is measured downward from the parent's top edge, since anchors and pivot both
            // sit on the top.
            rt.anchoredPosition = new Vector2(0f, -top);
        }
    }
}
