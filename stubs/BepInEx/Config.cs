// Stand-in for the BepInEx loader: a plug-in's settings and their .cfg file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public partial record ConfigDefinition(string Section, string Key);

    public partial class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract partial class AcceptableValueBase
    {
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public partial class AcceptableValueList<T> : AcceptableValueBase
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
        public override bool IsValid(object value) => value is T t && AcceptableValues.Contains(t);
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public partial struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        /// <summary>
        /// This stub keeps only a main key: BepInEx shortcuts also hold modifier keys, which its
        /// IsDown requires to be held and its Parse reads from text like "F1 + LeftShift".
        /// </summary>
        public KeyCode MainKey { get; }
        public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey);
        public override string ToString() => MainKey == KeyCode.None ? "" : MainKey.ToString();
        public static KeyboardShortcut Parse(string text) =>
            Enum.TryParse(text, true, out KeyCode k) ? new KeyboardShortcut(k) : Empty;
    }

    public abstract partial class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        // Values are written as plain text: invariant numbers, lower-case booleans, enum names, and
        // strings with backslash escapes so that one stays on one line.
        public string GetSerializedValue() => Write(BoxedValue);

        public void SetSerializedValue(string text)
        {
            // A value that fails to parse is dropped silently in this stub; BepInEx also logs a
            // warning naming the setting and the text.
            try { BoxedValue = Read(text, SettingType); }
            catch (Exception) { }   // a value that won't read leaves the setting as it was
        }

        internal static string Write(object v) => v switch
        {
            null => "",
            bool b => b ? "true" : "false",
            string s => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t"),
            IFormattable f when !(v is Enum) => f.ToString(null, CultureInfo.InvariantCulture),
            _ => v.ToString(),
        };

        internal static object Read(string text, Type type)
        {
            if (type == typeof(string))
            {
                var b = new StringBuilder();
                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i];
                    if (c == '\\' && i + 1 < text.Length)
                    {
                        c = text[++i];
                        c = c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c;
                    }
                    b.Append(c);
                }
                return b.ToString();
            }
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        T m_value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            m_value = defaultValue;
        }

        // A value the setting doesn't accept becomes the default. Only a change fires
        // SettingChanged and saves the file.
        public T Value
        {
            get => m_value;
            set
            {
                // A value outside the acceptable values becomes the default in this stub; BepInEx
                // instead passes it through the acceptable values' Clamp, which this stub's
                // AcceptableValueBase does not have.
                if (Description.AcceptableValues != null && !Description.AcceptableValues.IsValid(value))
                    value = (T)DefaultValue;
                if (EqualityComparer<T>.Default.Equals(value, m_value)) return;
                m_value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSet();
            }
        }

        public override object BoxedValue
        {
            get => m_value;
            set => Value = (T)value;
        }
    }

    public partial class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values in the file whose settings nobody has bound (yet): kept, and written back.
        readonly Dictionary<ConfigDefinition, string> m_orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin m_owner;
        bool m_loading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        // The file is read if it is there; it is first written when a setting is bound.
        public ConfigFile(string configPath, BepInPlugin owner = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            m_owner = owner;
            if (File.Exists(ConfigFilePath)) Reload();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            var def = new ConfigDefinition(section, key);
            if (m_entries.TryGetValue(def, out var had)) return (ConfigEntry<T>)had;
            var e = new ConfigEntry<T>(this, def, defaultValue, description);
            m_entries[def] = e;
            if (m_orphans.Remove(def, out string text))
            {
                m_loading = true;
                try { e.SetSerializedValue(text); } finally { m_loading = false; }
            }
            OnSet();
            return e;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = m_entries.TryGetValue(new ConfigDefinition(section, key), out var e) ? e as ConfigEntry<T> : null;
            return entry != null;
        }

        // Reads the file again: bound settings take its values (firing SettingChanged where one
        // changes), others are kept for a later Bind.
        public void Reload()
        {
            m_orphans.Clear();
            string section = "";
            m_loading = true;
            try
            {
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#') continue;
                    if (line[0] == '[' && line[^1] == ']') { section = line[1..^1].Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    var def = new ConfigDefinition(section, line[..eq].Trim());
                    string value = line[(eq + 1)..].Trim();
                    if (m_entries.TryGetValue(def, out var e)) e.SetSerializedValue(value);
                    else m_orphans[def] = value;
                }
            }
            finally { m_loading = false; }
        }

        internal void OnSet()
        {
            if (SaveOnConfigSet && !m_loading) Save();
        }

        public void Save()
        {
            var b = new StringBuilder();
            if (m_owner != null)
                b.Append("## Settings of ").Append(m_owner.Name).Append(' ').Append(m_owner.Version)
                 .Append(" (").Append(m_owner.GUID).Append(")\n");
            var sections = m_entries.Keys.Concat(m_orphans.Keys).Select(d => d.Section).Distinct()
                .OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                b.Append("\n[").Append(section).Append("]\n");
                foreach (var e in m_entries.Values.Where(e => e.Definition.Section == section))
                {
                    b.Append('\n');
                    foreach (string d in e.Description.Description.Split('\n'))
                        if (d.Trim().Length > 0) b.Append("## ").Append(d.Trim()).Append('\n');
                    b.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    b.Append("# Default value: ").Append(ConfigEntryBase.Write(e.DefaultValue)).Append('\n');
                    if (e.Description.AcceptableValues != null)
                        b.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    else if (e.SettingType.IsEnum)
                        b.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(e.SettingType))).Append('\n');
                    b.Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append('\n');
                }
                foreach (var o in m_orphans.Where(o => o.Key.Section == section))
                    b.Append('\n').Append(o.Key.Key).Append(" = ").Append(o.Value).Append('\n');
            }
            lock (m_entries)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, b.ToString());
            }
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => m_entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
