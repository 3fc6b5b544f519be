// Stand-in for BepInEx.Configuration: settings bound from and saved to a real .cfg file
// ([Section], "## description", "# Setting type", "# Default value", "Key = value").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Binds settings to a .cfg file. Bind creates the entry for a section and key, or returns the
    /// existing one, and takes any value that Reload left unclaimed. Save writes every section with
    /// descriptions, defaults and ranges, and writes unclaimed lines back as they were read.
    /// BepInEx's converter reads many more types, but here a value parses only as string, bool,
    /// int, float, double or enum; any other type keeps its default.
    /// </summary>
    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// BepInEx throws when the minimum is not below the maximum, but this stub takes any pair
        /// unchecked.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        protected object Clamp(object value) =>
            Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            _value = (T)Clamp(defaultValue);
        }

        public T Value
        {
            get => _value;
            // BepInEx returns early when the clamped value equals the current one and otherwise
            // raises SettingChanged. This setter raises no event and saves on every set, changed
            // or not.
            set
            {
                _value = (T)Clamp(value);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly BepInPlugin _owner;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values read from the file that no Bind has claimed yet; kept and written back on Save.
        private readonly Dictionary<(string Section, string Key), string> _orphans = new Dictionary<(string, string), string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            if (saveOnInit) Save();
        }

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
                var key = line.Substring(0, eq).Trim();
                var value = line.Substring(eq + 1).Trim();
                var entry = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
                if (entry != null && TryRead(value, entry.SettingType, out var v)) entry.BoxedValue = v;
                else _orphans[(section, key)] = value;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var existing = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            _entries.Add(entry);
            if (_orphans.TryGetValue((section, key), out var text))
            {
                _orphans.Remove((section, key));
                if (TryRead(text, typeof(T), out var v)) entry.BoxedValue = v;
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Writes every setting, grouped by section, with its description and default.</summary>
        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
                sb.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version)
                  .AppendLine().Append("## Plugin GUID: ").Append(_owner.GUID).AppendLine().AppendLine();
            var sections = _entries.Select(e => e.Section).Concat(_orphans.Keys.Select(k => k.Section)).Distinct()
                .OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                sb.Append('[').Append(section).Append(']').AppendLine().AppendLine();
                foreach (var e in _entries.Where(e => e.Section == section))
                {
                    foreach (var d in e.Description.Description.Split('\n'))
                        if (d.Length > 0) sb.Append("## ").Append(d.TrimEnd('\r')).AppendLine();
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).AppendLine();
                    sb.Append("# Default value: ").Append(Write(e.DefaultValue)).AppendLine();
                    if (e.Description.AcceptableValues != null)
                        sb.Append(e.Description.AcceptableValues.ToDescriptionString()).AppendLine();
                    else if (e.SettingType.IsEnum)
                        sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(e.SettingType))).AppendLine();
                    sb.Append(e.Key).Append(" = ").Append(Write(e.BoxedValue)).AppendLine().AppendLine();
                }
                foreach (var o in _orphans.Where(o => o.Key.Section == section))
                    sb.Append(o.Key.Key).Append(" = ").Append(o.Value).AppendLine().AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal static string Write(object value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case IFormattable f: return value is Enum ? value.ToString() : f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        private static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            var inv = CultureInfo.InvariantCulture;
            if (type == typeof(string)) value = text;
            else if (type == typeof(bool) && bool.TryParse(text, out var b)) value = b;
            else if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, inv, out var i)) value = i;
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, inv, out var f)) value = f;
            else if (type == typeof(double) && double.TryParse(text, NumberStyles.Float, inv, out var d)) value = d;
            else if (type.IsEnum)
            {
                try { value = Enum.Parse(type, text, true); }
                catch (ArgumentException) { }
            }
            return value != null;
        }
    }
}
