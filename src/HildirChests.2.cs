using System.Collections.Generic;
using UnityEngine;

namespace TreasureMaps
{
    // Counts how many of the three chests Hildir asks for have been returned, by the global keys
    // her trader sets for them. If no such keys can be found, all of them count as returned.
    internal static class HildirChests
    {
        internal const int Total = 3;

        /// <summary>
        /// Cached after the first successful scan until Clear is called. Null means it has not been
        /// computed yet.
        /// </summary>
        private static List<string> keys;
        private static bool warned;

        internal static void Clear()
        {
            keys = null;
        }

        internal static int Returned()
        {
            if (ZoneSystem.instance == null)
            {
                // Without a zone system no keys can be read, so nothing counts as returned.
                return 0;
            }
            List<string> found = Keys();
            if (found == null)
            {
                // A null list means the prefabs weren't loaded yet. This gives 0 and leaves the
                // cache empty so a later call tries again.
                return 0;
            }
            if (found.Count == 0)
            {
                // An empty list means the scan ran but found no keys, and in that case every chest
                // counts as returned.
                return Total;
            }
            int done = 0;
            foreach (string key in found)
            {
                if (ZoneSystem.instance.GetGlobalKey(key))
                {
                    done++;
                }
            }
            return done;
        }

        // Asks the game which keys these chests set when they're returned, rather than trusting
        // three magic strings to still be what Hildir hands over.
        private static List<string> Keys()
        {
            if (keys != null)
            {
                return keys;
            }
            if (ZNetScene.instance == null)
            {
                return null;
            }
            List<string> found = new List<string>();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                Trader trader = prefab != null ? prefab.GetComponent<Trader>() : null;
                if (trader == null || trader.m_useItems == null || !HildirMapPanel.IsTreasureTrader(trader))
                {
                    continue;
                }
                foreach (Trader.TraderUseItem useItem in trader.m_useItems)
                {
                    // Duplicates are skipped, so a key offered by several traders or items only
                    // counts once.
                    if (useItem != null && !string.IsNullOrEmpty(useItem.m_setsGlobalKey) && !found.Contains(useItem.m_setsGlobalKey))
                    {
                        found.Add(useItem.m_setsGlobalKey);
                    }
                }
            }
            if (found.Count == 0 && !warned)
            {
                // The warning is logged only once per session, even if Clear causes the scan to
                // run again.
                warned = true;
                UnityEngine.Debug.LogWarning("[TreasureMaps] Couldn't find the keys Hildir sets when her chests are returned; every biome's maps are unlocked.");
            }
            keys = found;
            return keys;
        }
    }
}
