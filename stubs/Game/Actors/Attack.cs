// Stand-in for the game's Attack: one swing of a weapon, its stamina and eitr cost, and the blow it lands.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class Attack
{
    public enum AttackType
    {
        Horizontal,
        Vertical,
        Projectile,
        None,
        Area,
        TriggerProjectile,
    }

    public AttackType m_attackType;
    public string m_attackAnimation = "swing";
    public float m_attackStamina = 10f;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_drawStaminaDrain;
    public float m_drawEitrDrain;
    public float m_reloadStaminaDrain;
    public float m_reloadEitrDrain;
    public float m_attackRange = 2f;
    public float m_attackHeight = 1f;
    public float m_attackAngle = 90f;
    public float m_damageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    /// <summary>Seconds of the swing at animator speed 1; the blow lands halfway through.</summary>
    public float m_attackDuration = 0.6f;

    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public Character m_target;
    public float m_time;
    public bool m_hitDone;
    public bool m_done;

    public Attack Clone()
    {
        return (Attack)MemberwiseClone();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackStamina()
    {
        // Returns the field as it stands, whereas the game's version lowers the cost as the
        // attacker's weapon skill rises.
        return m_attackStamina;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackEitr()
    {
        return m_attackEitr;
    }

    /// <summary>Starts the swing: pays its stamina and eitr, or refuses when the attacker has too little.</summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon, Character target)
    {
        m_character = character;
        m_weapon = weapon;
        m_target = target;
        float stamina = GetAttackStamina();
        float eitr = GetAttackEitr();
        if (stamina > 0f && !character.HaveStamina(stamina + 1f))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_staminarequired");
            return false;
        }
        if (eitr > 0f && !character.HaveEitr(eitr + 1f))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_eitrrequired");
            return false;
        }
        character.UseStamina(stamina);
        character.UseEitr(eitr);
        m_time = 0f;
        m_hitDone = false;
        m_done = false;
        return true;
    }

    /// <summary>Advances the swing by the animator's pace; halfway through, the blow lands on the target if it is still in reach.</summary>
    public void Update(float dt, float animationSpeed)
    {
        if (m_done)
        {
            return;
        }
        m_time += dt * animationSpeed;
        // The blow lands on a timer once m_time reaches half of m_attackDuration. In the game, the
        // hit is triggered by an animation event instead.
        if (!m_hitDone && m_time >= m_attackDuration / 2f)
        {
            m_hitDone = true;
            DoMeleeAttack();
        }
        if (m_time >= m_attackDuration)
        {
            m_done = true;
        }
    }

    public bool IsDone()
    {
        return m_done;
    }

    /// <summary>
    /// Only the one target can be hit, and only by the distance between the two positions, so
    /// m_attackAngle and m_attackHeight do nothing here. The game's melee sweeps the attack's arc
    /// and can hit anything inside it.
    /// </summary>
    private void DoMeleeAttack()
    {
        if (m_character == null || m_target == null || m_target.IsDead())
        {
            return;
        }
        Vector3 from = m_character.transform.position;
        Vector3 to = m_target.transform.position;
        if (Vector3.Distance(from, to) > m_attackRange + m_target.GetRadius())
        {
            return;
        }
        HitData hit = new HitData();
        hit.m_damage = m_weapon != null ? m_weapon.GetDamage() : new HitData.DamageTypes { m_blunt = 5f };
        hit.m_damage.Modify(m_damageMultiplier);
        hit.m_point = m_target.GetCenterPoint();
        hit.m_dir = (to - from).normalized;
        hit.m_pushForce = (m_weapon != null ? m_weapon.m_shared.m_attackForce : 10f) * m_forceMultiplier;
        hit.m_staggerMultiplier = m_staggerMultiplier;
        hit.m_skill = m_weapon != null ? m_weapon.m_shared.m_skillType : Skills.SkillType.Unarmed;
        hit.SetAttacker(m_character);
        m_target.Damage(hit);
        if (m_weapon != null && m_weapon.m_shared.m_useDurability)
        {
            m_weapon.m_durability = Mathf.Max(0f, m_weapon.m_durability - m_weapon.m_shared.m_useDurabilityDrain);
        }
    }
}
