using System.Collections.Generic;
using UnityEngine;

namespace TreasureMaps;

/// <summary>
/// Counts the chests returned to Hildir on this world by the global keys her treasure traders set when an item is handed to them.
/// Where no such keys can be found, every chest counts as returned.
/// </summary>
internal static class HildirChests
{
    internal const int Total = 3;

    /// <summary>
    /// Null until looked up for this world; clearing forces a new scan.
    /// </summary>
    private static List<string> keys;
    private static bool warned;

    internal static void Clear() => keys = null;

    /// <summary>The chests already returned on this world.</summary>
    internal static int Returned()
    {
        if (ZoneSystem.instance == null) return 0;
        var chestKeys = Keys();
        // Not cached while the scene is missing, so a later call scans again.
        if (chestKeys == null) return 0;
        // No keys found means every chest counts as returned, which unlocks every biome.
        if (chestKeys.Count == 0) return Total;
        var returned = 0;
        foreach (var key in chestKeys) if (ZoneSystem.instance.GetGlobalKey(key)) returned++;
        return returned;
    }

    private static List<string> Keys()
    {
        if (keys != null) return keys;
        if (ZNetScene.instance == null) return null;
        var found = new List<string>();
        foreach (var prefab in ZNetScene.instance.m_prefabs)
        {
            var trader = prefab != null ? prefab.GetComponent<Trader>() : null;
            if (trader == null || trader.m_useItems == null || !HildirMapPanel.IsTreasureTrader(trader)) continue;
            foreach (var use in trader.m_useItems)
                if (use != null && !string.IsNullOrEmpty(use.m_setsGlobalKey) && !found.Contains(use.m_setsGlobalKey))
                    found.Add(use.m_setsGlobalKey);
        }

        // The warning is shown once per session, even after the keys are cleared.
        if (found.Count == 0 && !warned)
        {
            warned = true;
            TreasureMapsPlugin.Log.LogWarning("Couldn't find the keys Hildir sets when her chests are returned; every biome's maps are unlocked.");
        }
        // An empty result is cached as well, so the prefabs are not scanned again.
        keys = found;
        return keys;
    }
}
