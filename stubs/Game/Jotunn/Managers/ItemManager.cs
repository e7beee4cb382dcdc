// Stand-in for Jotunn's ItemManager: adds mods' items to the game's item database and networked prefabs.
using System.Collections.Generic;
using BepInEx.Logging;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    /// <summary>
    /// Keeps mods' items in a list and rejects any item that lacks a prefab or ItemDrop, or whose
    /// name is already taken; each accepted item goes to PrefabManager and, if ObjectDB exists,
    /// into its items and hash table.
    /// </summary>
    public class ItemManager
    {
        private static ItemManager instance;

        public static ItemManager Instance
        {
            get => instance ??= new ItemManager();
            internal set => instance = value;
        }

        public List<CustomItem> Items { get; } = new List<CustomItem>();

        /// <summary>Registers the item at once if the game's item database is up, otherwise once it is.</summary>
        public bool AddItem(CustomItem customItem)
        {
            if (customItem.ItemPrefab == null || customItem.ItemDrop == null)
            {
                Logger.CreateLogSource("Jotunn").LogError("Cannot add an item without a prefab and an ItemDrop");
                return false;
            }
            foreach (var item in Items)
            {
                if (item.ItemPrefab.name == customItem.ItemPrefab.name)
                {
                    Logger.CreateLogSource("Jotunn").LogWarning("An item named " + customItem.ItemPrefab.name + " already exists");
                    return false;
                }
            }
            Items.Add(customItem);
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            RegisterToObjectDB();
            return true;
        }

        public CustomItem GetItem(string itemName)
        {
            return Items.Find(item => item.ItemPrefab.name == itemName);
        }

        internal void RegisterToObjectDB()
        {
            var db = ObjectDB.instance;
            if (db == null) return;
            foreach (var item in Items)
            {
                GameObject prefab = item.ItemPrefab;
                if (db.m_items.Contains(prefab)) continue;
                db.m_items.Add(prefab);
                db.m_itemByHash[prefab.name.GetStableHashCode()] = prefab;
            }
        }
    }
}
