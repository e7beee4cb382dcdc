// Stand-in for the mod loader's ConfigDefinition: the section and key that name a setting.
using System;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// Takes any section and key; BepInEx throws on null or invalid characters.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && Section == other.Section && Key == other.Key;
        }

        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }

        public override int GetHashCode() { return HashCode.Combine(Section, Key); }

        public override string ToString() { return Section + "." + Key; }
    }
}
