// Stand-in for the game's SpawnSystem: the world's creature spawn rules per biome, read from its spawn lists (kept on the zone controller prefab).
using System;
using System.Collections.Generic;
using UnityEngine;

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public bool m_devDisabled;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public float m_spawnDistance = 10f;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_minOceanDepth;
        public float m_maxOceanDepth;
        public bool m_spawnAtNight = true;
        public bool m_spawnAtDay = true;
        public bool m_inForest = true;
        public bool m_outsideForest = true;
        public bool m_inLava;
        public bool m_outsideLava = true;
        public string m_requiredGlobalKey = "";
        public string m_requiredEnvironment = "";
        public string m_requiredPersistentEvent = "";
    }

    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    /// <summary>Every rule of every list that may spawn in the biome.</summary>
    public List<SpawnData> GetSpawners(Heightmap.Biome biome)
    {
        List<SpawnData> result = new List<SpawnData>();
        foreach (SpawnSystemList list in m_spawnLists)
        {
            if (list == null)
            {
                continue;
            }
            foreach (SpawnData data in list.m_spawners)
            {
                if (data != null && data.m_enabled && (data.m_biome & biome) != 0)
                {
                    result.Add(data);
                }
            }
        }
        return result;
    }
}
