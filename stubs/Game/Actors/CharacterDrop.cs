// Stand-in for the game's CharacterDrop: what a creature drops when it dies, rolled from its drop list.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
        public bool m_dontScale;
    }

    public List<Drop> m_drops = new List<Drop>();
    public bool m_dropsEnabled = true;
    public Vector3 m_spawnOffset = Vector3.zero;

    public Character m_character;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        if (m_character != null)
        {
            m_character.m_onDeath += OnDeath;
        }
    }

    public void SetDropsEnabled(bool enabled)
    {
        m_dropsEnabled = enabled;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        if (!m_dropsEnabled)
        {
            return;
        }
        Vector3 center = (m_character != null ? m_character.GetCenterPoint() : transform.position) + m_spawnOffset;
        DropItems(GenerateDropList(), center, 0.5f);
    }

    /// <summary>Rolls every drop: each by its chance, an amount in its range, times the creature's level where it scales.</summary>
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> result = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? m_character.GetLevel() : 1;
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || UnityEngine.Random.value > drop.m_chance)
            {
                continue;
            }
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier)
            {
                amount *= level;
            }
            if (drop.m_onePerPlayer)
            {
                // A one-per-player drop always gives exactly 1 here, whereas the game gives one
                // for each player connected.
                amount = 1;
            }
            if (amount > 0)
            {
                result.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
            }
        }
        return result;
    }

    /// <summary>Spawns the drops around the spot, each item in stacks no bigger than it stacks.</summary>
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> drop in drops)
        {
            ItemDrop template = drop.Key.GetComponent<ItemDrop>();
            int maxStack = template != null ? Mathf.Max(1, template.m_itemData.m_shared.m_maxStackSize) : 1;
            int left = drop.Value;
            while (left > 0)
            {
                int amount = template != null ? Mathf.Min(left, maxStack) : 1;
                left -= amount;
                Vector3 offset = UnityEngine.Random.insideUnitSphere * dropArea;
                GameObject spawned = UnityEngine.Object.Instantiate(drop.Key, centerPos + offset,
                    Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                ItemDrop item = spawned.GetComponent<ItemDrop>();
                if (item != null)
                {
                    item.m_itemData.m_worldLevel = (byte)Game.m_worldLevel;
                    item.SetStack(amount);
                    ItemDrop.OnCreateNew(item);
                }
            }
        }
    }
}
