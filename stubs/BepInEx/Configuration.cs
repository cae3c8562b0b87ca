// Stand-in for BepInEx (configuration), written for this project's tests; it is not BepInEx's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            if (string.IsNullOrWhiteSpace(section) || string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Section and key must not be empty");
            Section = section.Trim();
            Key = key.Trim();
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase { }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? ConfigDescription.Empty;
        }

        public string GetSerializedValue() => ValueText.Write(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try { BoxedValue = ValueText.Read(value, SettingType); }
            catch (Exception e) { ConfigFile.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _byDefinition = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file that no entry is bound to yet (kept and saved back).
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;
        private bool _loading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        // What the configuration manager window lists: every bound entry, in the order bound.
        public ICollection<ConfigDefinition> Keys => _entries.Select(e => e.Definition).ToList();
        public ConfigEntryBase this[ConfigDefinition key] => _byDefinition[key];

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (!ValueText.Supports(typeof(T))) throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system");
            if (_byDefinition.TryGetValue(definition, out ConfigEntryBase existing))
                return existing as ConfigEntry<T> ?? throw new ArgumentException("The setting " + definition + " is already bound with type " + existing.SettingType);

            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries.Add(entry);
            _byDefinition[definition] = entry;
            if (_orphans.Remove(definition, out string stored))
            {
                _loading = true;
                try { entry.SetSerializedValue(stored); } finally { _loading = false; }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        // Re-reads the file; every bound value that differs is set (raising SettingChanged) without saving back.
        public void Reload()
        {
            if (!File.Exists(ConfigFilePath)) return;
            var values = new List<KeyValuePair<ConfigDefinition, string>>();
            string section = null;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0 || string.IsNullOrWhiteSpace(section)) continue;
                values.Add(new KeyValuePair<ConfigDefinition, string>(new ConfigDefinition(section, line.Substring(0, eq)), line.Substring(eq + 1).Trim()));
            }
            _loading = true;
            try
            {
                foreach (var pair in values)
                {
                    if (_byDefinition.TryGetValue(pair.Key, out ConfigEntryBase entry)) entry.SetSerializedValue(pair.Value);
                    else _orphans[pair.Key] = pair.Value;
                }
            }
            finally { _loading = false; }
        }

        // Sections in the order they were first bound (unbound values from the file after them).
        public void Save()
        {
            var text = new StringBuilder();
            if (_owner != null)
                text.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version)
                    .Append("\n## Plugin GUID: ").Append(_owner.GUID).Append("\n\n");
            var sections = _entries.Select(e => e.Definition.Section).Concat(_orphans.Keys.Select(d => d.Section)).Distinct();
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append("]\n\n");
                foreach (ConfigEntryBase entry in _entries.Where(e => e.Definition.Section == section))
                {
                    foreach (string line in entry.Description.Description.Split('\n').Where(l => l.Trim().Length > 0))
                        text.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                    text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(ValueText.Write(entry.DefaultValue, entry.SettingType)).Append('\n');
                    if (entry.SettingType.IsEnum)
                        text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(entry.SettingType))).Append('\n');
                    text.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
                }
                foreach (var orphan in _orphans.Where(o => o.Key.Section == section))
                    text.Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet && !_loading) Save();
        }
    }

    // Invariant text forms: true/false, 12, 1.5, enum names, Vector3 as "x, y, z", strings with \ escapes.
    internal static class ValueText
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        internal static bool Supports(Type t) =>
            t == typeof(string) || t == typeof(bool) || t == typeof(int) || t == typeof(float) || t.IsEnum || t == typeof(Vector3);

        internal static string Write(object value, Type t)
        {
            if (t == typeof(bool)) return (bool)value ? "true" : "false";
            if (t == typeof(int)) return ((int)value).ToString(Inv);
            if (t == typeof(float)) return ((float)value).ToString(Inv);
            if (t == typeof(Vector3)) { var v = (Vector3)value; return string.Join(", ", v.x.ToString(Inv), v.y.ToString(Inv), v.z.ToString(Inv)); }
            if (t == typeof(string)) return ((string)value ?? "").Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
            return value.ToString();
        }

        internal static object Read(string text, Type t)
        {
            text = text.Trim();
            if (t == typeof(bool)) return bool.Parse(text);
            if (t == typeof(int)) return int.Parse(text, NumberStyles.Integer, Inv);
            if (t == typeof(float)) return float.Parse(text, NumberStyles.Float, Inv);
            if (t.IsEnum) return Enum.Parse(t, text, true);
            if (t == typeof(Vector3))
            {
                string[] parts = text.Trim('(', ')').Split(',');
                if (parts.Length != 3) throw new FormatException("expected x, y, z");
                return new Vector3(float.Parse(parts[0], NumberStyles.Float, Inv), float.Parse(parts[1], NumberStyles.Float, Inv), float.Parse(parts[2], NumberStyles.Float, Inv));
            }
            return Unescape(text);
        }

        private static string Unescape(string text)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length) { sb.Append(c); continue; }
                char n = text[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            return sb.ToString();
        }
    }
}
