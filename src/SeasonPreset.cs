/*
 * A season preset: the per-season day counts, production, yield and fuel multipliers, palette colours
 * and weather weights that a preset file in the preset folder sets. SeasonPresetRules reads, checks,
 * packs and unpacks it; SeasonPresetIcons holds the season glyphs that sit beside the preset files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace CyriBex.World
{
    /// <summary>
    /// Each array holds one entry per season, in Season order. A new preset starts at 10 days and
    /// multipliers of 1 for every season.
    /// </summary>
    public sealed class SeasonPreset
    {
        public string Name;
        public int[] Days = { 10, 10, 10, 10 };
        public float[] Production = { 1f, 1f, 1f, 1f };
        public float[] Yield = { 1f, 1f, 1f, 1f };
        public float[] Fuel = { 1f, 1f, 1f, 1f };
        // A file without a palette keeps the built-in one.
        public int[] Foliage = (int[])SeasonVisualRules.BuiltinFoliageTints.Clone();
        /// <summary>
        /// Each palette array is cloned, so writing into one preset's array leaves the built-in
        /// table and other presets unchanged.
        /// </summary>
        public int[] Grass = (int[])SeasonVisualRules.BuiltinGrassTints.Clone();
        public int[] GroundMultiply = (int[])SeasonVisualRules.BuiltinGroundMultiply.Clone();
        public int[] GroundAdd = (int[])SeasonVisualRules.BuiltinGroundAdd.Clone();
        /// <summary>
        /// Null by default, which Check accepts as having no weather tables.
        /// </summary>
        public Dictionary<string, float>[] Weather;
    }

    public sealed class SeasonPresetInputs
    {
        public bool IsClient, ServerHasData;
        public string ServerText, OwnText, LocalPacked;
        public SeasonPreset Local;
    }

    public interface ISeasonPresetShell
    {
        void Publish(string wire);
        void Clock();
        void Present(SeasonPreset active);
        void Warn(string key, string message);
    }

    public static class SeasonPresetRules
    {
        /// <summary>
        /// FileSizeOk accepts lengths from 1 up to this many bytes, so an empty file fails as well.
        /// </summary>
        public const int MaxFileBytes = 65536;

        /// <summary>
        /// Keeps every field's initial value: four 10-day seasons, multipliers of 1, the built-in
        /// palettes and no weather tables.
        /// </summary>
        public static SeasonPreset Default() { return new SeasonPreset { Name = "Example" }; }

        /// <summary>Day counts of the four seasons: the preset's, or the setting's for each.</summary>
        public static int[] Lengths(SeasonPreset preset, int daysPerSeason)
        {
            // The preset's days are used only when there are exactly SeasonClock.Count of them.
            // They are cloned, so a caller can't change the preset through the result. Otherwise,
            // as with a null preset, every season gets daysPerSeason; for example, 7 gives {7, 7,
            // 7, 7}.
            return preset != null && preset.Days != null && preset.Days.Length == SeasonClock.Count
                ? (int[])preset.Days.Clone() : new[] { daysPerSeason, daysPerSeason, daysPerSeason, daysPerSeason };
        }

        /// <summary>The file name that matches the choice, ignoring case, or null.</summary>
        public static string ResolveFileName(string choice, IEnumerable<string> names)
        {
            // An exact match wins over a case-insensitive one. Choice " winter " with names Winter
            // and winter gives winter; with only Winter it gives Winter. No match gives null.
            string wanted = (choice ?? "").Trim();
            return names.FirstOrDefault(n => string.Equals(n, wanted, StringComparison.Ordinal))
                ?? names.FirstOrDefault(n => string.Equals(n, wanted, StringComparison.OrdinalIgnoreCase));
        }

        public static bool FileSizeOk(long length) { return length > 0 && length <= MaxFileBytes; }

        /// <summary>
        /// True when the role flips between client and non-client, or when the server's data
        /// appears or disappears.
        /// </summary>
        public static bool NeedsRefresh(bool wasClient, bool isClient, bool hadData, bool hasData)
        {
            return wasClient != isClient || hadData != hasData;
        }

        /// <summary>
        /// Parsing is skipped only when the text equals the last consumed text exactly. Two nulls
        /// count as equal.
        /// </summary>
        public static bool MustParse(string consumed, string text) { return !string.Equals(consumed, text, StringComparison.Ordinal); }

        public static string Serialize(SeasonPreset preset, bool indented)
        {
            // Null fields are left out, so a preset without weather tables packs with no Weather
            // key.
            return JsonConvert.SerializeObject(preset, indented ? Formatting.Indented : Formatting.None,
                new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        }

        /// <summary>Reads a preset file's text; the preset takes the file's name and packs to one line.</summary>
        public static bool TryLoadLocal(string json, string fileName, out SeasonPreset preset, out string packed, out string error)
        {
            // packed is set first, so it is empty on every failed load.
            packed = "";
            if (!TryUnpack(json, out preset, out error)) { return false; }
            // Any Name inside the JSON is replaced by fileName.
            preset.Name = fileName;
            // Packed without indentation, so the text fits on one line.
            packed = Serialize(preset, false);
            return true;
        }

        public static bool TryUnpack(string text, out SeasonPreset preset, out string error)
        {
            preset = null;
            // Only JsonException is caught. The JSON text null deserializes to a null preset,
            // which Check reports as empty.
            try { preset = JsonConvert.DeserializeObject<SeasonPreset>(text); }
            catch (JsonException e) { error = "is not valid JSON: " + e.Message; return false; }
            error = Check(preset);
            if (error == null) { return true; }
            // A preset that fails Check is discarded, so a caller gets either a checked preset or
            // null with an error.
            preset = null;
            return false;
        }

        /// <summary>
        /// Returns the first problem's text, or null when the preset passes. Checks run in order:
        /// days, multiplier tables, palettes, then weather. Example: Days {10, 10, 0, 10} fails on
        /// the day rule.
        /// </summary>
        static string Check(SeasonPreset p)
        {
            if (p == null) { return "is empty"; }
            if (p.Days == null || p.Days.Length != 4 || p.Days.Any(d => d < 1)) { return "needs four season lengths of at least one day"; }
            foreach (float[] table in new[] { p.Production, p.Yield, p.Fuel })
            {
                // Each multiplier table must exist with four entries. Zero is allowed, but NaN or
                // a negative value fails.
                if (table == null || table.Length != 4 || table.Any(v => float.IsNaN(v) || v < 0f)) { return "needs four multipliers of zero or more in each table"; }
            }
            foreach (int[] colours in new[] { p.Foliage, p.Grass, p.GroundMultiply, p.GroundAdd })
            {
                // A palette may be null, but if present it needs exactly four colours. The colour
                // values themselves are not checked.
                if (colours != null && colours.Length != 4) { return "needs four colours in each palette"; }
            }
            if (p.Weather != null && p.Weather.Length != 4) { return "needs four weather tables"; }
            return null;
        }
    }

    public static class SeasonPresetIcons
    {
        /// <summary>
        /// One slot per season, indexed by the Season value. A null slot means that season has no
        /// glyph, and Glyph then returns null.
        /// </summary>
        static readonly Sprite[] Icons = new Sprite[SeasonClock.Count];
        public static int LoadedCount { get { return Icons.Count(i => i != null); } }
        public static Sprite Glyph(Season season) { return Icons[(int)season]; }
        public static void Clear() { Array.Clear(Icons, 0, Icons.Length); }

        /// <summary>Takes "preset.season.png" beside the active preset file as that season's glyph.</summary>
        public static void Reload()
        {
            // Cleared first, so glyphs of a former preset don't remain when no preset is active or
            // a file is missing.
            Clear();
            SeasonPreset p = SeasonPresets.Active;
            if (p == null || p.Name == null || !Directory.Exists(SeasonPresets.Folder)) { return; }
            for (int i = 0; i < SeasonClock.Count; i++)
            {
                // Example: a preset named Example gives Example.winter.png for Winter, with the
                // season name in lower case.
                string path = Path.Combine(SeasonPresets.Folder, p.Name + "." + ((Season)i).ToString().ToLowerInvariant() + ".png");
                if (!File.Exists(path)) { continue; }
                Texture2D tex = new Texture2D(32, 32) { name = Path.GetFileName(path) };
                // The sprite spans the whole 32 by 32 texture, with its pivot at the centre.
                Icons[i] = Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
            }
        }
    }
}
