// Stand-in for BepInEx.Configuration: a config file written in BepInEx's layout (section, "## "
// description, "# Setting type", "# Default value", "# Acceptable value range" or values, "Key = value"),
// read back by Reload; entries that clamp to their acceptable range and raise SettingChanged.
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
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other is not null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => $"{Section}.{Key}";
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    /// <summary>
    /// The stub has no IsValid here, unlike BepInEx's AcceptableValueBase, and has no
    /// AcceptableValueList either.
    /// </summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() => FormattableString.Invariant($"# Acceptable value range: From {MinValue} to {MaxValue}");
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue,
            ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? new ConfigDescription(string.Empty);
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception exception)
            {
                ConfigFile.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {exception.Message}; Value: {value}");
            }
        }

        protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        internal void WriteDescription(StringBuilder text)
        {
            if (!string.IsNullOrEmpty(Description.Description))
            {
                foreach (string line in Description.Description.Split('\n')) text.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
            }
            text.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            text.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(DefaultValue, SettingType)).Append('\n');
            if (Description.AcceptableValues != null)
            {
                text.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            }
            else if (SettingType.IsEnum)
            {
                // For an enum marked Flags, BepInEx also writes a line saying several values can
                // be combined with commas; this stub never writes it.
                text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            m_typedValue = ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => m_typedValue;
            set
            {
                value = ClampValue(value);
                if (Equals(m_typedValue, value)) return;
                m_typedValue = value;
                // The file keeps what was set, whatever the handlers then do with the entry.
                ConfigFile.SaveChange();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    /// <summary>
    /// Unlike BepInEx's ConfigFile, this one has no ConfigReloaded event, no file-level
    /// SettingChanged event and no indexer or Keys. Only each entry raises SettingChanged.
    /// </summary>
    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        private readonly BepInPlugin m_owner;
        private readonly List<ConfigEntryBase> m_entries = new();
        private readonly Dictionary<ConfigDefinition, string> m_orphaned = new();
        private bool m_reloading;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            m_owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            // A second Bind of the same key with another type adds a second entry here, whereas
            // BepInEx casts the existing entry and throws. BepInEx also rejects a type its
            // converter cannot handle at Bind time; this stub only fails later, when converting
            // the value.
            if (m_entries.FirstOrDefault(e => e.Definition.Equals(definition)) is ConfigEntry<T> existing) return existing;

            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            m_entries.Add(entry);
            if (m_orphaned.Remove(definition, out string stored))
            {
                bool save = SaveOnConfigSet;
                SaveOnConfigSet = false;
                entry.SetSerializedValue(stored);
                SaveOnConfigSet = save;
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file again; each bound entry takes the value the file gives it.</summary>
        public void Reload()
        {
            m_orphaned.Clear();
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals < 0) continue;
                m_orphaned[new ConfigDefinition(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }

            m_reloading = true;
            try
            {
                foreach (ConfigEntryBase entry in m_entries)
                {
                    if (m_orphaned.Remove(entry.Definition, out string value)) entry.SetSerializedValue(value);
                }
            }
            finally
            {
                m_reloading = false;
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            if (m_owner != null)
            {
                text.Append("## Settings file was created by plugin ").Append(m_owner.Name).Append(" v").Append(m_owner.Version).Append('\n');
                text.Append("## Plugin GUID: ").Append(m_owner.GUID).Append('\n').Append('\n');
            }

            var all = m_entries.Select(e => (e.Definition, Entry: e, Value: e.GetSerializedValue()))
                .Concat(m_orphaned.Select(o => (Definition: o.Key, Entry: (ConfigEntryBase)null, o.Value)));
            foreach (var group in all.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(group.Key).Append(']').Append('\n').Append('\n');
                foreach (var (definition, entry, value) in group)
                {
                    entry?.WriteDescription(text);
                    text.Append(definition.Key).Append(" = ").Append(value).Append('\n').Append('\n');
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void SaveChange()
        {
            if (SaveOnConfigSet && !m_reloading) Save();
        }
    }

    /// <summary>Turns setting values into the text the file holds, and back.</summary>
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            switch (value)
            {
                case float f:
                    return f.ToString(NumberFormatInfo.InvariantInfo);
                case int i:
                    return i.ToString(NumberFormatInfo.InvariantInfo);
                case bool b:
                    return b ? "true" : "false";
                case Color c:
                    Color32 c32 = c;
                    return $"{c32.r:X2}{c32.g:X2}{c32.b:X2}{c32.a:X2}";
                case Enum e:
                    return e.ToString();
                default:
                    // Strings are written and read back as is, whereas BepInEx escapes backslashes
                    // and newlines in them. The stub also converts fewer types than BepInEx, which
                    // handles double, long and more.
                    return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            }
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(float)) return float.Parse(value, NumberStyles.Float, NumberFormatInfo.InvariantInfo);
            if (valueType == typeof(int)) return int.Parse(value, NumberStyles.Integer, NumberFormatInfo.InvariantInfo);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType == typeof(string)) return value;
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            if (valueType == typeof(Color))
            {
                string hex = value.TrimStart('#');
                if (hex.Length != 6 && hex.Length != 8) throw new FormatException($"\"{value}\" is not a colour (RRGGBBAA)");
                byte Part(int index) => byte.Parse(hex.Substring(index * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                return (Color)new Color32(Part(0), Part(1), Part(2), hex.Length == 8 ? Part(3) : (byte)255);
            }
            throw new NotSupportedException($"No converter for {valueType}");
        }
    }
}
