/*
 * When the Dvergr Redux plugin is loaded, a prefix on its captive quest's reward method may
 * replace the usual reward. By a configured percent chance, it rolls a Deep North champion item at
 * a configured tier, gives it to the player and rewrites the reward message. Bind has to run
 * before the patched reward fires, since GiveChampion reads the three config entries it creates.
 * If the reward method can't be found, a warning is logged and nothing is patched.
 */
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TreasureMaps;

// With Dvergr Redux installed, the captive freed in its quest may hand out Deep North champion gear instead of
// its usual reward.
internal static class DvergrReduxCompat
{
    internal const string Guid = "com.examplemodder.dvergrredux";
    private const string QuestType = "DvergrRedux.CaptiveQuest";
    private const string RewardMethod = "GiveReward";
    private const string Section = "3g - Dvergr Redux";
    private const float DefaultChance = 25f;
    private const float MinChance = 0f;
    private const float MaxChance = 100f;
    private const int DefaultTier = 1;
    private const int MinTier = 1;
    private const int MaxTier = 3;
    private const Heightmap.Biome RewardBiome = Heightmap.Biome.DeepNorth;

    private static ConfigEntry<float> ChampionChance;
    private static ConfigEntry<int> ChampionTier;
    private static ConfigEntry<string> RewardName;

    internal static void Bind(TreasureMapsPlugin plugin)
    {
        ChampionChance = plugin.Admin<float>(Section, "CaptiveChampionChance", DefaultChance,
            "Dvergr Redux only: percent chance the Dvergr you free in Morkhalla gives you a piece of Deep North champion gear instead of their normal reward. Needs Dungeon Champion Loot to be enabled. 0 turns it off.",
            new AcceptableValueRange<float>(MinChance, MaxChance));
        ChampionTier = plugin.Admin<int>(Section, "CaptiveChampionTier", DefaultTier,
            "Dvergr Redux only: which Dungeon Key tier the champion gear is rolled as. Higher tiers roll stronger stats.",
            new AcceptableValueRange<int>(MinTier, MaxTier));
        RewardName = plugin.Admin<string>(Section, "CaptiveChampionName", "a champion {0}",
            "Dvergr Redux only: how the champion gear is named in the Dvergr's reward message. {0} is the item's name.", null);
    }

    internal static void Setup(Harmony harmony)
    {
        // Unless a plugin with this Guid is loaded, nothing is looked up or patched.
        if (!Chainloader.PluginInfos.ContainsKey(Guid)) return;

        System.Type quest = AccessTools.TypeByName(QuestType);
        MethodInfo reward = quest != null ? AccessTools.Method(quest, RewardMethod, new[] { typeof(Player) }) : null;
        // The return type is checked because the prefix writes a string into __result, so a method
        // of another shape can't be patched.
        if (reward == null || reward.ReturnType != typeof(string))
        {
            TreasureMapsPlugin.Log.LogWarning("Dvergr Redux is installed but its Morkhalla captive reward wasn't found; its Dvergr won't give champion gear.");
            return;
        }
        harmony.Patch(reward, prefix: new HarmonyMethod(typeof(DvergrReduxCompat), nameof(GiveChampion)));
    }

    /// <summary>
    /// Returning true lets Dvergr Redux's own GiveReward run, and every bail-out does this so the
    /// usual reward stays. Returning false skips it, and __result becomes the message shown.
    /// </summary>
    private static bool GiveChampion(Player player, ref string __result)
    {
        try
        {
            if (player == null || DungeonWeapons.Enabled == null || !DungeonWeapons.Enabled.Value || ObjectDB.instance == null) return true;
            // Random.value lies in 0..1, so scaled by 100 it is measured against the percent: with
            // 25, only rolls below 25 give champion gear, about one in four, and 0 never does.
            if (UnityEngine.Random.value * MaxChance >= ChampionChance.Value) return true;

            ItemDrop.ItemData item = DungeonWeapons.RollItem(RewardBiome, ChampionTier.Value);
            if (item == null) return true;

            // No room in the pack: dropped at the player's feet instead.
            Inventory inventory = player.GetInventory();
            if (!inventory.CanAddItem(item) || !inventory.AddItem(item))
            {
                Transform at = player.transform;
                ItemDrop.DropItem(item, 0, at.position + at.forward + Vector3.up, at.rotation);
            }

            string name = Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name;
            // With the default "a champion {0}" and an item localized as "Sword", the message
            // reads "a champion Sword".
            __result = string.Format(RewardName.Value, name);
            return false;
        }
        catch (System.Exception ex)
        {
            // Logging only the message and returning true falls back to the normal reward.
            TreasureMapsPlugin.Log.LogWarning("Dvergr Redux champion reward failed: " + ex.Message);
            return true;
        }
    }
}
