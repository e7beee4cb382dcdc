// Stand-in for Jotunn's CustomItem: a mod's item prefab (its own, or a renamed copy of a game item) and its ItemDrop.
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }

        /// <summary>Copies the game's item basePrefabName under the new name; ItemDrop is null if that fails.</summary>
        public CustomItem(string name, string basePrefabName)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (ItemPrefab == null) return;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            if (ItemDrop != null) ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
        }

        /// <summary>A mod's own item prefab.</summary>
        public CustomItem(GameObject itemPrefab)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
            if (ItemDrop != null) ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
        }
    }
}
