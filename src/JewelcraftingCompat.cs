/*
 * Attaches Jewelcrafting gem effects to champion items without a compile-time reference. Setup
 * looks up Jewelcrafting's types and members by name, keeps them in static fields and patches the
 * per-item effect calculation with PerItemPostfix. Roll stores random seeds and a gem tier in an
 * item's custom data, and Resolve later maps each seed onto the gems Jewelcrafting currently
 * offers for that item's locations. The postfix applies those gems' powers whenever the tracker
 * recalculates, and Tooltip lists them. Every entry point checks the ready flag, which only a
 * fully successful Setup sets, so Setup has to run before any of them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace TreasureMaps
{
    // Gives champion gear innate Jewelcrafting gem effects.
    //
    // A champion's gems are rolled once as seed words in the item's custom data, together with a gem tier taken from
    // the biome, and resolved against the gems Jewelcrafting has registered whenever they are needed.
    //
    // Nothing is compiled against Jewelcrafting. Everything is reached through reflection and the feature quietly
    // stands down if the assembly's internals ever move.
    internal static class JewelcraftingCompat
    {
        // Biome tiers up to these use basic and advanced gems; anything above uses perfect gems.
        private const int LastBasicGemBiome = 3;
        private const int LastAdvancedGemBiome = 5;
        /// <summary>
        /// Gem tier values compared with Jewelcrafting's GemInfo tier. Candidates steps down from
        /// the stored tier toward BasicGemTier.
        /// </summary>
        private const int BasicGemTier = 1;
        private const int AdvancedGemTier = 2;
        private const int PerfectGemTier = 3;

        internal const string Guid = "org.bepinex.plugins.jewelcrafting";

        /// <summary>
        /// Custom data keys. The seeds are stored as invariant decimal uints joined by commas, and
        /// the tier as a single integer.
        /// </summary>
        internal const string GemsKey = "TreasureMaps_ChampionGems";
        internal const string GemTierKey = "TreasureMaps_ChampionGemTier";

        /// <summary>
        /// Set only after every lookup and the patch succeed. The reflected fields below can be
        /// partly filled when Setup fails, which is why callers check this flag first.
        /// </summary>
        private static bool ready;

        private static FieldInfo effectPowersField;
        private static FieldInfo gemInfosField;
        private static FieldInfo tierField;
        private static FieldInfo effectField;
        private static MethodInfo gemLocation;
        private static MethodInfo itemGemLocation;
        private static MethodInfo applyEffectPowers;
        /// <summary>
        /// The tracker instance's player. The weapon multiplier field is not required by Setup's
        /// check, so the postfix treats a missing one as 1.
        /// </summary>
        private static FieldInfo playerField;
        private static FieldInfo weaponMultiplierField;
        /// <summary>
        /// The enum whose names become the keys of the seed map built by SeedFor.
        /// </summary>
        private static Type gemType;

        // The items held in the hands, shown or hidden.
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
        /// <summary>
        /// Compared by reference in PerItemPostfix to tell whether an item is in a hand, hidden or
        /// not.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRightItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenLeftItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");

        internal static bool Loaded
        {
            // True when the Jewelcrafting GUID is registered with the BepInEx chainloader. Setup
            // does nothing otherwise, which leaves ready false.
            get { return Chainloader.PluginInfos.ContainsKey(Guid); }
        }

        internal static bool Ready { get { return ready; } }

        internal static void Setup(Harmony harmony)
        {
            if (!Loaded)
            {
                return;
            }

            try
            {
                Type jewelcrafting = AccessTools.TypeByName("Jewelcrafting.Jewelcrafting");
                Type gemStoneSetup = AccessTools.TypeByName("Jewelcrafting.GemStoneSetup");
                Type gemInfo = AccessTools.TypeByName("Jewelcrafting.GemInfo");
                Type utils = AccessTools.TypeByName("Jewelcrafting.Utils");
                Type effectPower = AccessTools.TypeByName("Jewelcrafting.GemEffects.EffectPower");
                Type tracking = AccessTools.TypeByName("Jewelcrafting.GemEffects.TrackEquipmentChanges");
                gemType = AccessTools.TypeByName("Jewelcrafting.GemType");

                // Any type that fails to resolve throws into the catch, which logs and leaves
                // ready false.
                if (jewelcrafting == null || gemStoneSetup == null || gemInfo == null || utils == null || effectPower == null || tracking == null || gemType == null)
                {
                    throw new Exception("types missing");
                }

                effectPowersField = AccessTools.Field(jewelcrafting, "EffectPowers");
                gemInfosField = AccessTools.Field(gemStoneSetup, "GemInfos");
                tierField = AccessTools.Field(gemInfo, "Tier");
                effectField = AccessTools.Field(effectPower, "Effect");
                gemLocation = AccessTools.Method(utils, "GetGemLocation", new Type[] { typeof(ItemDrop.ItemData.SharedData), typeof(Player) });
                itemGemLocation = AccessTools.Method(utils, "GetItemGemLocation", new Type[] { typeof(ItemDrop.ItemData) });

                // The tracker that applies effects is a nested type; find the one holding the apply method, and its
                // per-item calculation.
                MethodInfo perItemPowers = null;

                // Nested types are scanned in reflection order. The first that declares an
                // ApplyEffectPowers method supplies the apply method, the player and multiplier
                // fields, and the per-item method.
                foreach (Type nested in tracking.GetNestedTypes(BindingFlags.NonPublic | BindingFlags.Public))
                {
                    MethodInfo powers = nested.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                        .FirstOrDefault(delegate(MethodInfo m) { return m.Name.Contains("ApplyEffectPowers"); });

                    if (powers == null)
                    {
                        continue;
                    }

                    perItemPowers = nested.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                        .FirstOrDefault(delegate(MethodInfo m)
                        {
                            // The patch target must return void and take exactly one ItemData,
                            // since PerItemPostfix binds that parameter by the name item.
                            return m.Name.Contains("CalculateEffects") && m.ReturnType == typeof(void)
                                   && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData);
                        });

                    applyEffectPowers = powers;
                    playerField = AccessTools.Field(nested, "player");
                    weaponMultiplierField = AccessTools.Field(nested, "weaponMultiplier");
                    break;
                }

                if (effectPowersField == null || gemInfosField == null || tierField == null || effectField == null
                    || gemLocation == null || itemGemLocation == null || perItemPowers == null || applyEffectPowers == null || playerField == null)
                {
                    throw new Exception("members missing");
                }

                // The patch is applied before ready is set, so a failing patch also leaves the
                // feature off.
                harmony.Patch(perItemPowers, postfix: new HarmonyMethod(typeof(JewelcraftingCompat), "PerItemPostfix"));
                ready = true;
            }
            catch (Exception e)
            {
                TreasureMapsPlugin.Log.LogWarning("Jewelcrafting has changed; champion gear won't have gem effects (" + e.Message + ").");
            }
        }

        // Rolls up to max gem seeds while chance succeeds and stores them with the biome's gem tier.
        internal static float Roll(ItemDrop.ItemData item, Heightmap.Biome biome, Func<bool> chance, int max)
        {
            // Writes nothing and returns 0 when Setup did not succeed or there is no item.
            if (!ready || item == null)
            {
                return 0f;
            }

            List<string> seeds = new List<string>();

            // Stops at the first failed chance or at max, and chance is not called again once max
            // is reached. A max of 0 or less rolls nothing.
            while (seeds.Count < max && chance())
            {
                // Range excludes int.MaxValue. The cast keeps the bits, so negative results become
                // large seeds.
                seeds.Add(((uint)UnityEngine.Random.Range(int.MinValue, int.MaxValue)).ToString(CultureInfo.InvariantCulture));
            }

            // With no seeds no custom data is written, so Seeds and Resolve later find nothing for
            // the item.
            if (seeds.Count == 0)
            {
                return 0f;
            }

            BiomeDef def = BiomeCatalog.Get(biome);
            // This uses the biome's base tier, and a biome without a catalog entry counts as tier
            // 1.
            int effective = def != null ? def.Tier : BasicGemTier;

            item.m_customData[GemsKey] = string.Join(",", seeds.ToArray());
            // For example, biome tier 4 is above 3 but at most 5, so it stores 2 (advanced), and
            // tier 7 stores 3 (perfect).
            item.m_customData[GemTierKey] = (effective <= LastBasicGemBiome ? BasicGemTier : effective <= LastAdvancedGemBiome ? AdvancedGemTier : PerfectGemTier).ToString(CultureInfo.InvariantCulture);
            // The number of seeds rolled, returned as a float.
            return seeds.Count;
        }

        private static List<uint> Seeds(ItemDrop.ItemData item)
        {
            List<uint> result = new List<uint>();
            string raw;

            // Returns an empty list for an item with no seed entry.
            if (item == null || item.m_customData == null || item.m_customData.Count == 0 || !item.m_customData.TryGetValue(GemsKey, out raw))
            {
                return result;
            }

            foreach (string part in raw.Split(','))
            {
                uint seed;

                // Parts that fail to parse are dropped, so the list can be shorter than what was
                // written.
                if (uint.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out seed))
                {
                    result.Add(seed);
                }
            }

            return result;
        }

        /// <summary>
        /// Either entry can be null. Every consumer skips null locations.
        /// </summary>
        private static object[] Locations(ItemDrop.ItemData item, Player player)
        {
            // Both the gem location of the item's shared data and that of the item itself are considered.
            return new object[] { gemLocation.Invoke(null, new object[] { item.m_shared, player }), itemGemLocation.Invoke(null, new object[] { item }) };
        }

        // The gems of the given tier that have effects on one of the locations, stepping down a tier while none
        // are found. Ordinal sorting keeps the roll independent of the order the definitions are enumerated in.
        private static List<KeyValuePair<string, IDictionary>> Candidates(object[] locations, int tier)
        {
            List<KeyValuePair<string, IDictionary>> result = new List<KeyValuePair<string, IDictionary>>();
            IDictionary effectPowers = effectPowersField.GetValue(null) as IDictionary;
            IDictionary gemInfos = gemInfosField.GetValue(null) as IDictionary;

            if (effectPowers == null || gemInfos == null)
            {
                return result;
            }

            // Stops at the first tier that yields any gem. For example, a stored tier 3 with no
            // perfect gem usable here tries tier 2, then tier 1, and an empty result means no gem
            // of tier 1 to 3 fits.
            for (int wanted = tier; wanted >= BasicGemTier && result.Count == 0; wanted--)
            {
                foreach (DictionaryEntry entry in gemInfos)
                {
                    string key = entry.Key as string;

                    if (key == null || entry.Value == null || (int)tierField.GetValue(entry.Value) != wanted)
                    {
                        continue;
                    }

                    // EffectPowers is keyed by the stable hash of the gem's name, and its value
                    // maps each location to a list of powers.
                    int gemId = key.GetStableHashCode();

                    if (!effectPowers.Contains(gemId))
                    {
                        continue;
                    }

                    IDictionary powers = effectPowers[gemId] as IDictionary;

                    if (powers == null)
                    {
                        continue;
                    }

                    bool feasible = false;

                    // A gem is usable if any location has a non-empty power list.
                    foreach (object location in locations)
                    {
                        if (location != null && powers.Contains(location))
                        {
                            IList powerList = powers[location] as IList;

                            if (powerList != null && powerList.Count > 0)
                            {
                                feasible = true;
                            }
                        }
                    }

                    if (feasible)
                    {
                        result.Add(new KeyValuePair<string, IDictionary>(key, powers));
                    }
                }
            }

            result.Sort(delegate(KeyValuePair<string, IDictionary> a, KeyValuePair<string, IDictionary> b) { return string.CompareOrdinal(a.Key, b.Key); });
            return result;
        }

        private static List<KeyValuePair<string, IDictionary>> Resolve(ItemDrop.ItemData item, Player player, out object[] locations)
        {
            // Locations stays null only when there are no seeds, and callers stop then because the
            // result is empty.
            locations = null;
            List<KeyValuePair<string, IDictionary>> result = new List<KeyValuePair<string, IDictionary>>();
            List<uint> seeds = Seeds(item);

            if (seeds.Count == 0)
            {
                return result;
            }

            locations = Locations(item, player);
            int tier = BasicGemTier;
            string raw;

            // A missing key keeps tier 1. A parse failure sets tier to 0, which the clamp below
            // raises to 1.
            if (item.m_customData.TryGetValue(GemTierKey, out raw))
            {
                int.TryParse(raw, out tier);
            }

            List<KeyValuePair<string, IDictionary>> candidates = Candidates(locations, Mathf.Clamp(tier, BasicGemTier, PerfectGemTier));

            if (candidates.Count == 0)
            {
                return result;
            }

            foreach (uint seed in seeds)
            {
                // Each seed picks by remainder; with 5 candidates, seed 12 picks index 2. The
                // result has one entry per seed in seed order and may repeat a gem. The same seeds
                // map to different gems if the candidate set changes.
                result.Add(candidates[(int)(seed % (uint)candidates.Count)]);
            }

            return result;
        }

        /// <summary>
        /// Maps every GemType name to the same seed, in the form the apply method takes.
        /// </summary>
        private static Dictionary<string, uint> SeedFor(uint seed)
        {
            Dictionary<string, uint> result = new Dictionary<string, uint>();

            foreach (string name in Enum.GetNames(gemType))
            {
                result[name] = seed;
            }

            return result;
        }

        private static void PerItemPostfix(object __instance, ItemDrop.ItemData item)
        {
            // Items that are not champions are left to the tracker's own calculation.
            if (!ready || item == null || !DungeonWeapons.IsChampion(item))
            {
                return;
            }

            try
            {
                // No effects are added when the tracker has no player.
                Player player = playerField.GetValue(__instance) as Player;

                if (player == null)
                {
                    return;
                }

                // Whenever gems is non-empty it has one entry per seed in the same order, so
                // seeds[i] is the seed that chose gems[i].
                List<uint> seeds = Seeds(item);
                object[] locations;
                List<KeyValuePair<string, IDictionary>> gems = Resolve(item, player, out locations);

                if (gems.Count == 0)
                {
                    return;
                }

                // Items held in the hands use the tracker's weapon multiplier; everything else applies at full power.
                float multiplier = (item == RightItem(player) || item == LeftItem(player) || item == HiddenRightItem(player) || item == HiddenLeftItem(player)) && weaponMultiplierField != null ? (float)weaponMultiplierField.GetValue(__instance) : 1f;

                for (int i = 0; i < gems.Count; i++)
                {
                    Dictionary<string, uint> seed = SeedFor(seeds[i]);

                    foreach (object location in locations)
                    {
                        if (location != null && gems[i].Value.Contains(location))
                        {
                            // Applied once for each location the gem has powers for, so one gem
                            // can add powers from both locations.
                            applyEffectPowers.Invoke(__instance, new object[] { gems[i].Value[location], seed, multiplier });
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is logged and not rethrown, so the tracker's own calculation still
                // runs.
                TreasureMapsPlugin.Log.LogWarning("Champion gem effects failed: " + e.Message);
            }
        }

        internal static void Tooltip(StringBuilder text, ItemDrop.ItemData item)
        {
            // Adds nothing without a successful Setup or a local player, because gems are resolved
            // against that player's locations.
            if (!ready || Player.m_localPlayer == null)
            {
                return;
            }

            // Any exception simply stops adding lines and is not logged.
            try
            {
                object[] locations;
                List<KeyValuePair<string, IDictionary>> gems = Resolve(item, Player.m_localPlayer, out locations);
                Localization loc = Localization.instance;

                foreach (KeyValuePair<string, IDictionary> gem in gems)
                {
                    GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(gem.Key) : null;
                    // Falls back to the raw gem key when there is no prefab or ItemDrop for it.
                    string name = prefab != null && prefab.GetComponent<ItemDrop>() != null ? loc.Localize(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name) : gem.Key;
                    List<string> descriptions = new List<string>();

                    foreach (object location in locations)
                    {
                        if (location == null || !gem.Value.Contains(location))
                        {
                            continue;
                        }

                        IList powers = gem.Value[location] as IList;

                        if (powers == null)
                        {
                            continue;
                        }

                        foreach (object power in powers)
                        {
                            // Builds the localization token from the power's effect value,
                            // lowercased.
                            string description = loc.Localize("$jc_effect_" + effectField.GetValue(power).ToString().ToLowerInvariant());

                            // The same effect from two locations is listed once.
                            if (!descriptions.Contains(description))
                            {
                                descriptions.Add(description);
                            }
                        }
                    }

                    // One line is added per resolved gem, so a gem chosen by two seeds appears
                    // twice.
                    text.Append("<color=#7fd4ff>").Append(loc.Localize("$tm_gem_innate", new string[] { name })).Append("</color>");

                    if (descriptions.Count > 0)
                    {
                        text.Append(": ").Append(string.Join(", ", descriptions.ToArray()));
                    }

                    text.Append('\n');
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
