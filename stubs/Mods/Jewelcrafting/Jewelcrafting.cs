// Stand-in for the Jewelcrafting mod's plugin: its gems (items, socket tiers, effect powers) and their texts.
using System.Collections.Generic;
using BepInEx;
using Jewelcrafting.GemEffects;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jewelcrafting
{
    [BepInPlugin(Guid, "Jewelcrafting", "1.5.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class Jewelcrafting : BaseUnityPlugin
    {
        public const string Guid = "org.bepinex.plugins.jewelcrafting";

        private static readonly string[] Qualities = { "Shattered", "Uncut", "Simple", "Advanced", "Perfect" };
        private static readonly string[] Kinds = { "Crystal", "Stone", "Socket", "Socket", "Socket" };

        /// <summary>Each socketable gem's powers (by the stable hash of its prefab name), per location.</summary>
        public static readonly Dictionary<int, Dictionary<GemLocation, List<EffectPower>>> EffectPowers =
            new Dictionary<int, Dictionary<GemLocation, List<EffectPower>>>();

        private void Awake()
        {
            GemStoneSetup.GemInfos.Clear();
            EffectPowers.Clear();
            var texts = new Dictionary<string, string>();
            foreach (GemType type in System.Enum.GetValues(typeof(GemType)))
            {
                for (int q = 0; q < Qualities.Length; q++)
                {
                    texts["jc_" + Qualities[q].ToLowerInvariant() + "_" + type.ToString().ToLowerInvariant()] = Qualities[q] + " " + type + " " + (q < 2 ? Kinds[q].ToLowerInvariant() : "gem");
                    if (q < 2) continue;
                    int tier = q - 1;
                    string name = GemName(type, q);
                    GemStoneSetup.GemInfos[name] = new GemInfo { Type = type, Tier = tier };
                    EffectPowers[name.GetStableHashCode()] = Powers(type, tier);
                }
            }
            foreach (Effect effect in System.Enum.GetValues(typeof(Effect)))
            {
                texts["jc_effect_" + effect.ToString().ToLowerInvariant()] = effect.ToString();
            }
            LocalizationManager.Instance.GetLocalization().AddTranslation("English", texts);
            PrefabManager.OnVanillaPrefabsAvailable += AddGems;
            CommandManager.Instance.AddConsoleCommand(new EffectsCommand());
        }

        private static string GemName(GemType type, int quality)
        {
            return Qualities[quality] + "_" + type + "_" + Kinds[quality];
        }

        // Red gems strengthen weapons, blue gems armour's stamina, green gems health and blocking.
        private static Dictionary<GemLocation, List<EffectPower>> Powers(GemType type, int tier)
        {
            var powers = new Dictionary<GemLocation, List<EffectPower>>();
            void Add(Effect effect, float min, float max, params GemLocation[] locations)
            {
                foreach (GemLocation location in locations)
                {
                    if (!powers.TryGetValue(location, out var list)) powers[location] = list = new List<EffectPower>();
                    list.Add(new EffectPower { Effect = effect, Type = type, MinPower = min * tier, MaxPower = max * tier });
                }
            }
            switch (type)
            {
                case GemType.Red:
                    Add(Effect.Power, 2f, 5f, GemLocation.Weapon);
                    Add(Effect.Precision, 1f, 3f, GemLocation.Bow, GemLocation.Spear);
                    break;
                case GemType.Blue:
                    Add(Effect.Endurance, 3f, 6f, GemLocation.Head, GemLocation.Cloak, GemLocation.Chest, GemLocation.Legs);
                    break;
                case GemType.Green:
                    Add(Effect.Vitality, 4f, 8f, GemLocation.Head, GemLocation.Chest, GemLocation.Legs);
                    Add(Effect.Guard, 2f, 4f, GemLocation.Shield);
                    break;
            }
            return powers;
        }

        // Gem items: the shattered crystals and uncut stones are crafting materials, the rest go into sockets.
        private static void AddGems()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= AddGems;
            foreach (GemType type in System.Enum.GetValues(typeof(GemType)))
            {
                for (int q = 0; q < Qualities.Length; q++)
                {
                    // Each gem here is a bare object holding only a ZNetView and an ItemDrop, so
                    // it has no model or icon, unlike Jewelcrafting, whose gems are items with
                    // their own models and icons.
                    GameObject prefab = new GameObject(GemName(type, q));
                    prefab.transform.SetParent(Engine.PrefabRoot.transform, false);
                    prefab.AddComponent<ZNetView>();
                    ItemDrop drop = prefab.AddComponent<ItemDrop>();
                    ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                    shared.m_name = "$jc_" + Qualities[q].ToLowerInvariant() + "_" + type.ToString().ToLowerInvariant();
                    shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
                    shared.m_maxStackSize = q == 0 ? 50 : 20;
                    shared.m_weight = 0.1f;
                    shared.m_value = 5 * (q + 1) * (q + 1);
                    ItemManager.Instance.AddItem(new CustomItem(prefab));
                }
            }
        }
    }
}
