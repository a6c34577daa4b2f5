/*
 * CyriBex.Core: the framework that the CyriBex modules share. ModuleLife runs a module's Init and
 * undoes it through the Ledger; Settings keeps each module's settings page in the BepInEx config file
 * that the plug-in hands in; MwLog, Lang, the HUD dock and the weather display hooks are shared here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace CyriBex.Core
{
    [BepInPlugin("miteren.cyribex.core", "Cyribex: Core", "1.0.0")]
    public class CorePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Start runs the lambda with Ledger.Current set to "core", so everything the lambda adds
        /// to the Ledger is filed under "core" and undone by the End call in OnDestroy.
        /// </summary>
        private void Awake()
        {
            ModuleLife.Start("core", delegate
            {
                // Page files its removal under Ledger.Current, which is "core" here, so the page
                // leaves the list of pages when the module ends.
                SettingsPage page = Settings.Page(Config, "core", "Core");
                // The result is not kept; HudParts.MinimapText reaches this setting later through
                // its id "core.hud_text".
                page.Toggle("hud_text", "HUD text lines", true);
                // ServerReport.Init records its unpatch step after the page's entry, so End undoes
                // the patches first and removes the page after.
                ServerReport.Init();
            });
        }
        /// <summary>
        /// End does nothing unless Start registered "core"; otherwise it runs core's ledger newest
        /// first.
        /// </summary>
        private void OnDestroy() { ModuleLife.End("core"); }
    }

    public static class MwLog
    {
        /// <summary>
        /// Write appends each line here in order and never trims the list.
        /// </summary>
        public static readonly List<string> Lines = new List<string>();
        /// <summary>
        /// Raised after the line is stored, so a handler that reads Lines already sees it.
        /// </summary>
        public static event Action<string> Logged;
        /// <summary>
        /// WarnOnce and ErrorOnce share this one set, so a key already used by WarnOnce also
        /// silences a later ErrorOnce with the same key.
        /// </summary>
        static readonly HashSet<string> Once = new HashSet<string>();
        static void Write(string level, string message)
        {
            // For example, Warn("x") yields "[Warning] x".
            string line = "[" + level + "] " + message;
            Lines.Add(line);
            Logged?.Invoke(line);
        }
        public static void Debug(string message) { Write("Debug", message); }
        public static void Info(string message) { Write("Info", message); }
        public static void Warn(string message) { Write("Warning", message); }
        public static void Error(string message) { Write("Error", message); }
        /// <summary>
        /// HashSet.Add is false for a key seen before, so each key is written at most once for the
        /// life of the process.
        /// </summary>
        public static void WarnOnce(string key, string message) { if (Once.Add(key)) { Warn(message); } }
        public static void ErrorOnce(string key, string message) { if (Once.Add(key)) { Error(message); } }
    }

    public static class Lang
    {
        /// <summary>The text of a key: the game's translation where it holds one, else the fallback, with args filled in.</summary>
        public static string T(string key, string fallback, params object[] args)
        {
            // Before the game creates Localization the instance is null, and every key falls back.
            Localization lang = Localization.instance;
            string text = lang != null && lang.m_translations.TryGetValue(key, out string found) ? found : fallback;
            // With no args the text comes back untouched, so braces in it are not parsed; with
            // args, T("core.forecast_in", "{0} in {1}", "Rain", "2m 05s") gives "Rain in 2m 05s".
            return args == null || args.Length == 0 ? text : string.Format(CultureInfo.CurrentCulture, text, args);
        }

        /// <summary>Text derived where no table holds the key: the fallback, or else the key's last part in words.</summary>
        public static string Derived(string key, string fallback)
        {
            // Any non-empty fallback wins and the key is ignored.
            if (!string.IsNullOrEmpty(fallback)) { return fallback; }
            // For example, "world.storm_warning" becomes "storm_warning", then "storm warning"; a
            // null key is treated as empty and yields "".
            string last = (key ?? "").Split('.').Last().Replace('_', ' ').Trim();
            // Only the first character is upper-cased, so "storm warning" becomes "Storm warning".
            return last.Length == 0 ? "" : char.ToUpperInvariant(last[0]) + last.Substring(1);
        }
    }

    /// <summary>Each module's undo list: ModuleLife runs it, newest first, when the module leaves or ends.</summary>
    public static class Ledger
    {
        /// <summary>
        /// Maps a module name to its (label, undo) pairs in the order they were added; Run walks
        /// them backwards.
        /// </summary>
        internal static readonly Dictionary<string, List<KeyValuePair<string, Action>>> Entries = new Dictionary<string, List<KeyValuePair<string, Action>>>();
        /// <summary>
        /// Add files entries under this name; ModuleLife.Start sets it for the length of a module's
        /// Init and then restores the outer value.
        /// </summary>
        internal static string Current = "";

        /// <summary>
        /// The list is created on first use; a repeated name is kept as a separate entry.
        /// </summary>
        public static void Add(string name, Action undo)
        {
            if (!Entries.TryGetValue(Current, out var list)) { Entries[Current] = list = new List<KeyValuePair<string, Action>>(); }
            list.Add(new KeyValuePair<string, Action>(name, undo));
        }

        public static IList<string> Names(string module)
        {
            // Labels come in the order they were added, as a new list; an unknown module gives an
            // empty list.
            return Entries.TryGetValue(module, out var list) ? list.Select(e => e.Key).ToList() : new List<string>();
        }

        internal static void Run(string module)
        {
            if (!Entries.TryGetValue(module, out var list)) { return; }
            // The list is removed before any undo runs, so a second Run for the same module finds
            // nothing and returns.
            Entries.Remove(module);
            // Newest first: core adds "core settings page" and then "core server report", so the
            // patches go before the page does.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                // Each undo runs in its own try, so a failing one is logged as a warning and the
                // ones before it still run.
                try { list[i].Value(); }
                catch (Exception ex) { MwLog.Warn(module + ": undoing " + list[i].Key + " failed: " + ex.GetBaseException().Message); }
            }
        }
    }

    public static class LedgerTrack
    {
        /// <summary>
        /// UnpatchAll with the instance's own id removes every patch made under that id, not only
        /// the patches of one call.
        /// </summary>
        public static void Patch(Harmony harmony, string name) { Ledger.Add(name, delegate { harmony.UnpatchAll(harmony.Id); }); }
        /// <summary>
        /// Unity's Object.Destroy takes effect at the end of the frame, not at once.
        /// </summary>
        public static void Object(UnityEngine.Object target, string name) { Ledger.Add(name, delegate { UnityEngine.Object.Destroy(target); }); }
        public static void Subscription(string name, Action unsubscribe) { Ledger.Add(name, unsubscribe); }
    }

    public static class ModuleLife
    {
        /// <summary>
        /// Holds the modules whose Start has run and whose End has not; ServerReport sends this set
        /// to connecting clients.
        /// </summary>
        internal static readonly HashSet<string> Started = new HashSet<string>();
        public static bool IsStarted(string module) { return Started.Contains(module); }

        /// <summary>Runs the module's Init with its Ledger open; a failing Init is undone and logged.</summary>
        public static void Start(string module, Action init)
        {
            // A second Start for the same module returns without running init, until End removes
            // the name.
            if (!Started.Add(module)) { return; }
            // Saving the outer name lets a Start nested inside another module's Init hand
            // Ledger.Current back to that module.
            string outer = Ledger.Current;
            Ledger.Current = module;
            try { init(); }
            catch (Exception ex)
            {
                // GetBaseException picks the innermost exception, and its full text, stack
                // included, goes to the log.
                MwLog.Error(module + ": start failed: " + ex.GetBaseException());
                Ledger.Current = outer;
                // End undoes whatever init added before it threw and drops the module from
                // Started, so a later Start can try again.
                End(module);
            }
            finally { Ledger.Current = outer; }
        }

        public static void Leaving(string module) { End(module); }

        public static void End(string module)
        {
            // End for a module that is not started does nothing, so a repeated End, or OnDestroy
            // after a failed Start, runs no undo.
            if (!Started.Remove(module)) { return; }
            Ledger.Run(module);
        }
    }

    /// <summary>
    /// SettingsPage stores the chosen policy on each setting; Value's choice between the server's
    /// and the local value does not consult it.
    /// </summary>
    public enum SettingPolicy { Local, Mixed, Synced, Server, ServerSynced, ServerWins, ServerFeature, Advertised, AuthoritySnapshot, ClientOnly, LocalHost, OwnerHost }

    public abstract class Setting
    {
        public string Module { get; internal set; }
        public string Key { get; internal set; }
        /// <summary>
        /// For example, "core" and "hud_text" give "core.hud_text", the form Settings.Find matches.
        /// </summary>
        public string Id { get { return Module + "." + Key; } }
        public string Label { get; internal set; }
        public SettingPolicy Policy { get; internal set; }
        public bool Advanced { get; internal set; }
        public bool Hidden { get; internal set; }
        public string Group { get; internal set; }
        public string ShownOn { get; internal set; }
        public Setting<bool> DependsOn { get; internal set; }
        public event Action Changed;
        /// <summary>
        /// Listeners of this one setting hear of the change first, then every listener of
        /// Settings.AnyChanged.
        /// </summary>
        internal void RaiseChanged() { Changed?.Invoke(); Settings.RaiseAnyChanged(); }
    }

    public sealed class Setting<T> : Setting
    {
        /// <summary>
        /// Bind fills this right after construction; Value, Local and LocalText all read it.
        /// </summary>
        internal ConfigEntry<T> Entry;
        public T Default { get; internal set; }
        /// <summary>The value in effect: the server's where it has sent one, else this machine's own.</summary>
        public T Value { get { return ServerHasValue ? ServerValue : Entry.Value; } set { Entry.Value = value; } }
        /// <summary>This machine's own value, as its config file holds it.</summary>
        public T Local { get { return Entry.Value; } }
        public bool ServerHasValue { get; private set; }
        public T ServerValue { get; private set; }
        /// <summary>
        /// The text is null while no server value is held; invariant culture makes 0.5f read "0.5"
        /// on every locale.
        /// </summary>
        public string ServerText { get { return ServerHasValue ? Convert.ToString(ServerValue, CultureInfo.InvariantCulture) : null; } }
        public string LocalText { get { return Convert.ToString(Entry.Value, CultureInfo.InvariantCulture); } }
        /// <summary>Stores a new local value from its text; false with the reason where the text does not fit the setting.</summary>
        public bool TrySetLocal(string text, out string reason)
        {
            // Convert.ChangeType with invariant culture turns "0.75" into 0.75f for a float
            // setting; "yes" for a bool throws FormatException, which is returned as the reason
            // and leaves Entry unchanged.
            try { Entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException) { reason = e.Message; return false; }
            reason = null;
            return true;
        }
    }

    public sealed class ButtonSetting : Setting
    {
        public string ButtonText { get; internal set; }
        public Action Press { get; internal set; }
    }

    /// <summary>One module's settings: entries in the config file's "Settings" section, with how they are shown.</summary>
    public sealed class SettingsPage
    {
        /// <summary>
        /// Bind writes entries into this file's "Settings" section, and DropRetired matches pages
        /// by this reference.
        /// </summary>
        public ConfigFile Config { get; }
        public string Module { get; }
        public List<Setting> Items { get; } = new List<Setting>();
        /// <summary>
        /// Add stamps the current group and surface on each new setting, so call Group or ShowOn
        /// before adding the settings they cover; they stay in effect until changed.
        /// </summary>
        string _group, _showOn;

        internal SettingsPage(ConfigFile config, string module) { Config = config; Module = module; }

        S Add<S>(S s, string key, string label, SettingPolicy policy, bool advanced) where S : Setting
        {
            s.Module = Module; s.Key = key; s.Label = label; s.Policy = policy; s.Advanced = advanced;
            s.Group = _group; s.ShownOn = _showOn;
            // Adding a key again replaces the earlier item, so a page lists each key once, and the
            // new item goes to the end.
            Items.RemoveAll(i => i.Key == key);
            Items.Add(s);
            return s;
        }

        Setting<T> Bind<T>(string key, string label, T defaultValue, SettingPolicy policy, bool advanced)
        {
            var s = Add(new Setting<T> { Default = defaultValue }, key, label, policy, advanced);
            // Every module binds into the same "Settings" section, so two pages sharing one
            // ConfigFile and one key get the same entry; the default applies only where the file
            // lacks the key.
            s.Entry = Config.Bind("Settings", key, defaultValue, label);
            // Any later change of the entry, through Value's setter or TrySetLocal, raises the
            // setting's Changed and then AnyChanged.
            s.Entry.SettingChanged += delegate { s.RaiseChanged(); };
            return s;
        }

        public Setting<bool> Toggle(string key, string label, bool defaultValue, SettingPolicy policy = SettingPolicy.Local, bool advanced = false)
        {
            return Bind(key, label, defaultValue, policy, advanced);
        }
        public Setting<bool> Toggle(string key, string label, bool defaultValue, bool hostDefault, SettingPolicy policy, bool advanced)
        {
            return Bind(key, label, defaultValue, policy, advanced);
        }
        public Setting<float> Slider(string key, string label, float defaultValue, float min, float max, float step, SettingPolicy policy = SettingPolicy.Local, bool advanced = false)
        {
            Setting<float> s = Bind(key, label, defaultValue, policy, advanced);
            // A value loaded outside the range is clamped and written back: with min 0 and max 1,
            // a stored 1.4 becomes 1, which raises Changed.
            if (s.Value < min || s.Value > max) { s.Value = Math.Max(min, Math.Min(max, s.Value)); }
            return s;
        }
        public Setting<string> Text(string key, string label, string defaultValue, SettingPolicy policy = SettingPolicy.Local, bool advanced = false)
        {
            return Bind(key, label, defaultValue, policy, advanced);
        }
        public Setting<string> Choice(string key, string label, string defaultValue, string[] options, SettingPolicy policy = SettingPolicy.Local, bool advanced = false)
        {
            Setting<string> s = Bind(key, label, defaultValue, policy, advanced);
            // Array.IndexOf matches exactly, so with options {"off", "on"} a stored "On" resets to
            // the default.
            if (Array.IndexOf(options, s.Value) < 0) { s.Value = defaultValue; }
            return s;
        }
        public ButtonSetting Button(string key, string label, string buttonText, Action press, bool advanced = false)
        {
            // A button gets no config entry and is always Local.
            return Add(new ButtonSetting { ButtonText = buttonText, Press = press }, key, label, SettingPolicy.Local, advanced);
        }
        public void Group(string name) { _group = name; }
        public void ShowOn(string surface) { _showOn = surface; }
        public void Hide(Setting s) { s.Hidden = true; }
        public void Depends(Setting s, Setting<bool> on) { s.DependsOn = on; }
        public void LabelZero(Setting s, string label) { }
    }

    public static class Settings
    {
        static readonly List<SettingsPage> Pages = new List<SettingsPage>();
        public static event Action AnyChanged;
        internal static void RaiseAnyChanged() { AnyChanged?.Invoke(); }

        /// <summary>The module's page; it leaves the list of pages when the module ends.</summary>
        public static SettingsPage Page(ConfigFile config, string module, string title)
        {
            // Each call makes a new page, so calling Page twice for one module lists two pages.
            SettingsPage page = new SettingsPage(config, module);
            Pages.Add(page);
            // The removal is filed under Ledger.Current rather than under module, so Page has to
            // be called inside the module's Start, as CorePlugin does.
            Ledger.Add(module + " settings page", delegate { Pages.Remove(page); });
            return page;
        }

        public static IEnumerable<SettingsPage> All { get { return Pages; } }

        /// <summary>The setting with the id "module.key", or null.</summary>
        public static Setting Find(string id)
        {
            // Pages are scanned in creation order and the last match wins, so a later page holding
            // the same id shadows an earlier one; no match gives null.
            return Pages.SelectMany(p => p.Items).LastOrDefault(s => s.Id == id);
        }

        /// <summary>Removes retired keys from the config file's "Settings" section.</summary>
        public static void DropRetired(ConfigFile config, params string[] keys)
        {
            foreach (string key in keys)
            {
                var def = new ConfigDefinition("Settings", key);
                // A key that any page bound to this same ConfigFile still lists is kept.
                if (Pages.Any(p => p.Config == config && p.Items.Any(s => s.Key == key))) { continue; }
                config.Remove(def);
            }
        }
    }

    public static class NetworkSettings
    {
        /// <summary>Drops the copies of synced world settings that an earlier version kept in its own section.</summary>
        public static void DropWorldCopies(ConfigFile config)
        {
            // ToList copies the matching definitions first, because Remove changes the collections
            // being enumerated; both bound and orphaned keys of the section are scanned.
            foreach (var def in config.Keys.Concat(config.OrphanedEntries.Keys).Where(d => d.Section == "Network.world").ToList())
            {
                config.Remove(def);
            }
        }
    }

    public static class SettingsPanel
    {
        public static string OpenTitle { get; private set; }
        public static Setting[] OpenSettings { get; private set; }
        public static void Open(string title, Setting[] settings, string module) { OpenTitle = title; OpenSettings = settings; }
        public static void Close() { OpenTitle = null; OpenSettings = null; }
    }

    public enum PanelSurface { WorldPanel, HudPanel }

    public static class PanelOwners
    {
        /// <summary>
        /// For each surface, the last module that CanUse granted it to.
        /// </summary>
        static readonly Dictionary<PanelSurface, string> Owners = new Dictionary<PanelSurface, string>();
        /// <summary>A module may use a surface that no other module has claimed.</summary>
        public static bool CanUse(PanelSurface surface)
        {
            // The asking module is Ledger.Current, so CanUse answers for the module whose Start is
            // running.
            string module = Ledger.Current;
            // The answer is no only while another owner is still started; otherwise a yes also
            // records the claim. If A claims HudPanel and ends, B's CanUse succeeds and takes the
            // surface over.
            if (Owners.TryGetValue(surface, out string owner) && owner != module && ModuleLife.IsStarted(owner)) { return false; }
            Owners[surface] = module;
            return true;
        }
    }

    public enum ModulePresence { Absent, Active, Server }

    public static class ModuleSetParity
    {
        public enum ServerPresence { Unknown, Offline, WithCyriBex, WithoutCyriBex }
        /// <summary>
        /// Keyed "module/name" and sent to clients as comma-joined "module/name=version" pairs.
        /// </summary>
        internal static readonly Dictionary<string, string> Protocols = new Dictionary<string, string>();
        static readonly Dictionary<string, ModulePresence> ServerModules = new Dictionary<string, ModulePresence>();
        public static ServerPresence Presence { get; private set; } = ServerPresence.Offline;
        /// <summary>
        /// Raised on every report and every protocol change, so a reader can compare it with a
        /// number it remembered to see whether anything changed.
        /// </summary>
        public static int ModuleRevision { get; private set; }
        public static bool ServerLacksCyriBex { get { return Presence == ServerPresence.WithoutCyriBex; } }

        /// <summary>What the server of this session holds of a module: Server where this machine's own world runs it, else what the server reported (Active where it runs it).</summary>
        public static ModulePresence ServerModule(string module)
        {
            if (ServerModules.TryGetValue(module, out ModulePresence p)) { return p; }
            // With no report while Offline, this machine's own world counts as the server: a
            // started module is Server, and one not started is Absent.
            return Presence == ServerPresence.Offline && ModuleLife.IsStarted(module) ? ModulePresence.Server : ModulePresence.Absent;
        }

        /// <summary>Records what the server reported of itself and its modules.</summary>
        public static void ServerReported(ServerPresence presence, IDictionary<string, ModulePresence> modules)
        {
            Presence = presence;
            // Each report replaces the last one wholesale; Set passes an empty map, so Offline,
            // Unknown and WithoutCyriBex clear every module.
            ServerModules.Clear();
            foreach (var kv in modules) { ServerModules[kv.Key] = kv.Value; }
            ModuleRevision++;
        }

        /// <summary>
        /// Registering the same module and name again overwrites the version.
        /// </summary>
        public static void RegisterProtocol(string module, string name, string version) { Protocols[module + "/" + name] = version; ModuleRevision++; }
        public static void UnregisterProtocol(string module, string name) { Protocols.Remove(module + "/" + name); ModuleRevision++; }
    }

    /// <summary>
    /// The exchange behind ModuleSetParity: a server tells each client that connects which modules it has started and
    /// the protocols registered with RegisterProtocol; the client records it as WithCyriBex, each module Active. A server
    /// that sent no report by the time the connection completes (its PeerInfo) counts as WithoutCyriBex; leaving the
    /// server, or being the server, is Offline.
    /// </summary>
    static class ServerReport
    {
        /// <summary>
        /// The server invokes and the client registers under this same name.
        /// </summary>
        const string Rpc = "CyriBex_Modules";
        static readonly Dictionary<string, ModulePresence> None = new Dictionary<string, ModulePresence>();

        internal static void Init()
        {
            // A Harmony id of its own lets the ledger's UnpatchAll remove only these patches.
            var harmony = new Harmony("miteren.cyribex.core.serverreport");
            // Tracking happens before PatchAll, so if patching throws, Start's failure path still
            // unpatches whatever was applied.
            LedgerTrack.Patch(harmony, "core server report");
            harmony.PatchAll(typeof(ServerReport));
        }

        static void Set(ModuleSetParity.ServerPresence presence) { ModuleSetParity.ServerReported(presence, None); }

        [HarmonyPatch(typeof(ZNet), "OnNewConnection"), HarmonyPostfix]
        static void Connected(ZNet __instance, ZNetPeer peer)
        {
            // A server sends each new connection the report at once: the started modules
            // comma-joined, such as "core,world", then the protocol pairs.
            if (__instance.IsServer())
            {
                peer.m_rpc.Invoke(Rpc, string.Join(",", ModuleLife.Started),
                    string.Join(",", ModuleSetParity.Protocols.Select(p => p.Key + "=" + p.Value)));
                return;
            }
            // On a client only the connection to the server matters.
            if (!peer.m_server) { return; }
            // Presence stays Unknown until either the report arrives or PeerInfo completes without
            // one.
            Set(ModuleSetParity.ServerPresence.Unknown);
            peer.m_rpc.Register(Rpc, delegate (ZRpc rpc, ZPackage pkg)
            {
                // The handler reads the first string only; "core,world" becomes core and world
                // both Active, and an empty list gives no modules.
                ModuleSetParity.ServerReported(ModuleSetParity.ServerPresence.WithCyriBex,
                    pkg.ReadString().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToDictionary(m => m, m => ModulePresence.Active));
            });
        }

        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo"), HarmonyPostfix]
        static void Completed(ZNet __instance, ZRpc rpc)
        {
            ZNetPeer server = __instance.GetServerPeer();
            // Only a server connection still Unknown becomes WithoutCyriBex; a report that arrived
            // earlier stands.
            if (server != null && server.m_rpc == rpc && ModuleSetParity.Presence == ModuleSetParity.ServerPresence.Unknown)
            {
                Set(ModuleSetParity.ServerPresence.WithoutCyriBex);
            }
        }

        [HarmonyPatch(typeof(ZNet), "Disconnect"), HarmonyPostfix]
        static void Left(ZNet __instance, ZNetPeer peer) { if (!__instance.IsServer() && peer.m_server) { Set(ModuleSetParity.ServerPresence.Offline); } }

        [HarmonyPatch(typeof(ZNet), "Awake"), HarmonyPostfix]
        static void Entered() { Set(ModuleSetParity.ServerPresence.Offline); }

        [HarmonyPatch(typeof(ZNet), "OnDestroy"), HarmonyPostfix]
        static void Closed() { Set(ModuleSetParity.ServerPresence.Offline); }
    }

    public static class HudShell
    {
        static bool _enabled = true;
        public static event Action EnabledChanged;
        /// <summary>
        /// EnabledChanged fires only when the value actually changes.
        /// </summary>
        public static bool Enabled { get { return _enabled; } set { if (_enabled == value) { return; } _enabled = value; EnabledChanged?.Invoke(); } }
    }

    /// <summary>Lines of text that modules place on the shared HUD: each id holds an order, a provider read at each draw, and the line it follows.</summary>
    public static class HudDock
    {
        sealed class Line { public int Order; public Func<string> Read; public string After; }
        static readonly Dictionary<string, Line> Lines = new Dictionary<string, Line>();
        /// <summary>
        /// Setting an id that is already held replaces its line.
        /// </summary>
        public static void SetLine(string id, int order, Func<string> read, string after) { Lines[id] = new Line { Order = order, Read = read, After = after }; }
        public static void ClearLine(string id) { Lines.Remove(id); }
        /// <summary>
        /// The provider is called on each Text call; an unknown id gives null.
        /// </summary>
        public static string Text(string id) { return Lines.TryGetValue(id, out Line l) ? l.Read() : null; }
    }

    public struct WeatherDisplayData
    {
        public string Id, Name, Environment, WarnId, WarnName, NextName;
        public int Severity;
        public bool HasWarning, HasForecast, HasEnvironmentSeconds;
        public float WarningSeconds;
        public double NextSeconds, EnvironmentSeconds;
    }

    /// <summary>The hooks through which a weather module tells the shared HUD and map what the weather is.</summary>
    public static class WeatherDisplay
    {
        public static Func<WeatherDisplayData> Provider;
        public static Func<string, string> EnvironmentName;
        public static Func<int, string> Season;
        public static event Action Changed;
        public static void NotifyChanged() { Changed?.Invoke(); }
        /// <summary>
        /// With no provider it returns the default struct: null strings, zeros and false flags.
        /// </summary>
        public static WeatherDisplayData Read() { return Provider == null ? default(WeatherDisplayData) : Provider(); }

        public static string ForecastLine(string next, double seconds)
        {
            // An empty next name yields "", so no forecast line is drawn.
            if (string.IsNullOrEmpty(next)) { return ""; }
            return Lang.T("core.forecast_in", "{0} in {1}", next, Duration(seconds));
        }

        public static string Duration(double seconds)
        {
            // Seconds are rounded up and floored at zero: 125.2 gives 126, which reads "2m 06s";
            // 59.1 gives "1m 00s"; -3 gives "0s".
            int s = Math.Max(0, (int)Math.Ceiling(seconds));
            return s >= 60 ? (s / 60) + "m " + (s % 60).ToString("00") + "s" : s + "s";
        }

        public static string FormatClock(float dayFraction, bool clock24)
        {
            // Only the fractional part counts: 1.25 and -0.75 both become 0.25, which is 360
            // minutes, "06:00".
            double f = dayFraction - Math.Floor(dayFraction);
            // The cast truncates, so a fraction just short of a minute still shows the previous
            // minute.
            int minutes = (int)(f * 24 * 60);
            int h = minutes / 60, m = minutes % 60;
            if (clock24) { return h.ToString("00") + ":" + m.ToString("00"); }
            // Hour 0 gives (11 % 12) + 1 = 12, "12:00 AM"; hour 12 gives "12 PM"; hour 13 gives
            // (24 % 12) + 1 = 1, "1:xx PM".
            return ((h + 11) % 12 + 1) + ":" + m.ToString("00") + (h < 12 ? " AM" : " PM");
        }
    }
}
