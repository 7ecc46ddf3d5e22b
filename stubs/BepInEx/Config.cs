// Stand-in for the BepInEx loader's configuration files (BepInEx.dll): Bind reads what a user
// wrote in <GUID>.cfg and writes every entry back with its description and default.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Section and key are stored as given; in BepInEx the constructor throws on characters such as
    /// '=' or a newline in them.
    /// </summary>
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override string ToDescriptionString() { return "# Acceptable value range: From " + MinValue + " to " + MaxValue; }
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        /// <summary>
        /// tags are dropped here, unlike BepInEx, which keeps them in Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; }

        protected ConfigEntryBase(ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// A plain property: setting it neither clamps the value to AcceptableValues nor raises
        /// SettingChanged, as BepInEx's ConfigEntry does.
        /// </summary>
        public T Value { get; set; }
        public override object BoxedValue { get { return Value; } }

        internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(definition, typeof(T), defaultValue, description) { Value = defaultValue; }
    }

    public sealed class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> _entries = new List<KeyValuePair<ConfigDefinition, ConfigEntryBase>>();
        readonly Dictionary<string, string> _written = new Dictionary<string, string>();
        readonly BepInPlugin _owner;
        public string ConfigFilePath { get; }

        /// <summary>
        /// saveOnInit is ignored, so nothing is written before the first Bind; BepInEx saves a new
        /// file at once.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (line.StartsWith("#") || eq <= 0) continue;
                _written[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            var entry = new ConfigEntry<T>(def, defaultValue, configDescription);
            string text;
            // A value that does not parse keeps the default.
            if (_written.TryGetValue(section + "\n" + key, out text))
            {
                try { entry.Value = (T)Parse(text, typeof(T)); } catch { }
            }
            // Binding the same section and key again replaces the entry with a new one; BepInEx
            // returns the entry already bound.
            _entries.RemoveAll(e => e.Key.Section == section && e.Key.Key == key);
            _entries.Add(new KeyValuePair<ConfigDefinition, ConfigEntryBase>(def, entry));
            Save();
            return entry;
        }

        static object Parse(string text, Type t)
        {
            if (t == typeof(string)) return text;
            if (t.IsEnum) return Enum.Parse(t, text, true);
            return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }

        static string Show(object v)
        {
            if (v is bool) return (bool)v ? "true" : "false";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null) sb.Append("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version + "\n## Plugin GUID: " + _owner.GUID + "\n\n");
            foreach (var group in _entries.GroupBy(e => e.Key.Section))
            {
                sb.Append("[" + group.Key + "]\n\n");
                foreach (var kv in group)
                {
                    var e = kv.Value;
                    if (e.Description != null && !string.IsNullOrEmpty(e.Description.Description)) sb.Append("## " + e.Description.Description.Replace("\n", "\n## ") + "\n");
                    sb.Append("# Setting type: " + e.SettingType.Name + "\n");
                    sb.Append("# Default value: " + Show(e.DefaultValue) + "\n");
                    if (e.Description != null && e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString() + "\n");
                    else if (e.SettingType.IsEnum) sb.Append("# Acceptable values: " + string.Join(", ", Enum.GetNames(e.SettingType)) + "\n");
                    sb.Append(kv.Key.Key + " = " + Show(e.BoxedValue) + "\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() { return _entries.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
