// Stand-in for the game's SpawnArea: a spawner that now and then spawns one of its weighted creatures around itself, while a player is near and there are not too many already.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SpawnArea : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public GameObject m_prefab;
        public float m_weight = 1f;
        public int m_maxLevel = 1;
        public int m_minLevel = 1;
    }

    public List<SpawnData> m_prefabs = new List<SpawnData>();
    public float m_levelupChance = 15f;
    public float m_spawnIntervalSec = 30f;
    public float m_triggerDistance = 256f;
    public float m_spawnRadius = 2f;
    public float m_nearRadius = 10f;
    public float m_farRadius = 1000f;
    public int m_maxNear = 3;
    public int m_maxTotal = 20;

    public ZNetView m_nview;
    public float m_spawnTimer;
    public readonly List<Character> m_spawnedCreatures = new List<Character>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        m_spawnTimer -= Time.deltaTime;
        if (m_spawnTimer > 0f)
        {
            return;
        }
        m_spawnTimer = m_spawnIntervalSec;
        m_spawnedCreatures.RemoveAll(c => c == null || c.IsDead());
        if (m_spawnedCreatures.Count >= m_maxNear || !Player.IsPlayerInRange(transform.position, m_triggerDistance))
        {
            return;
        }
        SpawnOne();
    }

    /// <summary>Spawns one weighted pick near the area, with a rolled level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnOne()
    {
        SpawnData data = SelectWeightedPrefab();
        if (data == null || data.m_prefab == null)
        {
            return false;
        }
        Vector2 offset = UnityEngine.Random.insideUnitCircle * m_spawnRadius;
        Vector3 point = transform.position + new Vector3(offset.x, 0f, offset.y);
        GameObject created = UnityEngine.Object.Instantiate(data.m_prefab, point, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        Character character = created.GetComponent<Character>();
        if (character != null)
        {
            int level = data.m_minLevel;
            while (level < data.m_maxLevel && UnityEngine.Random.Range(0f, 100f) <= m_levelupChance)
            {
                level++;
            }
            if (level > 1)
            {
                character.SetLevel(level);
            }
            m_spawnedCreatures.Add(character);
        }
        return true;
    }

    private SpawnData SelectWeightedPrefab()
    {
        float total = 0f;
        foreach (SpawnData data in m_prefabs)
        {
            total += Mathf.Max(0f, data.m_weight);
        }
        float pick = UnityEngine.Random.Range(0f, total);
        foreach (SpawnData data in m_prefabs)
        {
            pick -= Mathf.Max(0f, data.m_weight);
            if (pick <= 0f)
            {
                return data;
            }
        }
        return m_prefabs.Count > 0 ? m_prefabs[m_prefabs.Count - 1] : null;
    }
}
