// Stand-in for the BepInEx config file: settings bound by section and key, written to the file by
// Save as "[Section]" and "Key = Value" lines with the description as a comment, and read back
// from it when bound again, so a setting survives a restart.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _saved = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Load();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        private void Load()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        // A value already saved in the file wins over the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var existing = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return existing;

            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            if (_saved.TryGetValue((section, key), out string text) && ConfigEntry<T>.TryParse(text, out T value))
                entry.Value = value;
            _entries.Add(entry);
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            // Only bound entries are written, so a key read from the file but never bound is lost
            // on Save; BepInEx keeps such orphaned entries and writes them back.
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase e in group)
                    sb.Append("# ").AppendLine(e.Description).Append(e.Key).Append(" = ").AppendLine(e.Serialize()).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, string description)
        {
            Section = section;
            Key = key;
            Description = description;
        }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public abstract string Serialize();
    }

    // Bools, numbers (invariant culture) and enums by name.
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(string section, string key, T defaultValue, string description) : base(section, key, description)
        {
            Value = defaultValue;
        }

        /// <summary>
        /// Setting Value only stores it in this stub. In BepInEx, with SaveOnConfigSet on by
        /// default, a change also raises SettingChanged and saves the file.
        /// </summary>
        public T Value { get; set; }

        public override string Serialize() => Convert.ToString(Value, CultureInfo.InvariantCulture);

        internal static bool TryParse(string text, out T value)
        {
            try
            {
                value = typeof(T).IsEnum
                    ? (T)Enum.Parse(typeof(T), text, true)
                    : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                value = default;
                return false;
            }
        }
    }
}
