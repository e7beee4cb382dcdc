// Stand-in for the game's EffectList: sounds and particles played at a spot; nothing is seen here, but the listed prefabs are still created.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public bool HasEffects()
    {
        return m_effectPrefabs != null && m_effectPrefabs.Length > 0;
    }

    /// <summary>Creates each enabled effect prefab at the spot; the plain stand-in effects remove themselves.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID source = default)
    {
        List<GameObject> created = new List<GameObject>();
        if (m_effectPrefabs == null)
        {
            return created.ToArray();
        }
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null)
            {
                continue;
            }
            GameObject instance = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_attach && baseParent != null)
            {
                instance.transform.SetParent(baseParent);
            }
            if (scale != 1f)
            {
                instance.transform.localScale *= scale;
            }
            created.Add(instance);
        }
        return created.ToArray();
    }
}
