// Stand-in for BepInEx 5's configuration (ConfigFile, ConfigEntry, ConfigDefinition, KeyboardShortcut):
// a ConfigFile reads <VaM>/BepInEx/config/<GUID>.cfg, and writes it back when it binds a new entry
// or a value changes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) { return other != null && other.Section == Section && other.Key == Key; }
        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return (Section + "\n" + Key).GetHashCode(); }
        public override string ToString() { return Section + "." + Key; }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description) { Description = description ?? string.Empty; }
        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; SettingType = settingType; DefaultValue = defaultValue; Description = description;
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { _value = defaultValue; }
        public T Value
        {
            get { return _value; }
            set
            {
                // No SettingChanged event exists or is raised in this stub, unlike BepInEx's
                // ConfigEntry; here every change rewrites the whole file at once.
                if (Equals(_value, value)) return;
                _value = value;
                ConfigFile.Save();
            }
        }
        public override object BoxedValue { get { return _value; } set { Value = (T)value; } }
        internal void Load(T value) { _value = value; }
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers ?? new KeyCode[0]; }
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }
        /// <summary>
        /// Other modifier keys held at the same time do not block the shortcut here, whereas
        /// BepInEx's IsDown fails when a modifier outside the shortcut is held.
        /// </summary>
        public bool IsDown()
        {
            if (!Input.GetKeyDown(MainKey)) return false;
            foreach (var m in Modifiers ?? new KeyCode[0]) if (!Input.GetKey(m)) return false;
            return true;
        }
        public override string ToString()
        {
            var parts = new List<string> { MainKey.ToString() };
            foreach (var m in Modifiers ?? new KeyCode[0]) parts.Add(m.ToString());
            return string.Join(" + ", parts.ToArray());
        }
        /// <summary>
        /// An unknown key name throws here; BepInEx's Deserialize catches that and returns an empty
        /// shortcut.
        /// </summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            var keys = str.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s.Trim())).ToArray();
            return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public ICollection<ConfigDefinition> Keys { get { return _entries.Keys.ToList(); } }
        public ConfigEntryBase this[ConfigDefinition key] { get { return _entries[key]; } }
        public bool ContainsKey(ConfigDefinition key) { return _entries.ContainsKey(key); }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }
        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntryBase existing;
            if (_entries.TryGetValue(definition, out existing)) return (ConfigEntry<T>)existing;
            // Any setting type is accepted here; BepInEx's Bind throws for a type its converter
            // cannot handle.
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription ?? new ConfigDescription(string.Empty));
            string raw;
            if (_orphans.TryGetValue(definition, out raw))
            {
                // A stored value that fails to parse is dropped silently here, whereas BepInEx
                // logs a warning before keeping the default.
                try { entry.Load((T)Parse(raw, typeof(T))); } catch (Exception) { }
                _orphans.Remove(definition);
            }
            _entries[definition] = entry;
            Save();
            return entry;
        }

        private void Read()
        {
            string section = string.Empty;
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                _orphans[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            var all = _entries.Keys.Select(d => d).Concat(_orphans.Keys).OrderBy(d => d.Section, StringComparer.Ordinal);
            string section = null;
            foreach (var def in all)
            {
                if (def.Section != section) { section = def.Section; sb.Append("[").Append(section).Append("]\n\n"); }
                ConfigEntryBase entry;
                if (_entries.TryGetValue(def, out entry))
                {
                    foreach (var l in entry.Description.Description.Split('\n')) sb.Append("## ").Append(l).Append('\n');
                    sb.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(Format(entry.DefaultValue)).Append('\n');
                    sb.Append(def.Key).Append(" = ").Append(Format(entry.BoxedValue)).Append("\n\n");
                }
                else sb.Append(def.Key).Append(" = ").Append(_orphans[def]).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        private static string Format(object value)
        {
            if (value == null) return string.Empty;
            if (value is bool b) return b ? "true" : "false";
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        private static object Parse(string value, Type type)
        {
            if (type == typeof(string)) return value;
            if (type == typeof(bool)) return bool.Parse(value);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (type.IsEnum) return Enum.Parse(type, value, true);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
