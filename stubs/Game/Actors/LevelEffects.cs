// Stand-in for the game's LevelEffects: how a creature looks at each star level (size and colour shift per level setup).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class LevelEffects : MonoBehaviour
{
    [Serializable]
    public class LevelSetup
    {
        public float m_scale = 1f;
        public float m_hue;
        public float m_saturation;
        public float m_value;
        public bool m_setEmissiveColor;
        public Color m_emissiveColor = Color.white;
        public GameObject m_enableObject;
    }

    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();
    public Character m_character;
    public Vector3 m_baseScale = Vector3.one;
    public int m_appliedLevel;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_baseScale = transform.localScale;
    }

    private void Start()
    {
        if (m_character != null)
        {
            SetupLevelVisualization(m_character.GetLevel());
        }
    }

    /// <summary>Applies the setup for the level (level 2 is the first setup): its scale and the object it turns on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLevelVisualization(int level)
    {
        m_appliedLevel = level;
        if (level <= 1 || m_levelSetups.Count < level - 1)
        {
            return;
        }
        LevelSetup setup = m_levelSetups[level - 2];
        transform.localScale = m_baseScale * setup.m_scale;
        if (setup.m_enableObject != null)
        {
            setup.m_enableObject.SetActive(true);
        }
    }
}
