// Stand-in for Jotunn's PrefabManager: finds prefabs by name, clones prefabs for mods, registers mods' prefabs.
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static PrefabManager instance;

        public static PrefabManager Instance
        {
            get => instance ??= new PrefabManager();
            internal set
            {
                instance = value;
                OnVanillaPrefabsAvailable = null;
            }
        }

        /// <summary>Raised once the game's own prefabs (ZNetScene and ObjectDB) are loaded.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>Prefabs mods made or added through Jotunn, by name.</summary>
        public Dictionary<string, GameObject> Prefabs { get; } = new Dictionary<string, GameObject>();

        /// <summary>Stand-in only: the boot calls this once ZNetScene and ObjectDB are awake.</summary>
        public static void RaiseVanillaPrefabsAvailable()
        {
            Instance.RegisterToZNetScene();
            ItemManager.Instance.RegisterToObjectDB();
            OnVanillaPrefabsAvailable?.Invoke();
        }

        /// <summary>A mod's own prefab first, then the game's networked prefabs, then its items.</summary>
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (Prefabs.TryGetValue(name, out var prefab) && prefab != null) return prefab;
            if (ZNetScene.instance != null)
            {
                prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab != null) return prefab;
            }
            return ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        }

        /// <summary>A copy of the named prefab, kept as a prefab (it never wakes) under the new name; null if the base is unknown.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            var basePrefab = GetPrefab(baseName);
            if (basePrefab == null)
            {
                Logger.CreateLogSource("Jotunn").LogError("Could not clone " + baseName + " into " + name + ": no such prefab");
                return null;
            }
            var clone = Object.Instantiate(basePrefab, Engine.PrefabRoot.transform);
            clone.name = name;
            return clone;
        }

        /// <summary>Adds a mod's prefab; it joins the game's networked prefabs now or once they are loaded.</summary>
        public void AddPrefab(GameObject prefab)
        {
            if (Prefabs.TryGetValue(prefab.name, out var existing) && existing != null && existing != prefab)
            {
                Logger.CreateLogSource("Jotunn").LogWarning("A prefab named " + prefab.name + " already exists");
                return;
            }
            Prefabs[prefab.name] = prefab;
            RegisterToZNetScene();
        }

        internal void RegisterToZNetScene()
        {
            var scene = ZNetScene.instance;
            if (scene == null) return;
            foreach (var prefab in Prefabs.Values)
            {
                if (prefab == null || scene.m_prefabs.Contains(prefab)) continue;
                scene.m_prefabs.Add(prefab);
                scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }
    }
}
