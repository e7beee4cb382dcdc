// Stand-in for the game's MonsterAI: the mind of a hostile creature (what BaseAI does, plus its attack interval).
using UnityEngine;

public class MonsterAI : BaseAI
{
    public float m_minAttackInterval = 1f;
    public bool m_despawnInDay;
    public float m_attackTimer;

    public void SetDespawnInDay(bool despawn)
    {
        m_despawnInDay = despawn;
        m_nview?.GetZDO()?.Set("DespawnInDay", despawn);
    }

    public bool DespawnInDay() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetBool("DespawnInDay", m_despawnInDay) : m_despawnInDay;

    public override void UpdateAI(float dt)
    {
        m_attackTimer -= dt;
        // A night creature with nothing to fight goes away once it is day.
        if (DespawnInDay() && m_targetCreature == null && EnvMan.instance != null && EnvMan.instance.IsDay())
        {
            m_nview?.Destroy();
            return;
        }
        base.UpdateAI(dt);
    }

    protected override void DoAttack(Character target)
    {
        if (m_attackTimer > 0f)
        {
            return;
        }
        m_attackTimer = m_minAttackInterval;
        base.DoAttack(target);
    }
}
