// Stand-in for the game's StatusEffect: a timed effect on a character that can change its speed, regeneration, carry weight, stagger and resistances.
using System.Collections.Generic;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_speedModifier;
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_addMaxCarryWeight;
    public float m_staggerModifier;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();

    public Character m_character;
    public float m_time;
    public int m_nameHash;

    public int NameHash()
    {
        if (m_nameHash == 0)
        {
            m_nameHash = name.GetStableHashCode();
        }
        return m_nameHash;
    }

    public StatusEffect Clone()
    {
        return Instantiate(this);
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_time = 0f;
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public float GetRemaningTime() => m_ttl > 0f ? m_ttl - m_time : 0f;

    public virtual void ModifySpeed(float baseSpeed, ref float speed)
    {
        speed += baseSpeed * m_speedModifier;
    }

    public virtual void ModifyHealthRegen(ref float regenMultiplier)
    {
        regenMultiplier *= m_healthRegenMultiplier;
    }

    public virtual void ModifyStaminaRegen(ref float staminaRegen)
    {
        staminaRegen *= m_staminaRegenMultiplier;
    }

    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        limit += m_addMaxCarryWeight;
    }

    public virtual void ModifyStagger(float baseValue, ref float use)
    {
        use += baseValue * m_staggerModifier;
    }

    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
    {
        modifiers.Apply(m_mods);
    }
}
