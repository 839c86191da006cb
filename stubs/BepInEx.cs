// Stand-in for BepInEx 5, the plug-in loader inside the game: the plug-in base class, its
// attributes, logging, the plug-in list and a ConfigFile that really reads and writes its .cfg
// file. Stubs.Loader is its control surface: it loads a plug-in as BepInEx's chainloader does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; } public string Name { get; } public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute { public string ProcessName { get; } public BepInProcess(string ProcessName) => this.ProcessName = ProcessName; }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInIncompatibility : Attribute { public string IncompatibilityGUID { get; } public BepInIncompatibility(string IncompatibilityGUID) => this.IncompatibilityGUID = IncompatibilityGUID; }
    public static class Paths { public static string ConfigPath { get; internal set; } = Path.Combine("BepInEx", "config"); }
    public sealed class PluginInfo { public BepInPlugin Metadata { get; internal set; } public BaseUnityPlugin Instance { get; internal set; } }
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        protected BaseUnityPlugin()
        {
            // A plug-in type without the BepInPlugin attribute ends here in a
            // NullReferenceException, where BepInEx 5 throws an InvalidOperationException naming
            // the type.
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Chainloader.PluginInfos[metadata.GUID];
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }
    }
}
namespace BepInEx.Bootstrap
{
    public static class Chainloader { public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>(); }
}
namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        /// <summary>Every line logged by any source, in order.</summary>
        internal static readonly List<string> Lines = new List<string>();
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        /// <summary>
        /// Lines go only to Lines and the console; BepInEx 5 instead raises the source's log event,
        /// which its registered listeners write out.
        /// </summary>
        void Log(string level, object data) { var line = $"[{level,-7}:{SourceName}] {data}"; Lines.Add(line); Console.WriteLine(line); }
        public void LogInfo(object data) => Log("Info", data);
        public void LogError(object data) => Log("Error", data);
    }
}
namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; } public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
    }
    public abstract class AcceptableValueBase { public abstract object Clamp(object value); }
    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } public T MaxValue { get; }
        /// <summary>
        /// Takes any bounds; BepInEx 5 throws on a null bound or on a minimum that is not below the
        /// maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }
    public sealed class ConfigDescription
    {
        public string Description { get; } public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; } public ConfigDefinition Definition { get; } public ConfigDescription Description { get; }
        public object DefaultValue { get; } public Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        { ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description; }
        internal static string Write(object value) => value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";
        public string GetSerializedValue() => Write(BoxedValue);
        /// <summary>Text that does not convert leaves the value as it was.</summary>
        public void SetSerializedValue(string value)
        {
            // Conversion uses Enum.Parse and Convert.ChangeType rather than BepInEx's registered
            // type converters, and text that fails is dropped silently, where BepInEx 5 logs a
            // warning naming the setting.
            try { BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, value.Trim(), true) : Convert.ChangeType(value.Trim(), SettingType, CultureInfo.InvariantCulture); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { }
        }
    }
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) => value = Clamp(defaultValue);
        T Clamp(T v) => Description?.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);
        public T Value
        {
            get => value;
            set
            {
                var next = Clamp(value);
                if (Equals(this.value, next)) return;
                this.value = next;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.Changed();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }
    public sealed class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        /// <summary>Values read from the file that no entry is bound to yet.</summary>
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            if (saveOnInit) Save();
        }
        public void Reload()
        {
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int split = line.IndexOf('=');
                if (line.StartsWith("#") || split < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                var value = line.Substring(split + 1).Trim();
                if (entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value); else orphans[definition] = value;
            }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries[definition] = entry;
            if (orphans.TryGetValue(definition, out var value)) { entry.SetSerializedValue(value); orphans.Remove(definition); }
            if (SaveOnConfigSet) Save();
            return entry;
        }
        internal void Changed() { if (SaveOnConfigSet) Save(); }
        /// <summary>
        /// Writes no plug-in header and no "# Acceptable value range" line, both of which BepInEx 5
        /// adds to a plug-in's file.
        /// </summary>
        public void Save()
        {
            var lines = new List<string>();
            var all = entries.Select(e => (e.Key, Entry: e.Value, Value: e.Value.GetSerializedValue()))
                .Concat(orphans.Select(o => (o.Key, Entry: (ConfigEntryBase)null, o.Value)));
            foreach (var group in all.GroupBy(e => e.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add("[" + group.Key + "]"); lines.Add("");
                foreach (var (definition, entry, value) in group.OrderBy(e => e.Key.Key, StringComparer.Ordinal))
                {
                    if (entry != null)
                    {
                        if (!string.IsNullOrEmpty(entry.Description?.Description)) lines.Add("## " + entry.Description.Description);
                        lines.Add("# Setting type: " + entry.SettingType.Name);
                        lines.Add("# Default value: " + ConfigEntryBase.Write(entry.DefaultValue));
                    }
                    lines.Add(definition.Key + " = " + value); lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
namespace Stubs
{
    /// <summary>The loader's side: where settings live, loading a plug-in, the log.</summary>
    public static class Loader
    {
        static GameObject manager;
        public static IReadOnlyList<string> Log => ManualLogSource.Lines;
        /// <summary>Settings go to &lt;folder&gt;/config, as under the game's BepInEx folder.</summary>
        public static void Use(string bepInExFolder) => Paths.ConfigPath = Path.Combine(bepInExFolder, "config");
        /// <summary>Lists the plug-in, then adds it to the manager object, which runs its Awake.</summary>
        public static T Load<T>() where T : BaseUnityPlugin
        {
            var metadata = typeof(T).GetCustomAttribute<BepInPlugin>();
            var info = Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
            if (!manager) manager = new GameObject("BepInEx_Manager");
            var plugin = manager.AddComponent<T>();
            info.Instance = plugin;
            return plugin;
        }
        public static void Reset() { Chainloader.PluginInfos.Clear(); ManualLogSource.Lines.Clear(); }
    }
}
