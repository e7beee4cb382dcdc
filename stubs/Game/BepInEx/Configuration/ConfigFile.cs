// Stand-in for the mod loader's ConfigFile: binds settings to a .cfg file, reads values back and saves changes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly BepInPlugin ownerMetadata;

        public string ConfigFilePath { get; }
        /// <summary>Save the file after each Bind and each change of a value.</summary>
        public bool SaveOnConfigSet { get; set; } = true;
        public Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        /// <summary>Values read from the file for settings not bound (yet); they are written back on Save.</summary>
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            this.ownerMetadata = ownerMetadata;
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>
        /// Unlike BepInEx, which rejects a type TomlTypeConverter can't convert right here, this
        /// Bind accepts any T; the NotSupportedException then comes from ConvertToString on the
        /// next Save.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (Entries.TryGetValue(configDefinition, out var existing))
            {
                // Binding the same setting again hands back the entry already bound.
                return existing as ConfigEntry<T> ?? throw new ArgumentException(
                    "The setting " + configDefinition + " is already bound with type " + existing.SettingType);
            }

            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            Entries[configDefinition] = entry;
            if (OrphanedEntries.TryGetValue(configDefinition, out var fromFile))
            {
                entry.SetSerializedValue(fromFile);
                OrphanedEntries.Remove(configDefinition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        /// <summary>Reads the file again: bound settings take the file's values, the others are kept as orphans.</summary>
        public void Reload()
        {
            OrphanedEntries.Clear();
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                var eq = line.IndexOf('=');
                if (eq < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                var value = line.Substring(eq + 1).Trim();
                if (Entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                else OrphanedEntries[definition] = value;
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (ownerMetadata != null)
            {
                sb.AppendLine("## Settings file was created by plugin " + ownerMetadata.Name + " v" + ownerMetadata.Version);
                sb.AppendLine("## Plugin GUID: " + ownerMetadata.GUID);
                sb.AppendLine();
            }

            var lines = Entries.Select(kv => (kv.Key, (ConfigEntryBase)kv.Value, (string)null))
                .Concat(OrphanedEntries.Select(kv => (kv.Key, (ConfigEntryBase)null, kv.Value)));
            foreach (var section in lines.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.AppendLine("[" + section.Key + "]");
                sb.AppendLine();
                foreach (var (definition, entry, orphan) in section)
                {
                    if (entry != null) WriteDescription(sb, entry);
                    sb.AppendLine(definition.Key + " = " + (entry != null ? entry.GetSerializedValue() : orphan));
                    sb.AppendLine();
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        private static void WriteDescription(StringBuilder sb, ConfigEntryBase entry)
        {
            var description = entry.Description.Description;
            if (!string.IsNullOrEmpty(description))
            {
                foreach (var line in description.Replace("\r", "").Split('\n')) sb.AppendLine("## " + line);
            }
            sb.AppendLine("# Setting type: " + entry.SettingType.Name);
            sb.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType));
            if (entry.Description.AcceptableValues != null)
                sb.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
            else if (entry.SettingType.IsEnum)
                sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
        }

        /// <summary>
        /// BepInEx calls each SettingChanged handler in its own try/catch and logs what it throws;
        /// here a throwing handler stops the later handlers and the Save.
        /// </summary>
        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet) Save();
        }
    }
}
