// Stand-in for the game's MineRock: a rock mined down by hits.
using System.Runtime.CompilerServices;
using UnityEngine;

public class MineRock : MonoBehaviour
{
    public string m_name = "rock";
    public float m_health = 50f;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>
    /// Ignores tool tier and drops nothing, unlike the game's rock, which checks both.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - hit.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f)
        {
            m_nview.Destroy();
        }
    }
}
