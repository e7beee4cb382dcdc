// Stand-in for the game's HitData: one blow (damage per type, where, which way, who struck), with damage types and modifiers.
using System;
using System.Collections.Generic;
using UnityEngine;

public class HitData
{
    [Flags]
    public enum DamageType
    {
        Blunt = 1,
        Slash = 2,
        Pierce = 4,
        Chop = 8,
        Pickaxe = 16,
        Fire = 32,
        Frost = 64,
        Lightning = 128,
        Poison = 256,
        Spirit = 512,
    }

    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak,
        SlightlyResistant,
        SlightlyWeak,
    }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public DamageTypes Clone()
        {
            return this;
        }

        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }

        public float GetTotalPhysicalDamage()
        {
            return m_blunt + m_slash + m_pierce;
        }

        public float GetTotalStaggerDamage()
        {
            return m_blunt + m_slash + m_pierce + m_lightning;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier;
            m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }

        /// <summary>Armour takes off physical and elemental damage: full value against small blows, half the blow against big ones.</summary>
        public void ApplyArmor(float armor)
        {
            if (armor <= 0f)
            {
                return;
            }
            float total = m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
            if (total <= 0f)
            {
                return;
            }
            float after = armor < total / 2f ? total - armor : total * total / (armor * 4f);
            float factor = Mathf.Clamp01(after / total);
            m_blunt *= factor;
            m_slash *= factor;
            m_pierce *= factor;
            m_fire *= factor;
            m_frost *= factor;
            m_lightning *= factor;
            m_poison *= factor;
            m_spirit *= factor;
        }

        public void ApplyModifiers(DamageModifiers mods)
        {
            m_blunt *= Factor(mods.m_blunt);
            m_slash *= Factor(mods.m_slash);
            m_pierce *= Factor(mods.m_pierce);
            m_chop *= Factor(mods.m_chop);
            m_pickaxe *= Factor(mods.m_pickaxe);
            m_fire *= Factor(mods.m_fire);
            m_frost *= Factor(mods.m_frost);
            m_lightning *= Factor(mods.m_lightning);
            m_poison *= Factor(mods.m_poison);
            m_spirit *= Factor(mods.m_spirit);
        }

        public static float Factor(DamageModifier modifier)
        {
            switch (modifier)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.SlightlyResistant: return 0.75f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.SlightlyWeak: return 1.25f;
                case DamageModifier.Immune:
                case DamageModifier.Ignore:
                    return 0f;
                default: return 1f;
            }
        }

        public string GetTooltipString()
        {
            List<string> lines = new List<string>();
            Line(lines, "$inventory_damage", m_damage);
            Line(lines, "$inventory_blunt", m_blunt);
            Line(lines, "$inventory_slash", m_slash);
            Line(lines, "$inventory_pierce", m_pierce);
            Line(lines, "$inventory_chop", m_chop);
            Line(lines, "$inventory_pickaxe", m_pickaxe);
            Line(lines, "$inventory_fire", m_fire);
            Line(lines, "$inventory_frost", m_frost);
            Line(lines, "$inventory_lightning", m_lightning);
            Line(lines, "$inventory_poison", m_poison);
            Line(lines, "$inventory_spirit", m_spirit);
            return string.Join("\n", lines);
        }

        private static void Line(List<string> lines, string token, float value)
        {
            if (value > 0f)
            {
                lines.Add(token + ": <color=orange>" + Mathf.RoundToInt(value) + "</color>");
            }
        }

        public override string ToString()
        {
            return GetTooltipString();
        }
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;

        public DamageModifiers Clone()
        {
            return this;
        }

        /// <summary>Each pair sets its types' modifier, but a stronger resistance already there is kept.</summary>
        public void Apply(List<DamageModPair> modifiers)
        {
            if (modifiers == null)
            {
                return;
            }
            foreach (DamageModPair pair in modifiers)
            {
                if ((pair.m_type & DamageType.Blunt) != 0) ApplyIfBetter(ref m_blunt, pair.m_modifier);
                if ((pair.m_type & DamageType.Slash) != 0) ApplyIfBetter(ref m_slash, pair.m_modifier);
                if ((pair.m_type & DamageType.Pierce) != 0) ApplyIfBetter(ref m_pierce, pair.m_modifier);
                if ((pair.m_type & DamageType.Chop) != 0) ApplyIfBetter(ref m_chop, pair.m_modifier);
                if ((pair.m_type & DamageType.Pickaxe) != 0) ApplyIfBetter(ref m_pickaxe, pair.m_modifier);
                if ((pair.m_type & DamageType.Fire) != 0) ApplyIfBetter(ref m_fire, pair.m_modifier);
                if ((pair.m_type & DamageType.Frost) != 0) ApplyIfBetter(ref m_frost, pair.m_modifier);
                if ((pair.m_type & DamageType.Lightning) != 0) ApplyIfBetter(ref m_lightning, pair.m_modifier);
                if ((pair.m_type & DamageType.Poison) != 0) ApplyIfBetter(ref m_poison, pair.m_modifier);
                if ((pair.m_type & DamageType.Spirit) != 0) ApplyIfBetter(ref m_spirit, pair.m_modifier);
            }
        }

        private static void ApplyIfBetter(ref DamageModifier current, DamageModifier wanted)
        {
            if (wanted == DamageModifier.Ignore)
            {
                return;
            }
            if (current == DamageModifier.Normal || DamageTypes.Factor(wanted) < DamageTypes.Factor(current))
            {
                current = wanted;
            }
        }

        public DamageModifier GetModifier(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt;
                case DamageType.Slash: return m_slash;
                case DamageType.Pierce: return m_pierce;
                case DamageType.Chop: return m_chop;
                case DamageType.Pickaxe: return m_pickaxe;
                case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost;
                case DamageType.Lightning: return m_lightning;
                case DamageType.Poison: return m_poison;
                case DamageType.Spirit: return m_spirit;
                default: return DamageModifier.Normal;
            }
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public bool m_blockable = true;
    public bool m_dodgeable = true;
    public bool m_ranged;
    public int m_toolTier;
    public Skills.SkillType m_skill;
    public ZDOID m_attacker;

    /// <summary>The character that struck, kept beside its id so a hit in this one process needs no lookup.</summary>
    public Character m_attackerCharacter;

    public HitData()
    {
    }

    public HitData(float damage)
    {
        m_damage.m_damage = damage;
    }

    public HitData Clone()
    {
        return (HitData)MemberwiseClone();
    }

    public float GetTotalDamage()
    {
        return m_damage.GetTotalDamage();
    }

    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    /// <summary>
    /// This stub returns only the character kept by SetAttacker, so a hit whose m_attacker id was
    /// set directly gives null; the game instead finds the attacker's instance in the scene by that
    /// id and returns its Character.
    /// </summary>
    public Character GetAttacker()
    {
        return m_attackerCharacter != null ? m_attackerCharacter : null;
    }

    public void ApplyResistance(DamageModifiers modifiers)
    {
        m_damage.ApplyModifiers(modifiers);
    }

    public void ApplyArmor(float armor)
    {
        m_damage.ApplyArmor(armor);
    }

    public void ApplyModifier(float multiplier)
    {
        m_damage.Modify(multiplier);
    }
}
