// Stand-in for the game's ObjectDB: every item prefab (by name and by name hash), the recipes and the status effects.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>Rebuilds the name-hash table from the item list (after items were added).</summary>
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
        {
            if (item == null)
            {
                continue;
            }
            m_itemByHash[item.name.GetStableHashCode()] = item;
            // Each item prefab knows itself as the prefab its items drop as.
            ItemDrop drop = item.GetComponent<ItemDrop>();
            if (drop != null)
            {
                drop.m_itemData.m_dropPrefab = item;
            }
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        return string.IsNullOrEmpty(name) ? null : GetItemPrefab(name.GetStableHashCode());
    }

    public GameObject GetItemPrefab(int hash)
    {
        // This stub rebuilds the hash table whenever its count differs from the item list's count,
        // so prefabs appended to m_items are found without a call to UpdateRegisters. The game
        // only looks the hash up in the table it already has.
        if (m_itemByHash.Count != m_items.Count)
        {
            UpdateRegisters();
        }
        return m_itemByHash.TryGetValue(hash, out GameObject item) && item != null ? item : null;
    }

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (Recipe recipe in m_recipes)
        {
            if (recipe != null && recipe.m_item != null && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name)
            {
                return recipe;
            }
        }
        return null;
    }

    public List<ItemDrop> GetAllItems(ItemDrop.ItemData.ItemType type, string startWith)
    {
        List<ItemDrop> result = new List<ItemDrop>();
        foreach (GameObject prefab in m_items)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop != null && drop.m_itemData.m_shared.m_itemType == type && prefab.name.StartsWith(startWith))
            {
                result.Add(drop);
            }
        }
        return result;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_StatusEffects)
        {
            if (effect != null && effect.NameHash() == nameHash)
            {
                return effect;
            }
        }
        return null;
    }
}
