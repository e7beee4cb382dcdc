/*
 * Wraps the ConditionalConfigSync ConfigSync object behind methods that take only BepInEx config
 * entries. Initialize must run before either Add method, because they cast the stored object and
 * call it. A null configSync would throw there.
 */
using BepInEx.Configuration;
using Jotunn.Extensions;
using System.Runtime.CompilerServices;
using ConditionalConfigSync;

// ------------------------------------------------------------------
// ConditionalConfigSync integration (soft dependency).
// Kept in non-inlined methods so the library is only touched when called.
// ------------------------------------------------------------------

namespace TreasureMaps
{
    internal static class ConfigSyncCompat
    {
        /// <summary>
        /// Stored as object so this class's fields do not reference the library type directly.
        /// </summary>
        private static object configSync;

        /// <summary>
        /// NoInlining keeps ConditionalConfigSync types out of callers' compiled code. The library
        /// is then loaded only when one of these methods actually runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Initialize(string guid, string name, string version)
        {
            // The same version string is used as both the current and the minimum required
            // version, and the mod is marked as required.
            configSync = new ConfigSync(guid)
            {
                DisplayName = name,
                CurrentVersion = version,
                MinimumRequiredVersion = version,
                ModRequired = true
            };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddLockingConfigEntry(ConfigEntry<bool> entry)
        {
            ((ConfigSync)configSync).AddLockingConfigEntry(entry);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddConfigEntry<T>(ConfigEntry<T> entry)
        {
            ((ConfigSync)configSync).AddConfigEntry(entry);
        }

        /// <summary>
        /// A plain bool that callers can read without any ConfigSync type appearing in their code.
        /// </summary>
        internal static readonly bool CompiledIn = true;
    }
}
