// Stand-in for BepInEx.Configuration: a real cfg file (sections, typed entries in the invariant culture, ranges that clamp, Reload, Save).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// No check is made on the section or key here, unlike BepInEx, whose ConfigDefinition
        /// throws on a null or whitespace-padded section or key and on characters such as =, [, ],
        /// quotes, tabs or line breaks.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition o) => o is not null && Section == o.Section && Key == o.Key;
        public override bool Equals(object o) => o is ConfigDefinition d && Equals(d);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override string ToDescriptionString() => "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T)) + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public static class TomlTypeConverter
    {
        /// <summary>
        /// Only enums, strings, bools, primitives and decimal are accepted in this stub, with no
        /// way to add more. BepInEx instead looks up a registered converter, so types added through
        /// TomlTypeConverter.AddConverter can also be bound.
        /// </summary>
        public static bool CanConvert(Type t) => t.IsEnum || t == typeof(string) || t == typeof(bool) || t.IsPrimitive || t == typeof(decimal);
        public static string ConvertToString(object value, Type t)
        {
            if (t == typeof(string)) return Escape((string)value ?? "");
            if (t == typeof(bool)) return ((bool)value) ? "true" : "false";
            if (t.IsEnum) return value.ToString();
            if (value is IFormattable f) return f.ToString(t == typeof(float) || t == typeof(double) ? "R" : null, CultureInfo.InvariantCulture);
            throw new InvalidOperationException("Cannot convert " + t + " to a config string");
        }
        public static object ConvertToValue(string s, Type t)
        {
            if (t == typeof(string)) return Unescape(s);
            if (t == typeof(bool)) return bool.Parse(s);
            if (t.IsEnum) return Enum.Parse(t, s, true);
            if (CanConvert(t)) return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
            throw new InvalidOperationException("Cannot convert a config string to " + t);
        }
        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t").Replace("\"", "\\\"");
        static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 == s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            return sb.ToString();
        }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile; Definition = definition; SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("configDescription.AcceptableValues is for a different type than the type of this setting");
            DefaultValue = defaultValue;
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
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e) { Logging.Logger.CreateLogSource("Config").LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
        }
        protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
        internal string DescriptionText()
        {
            var sb = new StringBuilder();
            if (!string.IsNullOrEmpty(Description.Description)) sb.Append("## ").Append(Description.Description.Replace("\n", "\n## ")).Append('\n');
            sb.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            sb.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(DefaultValue, SettingType)).Append('\n');
            // For a [Flags] enum with no acceptable-values object, BepInEx adds a line saying that
            // several values can be set at once, separated by commas. This stub writes only the
            // list of names.
            if (Description.AcceptableValues != null) sb.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            else if (SettingType.IsEnum) sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
            return sb.ToString();
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _typedValue;
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = ClampValue(defaultValue);
        }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => _typedValue;
            set
            {
                value = ClampValue(value);
                if (Equals(_typedValue, value)) return;
                _typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin _owner;
        readonly object _lock = new object();
        bool _reloading;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ICollection<ConfigDefinition> Keys => _entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            lock (_lock)
            {
                if (_entries.TryGetValue(configDefinition, out var have))
                    return have as ConfigEntry<T> ?? throw new ArgumentException($"The setting {configDefinition} is already bound with another type.");
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                if (_orphans.TryGetValue(configDefinition, out string text))
                {
                    _reloading = true;
                    try { entry.SetSerializedValue(text); } finally { _reloading = false; }
                    _orphans.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public void Reload()
        {
            lock (_lock)
            {
                _orphans.Clear();
                string section = string.Empty;
                var read = new List<(ConfigDefinition, string)>();
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal)) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    read.Add((new ConfigDefinition(section, line.Substring(0, eq).Trim()), line.Substring(eq + 1).Trim()));
                }
                _reloading = true;
                try
                {
                    foreach (var (def, value) in read)
                    {
                        if (_entries.TryGetValue(def, out var e)) e.SetSerializedValue(value);
                        else _orphans[def] = value;
                    }
                }
                finally { _reloading = false; }
            }
        }

        public void Save()
        {
            lock (_lock)
            {
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var sb = new StringBuilder();
                if (_owner != null)
                    sb.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version).Append('\n')
                      .Append("## Plugin GUID: ").Append(_owner.GUID).Append("\n\n");
                var all = _entries.Select(kv => (def: kv.Key, entry: kv.Value, text: (string)null))
                    .Concat(_orphans.Select(kv => (def: kv.Key, entry: (ConfigEntryBase)null, text: kv.Value)));
                foreach (var group in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.Append('[').Append(group.Key).Append("]\n");
                    foreach (var x in group)
                    {
                        sb.Append('\n');
                        if (x.entry != null) sb.Append(x.entry.DescriptionText());
                        sb.Append(x.def.Key).Append(" = ").Append(x.entry != null ? x.entry.GetSerializedValue() : x.text).Append('\n');
                    }
                    sb.Append('\n');
                }
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(true));
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changed));
            if (SaveOnConfigSet && !_reloading) Save();
        }
    }
}
