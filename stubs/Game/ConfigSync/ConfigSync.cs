// Stand-in for the config sync library's ConfigSync: a mod's synced settings, its version rule and the lock switch.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ConditionalConfigSync
{
    public class ConfigSync
    {
        /// <summary>Every mod's ConfigSync, in the order they were made.</summary>
        public static List<ConfigSync> ConfigSyncs { get; } = new List<ConfigSync>();

        public string Name { get; }
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;
        public bool ModRequired;

        /// <summary>The settings the server hands to every client.</summary>
        public List<ConfigEntryBase> Entries { get; } = new List<ConfigEntryBase>();
        public ConfigEntry<bool> LockingEntry { get; private set; }

        public ConfigSync(string name)
        {
            Name = name;
            ConfigSyncs.Add(this);
        }

        /// <summary>On while the locking setting is on: only the server's admins may change the synced settings.</summary>
        public bool IsLocked => LockingEntry != null && LockingEntry.Value;

        /// <summary>The server's values win; in this one-process game the local peer is the server.</summary>
        public bool IsSourceOfTruth => ZNet.instance == null || ZNet.instance.IsServer();

        /// <summary>True when the local player may change the synced settings now.</summary>
        public bool CanChangeSettings => !IsLocked || IsSourceOfTruth;

        public void AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            if (!Entries.Contains(configEntry)) Entries.Add(configEntry);
        }

        public void AddLockingConfigEntry(ConfigEntry<bool> lockingConfig)
        {
            LockingEntry = lockingConfig;
            AddConfigEntry(lockingConfig);
        }
    }
}
