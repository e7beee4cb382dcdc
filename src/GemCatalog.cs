using System;
using System.Collections.Generic;
using UnityEngine;

namespace TreasureMaps
{
    // The Jewelcrafting gems the treasure pool may pay out, grouped by quality. Gems are recognised by the
    // "<Quality>_<Name>_<Kind>" naming of their prefabs.
    internal static class GemCatalog
    {
        // Reward-pool quality index, ascending.
        internal static readonly string[] QualityNames = { "Shattered", "Uncut", "Simple", "Advanced", "Perfect" };

        // Tier bounds of the quality curve.
        private const float FirstTier = 1f, LastTier = 8f;

        // Narrowest allowed spread, and how many shattered crystals a pick is worth on average.
        private const float NarrowestSpread = 0.2f;
        private const float AverageCrystalCount = 3.5f;

        /// <summary>
        /// Indexed like QualityNames. Null means not yet built.
        /// </summary>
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

            // Exclusions match whole prefab names, case-insensitive.
            HashSet<string> excluded = new HashSet<string>(BiomeCatalog.SplitList(TreasureMapsPlugin.GemExclusions.Value), StringComparer.OrdinalIgnoreCase);

            foreach (GameObject prefab in db.m_items)
            {
                if (prefab == null || excluded.Contains(prefab.name))
                {
                    continue;
                }

                string[] parts = prefab.name.Split('_');

                // Names must have exactly three underscore-separated parts. Custom and Merged
                // middle parts are skipped.
                if (parts.Length != 3 || parts[1] == "Custom" || parts[1] == "Merged")
                {
                    continue;
                }

                int q = Array.IndexOf(QualityNames, parts[0]);

                if (q < 0)
                {
                    continue;
                }

                // Case-sensitive: shattered needs a Crystal suffix, uncut a Stone suffix, simple
                // and above a Socket suffix.
                bool gemKind = q == 0 ? parts[2] == "Crystal"
                    : q == 1 ? parts[2] == "Stone"
                    : q >= 2 ? parts[2] == "Socket"
                    : false;

                if (gemKind)
                {
                    byQuality[q].Add(prefab);
                }
            }
        }

        internal static bool Available
        {
            get
            {
                Build();

                foreach (List<GameObject> pool in byQuality)
                {
                    if (pool.Count > 0)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        // Normal weights over the quality indices, centred on the tier mapped onto the quality range and
        // normalised to sum to one. Qualities with an empty pool get no weight.
        internal static float[] QualityWeights(float tier)
        {
            // Example: tier 4.5 gives level 0.5 and centre 2 (Simple). Tier 1 centres on
            // Shattered, tier 8 on Perfect, and tiers outside 1 to 8 are clamped.
            float level = (Mathf.Clamp(tier, FirstTier, LastTier) - FirstTier) / (LastTier - FirstTier);
            float centre = Mathf.Lerp(0f, QualityNames.Length - 1, level);
            float spread = Mathf.Max(NarrowestSpread, TreasureMapsPlugin.GemQualitySpread.Value);

            float[] weights = new float[QualityNames.Length];
            float total = 0f;

            for (int q = 0; q < weights.Length; q++)
            {
                // Before Build runs, every quality is weighted.
                if (byQuality != null && byQuality[q].Count == 0)
                {
                    continue;
                }

                float offset = q - centre;
                // Example: spread 1 and offset 1 give a weight of e^-0.5, about 0.61, before
                // normalising.
                weights[q] = Mathf.Exp(-(offset * offset) / (2f * spread * spread));
                total += weights[q];
            }

            // With every pool empty all weights stay 0, and Pick returns null.
            if (total > 0f)
            {
                for (int q = 0; q < weights.Length; q++)
                {
                    weights[q] /= total;
                }
            }

            return weights;
        }

        // What a gem pick is worth on average at this tier.
        internal static float ExpectedValue(float tier, Func<GameObject, float> value)
        {
            Build();

            float[] weights = QualityWeights(tier);
            float total = 0f;

            for (int q = 0; q < weights.Length; q++)
            {
                if (weights[q] <= 0f || byQuality[q].Count == 0)
                {
                    continue;
                }

                float sum = 0f;

                foreach (GameObject prefab in byQuality[q])
                {
                    sum += value(prefab);
                }

                // Only shattered crystals come several to a pick.
                float perPick = q == 0 ? AverageCrystalCount : 1f;

                // Example: weight 0.5 on shattered with an average value of 2 adds 0.5 × 3.5 × 2 =
                // 3.5.
                total += weights[q] * perPick * sum / byQuality[q].Count;
            }

            return total;
        }

        internal static GameObject Pick(float tier, out int quality)
        {
            quality = -1;
            Build();

            float[] weights = QualityWeights(tier);
            float point = UnityEngine.Random.value;

            // Fall back to the last quality with a pool when the floating-point remainder lands past it.
            for (int q = 0; q < weights.Length; q++)
            {
                if (weights[q] <= 0f)
                {
                    continue;
                }

                quality = q;
                point -= weights[q];

                if (point <= 0f)
                {
                    break;
                }
            }

            // quality stays -1 when every weight is 0.
            if (quality < 0 || byQuality[quality].Count == 0)
            {
                return null;
            }

            List<GameObject> pool = byQuality[quality];

            return pool[UnityEngine.Random.Range(0, pool.Count)];
        }
    }
}
