// Stand-in for BepInEx's configuration: a config file that is read when an entry is bound and
// written again whenever a value changes, with entries kept within their acceptable range.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("The minimum must not be above the maximum");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile m_file;

        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            m_file = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        /// <summary>Text that does not parse as the setting's type leaves the value as it was.</summary>
        public void SetSerializedValue(string text)
        {
            try
            {
                BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, text.Trim(), true)
                    : Convert.ChangeType(text.Trim(), SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) => m_value = Clamp(defaultValue);

        public T Value
        {
            get => m_value;
            // No SettingChanged event is raised and the file is saved on every change; BepInEx
            // raises the event and saves only while SaveOnConfigSet is true.
            set
            {
                value = Clamp(value);
                if (Equals(m_value, value)) return;
                m_value = value;
                m_file.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        private T Clamp(T value) => Description.AcceptableValues is AcceptableValueBase a ? (T)a.Clamp(value) : value;
    }

    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> m_read = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        private bool m_loading;

        public string ConfigFilePath { get; }

        /// <summary>
        /// saveOnInit is ignored: a missing file is first written by the first Bind, where BepInEx
        /// writes it at once when the flag is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    var i = line.IndexOf('=');
                    m_read[(section, line.Substring(0, i).Trim())] = line.Substring(i + 1).Trim();
                }
            }
        }

        public IEnumerable<ConfigEntryBase> Entries => m_entries;
        public ConfigEntryBase this[string section, string key] =>
            m_entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // An existing key bound again with another type gets a second entry here; BepInEx
            // returns the stored entry, and the cast to the new type throws.
            if (this[section, key] is ConfigEntry<T> bound) return bound;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            m_entries.Add(entry);
            if (m_read.TryGetValue((section, key), out var text))
            {
                m_loading = true;
                try { entry.SetSerializedValue(text); }
                finally { m_loading = false; }
            }
            Save();
            return entry;
        }

        public void Save()
        {
            if (m_loading) return;
            var sb = new StringBuilder();
            foreach (var group in m_entries.GroupBy(e => e.Definition.Section))
            {
                sb.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (var e in group)
                {
                    sb.Append("## ").AppendLine(e.Description.Description);
                    sb.Append("# Setting type: ").AppendLine(e.SettingType.Name);
                    sb.Append("# Default value: ").AppendLine(Convert.ToString(e.DefaultValue, CultureInfo.InvariantCulture));
                    if (e.Description.AcceptableValues != null) sb.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    sb.Append(e.Definition.Key).Append(" = ").AppendLine(e.GetSerializedValue()).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
