/*
 * Harmony patches on the game's fishing float drive bites for fishing hunts. Before each
 * FixedUpdate, the owner's float gets a tug in FishingTreasure.Tugs once it comes near a fishing
 * hunt's pin that has not been landed. The tug adds up time in the water until a random bite time
 * and then plays nibbles. The tug goes to Postfix through __state, and once the float's view is no
 * longer valid, Postfix lands or loses the catch by the line length. The destroy patch settles any
 * tug still held.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TreasureMaps;

/// <summary>Waits for a bite while a float lies in the water near a fishing hunt's pin, then nibbles until the float is reeled in or lost.</summary>
[HarmonyPatch(typeof(FishingFloat), "FixedUpdate")]
internal static class FishingTreasureUpdatePatch
{
    private static void Prefix(FishingFloat __instance, ZNetView ___m_nview, out FishingTreasure.Tug __state)
    {
        __state = null;
        // Only the owner of a valid float runs the tug, and only while a local player exists;
        // __state stays null, so Postfix does nothing.
        if (___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner() || Player.m_localPlayer == null) return;
        var hunt = FishingTreasure.HuntAt(__instance.transform.position);
        FishingTreasure.Tugs.TryGetValue(__instance, out var tug);
        if (tug == null)
        {
            if (hunt == null) return;
            // Min and Max order the configured range even when the settings are reversed, e.g. a
            // minimum of 8 and a maximum of 5 give Range(5, 8).
            var low = Mathf.Min(TreasureMapsPlugin.FishingBiteMin.Value, TreasureMapsPlugin.FishingBiteMax.Value);
            var high = Mathf.Max(TreasureMapsPlugin.FishingBiteMin.Value, TreasureMapsPlugin.FishingBiteMax.Value);
            tug = new FishingTreasure.Tug { HuntId = hunt.Id, BiteAt = UnityEngine.Random.Range(low, high) };
            FishingTreasure.Tugs[__instance] = tug;
        }
        else if (!tug.Hooked && (hunt == null || hunt.Id != tug.HuntId))
        {
            // The float left the hunt's fishing area before a bite.
            FishingTreasure.Tugs.Remove(__instance);
            return;
        }

        // Time counts only while the float is in the water, and leaving the water does not reset
        // it, so a BiteAt of 6 needs about 6 seconds of in-water fixed updates in total.
        if (!tug.Hooked)
        {
            if (!FishingTreasure.InWater(__instance)) return;
            tug.TimeInZone += Time.fixedDeltaTime;
            if (tug.TimeInZone >= tug.BiteAt)
            {
                tug.Hooked = true;
                // The bait is read at the bite, and Land later uses this recorded bait.
                tug.Bait = __instance.GetBait();
                tug.NextNibble = Time.time + FishingTreasure.FirstNibbleDelay;
                __instance.m_nibbleEffect.Create(__instance.transform.position, Quaternion.identity, null, 1f, -1, default);
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$tm_msg_fish_bite"));
            }
        }
        else if (Time.time >= tug.NextNibble)
        {
            // After the first nibble, further nibbles come at random gaps of 1.2 to 2.5 seconds.
            tug.NextNibble = Time.time + UnityEngine.Random.Range(FishingTreasure.ShortestNibbleGap, FishingTreasure.LongestNibbleGap);
            __instance.m_nibbleEffect.Create(__instance.transform.position, Quaternion.identity, null, 1f, -1, default);
        }
        __state = tug;
    }

    private static void Postfix(FishingFloat __instance, ZNetView ___m_nview, float ___m_lineLength, FishingTreasure.Tug __state)
    {
        if (__state == null || !__state.Hooked) return;
        // A view that is still valid means the float exists after this FixedUpdate, so nothing is
        // settled yet.
        if (___m_nview != null && ___m_nview.IsValid()) return; // the float is still out
        // Removing the tug here keeps the destroy patch from reporting the same catch a second
        // time.
        FishingTreasure.Tugs.Remove(__instance);
        // A line reeled in to 0.6 or shorter counts as landed; a longer line means the catch got
        // away.
        if (___m_lineLength <= FishingTreasure.LandedLineLength)
        {
            FishingTreasure.Land(__state.HuntId, __state.Bait);
            return;
        }
        FishingTreasure.Lost(__state);
    }
}

[HarmonyPatch(typeof(FishingFloat), "OnDestroy")]
internal static class FishingTreasureDestroyPatch
{
    /// <summary>A float destroyed while a catch is hooked loses the catch.</summary>
    private static void Postfix(FishingFloat __instance)
    {
        // Tugs that are not hooked are dropped silently, because Lost only reports hooked ones.
        if (!FishingTreasure.Tugs.TryGetValue(__instance, out var tug)) return;
        FishingTreasure.Tugs.Remove(__instance);
        FishingTreasure.Lost(tug);
    }
}
