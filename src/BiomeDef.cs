/*
 * Holds one biome's fixed hunt settings next to its BepInEx config entries, and derives whether
 * the biome is ocean and its localized name.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Reflection.Emit;
using UnityEngine;


namespace TreasureMaps
{
  /* Live configuration per region */
  internal sealed class BiomeDef
  {
    // Static definition
    public Heightmap.Biome Biome;
    /// <summary>
    /// NameToken is not shown to players directly; DisplayName passes it through the game's
    /// localization.
    /// </summary>
    public string Key, NameToken;
    public int Tier;
    public string[] ChestKeywords, IdolKeywords;
    public HuntKind[] Kinds;

    // Configurable
    public ConfigEntry<bool> Enabled;
    public ConfigEntry<int> Price;
    /// <summary>
    /// Each stock count is a ConfigEntry, so code that uses it reads the current setting through
    /// Value.
    /// </summary>
    public ConfigEntry<int> ChestStock, GuardianStock, FishingStock,
                                                                 ShipwreckStock, BountyStock;
    public ConfigEntry<int> BountyReward;
    public ConfigEntry<int> HildirChestsNeeded;
    public ConfigEntry<string> RequiredKey, Guardians,
                                                                 ChestPrefabs, DungeonLocations,
                                                                 DungeonBosses, BountyCreatures;
    public ConfigEntry<bool> LootFollowsBosses;
    public ConfigEntry<string> Metals;
    public ConfigEntry<string> LootBossKeys;

    /// <summary>
    /// Checks for ocean by plain equality, so only a value exactly equal to Ocean counts.
    /// </summary>
    public bool IsOcean => Biome == Heightmap.Biome.Ocean;
    /// <summary>
    /// Localizes again on every access instead of caching the text.
    /// </summary>
    public string DisplayName => Localization.instance.Localize(NameToken);
  }
}
