// Stand-in for BepInEx's configuration: a ConfigFile that reads its .cfg file when it opens and
// writes it on every Bind and every change, with typed entries and descriptions.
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
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }

        public string Section { get; }
        public string Key { get; }
    }

    /// <summary>
    /// Empty in this stub. No value ranges exist, and nothing ever checks or clamps a value against
    /// AcceptableValues, which real BepInEx does when a value is set.
    /// </summary>
    public abstract class AcceptableValueBase { }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>Floats invariant, enums and key codes by name.</summary>
        public string GetSerializedValue() => Serialize(BoxedValue);

        internal static string Serialize(object value) => value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";

        public void SetSerializedValue(string text)
        {
            try
            {
                BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, text.Trim(), true)
                    : SettingType == typeof(string) ? text
                    : Convert.ChangeType(text.Trim(), SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                System.Console.WriteLine($"[Warning:BepInEx] Config value of {Definition.Key} is not valid ({text}); the default is kept");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            m_value = defaultValue;
        }

        public T Value
        {
            get => m_value;
            set
            {
                // Unlike real BepInEx, this setter neither clamps the value to its acceptable
                // values nor raises a SettingChanged event; it only stores and saves.
                if (Equals(m_value, value)) return;
                m_value = value;
                ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> m_entries = new Dictionary<(string, string), ConfigEntryBase>();
        // Values read from the file that nothing has bound yet.
        private readonly Dictionary<(string, string), string> m_orphans = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (m_entries.TryGetValue((section, key), out ConfigEntryBase bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription ?? new ConfigDescription(""));
            m_entries[(section, key)] = entry;
            if (m_orphans.TryGetValue((section, key), out string saved))
            {
                m_orphans.Remove((section, key));
                entry.SetSerializedValue(saved);
            }
            Save();
            return entry;
        }

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int equals = line.IndexOf('=');
                if (equals < 0) continue;
                string key = line.Substring(0, equals).Trim(), value = line.Substring(equals + 1).Trim();
                if (m_entries.TryGetValue((section, key), out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                else m_orphans[(section, key)] = value;
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            var all = m_entries.Keys.Concat(m_orphans.Keys);
            foreach (string section in all.Select(k => k.Item1).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                text.Append($"[{section}]\n\n");
                foreach (var (_, key) in all.Where(k => k.Item1 == section))
                {
                    if (m_entries.TryGetValue((section, key), out ConfigEntryBase entry))
                    {
                        foreach (string line in entry.Description.Description.Split('\n')) text.Append($"## {line}\n");
                        text.Append($"# Setting type: {entry.SettingType.Name}\n");
                        text.Append($"# Default value: {ConfigEntryBase.Serialize(entry.DefaultValue)}\n");
                        if (entry.SettingType.IsEnum)
                            text.Append($"# Acceptable values: {string.Join(", ", Enum.GetNames(entry.SettingType))}\n");
                        text.Append($"{key} = {entry.GetSerializedValue()}\n\n");
                    }
                    else text.Append($"{key} = {m_orphans[(section, key)]}\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
