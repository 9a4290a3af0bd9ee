// Stand-in for BepInEx's configuration: ConfigFile (a .cfg file of sections and entries), ConfigEntry, ConfigDescription and acceptable values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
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
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            var v = (T)value;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            if (v.CompareTo(MaxValue) > 0) return MaxValue;
            return v;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + Convert.ToString(MinValue, CultureInfo.InvariantCulture) + " to " + Convert.ToString(MaxValue, CultureInfo.InvariantCulture);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        /// <summary>
        /// The tags are dropped here; BepInEx keeps them in ConfigDescription.Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        public abstract Type SettingType { get; }
        public abstract string DefaultText { get; }
        public abstract string ValueText { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile m_file;
        private readonly T m_default;
        private T m_value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            m_file = file;
            Section = section;
            Key = key;
            Description = description;
            m_default = defaultValue;
            m_value = Clamp(defaultValue);
        }

        public override Type SettingType => typeof(T);
        public override string DefaultText => ConfigFile.ToText(m_default);
        public override string ValueText => ConfigFile.ToText(m_value);

        /// <summary>Setting a value clamps it to the acceptable values and saves the file.</summary>
        public T Value
        {
            get => m_value;
            // Every set clamps and saves, even when the value is unchanged, and raises no
            // SettingChanged event; BepInEx returns early on an equal value and saves only when
            // SaveOnConfigSet is on.
            set
            {
                m_value = Clamp(value);
                m_file.Save();
            }
        }

        private T Clamp(T value) => Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        internal void Read(string text)
        {
            try { m_value = Clamp((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
            catch (FormatException) { m_value = Clamp(m_default); }
        }
    }

    public class ConfigFile
    {
        private readonly string m_path;
        private readonly BepInPlugin m_owner;
        private readonly Dictionary<(string, string), string> m_fileValues = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, BepInPlugin ownerMetadata = null)
        {
            m_path = configPath;
            m_owner = ownerMetadata;
            if (File.Exists(configPath)) Parse(File.ReadAllLines(configPath));
        }

        private void Parse(string[] lines)
        {
            string section = "";
            foreach (var raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) m_fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>Binds a setting: the value already in the file wins over the default, and the file is written with every entry.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (m_fileValues.TryGetValue((section, key), out var text)) entry.Read(text);
            // Binding a key again replaces the entry with a fresh one, while BepInEx returns the
            // entry already bound for that key.
            m_entries.RemoveAll(e => e.Section == section && e.Key == key);
            m_entries.Add(entry);
            Save();
            return entry;
        }

        internal static string ToText(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture),
        };

        public void Save()
        {
            var sb = new StringBuilder();
            if (m_owner != null)
            {
                sb.AppendLine($"## Settings file was created by plugin {m_owner.Name} v{m_owner.Version}");
                sb.AppendLine($"## Plugin GUID: {m_owner.GUID}");
            }
            // Sections are written in the order they were first bound, and file values that no
            // entry has bound are not written back, whereas BepInEx sorts sections and keeps such
            // orphaned entries.
            foreach (var group in m_entries.GroupBy(e => e.Section))
            {
                sb.AppendLine().AppendLine($"[{group.Key}]");
                foreach (var e in group)
                {
                    sb.AppendLine();
                    if (!string.IsNullOrEmpty(e.Description?.Description)) sb.AppendLine("## " + e.Description.Description);
                    sb.AppendLine("# Setting type: " + e.SettingType.Name);
                    sb.AppendLine("# Default value: " + e.DefaultText);
                    if (e.Description?.AcceptableValues != null) sb.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    sb.AppendLine($"{e.Key} = {e.ValueText}");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_path)));
            File.WriteAllText(m_path, sb.ToString());
        }
    }
}
