using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using ConditionalConfigSync;

namespace TreasureMaps
{
    // ConfigSync lives behind its own class: its types are only touched from these non-inlined
    // methods, so the assembly is resolved only when they are actually called.
    internal static class ConfigSyncCompat
    {
        internal static readonly bool CompiledIn = true;

        private static object configSync;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Initialize(string guid, string name, string version)
        {
            var sync = new ConfigSync(guid);
            sync.DisplayName = name;
            sync.CurrentVersion = version;
            sync.MinimumRequiredVersion = version;
            sync.ModRequired = true;
            configSync = sync;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddLockingConfigEntry(ConfigEntry<bool> entry)
        {
            ((ConfigSync)configSync).AddLockingConfigEntry(entry);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddConfigEntry<T>(ConfigEntry<T> entry)
        {
            ((ConfigSync)configSync).AddConfigEntry(entry, ConfigSyncMode.InitialSync);
        }
    }
}
