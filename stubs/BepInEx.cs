// Stand-in for BepInEx, the plug-in loader: BaseUnityPlugin, its attributes, ConfigFile with its entries
// (kept in memory, read from and saved to a plain "[Section] key = value" file when a path is given) and
// the Chainloader's list of loaded plug-ins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>
        /// Settable here and placed under the temp folder. In BepInEx, ConfigPath is the loader's
        /// own config folder and has only a private setter.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Path.GetTempPath(), "cyribex-config");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public static string ConfigFolder = "";
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = meta, Instance = this };
            // An empty ConfigFolder gives a null path, so the file lives only in memory. BepInEx
            // instead uses Paths.ConfigPath plus GUID.cfg and does not save on init.
            Config = new ConfigFile(ConfigFolder.Length == 0 ? null : Path.Combine(ConfigFolder, meta.GUID + ".cfg"), true);
            Bootstrap.Chainloader.PluginInfos[meta.GUID] = Info;
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) { return o != null && o.Section == Section && o.Key == Key; }
        public override bool Equals(object o) { return Equals(o as ConfigDefinition); }
        public override int GetHashCode() { return (Section + "\n" + Key).GetHashCode(); }
        public override string ToString() { return Section + "." + Key; }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// This stub drops all its arguments. BepInEx keeps the description, tags and acceptable
        /// values, and the acceptable values clamp what an entry's Value accepts.
        /// </summary>
        public ConfigDescription(string description, object acceptableValues = null, params object[] tags) { }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public abstract object BoxedValue { get; set; }
        public abstract Type SettingType { get; }
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, object defaultValue, ConfigDescription d) { ConfigFile = file; }
        public string GetSerializedValue() { return Convert.ToString(BoxedValue, System.Globalization.CultureInfo.InvariantCulture); }
        public void SetSerializedValue(string text)
        {
            Type t = SettingType;
            BoxedValue = t.IsEnum ? Enum.Parse(t, text) : Convert.ChangeType(text, t, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription d) : base(file, def, defaultValue, d) { _value = defaultValue; }
        public T Value
        {
            get { return _value; }
            set
            {
                if (Equals(_value, value)) { return; }
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
        public override Type SettingType { get { return typeof(T); } }
    }

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        /// <summary>Values read from the file whose keys nothing has bound yet.</summary>
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            if (path != null && File.Exists(path)) { Reload(); }
            else if (saveOnInit) { Save(); }
        }

        public ICollection<ConfigDefinition> Keys { get { return _entries.Keys; } }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }
        public ConfigEntry<T> Bind<T>(ConfigDefinition def, T defaultValue, ConfigDescription description = null)
        {
            if (_entries.TryGetValue(def, out ConfigEntryBase had))
            {
                if (had is ConfigEntry<T> same) { return same; }
                throw new ArgumentException("The setting " + def + " is already bound with type " + had.SettingType.Name);
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, def, defaultValue, description);
            _entries[def] = entry;
            if (OrphanedEntries.TryGetValue(def, out string text))
            {
                OrphanedEntries.Remove(def);
                bool save = SaveOnConfigSet;
                SaveOnConfigSet = false;
                try { entry.SetSerializedValue(text); } catch (Exception) { }
                SaveOnConfigSet = save;
            }
            if (SaveOnConfigSet) { Save(); }
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            return TryGetEntry(new ConfigDefinition(section, key), out entry);
        }
        public bool TryGetEntry<T>(ConfigDefinition def, out ConfigEntry<T> entry)
        {
            entry = _entries.TryGetValue(def, out ConfigEntryBase e) ? e as ConfigEntry<T> : null;
            return entry != null;
        }

        public bool Remove(ConfigDefinition key)
        {
            bool removed = _entries.Remove(key) | OrphanedEntries.Remove(key);
            if (removed && SaveOnConfigSet) { Save(); }
            return removed;
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet) { Save(); }
        }

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) { continue; }
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) { continue; }
                ConfigDefinition def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string text = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(def, out ConfigEntryBase e)) { e.SetSerializedValue(text); }
                else { OrphanedEntries[def] = text; }
            }
        }

        /// <summary>
        /// Writes bare key = value lines only; BepInEx also writes each setting's description and
        /// default as # comments. A null path here skips saving.
        /// </summary>
        public void Save()
        {
            if (ConfigFilePath == null) { return; }
            var all = _entries.Select(e => (e.Key, Text: e.Value.GetSerializedValue())).Concat(OrphanedEntries.Select(o => (o.Key, Text: o.Value)));
            var lines = new List<string>();
            foreach (var section in all.GroupBy(e => e.Key.Section).OrderBy(g => g.Key))
            {
                lines.Add("[" + section.Key + "]");
                lines.AddRange(section.Select(e => e.Key.Key + " = " + e.Text));
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
