/*
 * The shared HUD pieces that the modules draw through: the map-side panel, its lines and tones,
 * glyph sprites, and the small builders for labels, bars and boxes on the HUD canvas.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Core
{
    public enum HudEffectTone { Normal, Neutral, Good, Benign, Detail, Future, Attention, Cold, Freeze, Severe }

    /// <summary>One line of the map-side panel: its text, its tone and whether it is a title.</summary>
    public readonly struct HudSideLine
    {
        public readonly string Text;
        public readonly HudEffectTone Tone;
        public readonly bool Title;
        public HudSideLine(string text, HudEffectTone tone, bool title = false) { Text = text; Tone = tone; Title = title; }
        public override string ToString() { return Text; }
    }

    /// <summary>The panel beside the minimap: one owner's glyph, lines and name at a time.</summary>
    public static class HudMapSide
    {
        public static bool Showing { get; private set; }
        public static Sprite Glyph { get; private set; }
        public static List<HudSideLine> Lines { get; private set; } = new List<HudSideLine>();
        public static string Name { get; private set; }
        public static void Set(Sprite glyph, List<HudSideLine> lines, string name)
        {
            Glyph = glyph; Lines = new List<HudSideLine>(lines); Name = name; Showing = true;
        }
        public static void Clear() { Glyph = null; Lines = new List<HudSideLine>(); Name = null; Showing = false; }
    }

    public static class HudGlyphs
    {
        static readonly Dictionary<string, Sprite> Made = new Dictionary<string, Sprite>();
        /// <summary>The sprite of a glyph name; a blank placeholder texture stands for the art.</summary>
        public static Sprite Get(string glyph)
        {
            if (!Made.TryGetValue(glyph, out Sprite s))
            {
                Texture2D tex = new Texture2D(16, 16) { name = glyph };
                Made[glyph] = s = Sprite.Create(tex, new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f));
            }
            return s;
        }
    }

    public static class HudParts
    {
        /// <summary>True while the core's "HUD text lines" setting is on: modules draw their text lines beside the minimap.</summary>
        public static bool MinimapText => Settings.Find("core.hud_text") is Setting<bool> text && text.Value;
        static readonly List<GameObject> MapHidden = new List<GameObject>();
        public static void HideOnMap(GameObject go) { MapHidden.Add(go); }

        public static TextMeshProUGUI Label(Transform parent, string name, string text, float size, float margin = 0f)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            TextMeshProUGUI label = go.AddComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = size;
            return label;
        }

        /// <summary>A bar: a background holding a fill image whose width follows SetBar.</summary>
        public static Image Bar(Transform parent, string name, float height)
        {
            GameObject back = new GameObject(name, typeof(RectTransform));
            back.transform.SetParent(parent, false);
            back.AddComponent<Image>();
            GameObject fill = new GameObject(name + "Fill", typeof(RectTransform));
            fill.transform.SetParent(back.transform, false);
            return fill.AddComponent<Image>();
        }

        public static void SetBar(Image fill, float fraction)
        {
            RectTransform rt = (RectTransform)fill.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = new Vector2(Mathf.Clamp01(fraction), 1f);
        }

        public static Image Box(Transform target, Color fill, Color border, float radius)
        {
            Image box = target.gameObject.AddComponent<Image>();
            box.color = fill;
            return box;
        }
    }

    public static class WeatherEnvironmentRules
    {
        /// <summary>The shown name of an environment: the module's own name for it where it gives one, else the environment's.</summary>
        public static string Name(string environment, Func<string, string> ownName)
        {
            string own = ownName == null ? null : ownName(environment);
            return own ?? environment;
        }
    }
}

namespace CyriBex.UI
{
    public enum TextRole { SmText, Text, Emphasis, Title }

    public static class Theme
    {
        public static readonly Color Bad = new Color(0.85f, 0.25f, 0.2f);
        public static readonly Color Text = new Color(0.95f, 0.92f, 0.85f);
        public static readonly Color PanelHud = new Color(0f, 0f, 0f, 0.55f);
        public static readonly Color Border = new Color(1f, 1f, 1f, 0.15f);
        public const float Radius = 6f;
        public static float TextSize(TextRole role)
        {
            switch (role) { case TextRole.SmText: return 14f; case TextRole.Emphasis: return 20f; case TextRole.Title: return 24f; default: return 16f; }
        }
    }

    /// <summary>The HUD's root canvas, created with the game's HUD.</summary>
    public static class Root
    {
        static Canvas _canvas;
        public static Canvas Canvas
        {
            get
            {
                if (_canvas == null && Hud.instance != null)
                {
                    GameObject go = new GameObject("CyriBex.Root", typeof(RectTransform));
                    _canvas = go.AddComponent<Canvas>();
                }
                return _canvas;
            }
        }
    }

    public static class HudText
    {
        public static void Style(TMP_Text text, bool bold = false)
        {
            text.fontSize = bold ? Theme.TextSize(TextRole.Title) : Theme.TextSize(TextRole.Text);
            text.color = Theme.Text;
        }
    }

    public static class Kit
    {
        public static TextMeshProUGUI Label(Transform parent, string name, string text)
        {
            return CyriBex.Core.HudParts.Label(parent, name, text, Theme.TextSize(TextRole.Text));
        }
    }
}
