// Stand-in for the BepInEx loader's configuration (BepInEx.Configuration): a working replacement
// that really reads and writes each plug-in's .cfg file (sections, "key = value", the description
// and the default as comments).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly List<ConfigEntryBase> _entries = new();
        readonly Dictionary<(string, string), string> _fromFile = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
            // This saves even when the file was just read; BepInEx saves on init only when no file
            // exists.
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public int Count => _entries.Count;
        public IReadOnlyCollection<ConfigEntryBase> Values => _entries;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>Takes the value already in the file, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var existing = _entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription ?? new ConfigDescription(""));
            if (_fromFile.TryGetValue((section, key), out var text))
            {
                try { entry.Value = (T)Parse(text, typeof(T)); }
                catch (Exception) { /* an unreadable value keeps the default */ }
            }
            _entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            // Only bound entries are written, and without acceptable-value lines. BepInEx writes
            // those lines and also keeps the file values of keys that no plug-in has bound.
            foreach (var section in _entries.GroupBy(e => e.Definition.Section))
            {
                sb.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (var entry in section)
                {
                    if (entry.Description.Description.Length > 0) sb.AppendLine("## " + entry.Description.Description);
                    sb.AppendLine("# Setting type: " + entry.SettingType.Name);
                    sb.AppendLine("# Default value: " + Format(entry.DefaultValue));
                    sb.AppendLine($"{entry.Definition.Key} = {Format(entry.BoxedValue)}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) Save();
        }

        void Read()
        {
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1].Trim();
                else if (!line.StartsWith("#") && line.IndexOf('=') is var eq and > 0)
                    _fromFile[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        static string Format(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };

        static object Parse(string text, Type type)
            => type == typeof(string) ? text
                : type.IsEnum ? Enum.Parse(type, text, true)
                : TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
    }

    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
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
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description) => _value = defaultValue;

        /// <summary>Clamped by the acceptable values; a change writes the file when SaveOnConfigSet is on.</summary>
        public T Value
        {
            get => _value;
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// There is no check that minValue is below maxValue here; BepInEx throws an
        /// ArgumentException for such a range.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        /// <summary>
        /// An empty list is accepted here and only fails later in Clamp; BepInEx throws in the
        /// constructor.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) => AcceptableValues = acceptableValues;

        public T[] AcceptableValues { get; }

        /// <summary>A value that is not in the list becomes the first one.</summary>
        public override object Clamp(object value)
            => value is T t && AcceptableValues.Contains(t) ? value : AcceptableValues[0];
    }
}
