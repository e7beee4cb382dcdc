using HarmonyLib;

namespace TreasureMaps
{
    // Ticks the Jatify treasure page each frame while the inventory is open.
    [HarmonyPatch(typeof(InventoryGui), "Update")]
    internal static class JatifyTreasurePageTick
    {
        /// <summary>
        /// Harmony skips the whole patch when Prepare returns false, so the page only ticks while
        /// jatify.ui is loaded.
        /// </summary>
        private static bool Prepare()
        {
            return BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("jatify.ui");
        }

        private static void Postfix(InventoryGui __instance)
        {
            if (!InventoryGui.IsVisible())
            {
                return;
            }

            JatifyTreasurePage.Instance.Tick(__instance);
        }
    }

}
