using System;
using System.Collections.Generic;
using UnityEngine;

namespace TreasureMaps
{
    /// <summary>Jewelcrafting gems. Prefabs are named {Quality}_{Color}_{Kind}: Shattered
    /// crystals, Uncut stones and Simple, Advanced and Perfect sockets are collected,
    /// grouped by quality.</summary>
    internal static class GemCatalog
    {
        // Index = quality.
        internal static readonly string[] QualityNames = { "Shattered", "Uncut", "Simple", "Advanced", "Perfect" };

        private static List<GameObject>[] byQuality;

        internal static void Clear()
        {
            byQuality = null;
        }

        private static void Build()
        {
            if (byQuality != null)
            {
                return;
            }
            byQuality = new List<GameObject>[QualityNames.Length];
            for (int i = 0; i < byQuality.Length; i++)
            {
                byQuality[i] = new List<GameObject>();
            }
            ObjectDB db = ObjectDB.instance;
            if (db == null)
            {
                return;
            }
            HashSet<string> exclusions = new HashSet<string>(BiomeCatalog.SplitList(TreasureMapsPlugin.GemExclusions.Value), StringComparer.OrdinalIgnoreCase);
            foreach (GameObject prefab in db.m_items)
            {
                if (prefab == null || exclusions.Contains(prefab.name))
                {
                    continue;
                }
                // Exactly three underscore-separated parts are required, so other names and Custom
                // or Merged colors are left out.
                string[] parts = prefab.name.Split('_');
                if (parts.Length != 3 || parts[1] == "Custom" || parts[1] == "Merged")
                {
                    continue;
                }
                int quality = Array.IndexOf(QualityNames, parts[0]);
                if (quality < 0)
                {
                    continue;
                }
                // Each quality keeps only its loose kind, e.g. Shattered_X_Crystal but not
                // Shattered_X_Socket.
                bool loose = (quality == 0 && parts[2] == "Crystal")
                    || (quality == 1 && parts[2] == "Stone")
                    || (quality >= 2 && parts[2] == "Socket");
                if (loose)
                {
                    byQuality[quality].Add(prefab);
                }
            }
            List<string> counts = new List<string>();
            for (int i = 0; i < QualityNames.Length; i++)
            {
                counts.Add(QualityNames[i] + " " + byQuality[i].Count);
            }
            Debug.Log("[TreasureMaps] Jewelcrafting gems found: " + string.Join(", ", counts.ToArray()));
        }

        internal static bool Available
        {
            get
            {
                Build();
                foreach (List<GameObject> list in byQuality)
                {
                    if (list.Count > 0)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>Weight of each quality for a biome tier: a gaussian around a center
        /// that moves from Shattered at tier 1 to Perfect at tier 8, so neighbouring tiers
        /// overlap. Only qualities with gems available get weight.</summary>
        internal static float[] QualityWeights(float tier)
        {
            // Tier 1 to 8 maps linearly onto quality 0 to 4; tier 4.5 centers on quality 2,
            // Simple.
            float center = Mathf.Lerp(0f, QualityNames.Length - 1, (Mathf.Clamp(tier, 1f, 8f) - 1f) / 7f);
            // Floor of 0.2 keeps the spread from reaching zero, which would divide by zero in the
            // exponent.
            float sigma = Mathf.Max(0.2f, TreasureMapsPlugin.GemQualitySpread.Value);
            float[] weights = new float[QualityNames.Length];
            float sum = 0f;
            for (int i = 0; i < weights.Length; i++)
            {
                // Before any build every quality gets weight; after a build, empty qualities get
                // zero and the rest are renormalized.
                if (byQuality != null && byQuality[i].Count == 0)
                {
                    continue;
                }
                float d = i - center;
                weights[i] = Mathf.Exp(-(d * d) / (2f * sigma * sigma));
                sum += weights[i];
            }
            if (sum > 0f)
            {
                for (int i = 0; i < weights.Length; i++)
                {
                    weights[i] /= sum;
                }
            }
            return weights;
        }

        /// <summary>Gem for a map tier, or null when none exist.</summary>
        internal static GameObject Pick(float tier, out int quality)
        {
            quality = -1;
            Build();
            float[] weights = QualityWeights(tier);
            // Walks the cumulative weights; if rounding leaves roll above zero, the last weighted
            // quality is used.
            float roll = UnityEngine.Random.value;
            for (int i = 0; i < weights.Length; i++)
            {
                if (weights[i] <= 0f)
                {
                    continue;
                }
                quality = i;
                roll -= weights[i];
                if (roll <= 0f)
                {
                    break;
                }
            }
            // All weights zero leaves quality at -1 and no gem is returned.
            if (quality < 0 || byQuality[quality].Count == 0)
            {
                return null;
            }
            List<GameObject> list = byQuality[quality];
            return list[UnityEngine.Random.Range(0, list.Count)];
        }
    }
}
