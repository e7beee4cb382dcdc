// Stand-in for the game's SEMan: the status effects on one character, and how together they change its speed, regeneration, carry weight, stagger and resistances.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SEMan
{
    public Character m_character;
    public ZNetView m_nview;
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false)
    {
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime)
            {
                existing.m_time = 0f;
            }
            return existing;
        }
        StatusEffect copy = statusEffect.Clone();
        copy.Setup(m_character);
        m_statusEffects.Add(copy);
        return copy;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            if (effect.NameHash() == nameHash)
            {
                return effect;
            }
        }
        return null;
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    /// <summary>
    /// This stub only takes the effect out of the list, so the effect is never stopped. The game
    /// stops the effect before it removes it.
    /// </summary>
    public bool RemoveStatusEffect(int nameHash)
    {
        StatusEffect effect = GetStatusEffect(nameHash);
        return effect != null && m_statusEffects.Remove(effect);
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    /// <summary>
    /// Finished effects are dropped here without being stopped, unlike the game, which stops each
    /// finished effect before removing it.
    /// </summary>
    public void Update(float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            m_statusEffects[i].UpdateStatusEffect(dt);
            if (m_statusEffects[i].IsDone())
            {
                m_statusEffects.RemoveAt(i);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        float baseSpeed = speed;
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifySpeed(baseSpeed, ref speed);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyHealthRegen(ref float regenMultiplier)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyHealthRegen(ref regenMultiplier);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyStaminaRegen(ref float staminaMultiplier)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyStaminaRegen(ref staminaMultiplier);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyMaxCarryWeight(baseLimit, ref limit);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyStagger(float baseValue, ref float use)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyStagger(baseValue, ref use);
        }
    }

    public void ApplyDamageMods(ref HitData.DamageModifiers mods)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyDamageMods(ref mods);
        }
    }
}
