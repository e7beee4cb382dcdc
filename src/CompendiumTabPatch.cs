/*
 * A Harmony postfix on TextsDialog.UpdateTextsList that inserts a treasure statistics entry into
 * the dialog's text list each time the list is rebuilt. Prepare skips the whole patch when the
 * target method cannot be found.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;

namespace TreasureMaps
{
    // Adds a "Treasures" tab to the TextsDialog. Those tabs are just the m_texts list, and the
    // dialog rebuilds that list through UpdateTextsList every time it opens - so a Postfix can
    // splice our entry in on every open.
    [HarmonyPatch]
    internal static class CompendiumTabPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(TextsDialog), "UpdateTextsList");
        }

        private static bool Prepare()
        {
            return TargetMethod() != null;
        }

        private static void Postfix(List<TextsDialog.TextInfo> ___m_texts)
        {
            // Nothing is added until a local player exists, because the entry's text comes from
            // TreasureStats.
            if (___m_texts == null || Player.m_localPlayer == null) return;

            // Right after the active effects tab, or first if there is none.
            string topic = Localization.instance.Localize("$inventory_activeeffects");
            int position = 0;
            for (int i = 0; i < ___m_texts.Count; i++)
            {
                // Compares against the localized topic. If the active effects entry is found at
                // index 2, the new entry goes in at 3; if it is absent, position stays 0.
                if (___m_texts[i].m_topic == topic) { position = i + 1; break; }
            }
            ___m_texts.Insert(position, new TextsDialog.TextInfo(Localization.instance.Localize("$tm_codex_topic"), TreasureStats.BuildText()));
        }
    }
}
