/*
 * Chooses and applies the active season preset. SeasonPresets reads the selected JSON file on a
 * host, and SeasonPresetSession picks between that local preset and the text delivered to clients
 * through a hidden synced setting. The session publishes the host's choice in SeasonPresetWire's
 * marker-prefixed format and drives presentation, listener notification and capped retries through
 * the Shell. SeasonProfileRules holds the built-in per-season multipliers. SeasonRaids wraps each
 * server random event update to scale its interval and chance and switch off listed raids, then
 * restores them afterwards. Init must run first, because Tick and OnNetworkInstance return early
 * while the settings are null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.World
{
    // Season presets loaded from config/CyriBex/seasons/<name>.json. The server (or a
    // single-player host) loads its selected file and publishes the packed preset through a
    // hidden synced setting; clients apply what the server delivered. "Built-in" means no preset.
    public static class SeasonPresets
    {
        /// <summary>
        /// The preset name setting. It is null until Init and again after the ledger teardown, and
        /// Tick, LocalChoice and OnNetworkInstance check it before doing anything.
        /// </summary>
        private static Setting<string> name;
        /// <summary>
        /// Hidden setting holding wire text. The host writes it through Shell.Publish, and clients
        /// read the server's value from it.
        /// </summary>
        private static Setting<string> data;
        /// <summary>
        /// Validated preset from the selected file, loaded by ReloadLocal only on a host; null
        /// means Built-in.
        /// </summary>
        private static SeasonPreset local;
        /// <summary>
        /// Set while Publish stores into data, so the Changed handlers skip the nested Refresh that
        /// storing could start.
        /// </summary>
        private static bool applying;

        public static string Folder { get { return Path.Combine(Paths.ConfigPath, "CyriBex", "seasons"); } }

        // Fires whenever the delivered preset or Built-in is applied, so listeners re-read
        // content keyed by presets.
        public static event Action Changed { add { Session.Subscribe(value); } remove { Session.Unsubscribe(value); } }

        // The delivered preset while a valid file is in effect; null for Built-in.
        public static SeasonPreset Active { get { return Session.Active; } }

        // Diagnostics label: the active preset name, or "Built-in".
        public static string ActiveName { get { SeasonPreset p = Session.Active; return (p != null && p.Name != null) ? p.Name : "Built-in"; } }

        /// <summary>
        /// When there is no ZNet instance, as at the main menu, this is not a client, so the local
        /// file governs there and in single-player.
        /// </summary>
        private static bool IsClient { get { return ZNet.instance != null && !ZNet.instance.IsServer(); } }

        // File names (without extension) of the *.json files in the preset folder; empty when
        // the folder is missing or cannot be listed.
        private static List<string> FileNames()
        {
            List<string> names = new List<string>();
            try
            {
                // A missing folder returns the empty list without a warning; only a listing
                // failure is logged.
                if (!Directory.Exists(Folder)) return names;
                foreach (string path in Directory.GetFiles(Folder, "*.json"))
                {
                    // Keeps only paths whose name ends in .json in any letter case, on top of the
                    // pattern match.
                    if (!path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
                    string name = Path.GetFileNameWithoutExtension(path);
                    if (!string.IsNullOrEmpty(name)) names.Add(name);
                }
            }
            catch (Exception e)
            {
                MwLog.WarnOnce("season preset list", "season presets: could not list " + Folder + ": " + e.Message);
            }
            return names;
        }

        // The local file selection: "" for Built-in or when the selected preset has no file here.
        internal static string LocalChoice()
        {
            // Before Init or after teardown there is no setting, which reads as Built-in.
            if (name == null) return "";
            string choice = name.Local;
            // Blank text, or "Built-in" in any case with surrounding spaces, selects no file.
            if (string.IsNullOrWhiteSpace(choice) || string.Equals(choice.Trim(), "Built-in", StringComparison.OrdinalIgnoreCase)) return "";
            // ResolveFileName matches the typed choice against the listed names; a null result (no
            // match) also becomes "".
            return SeasonPresetRules.ResolveFileName(choice, FileNames()) ?? "";
        }

        public static void Init(SettingsPage page)
        {
            // Runs before the settings are created, so a first launch already has a file to
            // select.
            EnsureDefaultFile();
            // The default value "Built-in" is the same text that ReloadLocal and LocalChoice treat
            // as selecting no file.
            name = page.Text("season_preset", "Season preset", "Built-in",
                SettingPolicy.ServerWins, true);
            data = page.Text("season_preset_data", "Season preset data (synced)", "",
                SettingPolicy.ServerWins, true);
            page.Hide(data);
            name.Changed += OnNameChanged;
            data.Changed += OnDataChanged;
            // The teardown delegate undoes everything that Init and later refreshes set up. It
            // detaches both handlers, drops the settings and the loaded preset, and clears the
            // session including its subscribers. It also removes palette overrides and icons and
            // withdraws the protocol registration.
            Ledger.Add("world season presets state", delegate
            {
                if (name != null) name.Changed -= OnNameChanged;
                if (data != null) data.Changed -= OnDataChanged;
                name = null;
                data = null;
                local = null;
                packedLocal = "";
                applying = false;
                Session.Clear();
                SeasonVisualRules.ClearPaletteOverrides();
                SeasonPresetIcons.Clear();
                ModuleSetParity.UnregisterProtocol("world", "presets");
            });
            // The first refresh loads the local file on a host and presents the result before the
            // protocol version is registered.
            Refresh(true);
            ModuleSetParity.RegisterProtocol("world", "presets", SeasonPresetWire.ProtocolVersion);
        }

        // Recreate seasons/default.json if it is missing; an existing file is never overwritten.
        private static void EnsureDefaultFile()
        {
            try
            {
                // CreateDirectory does nothing when the folder exists, so this also provides the
                // folder for user presets.
                Directory.CreateDirectory(Folder);
                string path = Path.Combine(Folder, "default.json");
                if (File.Exists(path)) return;
                // Any IO error here is only warned and leaves the folder as it is.
                File.WriteAllText(path, SeasonPresetRules.Serialize(SeasonPresetRules.Default(), true));
            }
            catch (Exception e) { MwLog.Warn("season presets: could not write the default preset: " + e.Message); }
        }

        /// <summary>
        /// A name change reloads the local file. A data change, such as a new server delivery,
        /// reselects without touching the file. Both are ignored while Publish is storing.
        /// </summary>
        private static void OnNameChanged() { if (applying) return; Refresh(true); }
        private static void OnDataChanged() { if (applying) return; Refresh(false); }

        // Periodic check: refresh when the client/server role or the presence of server data
        // changed, otherwise retry a failed presentation once its backoff has run out.
        internal static void Tick()
        {
            if (name == null) return;
            // A role or data-presence change needs different inputs, so it gets a full reload. The
            // return keeps a pending retry from also running in the same tick.
            if (Session.NeedsRefresh(IsClient, data != null && data.ServerHasValue)) { Refresh(true); return; }
            // RetryDue counts the backoff down one step per call, so the retry runs on the tick
            // where the wait reaches zero.
            if (Session.RetryDue()) Refresh(false);
        }

        // Network instance change (client connect, or leaving to the main menu): forget the prior
        // server's delivery and refresh so presentation reflects the current network.
        internal static void OnNetworkInstance()
        {
            // The reset happens before the null check, so the old delivery is forgotten even when
            // Init has not run.
            Session.ResetSession();
            if (name == null) return;
            Refresh(true);
        }

        // Network instance gone: forget the server's delivery.
        internal static void OnNetworkGone()
        {
            Session.ResetSession();
        }

        private static void Refresh(bool reload)
        {
            try
            {
                // IsClient is read once so that the reload decision and the session inputs agree
                // within this call.
                bool client = IsClient;
                // Clients never read the local file; their preset comes only from the server text.
                if (reload && !client) ReloadLocal();
                bool hasData = data != null && data.ServerHasValue;
                Session.Refresh(new SeasonPresetInputs
                {
                    IsClient = client,
                    ServerHasData = hasData,
                    ServerText = hasData ? (data.ServerText ?? "") : null,
                    OwnText = data != null ? (data.LocalText ?? "") : "",
                    Local = local,
                    LocalPacked = packedLocal
                });
            }
            catch (Exception e)
            {
                // Any exception thrown from the session or the reload is warned and turned into a
                // scheduled retry.
                Session.Failed("season presets: could not refresh the preset (" + e.GetType().Name
                    + ": " + e.Message + "); retrying");
            }
        }

        // Load and validate the selected local file. A missing, oversized, invalid or unreadable
        // file leaves no local preset, so the Built-in preset is used.
        private static void ReloadLocal()
        {
            // Cleared first so that each early return below leaves Built-in in effect.
            local = null;
            packedLocal = "";
            string choice = name == null ? "Built-in" : (name.Local ?? "").Trim();
            if (choice.Length == 0 || string.Equals(choice, "Built-in", StringComparison.OrdinalIgnoreCase)) return;
            string resolved = SeasonPresetRules.ResolveFileName(choice, FileNames());
            if (resolved == null)
            {
                MwLog.WarnOnce("season preset " + choice, "season preset '" + choice + "' has no file in " + Folder + "; using the Built-in preset");
                return;
            }
            string path = Path.Combine(Folder, resolved + ".json");
            try
            {
                // The size is checked before reading, so an oversized file is never read into
                // memory.
                if (!SeasonPresetRules.FileSizeOk(new FileInfo(path).Length))
                {
                    MwLog.WarnOnce("season preset " + resolved, "season preset '" + resolved + "' is empty or larger than " + 65536 + " bytes; using the Built-in preset");
                    return;
                }
                SeasonPreset loaded;
                string packed;
                string error;
                // TryLoadLocal yields both the parsed preset and its packed text, and the packed
                // text becomes the host's publication payload.
                if (!SeasonPresetRules.TryLoadLocal(File.ReadAllText(path), resolved, out loaded,
                    out packed, out error))
                {
                    MwLog.WarnOnce("season preset " + resolved, "season preset '" + resolved + "' " + error + "; using the Built-in preset");
                    return;
                }
                local = loaded;
                packedLocal = packed;
            }
            catch (Exception e)
            {
                // The fields are assigned only after full validation, and both are reset here, so
                // a failed load never leaves a preset without its packed text.
                MwLog.WarnOnce("season preset " + resolved, "season preset '" + resolved + "' could not be read: " + e.Message + "; using the Built-in preset");
                local = null;
                packedLocal = "";
            }
        }

        public static string Status()
        {
            SeasonPreset p = Session.Active;
            // On a client, "Built-in" means a delivery arrived but gave no preset (empty or
            // invalid), while "awaiting server" means none has arrived since the last session
            // reset. On a host, the label reflects only whether a file loaded.
            string source = IsClient
                ? (p != null ? "server" : (Session.Received ? "Built-in" : "awaiting server"))
                : (local != null ? "file" : "Built-in");
            if (p == null)
                return "season preset: Built-in (source " + source + ")"
                    + (Session.RetryPending ? " retry pending" : "");
            // Diagnostic values in the invariant culture.
            IFormatProvider inv = System.Globalization.CultureInfo.InvariantCulture;
            // Values are read at index (int)Seasons.Current, so that index must fall within the
            // preset arrays. Colours print as six uppercase hex digits.
            return "season preset: " + ActiveName + " (source " + source + ", packed "
                + Session.ActivePacked.Length + " chars) days=" + p.Days[0] + "/" + p.Days[1] + "/" + p.Days[2] + "/" + p.Days[3]
                + " production=" + p.Production[(int)Seasons.Current].ToString("0.###", inv)
                + " yield=" + p.Yield[(int)Seasons.Current].ToString("0.###", inv)
                + " fuel=" + p.Fuel[(int)Seasons.Current].ToString("0.###", inv)
                + " foliage=#" + p.Foliage[(int)Seasons.Current].ToString("X6")
                + " grass=#" + p.Grass[(int)Seasons.Current].ToString("X6")
                + " ground=#" + p.GroundMultiply[(int)Seasons.Current].ToString("X6")
                + " icons=" + SeasonPresetIcons.LoadedCount;
        }

        // Packed text of the loaded local preset file.
        private static string packedLocal = "";
        // Presentation failures back off (2, 4, 8, 16, 32 ticks) up to five retries per unchanged
        // delivery; a new delivery resets the counter.
        private static readonly SeasonPresetSession Session = new SeasonPresetSession(
            new Shell(), SeasonPresetWire.NewMarker());

        // Runtime-bound operations for the session: publishing, the season clock, and visuals.
        private sealed class Shell : ISeasonPresetShell
        {
            public void Publish(string wire)
            {
                // Without the setting there is nowhere to publish, so the call does nothing.
                if (data == null) return;
                applying = true;
                try
                {
                    string reason;
                    // A rejected store is warned only when a reason is returned; a false result
                    // with a null reason is silent.
                    if (!data.TrySetLocal(wire, out reason) && reason != null)
                        MwLog.WarnOnce("season preset data", "season preset data was not stored: " + reason);
                }
                finally { applying = false; }
            }
            public void Clock() { Seasons.Check(); }
            public void Present(SeasonPreset active)
            {
                // Each surface runs on its own; the first failure is rethrown for the retry.
                Exception first = null;
                try
                {
                    // A null preset clears the palette overrides so the built-in colours return.
                    if (active == null) SeasonVisualRules.ClearPaletteOverrides();
                    else SeasonVisualRules.SetPaletteOverrides(
                        active.Foliage, active.Grass, active.GroundMultiply, active.GroundAdd);
                }
                catch (Exception e) { first = e; }
                try { SeasonVisuals.Recheck(); }
                catch (Exception e) { if (first == null) first = e; }
                try { SeasonPresetIcons.Reload(); }
                catch (Exception e) { if (first == null) first = e; }
                // All three surfaces run before the rethrow, so one broken surface does not block
                // the others, and the session still sees the failure and schedules a retry.
                if (first != null) throw first;
            }
            public void Warn(string key, string message) { MwLog.WarnOnce(key, message); }
        }
    }

    // Synced text format: "<32 lowercase hex marker>:<packed preset>".
    public static class SeasonPresetWire
    {
        public const int MarkerLength = 32;
        public const string ProtocolVersion = "2";

        public static string NewMarker()
        {
            // Format "N" gives 32 lowercase hex digits with no hyphens, which is exactly what
            // HasMarker accepts.
            return Guid.NewGuid().ToString("N");
        }

        public static string Make(string marker, string packed)
        {
            return marker + ":" + packed;
        }

        public static bool HasMarker(string wire)
        {
            // The length must exceed 32 so that index 32 exists. A bare "<marker>:" still counts
            // as marked, with empty packed text.
            if (wire == null || wire.Length <= MarkerLength || wire[MarkerLength] != ':') return false;
            for (int i = 0; i < MarkerLength; i++)
            {
                char c = wire[i];
                // Uppercase hex fails this test, so such text is treated as unmarked.
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            }
            return true;
        }

        public static string Marker(string wire)
        {
            if (!HasMarker(wire)) return "";
            return wire.Substring(0, MarkerLength);
        }

        public static string Packed(string wire)
        {
            if (wire == null) return "";
            // Unmarked text is returned whole as the packed preset.
            if (!HasMarker(wire)) return wire;
            return wire.Substring(MarkerLength + 1);
        }

        // True when the server text was not written by this instance.
        public static bool IsForeign(string serverText, string ownText, string ownMarker)
        {
            if (serverText == null) return false;
            // Text identical to what this instance stored is its own.
            if (string.Equals(serverText, ownText ?? "", StringComparison.Ordinal)) return false;
            // Text carrying this instance's marker is also its own even when the packed part
            // differs, for example an earlier publication made while it was hosting.
            if (HasMarker(serverText) && string.Equals(Marker(serverText), ownMarker, StringComparison.Ordinal)) return false;
            return true;
        }
    }

    // Selects the active preset from local and server inputs, publishes it when hosting,
    // presents it, notifies listeners, and schedules bounded retries on failure.
    public sealed class SeasonPresetSession
    {
        /// <summary>
        /// Once this many attempts are used, Schedule clears RetryPending and the last result stays
        /// until a change resets the counter.
        /// </summary>
        public const int RetryCap = 5;
        public const string PresentationKey = "season preset presentation";

        private readonly ISeasonPresetShell shell;
        /// <summary>
        /// Stamped into every publication so that Select can recognise this instance's own text.
        /// </summary>
        private readonly string marker;
        private SeasonPreset server;
        /// <summary>
        /// The last server packed text passed to MustParse. It is null after a session reset, so
        /// the next delivery is compared against nothing.
        /// </summary>
        private string consumed;
        private int attempts;
        private int wait;
        private readonly List<Action> subscribers = new List<Action>();

        public SeasonPresetSession(ISeasonPresetShell shell, string marker)
        {
            this.shell = shell;
            // A null marker is replaced with a fresh one so that publications still carry a valid
            // marker.
            this.marker = marker ?? SeasonPresetWire.NewMarker();
            ActivePacked = "";
        }

        public string Marker { get { return marker; } }
        public bool Received { get; private set; }
        public SeasonPreset Active { get; private set; }
        public string ActivePacked { get; private set; }
        public bool RetryPending { get; private set; }
        public int RetryAttempts { get { return attempts; } }
        public bool WasClient { get; private set; }
        public bool HadData { get; private set; }

        public void Subscribe(Action handler)
        {
            // Null handlers are ignored. The same handler may be added twice and then fires twice.
            if (handler != null) subscribers.Add(handler);
        }

        public void Unsubscribe(Action handler)
        {
            // List.Remove drops only the first matching entry.
            subscribers.Remove(handler);
        }

        public void Clear()
        {
            // Unlike ResetSession, this also drops listeners and the active preset and stops any
            // retry.
            subscribers.Clear();
            ResetSession();
            Active = null;
            ActivePacked = "";
            WasClient = false;
            HadData = false;
            RetryPending = false;
            attempts = 0;
            wait = 0;
        }

        public void ResetSession()
        {
            // Only the delivery state is forgotten; Active stays until the next Refresh reselects.
            Received = false;
            server = null;
            consumed = null;
        }

        public bool NeedsRefresh(bool isClient, bool hasData)
        {
            return SeasonPresetRules.NeedsRefresh(WasClient, isClient, HadData, hasData);
        }

        public bool RetryDue()
        {
            if (!RetryPending) return false;
            // When wait is already zero, this returns true at once.
            if (wait > 0) wait--;
            return wait == 0;
        }

        public void Failed(string message)
        {
            shell.Warn(PresentationKey, message);
            Schedule();
        }

        public void Refresh(SeasonPresetInputs input)
        {
            SeasonPreset next;
            string packed;
            // Selection runs before publishing, so a host publishes the preset it has just chosen.
            Select(input, out next, out packed);
            WasClient = input.IsClient;
            HadData = input.ServerHasData;
            bool ok = true;
            if (!input.IsClient)
            {
                string wire = SeasonPresetWire.Make(marker, packed);
                if (!string.Equals(input.OwnText, wire, StringComparison.Ordinal))
                {
                    // A failed publish still lets the preset be presented locally, but the call
                    // then ends in a retry.
                    try { shell.Publish(wire); }
                    catch (Exception e)
                    {
                        ok = false;
                        shell.Warn(PresentationKey, "season presets: could not publish the preset (" + e.GetType().Name + ": " + e.Message + ")");
                    }
                }
            }
            bool samePacked = string.Equals(packed, ActivePacked, StringComparison.Ordinal);
            // Equal packed text means the same preset, so the existing object is kept. For
            // example, reloading an unchanged file gives a new object with the same packed text,
            // Active keeps its reference, and changed is false.
            if (next != null && Active != null && samePacked) next = Active;
            bool changed = !ReferenceEquals(next, Active) || !samePacked;
            Active = next;
            ActivePacked = packed;
            if (changed)
            {
                // A new selection restarts the retry budget.
                attempts = 0;
                RetryPending = false;
            }
            // A clock failure is only warned and does not clear ok, so it never schedules a retry.
            try { shell.Clock(); }
            catch (Exception e)
            {
                shell.Warn("season preset clock", "season presets: the season clock failed (" + e.GetType().Name + ": " + e.Message + "); the preset stays in effect");
            }
            // Presentation always runs, but listeners are notified only on a change or while a
            // retry is pending, so a retried refresh repeats the notification.
            if (!Present(changed || RetryPending)) ok = false;
            if (ok)
            {
                RetryPending = false;
                attempts = 0;
                return;
            }
            Schedule();
        }

        private void Select(SeasonPresetInputs input, out SeasonPreset next, out string packed)
        {
            if (!input.IsClient)
            {
                // A host forgets any earlier server delivery, so a later switch to client starts
                // from "awaiting server".
                ResetSession();
                next = input.Local;
                packed = next != null ? (input.LocalPacked ?? "") : "";
                return;
            }
            if (!input.ServerHasData)
            {
                ResetSession();
                next = null;
                packed = "";
                return;
            }
            // This instance's own text is not treated as a delivery, and Received and the earlier
            // server result are kept as they were.
            if (SeasonPresetWire.IsForeign(input.ServerText, input.OwnText, marker))
            {
                Received = true;
                string text = SeasonPresetWire.Packed(input.ServerText);
                // Parsing happens only when MustParse accepts the previously consumed text paired
                // with the new text; otherwise the cached server result stands.
                if (SeasonPresetRules.MustParse(consumed, text))
                {
                    consumed = text;
                    server = null;
                    // Empty packed text, as published by a host with no file loaded, leaves server
                    // null, so the client shows Built-in with Received true.
                    if (text.Length != 0)
                    {
                        SeasonPreset unpacked;
                        string error;
                        if (SeasonPresetRules.TryUnpack(text, out unpacked, out error))
                            server = unpacked;
                        else
                            shell.Warn("season preset sync", "the server's season preset is not valid (" + error + "); using the Built-in preset");
                    }
                }
            }
            next = Received ? server : null;
            // packed is the consumed text only when a preset is active, so a Built-in result
            // compares as "".
            packed = next == null ? "" : consumed;
        }

        private bool Present(bool notify)
        {
            bool ok = true;
            try { shell.Present(Active); }
            catch (Exception e)
            {
                ok = false;
                shell.Warn(PresentationKey, "season presets: could not show the preset (" + e.GetType().Name + ": " + e.Message + "); retrying");
            }
            if (!notify) return ok;
            // Iterating a snapshot lets handlers subscribe or unsubscribe while being called, and
            // each failure is caught so the remaining handlers still run.
            foreach (Action handler in subscribers.ToArray())
            {
                try { handler(); }
                catch (Exception e)
                {
                    ok = false;
                    shell.Warn(PresentationKey, "season presets: a preset listener failed (" + e.GetType().Name + ": " + e.Message + "); retrying");
                }
            }
            return ok;
        }

        private void Schedule()
        {
            if (attempts >= RetryCap)
            {
                RetryPending = false;
                return;
            }
            attempts++;
            // RetryDue counts wait down. For example, the third failure sets attempts to 3 and
            // wait to 8, so the retry runs on the eighth following tick.
            wait = 1 << attempts;
            RetryPending = true;
        }
    }

    // Built-in per-season multipliers as pure helpers.
    public static class SeasonProfileRules
    {
        // The season night ratio setting's default: empty, so the built-in night lengths below stand.
        public const string DefaultNightText = "";

        // Default per-season production multiplier (winter 0.5, summer 1.25, otherwise 1).
        public static float Production(Season s)
        {
            switch (s)
            {
                case Season.Winter: return 0.5f;
                case Season.Summer: return 1.25f;
                case Season.Fall: return 1.0f;
                default: return 1.0f;
            }
        }

        // Honey production multipliers: summer 1.5, spring 1.25, fall 0.75, winter 0.25.
        public static float Honey(Season s)
        {
            switch (s)
            {
                // Spring is listed explicitly, so the default branch covers winter.
                case Season.Fall: return 0.75f;
                case Season.Summer: return 1.5f;
                case Season.Spring: return 1.25f;
                default: return 0.25f;
            }
        }

        // Fuel need multiplier: winter 1.5, fall 1.1, summer 0.9, otherwise 1.
        public static float Fuel(Season s)
        {
            switch (s)
            {
                case Season.Winter: return 1.5f;
                case Season.Fall: return 1.1f;
                case Season.Summer: return 0.9f;
                default: return 1.0f;
            }
        }

        // Night length multiplier alone (winter 1.4, fall 1.1, spring 1.0, summer 0.75).
        public static float NightLength(Season s)
        {
            switch (s)
            {
                case Season.Winter: return 1.4f;
                case Season.Fall: return 1.1f;
                case Season.Summer: return 0.75f;
                default: return 1.0f;
            }
        }

        // Seasonal raid chance scale (winter 3/8, fall 5/8, otherwise 1/2).
        public static float Raids(Season s)
        {
            switch (s)
            {
                // Winter gives 0.375 and fall gives 0.625.
                case Season.Winter: return 3f / 8f;
                case Season.Fall: return 5f / 8f;
                default: return 0.5f;
            }
        }

        // 0.7 * night / (1 - 0.3 * night); 1 when the night multiplier is 1.
        public static float NightRatio(Season s)
        {
            // Example: winter night length 1.4 gives a = 0.42 and 0.98 / 0.58 ≈ 1.69, and summer
            // 0.75 gives 0.525 / 0.775 ≈ 0.68. The denominator stays positive while the night
            // length is below 1/0.3, which holds for every built-in value.
            float a = 0.3f * NightLength(s);
            return 0.7f * NightLength(s) / (1f - a);
        }

        // The per-season override if present, else the built-in value; 1 when disabled.
        public static float Resolve(bool enabled, Dictionary<Season, float> overrides, Season s, float builtIn)
        {
            // When disabled, this returns the neutral 1 even if an override exists.
            if (!enabled) return 1f;
            float v;
            // A null dictionary or a missing season falls back to builtIn. For example, overrides
            // {Winter: 0.8} with s = Summer return builtIn.
            if (overrides != null && overrides.TryGetValue(s, out v)) return v;
            return builtIn;
        }
    }

    // Season-aware raid pacing: on the server, each random event update runs with a scaled
    // interval and chance, and events named as removed in the seasonal raid list are disabled
    // for that update only.
    public static class SeasonRaids
    {
        private static HarmonyLib.Harmony harmony;
        /// <summary>
        /// True only between a prefix that changed values and its finalizer; After does nothing
        /// while it is false.
        /// </summary>
        private static bool held;
        /// <summary>
        /// The original m_eventIntervalMin saved by Before, restored by After.
        /// </summary>
        private static float interval;
        /// <summary>
        /// The original m_eventChance saved by Before, restored by After.
        /// </summary>
        private static float chance;
        // Events disabled for the current update, re-enabled by the finalizer.
        private static readonly List<RandomEvent> HeldEvents = new List<RandomEvent>();
        /// <summary>
        /// Parallel to HeldEvents, holding the enabled state to put back. Only enabled events are
        /// held, so every entry is true.
        /// </summary>
        private static readonly List<bool> HeldEnabled = new List<bool>();

        public static void Init()
        {
            RaidDuration.Init();
            TrollRaids.Init();
            harmony = new HarmonyLib.Harmony("miteren.cyribex.world.seasonraids");
            // Patches only the methods declared in the nested Patches class.
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "world seasonal raids");
            // Teardown re-enables any events still held and empties both lists.
            Ledger.Add("world seasonal raids state", delegate
            {
                held = false;
                for (int i = 0; i < HeldEvents.Count && i < HeldEnabled.Count; i++)
                    if (HeldEvents[i] != null) HeldEvents[i].m_enabled = HeldEnabled[i];
                HeldEvents.Clear();
                HeldEnabled.Clear();
            });
        }

        // Case-insensitive name comparison, null names never match.
        internal static bool Held(SeasonListRules.Entry entry, string name)
        {
            // Only entries flagged Removed hold an event back.
            return name != null && entry.Removed && string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase);
        }

        // Prefix/finalizer pair around RandEventSystem.UpdateRandomEvent.
        private static class Patches
        {
            [HarmonyPatch(typeof(RandEventSystem), "UpdateRandomEvent")]
            [HarmonyPrefix]
            private static void Before(RandEventSystem __instance)
            {
                // Clear every tick so the finalizer never restores anything when nothing is held.
                held = false;
                HeldEvents.Clear();
                HeldEnabled.Clear();
                // Clients leave the update untouched; when there is no ZNet instance, the code
                // counts as server.
                if (ZNet.instance != null && !ZNet.instance.IsServer())
                    return;
                List<SeasonListRules.Entry> raids = SeasonModifiers.RaidEvents();
                float raidChance = SeasonModifiers.RaidChance();
                // With no list and a neutral chance of 1 there is nothing to change, so held stays
                // false and the finalizer skips.
                if (raids == null && raidChance == 1f)
                    return;
                // Set before the fields are modified, marking that After must restore them.
                held = true;
                interval = __instance.m_eventIntervalMin;
                chance = __instance.m_eventChance;
                // Both scaled values come from the originals, which are restored after every
                // update, so the scaling never compounds across ticks.
                __instance.m_eventIntervalMin = RaidRules.IntervalScale(interval, SeasonModifiers.RaidInterval());
                __instance.m_eventChance = RaidRules.ChanceScale(chance, raidChance);
                if (raids == null || __instance.m_events == null)
                    return;
                for (int i = 0; i < __instance.m_events.Count; i++)
                {
                    RandomEvent e = __instance.m_events[i];
                    // Already disabled events are skipped, so After never enables something that
                    // was off. The Contains check keeps an event listed twice from being recorded
                    // twice.
                    if (e == null || !e.m_enabled || HeldEvents.Contains(e))
                        continue;
                    string name = e.m_name;
                    bool suppressed = false;
                    for (int j = 0; j < raids.Count; j++)
                        if (Held(raids[j], name)) { suppressed = true; break; }
                    if (suppressed)
                    {
                        HeldEvents.Add(e);
                        HeldEnabled.Add(true);
                        e.m_enabled = false;
                    }
                }
            }

            [HarmonyPatch(typeof(RandEventSystem), "UpdateRandomEvent")]
            [HarmonyFinalizer]
            private static void After(RandEventSystem __instance)
            {
                // Finalizer runs after every exit path; paired per tick through the held flag.
                if (!held)
                    return;
                // Cleared first so that the same values are not restored twice.
                held = false;
                if (__instance != null)
                {
                    // The originals come back, so the event system's own settings are unchanged
                    // between updates.
                    __instance.m_eventIntervalMin = interval;
                    __instance.m_eventChance = chance;
                }
                for (int i = 0; i < HeldEvents.Count && i < HeldEnabled.Count; i++)
                    if (HeldEvents[i] != null) HeldEvents[i].m_enabled = HeldEnabled[i];
                HeldEvents.Clear();
                HeldEnabled.Clear();
            }
        }
    }
}
