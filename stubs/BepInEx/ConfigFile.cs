// Stand-in for the BepInEx mod loader (BepInEx): the INI-style config file, its entries, descriptions and value ranges.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// A config file of "[Section]" headers, "Key = Value" lines and "#" comments. Bind reads the
    /// value in the file (or writes the default when the key is missing); Reload re-reads the file
    /// into every bound entry; Save writes bound entries with their descriptions, then any other
    /// keys the file had.
    /// </summary>
    public class ConfigFile
    {
        private readonly object m_lock = new object();
        private readonly BepInPlugin m_owner;
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        private Dictionary<ConfigDefinition, string> m_fileValues = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            m_owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                m_fileValues = Parse(ConfigFilePath);
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            lock (m_lock)
            {
                ConfigEntryBase existing = m_entries.FirstOrDefault(e => e.Definition.Equals(def));
                if (existing != null)
                {
                    return (ConfigEntry<T>)existing;
                }
                var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription ?? ConfigDescription.Empty);
                m_entries.Add(entry);
                if (m_fileValues.TryGetValue(def, out string text))
                {
                    entry.SetSerializedValue(text);
                }
                else
                {
                    // The file is saved here only when the key was missing from it, while BepInEx
                    // saves after every bind as long as its SaveOnConfigSet switch is on; this
                    // stub has no such switch.
                    Save();
                }
                return entry;
            }
        }

        /// <summary>Reads the file again and sets every bound entry found in it.</summary>
        public void Reload()
        {
            lock (m_lock)
            {
                m_fileValues = Parse(ConfigFilePath);
                foreach (ConfigEntryBase entry in m_entries)
                {
                    if (m_fileValues.TryGetValue(entry.Definition, out string text))
                    {
                        entry.SetSerializedValue(text);
                    }
                }
            }
        }

        public void Save()
        {
            lock (m_lock)
            {
                var sb = new StringBuilder();
                if (m_owner != null)
                {
                    sb.Append("## Settings file was created by plugin ").Append(m_owner.Name).Append(" v").Append(m_owner.Version).Append('\n');
                    sb.Append("## Plugin GUID: ").Append(m_owner.GUID).Append('\n');
                }
                var sections = m_entries.Select(e => e.Definition.Section)
                    .Concat(m_fileValues.Keys.Select(d => d.Section))
                    .Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (string section in sections)
                {
                    sb.Append('\n').Append('[').Append(section).Append("]\n");
                    foreach (ConfigEntryBase entry in m_entries.Where(e => e.Definition.Section == section))
                    {
                        sb.Append('\n');
                        entry.WriteDescription(sb);
                        sb.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append('\n');
                    }
                    foreach (var orphan in m_fileValues.Where(p => p.Key.Section == section && !m_entries.Any(e => e.Definition.Equals(p.Key))))
                    {
                        sb.Append('\n').Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).Append('\n');
                    }
                }
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        internal void EntryChanged()
        {
            Save();
        }

        private static Dictionary<ConfigDefinition, string> Parse(string path)
        {
            var values = new Dictionary<ConfigDefinition, string>();
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }
                values[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            return values;
        }
    }

    /// <summary>Section and key of a setting.</summary>
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }

        public string Key { get; }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && other.Section == Section && other.Key == Key;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ConfigDefinition);
        }

        public override int GetHashCode()
        {
            return (Section ?? "").GetHashCode() * 31 + (Key ?? "").GetHashCode();
        }

        public override string ToString()
        {
            return Section + "." + Key;
        }
    }

    public class ConfigDescription
    {
        internal static readonly ConfigDescription Empty = new ConfigDescription("");

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            // A null description becomes empty text in this stub, unlike BepInEx, which throws
            // ArgumentNullException.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }
    }

    /// <summary>A rule a setting's values must follow.</summary>
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        public abstract object Clamp(object value);

        public abstract bool IsValid(object value);

        public abstract string ToDescriptionString();
    }

    /// <summary>Values limited to [MinValue, MaxValue]; values outside are clamped.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            // Null bounds throw ArgumentException here, unlike BepInEx, which throws
            // ArgumentNullException for them.
            if (maxValue == null || minValue == null || minValue.CompareTo(maxValue) >= 0)
            {
                throw new ArgumentException("minValue has to be lower than maxValue");
            }
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public virtual T MinValue { get; }

        public virtual T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            if (MaxValue.CompareTo(value) < 0)
            {
                return MaxValue;
            }
            return value;
        }

        public override bool IsValid(object value)
        {
            return MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + MinValue + " to " + MaxValue;
        }
    }

    /// <summary>A bound setting, untyped.</summary>
    public abstract class ConfigEntryBase
    {
        /// <summary>
        /// Unlike BepInEx, nothing here checks that the acceptable-value rule's ValueType fits the
        /// setting type, so a mismatched rule is not rejected at bind time.
        /// </summary>
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        public Type SettingType { get; }

        public object DefaultValue { get; }

        public abstract object BoxedValue { get; }

        public string GetSerializedValue()
        {
            return ToText(BoxedValue);
        }

        /// <summary>Sets the value from its text in the file; text that does not convert leaves it unchanged.</summary>
        public void SetSerializedValue(string value)
        {
            object parsed;
            try
            {
                parsed = FromText(value, SettingType);
            }
            catch (Exception)
            {
                // Text that does not convert is dropped silently in this stub, while BepInEx logs
                // a warning naming the setting.
                return;
            }
            // SetQuietly neither raises an event nor saves; in BepInEx the parsed value goes
            // through BoxedValue and so raises SettingChanged.
            SetQuietly(parsed);
        }

        internal abstract void SetQuietly(object value);

        protected object ClampValue(object value)
        {
            return Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        }

        internal void WriteDescription(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description))
            {
                sb.Append("## ").Append(Description.Description.Replace("\n", "\n## ")).Append('\n');
            }
            sb.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            sb.Append("# Default value: ").Append(ToText(DefaultValue)).Append('\n');
            // Enum settings get no list of accepted names here, unlike BepInEx, which writes them,
            // and a note for flag enums, after the default value.
            if (Description.AcceptableValues != null)
            {
                sb.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            }
        }

        private static string ToText(object value)
        {
            if (value == null)
            {
                return "";
            }
            if (value is bool b)
            {
                return b ? "true" : "false";
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static object FromText(string text, Type type)
        {
            if (type == typeof(string))
            {
                // Strings are read and written as they stand in this stub, while BepInEx escapes
                // and unescapes them, so values holding backslashes or line breaks are stored
                // differently.
                return text;
            }
            if (type == typeof(bool))
            {
                return bool.Parse(text);
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A bound setting; setting Value saves the file.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            m_value = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get { return m_value; }
            set
            {
                value = (T)ClampValue(value);
                if (Equals(m_value, value))
                {
                    return;
                }
                m_value = value;
                // This stub has no SettingChanged event; BepInEx raises it here before saving.
                ConfigFile.EntryChanged();
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
        }

        internal override void SetQuietly(object value)
        {
            m_value = (T)ClampValue(value);
        }
    }
}
