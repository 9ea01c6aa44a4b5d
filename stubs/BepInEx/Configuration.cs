// Stand-in for BepInEx's settings (BepInEx.Configuration): a [Section] / Key = value file per plugin,
// invariant culture, enums by name. Bind takes the file's value, else the default; setting Value
// saves the file and raises SettingChanged; Reload reads the file again.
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
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase { }

    public class ConfigDescription
    {
        /// <summary>
        /// The acceptable values are taken but never kept, so this stub has no AcceptableValues and
        /// never clamps a value, whereas BepInEx keeps them on the description and clamps every
        /// value that is set.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => BoxedValue is bool b ? (b ? "true" : "false") : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        /// <summary>Text from the file; text that does not convert leaves the value as it is.</summary>
        public void SetSerializedValue(string text)
        {
            // Text that does not convert is dropped silently here, whereas BepInEx logs a warning
            // that names the setting.
            try
            {
                BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, text.Trim(), true)
                    : Convert.ChangeType(SettingType == typeof(string) ? text : text.Trim(), SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { value = defaultValue; }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.Changed(this);
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        readonly object gate = new object();
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        /// <summary>Values in the file that no Bind has asked for yet.</summary>
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        bool loading;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public ICollection<ConfigDefinition> Keys { get { lock (gate) return entries.Keys.ToList(); } }
        public ConfigEntryBase this[ConfigDefinition key] { get { lock (gate) return entries[key]; } }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Any T is accepted, and a type that Convert.ChangeType cannot read keeps its default
        /// value, whereas BepInEx's Bind throws ArgumentException for a type its converters do not
        /// support.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var definition = new ConfigDefinition(section, key);
            ConfigEntry<T> entry;
            lock (gate)
            {
                if (entries.TryGetValue(definition, out ConfigEntryBase known)) return (ConfigEntry<T>)known;
                entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription ?? new ConfigDescription(""));
                loading = true;
                try { if (orphans.Remove(definition, out string text)) entry.SetSerializedValue(text); }
                finally { loading = false; }
                entries[definition] = entry;
            }
            Save();
            return entry;
        }

        /// <summary>
        /// Unlike BepInEx, no ConfigReloaded event is raised after a reload.
        /// </summary>
        public void Reload()
        {
            lock (gate)
            {
                string section = "";
                loading = true;
                try
                {
                    foreach (string raw in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                        int eq = line.IndexOf('=');
                        if (eq <= 0) continue;
                        var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                        string text = line.Substring(eq + 1).Trim();
                        if (entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(text);
                        else orphans[definition] = text;
                    }
                }
                finally { loading = false; }
            }
        }

        public void Save()
        {
            lock (gate)
            {
                var sb = new StringBuilder();
                var values = entries.ToDictionary(e => e.Key, e => (e.Value.GetSerializedValue(), e.Value));
                foreach (var o in orphans) values[o.Key] = (o.Value, null);
                foreach (var section in values.GroupBy(v => v.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.Append('[').Append(section.Key).Append("]\n\n");
                    foreach (var v in section.OrderBy(v => v.Key.Key, StringComparer.Ordinal))
                    {
                        ConfigEntryBase entry = v.Value.Item2;
                        if (entry != null)
                        {
                            foreach (string d in entry.Description.Description.Split('\n')) sb.Append("## ").Append(d).Append('\n');
                            sb.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                            sb.Append("# Default value: ").Append(Convert.ToString(entry.DefaultValue, CultureInfo.InvariantCulture)).Append('\n');
                        }
                        sb.Append(v.Key.Key).Append(" = ").Append(v.Value.Item1).Append("\n\n");
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }

        /// <summary>A value set in code is saved at once; one read from the file is not written back.</summary>
        internal void Changed(ConfigEntryBase entry)
        {
            if (!loading) Save();
        }
    }
}
