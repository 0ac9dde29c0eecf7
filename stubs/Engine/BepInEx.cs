// Stand-in for BepInEx (plug-in attribute and base class, paths, logging, config files, keyboard shortcuts, chain-loader), for running Fish Warden without the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Imitates the BepInEx parts a plug-in touches. The BaseUnityPlugin constructor reads the
    /// BepInPlugin attribute to name its log source and open GUID.cfg under Paths.ConfigPath.
    /// Chainloader adds each plug-in class as a component. ConfigFile binds, reads and saves
    /// entries as text. Every log line is also kept in ManualLogSource.Lines for the host to read.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// Settable here and starting at the working directory; in BepInEx the loader sets it once
        /// from the game's location.
        /// </summary>
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("Plugin " + GetType().Name + " has no BepInPlugin attribute");
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // As BepInEx loads a plug-in assembly: every [BepInPlugin] class goes on its own GameObject, so its Awake runs.
        public static List<BaseUnityPlugin> LoadPlugins(Assembly asm)
        {
            // No dependency, incompatibility or process checks and no load ordering here, unlike
            // BepInEx's chain-loader; every matching class loads, in the order GetTypes returns
            // them.
            var loaded = new List<BaseUnityPlugin>();
            foreach (var t in asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                var meta = t.GetCustomAttribute<BepInPlugin>();
                var go = new GameObject(meta.GUID);
                UnityEngine.Object.DontDestroyOnLoad(go);
                loaded.Add((BaseUnityPlugin)go.AddComponent(t));
            }
            return loaded;
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        // Every line written by any source, for the host program and tests to read.
        public static readonly List<string> Lines = new List<string>();
        static bool _started;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            // Unlike BepInEx, which passes log events to its registered listeners, this writes
            // each line straight to the console, the Lines list and LogOutput.log; a failed file
            // write is ignored.
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
            try
            {
                Directory.CreateDirectory(Paths.BepInExRootPath);
                var file = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
                if (!_started) { _started = true; File.WriteAllText(file, ""); } // BepInEx starts a fresh log each run
                File.AppendAllText(file, line + Environment.NewLine);
            }
            catch (IOException) { }
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    /// <summary>
    /// Only a description here; BepInEx's ConfigDescription can also carry acceptable values, which
    /// make an entry clamp what it is set to, so entries here never clamp.
    /// </summary>
    public class ConfigDescription
    {
        public ConfigDescription(string description) { Description = description ?? ""; }
        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription desc)
        { ConfigFile = file; Definition = def; SettingType = type; DefaultValue = defaultValue; Description = desc; }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        internal string GetSerializedValue() => TomlTypeConverter.ToText(BoxedValue, SettingType);
        internal void SetSerializedValue(string text) => BoxedValue = TomlTypeConverter.FromText(text, SettingType);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription desc) : base(file, def, typeof(T), defaultValue, desc) { _value = defaultValue; }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => _value;
            set
            {
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged();
            }
        }
        public override object BoxedValue { get => _value; set => Value = (T)value; }
    }

    // Plain "[Section]" / "Key = value" text, with "##" description and "#" type/default comment lines.
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin _owner;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath; _owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public int Count => _entries.Count;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null) => Bind(new ConfigDefinition(section, key), defaultValue, description);
        public ConfigEntry<T> Bind<T>(ConfigDefinition def, T defaultValue, ConfigDescription description = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system");
            if (_entries.TryGetValue(def, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, def, defaultValue, description ?? new ConfigDescription(""));
            _entries[def] = entry;
            if (_orphans.TryGetValue(def, out var text))
            {
                try { entry.SetSerializedValue(text); } catch (Exception) { } // an unreadable saved value leaves the default
                _orphans.Remove(def);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnSettingChanged() { if (SaveOnConfigSet) Save(); }

        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                var value = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(def, out var e)) { try { e.SetSerializedValue(value); } catch (Exception) { } }
                else _orphans[def] = value;
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null) sb.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version).Append('\n').Append("## Plugin GUID: ").Append(_owner.GUID).Append("\n\n");
            var all = _entries.Keys.Concat(_orphans.Keys).GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal);
            foreach (var g in all)
            {
                sb.Append('[').Append(g.Key).Append("]\n\n");
                foreach (var def in g.OrderBy(d => d.Key, StringComparer.Ordinal))
                {
                    if (_entries.TryGetValue(def, out var e))
                    {
                        foreach (var d in (e.Description.Description ?? "").Split('\n')) if (d.Trim().Length > 0) sb.Append("## ").Append(d.Trim()).Append('\n');
                        sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                        sb.Append("# Default value: ").Append(TomlTypeConverter.ToText(e.DefaultValue, e.SettingType)).Append('\n');
                        if (e.SettingType.IsEnum) sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(e.SettingType))).Append('\n');
                        sb.Append(def.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                    }
                    else sb.Append(def.Key).Append(" = ").Append(_orphans[def]).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // Text form of the setting types Fish Warden binds: int, float, bool, string, enums, KeyboardShortcut.
    public static class TomlTypeConverter
    {
        /// <summary>
        /// Fewer types than BepInEx converts, which also covers other integer types, double and
        /// decimal; binding any other type here throws ArgumentException.
        /// </summary>
        public static bool CanConvert(Type t) => t == typeof(int) || t == typeof(float) || t == typeof(bool) || t == typeof(string) || t.IsEnum || t == typeof(KeyboardShortcut);
        public static string ToText(object value, Type t)
        {
            if (value == null) return "";
            if (t == typeof(float)) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            if (t == typeof(int)) return ((int)value).ToString(CultureInfo.InvariantCulture);
            if (t == typeof(bool)) return (bool)value ? "true" : "false";
            if (t == typeof(string)) return ((string)value).Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
            if (t == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            return value.ToString();
        }
        public static object FromText(string text, Type t)
        {
            if (t == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (t == typeof(int)) return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (t == typeof(bool)) return bool.Parse(text);
            if (t == typeof(string)) return Unescape(text);
            if (t == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (t.IsEnum) return Enum.Parse(t, text, true);
            throw new ArgumentException("Unsupported setting type " + t);
        }
        static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c);
            }
            return sb.ToString();
        }
    }

    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        static readonly KeyCode[] ModifierKeys = { KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt };
        readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = (modifiers ?? Array.Empty<KeyCode>()).Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
        }
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Array.Empty<KeyCode>();

        // The main key went down this frame, every modifier is held, and no other modifier is.
        public bool IsDown()
        {
            if (MainKey == KeyCode.None || !Input.GetKeyDown(MainKey)) return false;
            var mods = Modifiers.ToList(); var main = MainKey;
            return mods.All(Input.GetKey) && ModifierKeys.Where(k => k != main && !mods.Contains(k)).All(k => !Input.GetKey(k));
        }

        public string Serialize() => MainKey == KeyCode.None ? "" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers).Select(k => k.ToString()));
        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = (text ?? "").Split(new[] { '+', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", Modifiers.Concat(new[] { MainKey }));
        public bool Equals(KeyboardShortcut o) => MainKey == o.MainKey && Modifiers.OrderBy(k => k).SequenceEqual(o.Modifiers.OrderBy(k => k));
        public override bool Equals(object o) => o is KeyboardShortcut k && Equals(k);
        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (h, k) => h * 31 + (int)k);
    }
}
