using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace TreasureMaps;

// The game draws stars for a creature's level only up to level 3. A creature above that gets one more star per level
// beside the game's own, cloned from one of the game's stars at the spacing the game used, so the bar's own scaling
// still applies.

[HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.UpdateHuds))]
internal static class ExtraStarsPatch
{
    private const int HighestVanillaLevel = 3;
    private const int StarsNeededForSpacing = 2;
    private const float SmallestStarStep = 8f;

    private static readonly Type HudData = AccessTools.Inner(typeof(EnemyHud), "HudData");
    private static readonly FieldInfo CharacterField = HudData != null ? AccessTools.Field(HudData, "m_character") : null;
    private static readonly FieldInfo Level2Field = HudData != null ? AccessTools.Field(HudData, "m_level2") : null;
    private static readonly FieldInfo Level3Field = HudData != null ? AccessTools.Field(HudData, "m_level3") : null;

    internal const string StarName = "TM_ExtraStar";

    // Checked once and the answer kept: it runs for every creature on every frame, and which plugins are loaded doesn't
    // change while one is.
    private static bool? skip;
    private static bool failed;

    internal static void Reset() => skip = null;

    /// <summary>
    /// Reset clears the kept answer so it is worked out again. With Creature Level Control loaded,
    /// no extra stars are drawn.
    /// </summary>
    private static bool Skip => (skip ??= !TreasureMapsPlugin.ExtraStars.Value ||
                                          Chainloader.PluginInfos.ContainsKey("org.bepinex.plugins.creaturelevelcontrol"));

    private static readonly List<RectTransform> extras = new List<RectTransform>();

    private static void Postfix(System.Collections.IDictionary ___m_huds)
    {
        // After one failure it stays off for the rest of the session.
        if (failed || ___m_huds == null || CharacterField == null || Level3Field == null || Skip) return;
        try
        {
            foreach (object hud in ___m_huds.Values)
            {
              if (hud == null) continue;
              Character character = CharacterField.GetValue(hud) as Character;
              RectTransform level3 = Level3Field.GetValue(hud) as RectTransform;
              if (character == null || level3 == null) continue;

              int level = character.GetLevel();
              // Level 5 gets 2 extra stars; level 3 or below gets none.
              int extra = Mathf.Max(0, level - HighestVanillaLevel);

              // The extra stars live in the level-3 row, so it has to be on when any are due.
              if (extra > 0 && !level3.gameObject.activeSelf) level3.gameObject.SetActive(true);

              RectTransform level2 = Level2Field != null ? Level2Field.GetValue(hud) as RectTransform : null;
              Show(level3, level2, extra);
            }
        }
        catch (Exception ex)
        {
            failed = true;
            TreasureMapsPlugin.Log.LogWarning($"Showing extra creature stars failed and is turned off: {ex.Message}");
        }
    }

    private static void Show(RectTransform level3, RectTransform level2, int extra)
    {
        // The game's own stars, wherever they've put them, with any of ours kept aside - m_huds only grows, so on a
        // bar that's already drawn once the three are no longer the first three children.
        extras.Clear();
        RectTransform first = null;
        RectTransform last = null;
        int vanilla = 0;
        foreach (Transform child in level3)
          if (child is RectTransform star)
          {
            // Our copies are told apart from the game's stars by their name prefix alone.
            if (child.name.StartsWith(StarName, StringComparison.Ordinal)) extras.Add(star);
            else { if (first == null) first = star; last = star; vanilla++; }
          }

        // Nothing to show and nothing to hide.
        if (extra <= 0 && extras.Count == 0) return;

        // With a single star in the row, the copies are offset a whole star's width from it.
        RectTransform template = last;
        Vector2 start;
        Vector2 step;
        if (vanilla >= StarsNeededForSpacing)
        {
            // Average spacing of the game's stars: first at x 0 and last at x 20 across three
            // stars gives a step of 10.
            step = (last.anchoredPosition - first.anchoredPosition) / (vanilla - 1);
            start = last.anchoredPosition;
        }
        else if (last != null)
        {
            step = new Vector2(last.rect.width, 0f);
            start = last.anchoredPosition;
        }
        else
        {
            // No star of the game's own in this row: one from the level-2 row is copied instead, and the row is
            // centred on the bar.
            template = level2 != null && level2.childCount > 0 ? level2.GetChild(0) as RectTransform : level2;
            if (template == null) return;
            step = new Vector2(template.rect.width, 0f);
            // Copies sit at start + step * 1..extra around the bar's centre, so the row is centred when
            // start is (extra + 1) / 2 steps to the left.
            start = -step * (extra + 1) / 2f;
        }

        if (step.sqrMagnitude < 1f)
        {
            // Too cramped to measure: the star's own width, at least SmallestStarStep.
            step = new Vector2(Mathf.Max(SmallestStarStep, template.rect.width), 0f);
        }

        // Copies are only ever added, never destroyed. Surplus ones are hidden below.
        while (extras.Count < extra)
        {
            RectTransform star = UnityEngine.Object.Instantiate(template, level3);
            // The prefix lets the next scan recognise the copy as ours.
            star.name = StarName + extras.Count;
            star.gameObject.SetActive(true);

            // A row that had none of the game's own carries no size from its own anchors either, so each star is
            // pinned to the bar's centre line first - its pivot then being where it's placed - rather than left at
            // whatever corner the prefab happened to be authored with.
            if (last == null) star.anchorMin = star.anchorMax = star.pivot = Anchor.Centre;
            // The first copy sits one step past the last star, not on top of it.
            star.anchoredPosition = start + step * (extras.Count + 1);
            extras.Add(star);
        }

        for (int i = 0; i < extras.Count; i++)
        {
            // With four built and two due, the first two show and the other two are hidden.
            bool lit = i < extra;
            if (extras[i].gameObject.activeSelf != lit) extras[i].gameObject.SetActive(lit);
        }
    }
}

// Creatures above the levels the game dresses get their looks and size from CreatureSize.
[HarmonyPatch(typeof(LevelEffects), nameof(LevelEffects.SetupLevelVisualization))]
internal static class ExtraStarLooksPatch
{
    private static void Prefix(LevelEffects __instance, int level)
    {
        // Runs before the game's setup for this level.
        CreatureSize.AddMissingLevels(__instance, level);
    }

    // After the game's own pass, so the size CreatureSize manages wins over the game's.
    private static void Postfix(LevelEffects __instance)
    {
        if (CreatureSize.Managed) CreatureSize.Refresh(__instance.GetComponentInParent<Character>());
    }
}
