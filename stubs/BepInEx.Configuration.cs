// Stand-in for BepInEx's configuration (BepInEx.Configuration): a .cfg file of sections, descriptions
// and "Key = value" lines. Plain own code, written from the plugin's calls. Entries read from the file
// that nobody binds are kept and written back on Save, so only deleting the file drops them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description)
        {
            Description = description;
        }

        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile configFile, string section, string key, ConfigDescription description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }

        public string Section { get; }

        public string Key { get; }

        public ConfigDescription Description { get; }

        public abstract string GetSerializedValue();

        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T value, ConfigDescription description)
            : base(configFile, section, key, description)
        {
            _value = value;
        }

        public event EventHandler SettingChanged;

        /// <summary>A change saves the file and raises SettingChanged.</summary>
        public T Value
        {
            get => _value;
            set
            {
                // Every change saves the file and no acceptable-value range is applied. BepInEx,
                // by contrast, clamps through the description's acceptable values and saves only
                // when SaveOnConfigSet is on.
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Booleans are written as True or False here, where BepInEx writes them in lower case.
        /// Parse uses only Convert.ChangeType, so enum settings, which BepInEx converts, fail here.
        /// </summary>
        public override string GetSerializedValue() => Convert.ToString(_value, CultureInfo.InvariantCulture);

        public override void SetSerializedValue(string value) => Value = Parse(value);

        internal static T Parse(string value) => (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
    }

    public class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), ConfigEntryBase> _entries = new();
        private readonly Dictionary<(string Section, string Key), string> _orphanedEntries = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>A key bound before gets its existing entry; a key in the file gets the file's value.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;

            var value = defaultValue;
            if (_orphanedEntries.Remove((section, key), out var text))
            {
                try
                {
                    value = ConfigEntry<T>.Parse(text);
                }
                catch (FormatException)
                {
                }
            }

            var entry = new ConfigEntry<T>(this, section, key, value, configDescription);
            _entries[(section, key)] = entry;
            Save();
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>For the host's settings panel: sets a bound entry from text, as a player would.</summary>
        public bool TrySetValue(string section, string key, string value)
        {
            if (!_entries.TryGetValue((section, key), out var entry)) return false;
            entry.SetSerializedValue(value);
            return true;
        }

        public void Save()
        {
            // Writes no header and no setting-type or default-value lines, unlike BepInEx, which
            // adds both as comments.
            var lines = _entries.Values.Select(entry => (entry.Section, entry.Key, Description: entry.Description?.Description, Value: entry.GetSerializedValue()))
                .Concat(_orphanedEntries.Select(pair => (pair.Key.Section, pair.Key.Key, Description: (string)null, Value: pair.Value)));
            var text = new StringBuilder();
            foreach (var section in lines.GroupBy(line => line.Section).OrderBy(group => group.Key, StringComparer.Ordinal))
            {
                text.Append($"[{section.Key}]\n\n");
                foreach (var line in section)
                {
                    if (line.Description != null) text.Append($"## {line.Description}\n");
                    text.Append($"{line.Key} = {line.Value}\n\n");
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private void Read()
        {
            string section = null;
            foreach (var rawLine in File.ReadAllLines(ConfigFilePath))
            {
                var line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                {
                    var pair = line.Split(['='], 2);
                    _orphanedEntries[(section, pair[0].Trim())] = pair[1].Trim();
                }
            }
        }
    }
}
