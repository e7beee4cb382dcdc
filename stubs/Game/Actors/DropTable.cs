// Stand-in for the game's DropTable: a weighted loot table (how many drops, the chance of any, one of each or not) rolled into items.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
        /// <summary>
        /// No code here reads this flag and rolled stacks are never scaled, while the game scales
        /// drop amounts by the world's loot setting unless this is set.
        /// </summary>
        public bool m_dontScale;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public DropTable Clone()
    {
        DropTable copy = (DropTable)MemberwiseClone();
        copy.m_drops = new List<DropData>(m_drops);
        return copy;
    }

    public bool IsEmpty() => m_drops.Count == 0;

    /// <summary>Rolls the table: maybe nothing (by its chance), else a number of weighted picks, each a prefab and a stack size.</summary>
    private List<KeyValuePair<GameObject, int>> Roll()
    {
        List<KeyValuePair<GameObject, int>> result = new List<KeyValuePair<GameObject, int>>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance)
        {
            return result;
        }
        List<DropData> pool = new List<DropData>(m_drops);
        int count = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < count && pool.Count > 0; i++)
        {
            float total = 0f;
            foreach (DropData drop in pool)
            {
                total += Mathf.Max(0f, drop.m_weight);
            }
            float pick = UnityEngine.Random.Range(0f, total);
            int index = pool.Count - 1;
            for (int d = 0; d < pool.Count; d++)
            {
                pick -= Mathf.Max(0f, pool[d].m_weight);
                if (pick <= 0f)
                {
                    index = d;
                    break;
                }
            }
            DropData chosen = pool[index];
            if (chosen.m_item != null)
            {
                int stack = UnityEngine.Random.Range(Mathf.Max(1, chosen.m_stackMin), Mathf.Max(1, chosen.m_stackMax) + 1);
                result.Add(new KeyValuePair<GameObject, int>(chosen.m_item, stack));
            }
            if (m_oneOfEach)
            {
                pool.RemoveAt(index);
            }
        }
        return result;
    }

    public List<GameObject> GetDropList()
    {
        List<GameObject> result = new List<GameObject>();
        foreach (KeyValuePair<GameObject, int> drop in Roll())
        {
            for (int i = 0; i < drop.Value; i++)
            {
                result.Add(drop.Key);
            }
        }
        return result;
    }

    /// <summary>Rolls the table into item stacks, each carrying the prefab it drops as.</summary>
    public List<ItemDrop.ItemData> GetDropListItems()
    {
        List<ItemDrop.ItemData> result = new List<ItemDrop.ItemData>();
        foreach (KeyValuePair<GameObject, int> drop in Roll())
        {
            ItemDrop template = drop.Key.GetComponent<ItemDrop>();
            if (template == null)
            {
                continue;
            }
            ItemDrop.ItemData item = template.m_itemData.Clone();
            item.m_dropPrefab = drop.Key;
            item.m_stack = Mathf.Min(drop.Value, Mathf.Max(1, item.m_shared.m_maxStackSize));
            item.m_durability = item.GetMaxDurability();
            item.m_worldLevel = (byte)Game.m_worldLevel;
            result.Add(item);
        }
        return result;
    }
}
