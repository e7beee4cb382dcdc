// Stand-in for the game's Skills: the skill kinds items and hits name, and a level per skill for a player.
using System.Collections.Generic;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0,
        Swords = 1,
        Knives = 2,
        Clubs = 3,
        Polearms = 4,
        Spears = 5,
        Blocking = 6,
        Axes = 7,
        Bows = 8,
        ElementalMagic = 9,
        BloodMagic = 10,
        Unarmed = 11,
        Pickaxes = 12,
        WoodCutting = 13,
        Crossbows = 14,
        Jump = 100,
        Sneak = 101,
        Run = 102,
        Swim = 103,
        Fishing = 104,
        Ride = 110,
        All = 999,
    }

    public readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType skill)
    {
        return m_levels.TryGetValue(skill, out float level) ? level : 0f;
    }

    public float GetSkillFactor(SkillType skill)
    {
        return Mathf.Clamp01(GetSkillLevel(skill) / 100f);
    }

    public void RaiseSkill(SkillType skill, float value = 1f)
    {
        if (skill == SkillType.None)
        {
            return;
        }
        // Here the level rises at once by a tenth of value, up to 100; the game instead builds up
        // progress toward the next whole level, scaled by the skill's increase step.
        m_levels[skill] = Mathf.Min(100f, GetSkillLevel(skill) + value * 0.1f);
    }
}
