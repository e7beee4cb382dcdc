using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using UnityEngine;

namespace TreasureMaps;

/// <summary>Keeps a creature's size in step with its level, and adds level setups for levels beyond the ones the game defines. Any failure turns the feature off.</summary>
internal static class CreatureSize
{
    /// <summary>The level of the first star; its setup is the first entry of the level setups.</summary>
    const int FirstStarLevel = 2;
    /// <summary>
    /// The local scale is rewritten only when its x differs by more than this, so repeated
    /// refreshes leave an unchanged transform alone.
    /// </summary>
    private const float SmallestScaleChange = 0.0001f;
    private const string CllcGuid = "org.bepinex.plugins.creaturelevelcontrol";

    /// <summary>
    /// Null until first read; the plugin lookup then runs once and its result is kept.
    /// </summary>
    private static bool? cllc;
    private static bool failed;

    /// <summary>
    /// Weak keys let an entry go with its character, and each character keeps the base scale
    /// recorded on its first refresh.
    /// </summary>
    private static readonly ConditionalWeakTable<Character, Info> Infos = new();

    /// <summary>Every level setup this mod has added.</summary>
    private static readonly ConditionalWeakTable<LevelEffects.LevelSetup, object> Added = new();

    /// <summary>Whether Creature Level Control is loaded.</summary>
    private static bool Cllc => cllc ??= Chainloader.PluginInfos.ContainsKey(CllcGuid);

    /// <summary>Whether this mod handles creature sizes, which it does when Creature Level Control is not loaded.</summary>
    internal static bool Managed => !Cllc;

    /// <summary>Adds level setups until there is one for every star up to the level, each continuing the spread between the last two original setups.</summary>
    internal static void AddMissingLevels(LevelEffects effects, int level)
    {
        if (failed || effects == null || !TreasureMapsPlugin.ExtraStarLooks.Value || Cllc) return;

        try
        {
            var setups = effects.m_levelSetups;
            // Level L needs setups for levels 2 to L, which is L - 1 entries: level 5 needs 4, so
            // 4 or more setups means nothing to add.
            if (setups == null || setups.Count == 0 || setups.Count >= level - 1) return;
            // Steps come from original setups only, so setups added earlier never change the
            // spread.
            var last = LastOriginal(setups);
            LevelEffects.LevelSetup previous = null;
            var index = setups.IndexOf(last);
            if (index > 0) previous = setups[index - 1];

            // With no setup before the last original, steps are measured from scale 1 and zero
            // colour. The scale step is never negative, so added levels never shrink: originals at
            // 1.1 and 1.2 give 1.3, 1.4 and so on.
            var stepScale = Mathf.Max(0f, last.m_scale - (previous?.m_scale ?? 1f));
            var stepHue = last.m_hue - (previous?.m_hue ?? 0f);
            var stepSaturation = last.m_saturation - (previous?.m_saturation ?? 0f);
            var stepValue = last.m_value - (previous?.m_value ?? 0f);

            while (setups.Count < level - 1)
            {
                // Each new setup builds on the one before it, but the emissive colour and enabled
                // object always come from the last original.
                var before = setups[setups.Count - 1];
                var setup = new LevelEffects.LevelSetup
                {
                    m_scale = before.m_scale + stepScale,
                    m_hue = Mathf.Clamp(before.m_hue + stepHue, -1f, 1f),
                    m_saturation = Mathf.Clamp(before.m_saturation + stepSaturation, -1f, 1f),
                    m_value = Mathf.Clamp(before.m_value + stepValue, -1f, 1f),
                    m_setEmissiveColor = last.m_setEmissiveColor,
                    m_emissiveColor = last.m_emissiveColor,
                    m_enableObject = last.m_enableObject,
                };
                // Marking it keeps it out of the last-original search and the original top scale.
                Added.Add(setup, null);
                setups.Add(setup);
            }
        }
        catch (Exception e) { Fail(e); }
    }

    /// <summary>
    /// Sets the creature's size for its level. A creature whose level effects sit on its own transform takes the scale of its level setup, times the boss scale, capped at its largest original setup scale or <see cref="TreasureMapsPlugin.MaxCreatureScale" /> outside limited interiors.
    /// Any other creature keeps its base size, times the boss scale up to that limit, and its level effects are kept from growing past the cap.
    /// </summary>
    internal static void Refresh(Character character)
    {
        if (failed || character == null) return;

        try
        {
            var transform = character.transform;
            var info = Infos.GetOrCreateValue(character);
            var effects = character.GetComponentInChildren<LevelEffects>();
            var own = effects != null && effects.transform == transform;
            var level = character.GetLevel();
            // Recorded once, while unset at -1. A starred creature with its own level effects
            // records 1, since that transform is the one setup scales are written to.
            if (info.BaseScale < 0f) info.BaseScale = own && level >= FirstStarLevel ? 1f : transform.localScale.x;

            // Never below 1, so the boss setting cannot shrink a boss.
            var bossScale = TreasureSpawner.IsBoss(Zdo(character)) ? Mathf.Max(1f, TreasureMapsPlugin.BossScale.Value) : 1f;
            var small = character.InInterior() && TreasureMapsPlugin.DungeonSizeLimit.Value;
            var maxScale = Mathf.Max(1f, TreasureMapsPlugin.MaxCreatureScale.Value);
            if (own)
            {
                var scale = StarScale(effects, level, info.BaseScale);
                // The cap ignores added setups. Example: base 1, original top 1.3, limit 2, setup
                // 1.4, boss 1.5 gives 2.1, capped to 2, or to 1.3 in a limited interior.
                var baseTop = Mathf.Max(info.BaseScale, VanillaTopScale(effects));
                var top = small ? baseTop : Mathf.Max(baseTop, maxScale);
                SetScale(transform, Mathf.Min(scale * bossScale, top));
            }
            else
            {
                var scale = info.BaseScale;
                // In a limited interior the boss scale is not applied at all.
                SetScale(transform, small
                    ? scale
                    : scale * Mathf.Min(bossScale, maxScale));
                if (effects != null)
                {
                    // The level effects grow no larger than the largest original setup scale, or the size limit outside limited interiors.
                    var baseTop = Mathf.Max(1f, VanillaTopScale(effects));
                    var top = small ? baseTop : Mathf.Max(baseTop, maxScale);
                    var particles = effects.transform;
                    // Only shrinks the level effects; a smaller scale is left as it is.
                    if (particles.localScale.x > top) SetScale(particles, top);
                }
            }
        }
        catch (Exception e) { Fail(e); }
    }

    /// <summary>The scale of the level's setup, or the base scale where there is none.</summary>
    private static float StarScale(LevelEffects effects, int level, float baseScale)
    {
        var setups = effects.m_levelSetups;
        var index = level - FirstStarLevel;
        // Level 1 gives index -1, and levels past the last setup also fall back to the base scale.
        if (index < 0 || setups == null || setups.Count <= index) return baseScale;
        return setups[index].m_scale;
    }

    /// <summary>The largest scale among the setups this mod did not add.</summary>
    private static float VanillaTopScale(LevelEffects effects)
    {
        // Stays 0 when every setup was added; callers take the larger of this and the base scale
        // or 1.
        var top = 0f;
        if (effects.m_levelSetups == null) return top;
        foreach (var setup in effects.m_levelSetups)
            if (setup != null && !IsAdded(setup)) top = Mathf.Max(top, setup.m_scale);
        return top;
    }

    /// <summary>The last setup this mod did not add, or the last setup where all were added.</summary>
    private static LevelEffects.LevelSetup LastOriginal(List<LevelEffects.LevelSetup> setups)
    {
        for (var i = setups.Count - 1; i >= 0; i--)
            if (!IsAdded(setups[i])) return setups[i];
        return setups[setups.Count - 1];
    }

    private static bool IsAdded(LevelEffects.LevelSetup setup) => Added.TryGetValue(setup, out _);

    private static ZDO Zdo(Character character)
    {
        var nview = character.GetComponent<ZNetView>();
        return nview != null ? nview.GetZDO() : null;
    }

    private static void SetScale(Transform transform, float scale)
    {
        if (Mathf.Abs(transform.localScale.x - scale) > SmallestScaleChange)
            transform.localScale = Vector3.one * scale;
    }

    private static void Fail(Exception e)
    {
        // Stays set, so every later call returns at once.
        failed = true;
        TreasureMapsPlugin.Log.LogWarning("Creature size and extra star looks failed and are turned off: " + e);
    }

    private class Info
    {
        internal float BaseScale = -1f;
    }
}
