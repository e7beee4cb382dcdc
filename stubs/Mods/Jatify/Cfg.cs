// Stand-in for the Jatify UI mod: its settings (only the deed tracker's collapse).
using BepInEx.Configuration;

namespace Jatify.UI
{
    public static class Cfg
    {
        /// <summary>True while the deed tracker shows only its header.</summary>
        public static ConfigEntry<bool> TrackerCollapsed;

        internal static void Bind(ConfigFile config)
        {
            TrackerCollapsed = config.Bind("Deeds", "TrackerCollapsed", false, "Show only the deed tracker's header.");
        }
    }
}
