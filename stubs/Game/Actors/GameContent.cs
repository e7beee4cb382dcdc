// Stand-in content of the game's objects: items (coins, valuables, metals, baits, keys, idols, gear with recipes per biome tier), creatures per biome, treasure chests, the Karve, Hildir, the player and its tombstone, the fishing float, and the world's spawn lists.
using System;
using System.Collections.Generic;
using UnityEngine;

public class GameContent
{
    /// <summary>Every networked prefab, for the scene's prefab list (items included).</summary>
    public readonly List<GameObject> Prefabs = new List<GameObject>();
    /// <summary>Every item prefab, for the object database.</summary>
    public readonly List<GameObject> Items = new List<GameObject>();
    public readonly List<Recipe> Recipes = new List<Recipe>();
    public readonly List<GameObject> Creatures = new List<GameObject>();
    public readonly List<GameObject> Chests = new List<GameObject>();
    /// <summary>The zone controller: its SpawnSystem holds the world's spawn lists.</summary>
    public GameObject ZoneCtrlPrefab;
    public GameObject PlayerPrefab;

    private readonly Dictionary<string, GameObject> byName = new Dictionary<string, GameObject>();
    private readonly Dictionary<GameObject, Tier> creatureTiers = new Dictionary<GameObject, Tier>();
    private Sprite blank;

    /// <summary>One biome tier: its biome, the material gear is made of, and what its chests and creatures hold.</summary>
    private sealed class Tier
    {
        public int Number;
        public Heightmap.Biome Biome;
        public string Metal;
        public string[] Materials;
        public float Health;
        public float Damage;
    }

    private static readonly Tier[] Tiers =
    {
        new Tier { Number = 1, Biome = Heightmap.Biome.Meadows, Metal = "Flint", Materials = new[] { "Flint", "LeatherScraps", "DeerHide" }, Health = 30f, Damage = 6f },
        new Tier { Number = 2, Biome = Heightmap.Biome.BlackForest, Metal = "Bronze", Materials = new[] { "Copper", "Tin", "Bronze", "TrollHide" }, Health = 80f, Damage = 15f },
        new Tier { Number = 3, Biome = Heightmap.Biome.Swamp, Metal = "Iron", Materials = new[] { "Iron", "ElderBark", "Chain" }, Health = 150f, Damage = 30f },
        new Tier { Number = 4, Biome = Heightmap.Biome.Mountain, Metal = "Silver", Materials = new[] { "Silver", "WolfPelt", "WolfFang", "Obsidian" }, Health = 250f, Damage = 45f },
        new Tier { Number = 5, Biome = Heightmap.Biome.Plains, Metal = "BlackMetal", Materials = new[] { "BlackMetal", "LinenThread", "LoxPelt", "Needle" }, Health = 400f, Damage = 60f },
        new Tier { Number = 6, Biome = Heightmap.Biome.Mistlands, Metal = "BlackMarble", Materials = new[] { "BlackMarble", "Eitr", "Carapace", "ScaleHide", "YggdrasilWood" }, Health = 600f, Damage = 80f },
        new Tier { Number = 7, Biome = Heightmap.Biome.AshLands, Metal = "FlametalNew", Materials = new[] { "FlametalNew", "AskHide", "CharredBone", "Grausten", "MorgenSinew" }, Health = 900f, Damage = 100f },
        new Tier { Number = 8, Biome = Heightmap.Biome.DeepNorth, Metal = "Bloodgold", Materials = new[] { "Bloodgold" }, Health = 1200f, Damage = 120f },
    };

    /// <summary>Builds every prefab afresh under the engine's prefab root.</summary>
    public static GameContent Build()
    {
        GameContent content = new GameContent();
        content.blank = Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
        content.blank.name = "blank";
        content.BuildItems();
        content.BuildGear();
        content.BuildCreatures();
        content.BuildChests();
        content.BuildOther();
        content.BuildSpawnLists();
        return content;
    }

    public GameObject Find(string name)
    {
        return byName.TryGetValue(name, out GameObject prefab) ? prefab : null;
    }

    // ----- items -----

    private void BuildItems()
    {
        Item("Coins", "$item_coins", ItemDrop.ItemData.ItemType.Material, 999, 0.01f, 1);
        Item("Amber", "$item_amber", ItemDrop.ItemData.ItemType.Material, 20, 0.1f, 5);
        Item("AmberPearl", "$item_amberpearl", ItemDrop.ItemData.ItemType.Material, 50, 0.1f, 10);
        Item("Ruby", "$item_ruby", ItemDrop.ItemData.ItemType.Material, 50, 0.1f, 20);
        Item("SilverNecklace", "$item_silvernecklace", ItemDrop.ItemData.ItemType.Material, 50, 0.1f, 30);

        foreach (string material in new[] { "Wood", "RoundLog", "FineWood", "Stone", "Resin", "BoneFragments", "Coal", "GreydwarfEye", "Guck", "Entrails", "Feathers" })
        {
            Item(material, "$item_" + material.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Material, 50, 0.5f, 0);
        }
        foreach (Tier tier in Tiers)
        {
            foreach (string material in tier.Materials)
            {
                if (Find(material) == null)
                {
                    bool bar = material == tier.Metal || material == "Copper" || material == "Tin";
                    Item(material, "$item_" + material.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Material, bar ? 30 : 50, bar ? 1f : 0.5f, 0);
                }
            }
        }
        Item("Flametal", "$item_flametal", ItemDrop.ItemData.ItemType.Material, 30, 1f, 0);
        Item("DragonTear", "$item_dragontear", ItemDrop.ItemData.ItemType.Material, 30, 0.5f, 0);
        Item("Mandible", "$item_mandible", ItemDrop.ItemData.ItemType.Material, 50, 0.5f, 0);

        string[] baits = { "FishingBait", "FishingBaitForest", "FishingBaitSwamp", "FishingBaitCave", "FishingBaitPlains", "FishingBaitOcean", "FishingBaitMistlands", "FishingBaitAshlands", "FishingBaitDeepNorth" };
        foreach (string bait in baits)
        {
            Item(bait, "$item_" + bait.ToLowerInvariant(), ItemDrop.ItemData.ItemType.AmmoNonEquipable, 100, 0.1f, 0);
        }

        Item("FishingRod", "$item_fishingrod", ItemDrop.ItemData.ItemType.Tool, 1, 1f, 0, shared =>
        {
            shared.m_skillType = Skills.SkillType.Fishing;
            shared.m_useDurability = true;
            shared.m_attack.m_attackStamina = 8f;
        });

        Item("CryptKey", "$item_cryptkey", ItemDrop.ItemData.ItemType.Misc, 1, 1f, 0, shared =>
        {
            shared.m_description = "$item_cryptkey_description";
            shared.m_teleportable = true;
        });

        for (int i = 1; i <= 3; i++)
        {
            Item("chest_hildir" + i, "$item_chest_hildir" + i, ItemDrop.ItemData.ItemType.Misc, 1, 10f, 0, shared =>
            {
                shared.m_questItem = true;
                shared.m_teleportable = false;
            });
        }

        string[] idolTiers = { "Wood", "Bronze", "Iron", "Silver", "BlackMetal", "BlackMarble", "Flametal", "Bloodgold" };
        foreach (string idolTier in idolTiers)
        {
            Item("Idol_Battle_" + idolTier, "$item_idol_battle_" + idolTier.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Material, 10, 1f, 0);
            Item("Idol_Protection_" + idolTier, "$item_idol_protection_" + idolTier.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Material, 10, 1f, 0);
        }
    }

    /// <summary>A networked item prefab: a ZNetView (so it wakes first) and the ItemDrop with its shared data.</summary>
    private GameObject Item(string name, string token, ItemDrop.ItemData.ItemType type, int maxStack, float weight, int value,
        Action<ItemDrop.ItemData.SharedData> setup = null, bool register = true)
    {
        GameObject go = Prefab(name);
        go.AddComponent<ZNetView>();
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = token;
        shared.m_itemType = type;
        shared.m_maxStackSize = maxStack;
        shared.m_weight = weight;
        shared.m_value = value;
        shared.m_icons = new[] { blank };
        shared.m_attack = new Attack { m_attackStamina = 0f };
        shared.m_secondaryAttack = new Attack { m_attackStamina = 0f, m_attackAnimation = "" };
        setup?.Invoke(shared);
        drop.m_itemData.m_durability = shared.m_maxDurability;
        if (register)
        {
            Items.Add(go);
            Prefabs.Add(go);
            byName[name] = go;
        }
        return go;
    }

    private Recipe AddRecipe(GameObject item, params (string material, int amount)[] resources)
    {
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item.name;
        recipe.m_item = item.GetComponent<ItemDrop>();
        // Every recipe here is tied to the forge, while in the game many gear recipes, such as
        // leather armour and capes, are made at the workbench.
        recipe.m_craftingStationName = "forge";
        List<Piece.Requirement> list = new List<Piece.Requirement>();
        foreach ((string material, int amount) in resources)
        {
            GameObject resource = Find(material);
            if (resource != null)
            {
                list.Add(new Piece.Requirement { m_resItem = resource.GetComponent<ItemDrop>(), m_amount = amount, m_amountPerLevel = Mathf.Max(1, amount / 2) });
            }
        }
        recipe.m_resources = list.ToArray();
        Recipes.Add(recipe);
        return recipe;
    }

    // ----- gear -----

    /// <summary>Per tier a sword, an axe, a two-handed weapon, a bow, a shield, a helmet, a chest, legs and a cape, each with a recipe of the tier's materials.</summary>
    private void BuildGear()
    {
        string[] weaponNames = { "Flint", "Bronze", "Iron", "Silver", "Blackmetal", "Mistwalker", "Flametal", "Bloodgold" };
        string[] armorNames = { "Leather", "Bronze", "Iron", "Wolf", "Padded", "Carapace", "Flametal", "Bloodgold" };
        string[] capeMaterial = { "DeerHide", "TrollHide", "ElderBark", "WolfPelt", "LinenThread", "ScaleHide", "AskHide", "Bloodgold" };
        foreach (Tier tier in Tiers)
        {
            int t = tier.Number;
            string metal = tier.Metal;
            string second = tier.Materials.Length > 1 ? tier.Materials[1] : tier.Materials[0];
            string w = weaponNames[t - 1];
            string a = armorNames[t - 1];
            float dmg = 12f + 12f * (t - 1);
            float durability = 100f + 50f * (t - 1);
            float armor = 2f + 4f * (t - 1);

            AddRecipe(Weapon("Sword" + w, "$item_sword_" + w.ToLowerInvariant(), ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords,
                new HitData.DamageTypes { m_slash = dmg }, 8f + t, durability), ("Wood", 2), (metal, 4 + t), (second, 2));
            AddRecipe(Weapon("Axe" + w, "$item_axe_" + w.ToLowerInvariant(), ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Axes,
                new HitData.DamageTypes { m_slash = dmg * 0.9f, m_chop = dmg }, 8f + t, durability), ("Wood", 3), (metal, 3 + t));
            AddRecipe(Weapon("Sledge" + w, "$item_sledge_" + w.ToLowerInvariant(), ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Clubs,
                new HitData.DamageTypes { m_blunt = dmg * 1.5f }, 16f + 2f * t, durability), ("Wood", 4), (metal, 8 + 2 * t));
            AddRecipe(Weapon("Bow" + w, "$item_bow_" + w.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows,
                new HitData.DamageTypes { m_pierce = dmg }, 0f, durability, attack =>
                {
                    attack.m_drawStaminaDrain = 10f + t;
                    attack.m_attackRange = 30f;
                }), ("Wood", 8), (second, 4 + t));
            if (t >= 6)
            {
                AddRecipe(Weapon("Staff" + w, "$item_staff_" + w.ToLowerInvariant(), ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.ElementalMagic,
                    new HitData.DamageTypes { m_fire = dmg, m_blunt = dmg * 0.3f }, 0f, durability, attack =>
                    {
                        attack.m_attackEitr = 20f + 5f * (t - 6);
                        attack.m_attackRange = 20f;
                    }), ("YggdrasilWood", 10), (metal, 6));
            }

            GameObject shield = Item("Shield" + w, "$item_shield_" + w.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Shield, 1, 4f + t, 0, shared =>
            {
                shared.m_blockPower = 10f + 10f * (t - 1);
                shared.m_blockPowerPerLevel = 5f;
                shared.m_timedBlockBonus = 1.5f + 0.1f * t;
                shared.m_skillType = Skills.SkillType.Blocking;
                shared.m_useDurability = true;
                shared.m_maxDurability = durability;
                shared.m_maxQuality = 4;
                shared.m_movementModifier = -0.05f;
            });
            AddRecipe(shield, ("Wood", 6), (metal, 4 + t));

            AddRecipe(Armor("Helmet" + a, "$item_helmet_" + a.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Helmet, armor, durability, a), (metal, 3 + t), (second, 2));
            AddRecipe(Armor("Armor" + a + "Chest", "$item_chest_" + a.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Chest, armor, durability, a), (metal, 5 + t), (second, 3));
            AddRecipe(Armor("Armor" + a + "Legs", "$item_legs_" + a.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Legs, armor, durability, a), (metal, 5 + t), (second, 3));
            AddRecipe(Armor("Cape" + capeMaterial[t - 1], "$item_cape_" + capeMaterial[t - 1].ToLowerInvariant(), ItemDrop.ItemData.ItemType.Shoulder, 1f + t, durability, a), (capeMaterial[t - 1], 4 + t));
        }
    }

    private GameObject Weapon(string name, string token, ItemDrop.ItemData.ItemType type, Skills.SkillType skill,
        HitData.DamageTypes damages, float stamina, float durability, Action<Attack> attackSetup = null)
    {
        return Item(name, token, type, 1, type == ItemDrop.ItemData.ItemType.TwoHandedWeapon ? 8f : 2f, 0, shared =>
        {
            shared.m_skillType = skill;
            shared.m_damages = damages;
            shared.m_damagesPerLevel = ScaledDamage(damages, 0.25f);
            shared.m_useDurability = true;
            shared.m_maxDurability = durability;
            shared.m_maxQuality = 4;
            shared.m_blockPower = 5f;
            shared.m_timedBlockBonus = 2f;
            shared.m_attack = new Attack { m_attackStamina = stamina, m_attackRange = 2.5f };
            shared.m_secondaryAttack = new Attack { m_attackStamina = stamina * 1.5f, m_attackRange = 2.5f, m_damageMultiplier = 1.5f };
            if (attackSetup != null)
            {
                attackSetup(shared.m_attack);
                attackSetup(shared.m_secondaryAttack);
            }
        });
    }

    private GameObject Armor(string name, string token, ItemDrop.ItemData.ItemType type, float armor, float durability, string set)
    {
        return Item(name, token, type, 1, 5f, 0, shared =>
        {
            shared.m_armor = armor;
            shared.m_armorPerLevel = 2f;
            shared.m_useDurability = true;
            shared.m_maxDurability = durability;
            shared.m_maxQuality = 4;
            shared.m_setName = type == ItemDrop.ItemData.ItemType.Shoulder ? "" : set;
            shared.m_setSize = 3;
            shared.m_movementModifier = type == ItemDrop.ItemData.ItemType.Chest || type == ItemDrop.ItemData.ItemType.Legs ? -0.02f : 0f;
        });
    }

    private static HitData.DamageTypes ScaledDamage(HitData.DamageTypes damages, float factor)
    {
        damages.Modify(factor);
        return damages;
    }

    // ----- creatures -----

    private void BuildCreatures()
    {
        // Name, tier, kind: M = monster, A = passive animal, B = boss, S = sea monster, D = dvergr.
        (string name, int tier, char kind)[] creatures =
        {
            ("Greyling", 1, 'M'), ("Boar", 1, 'M'), ("Neck", 1, 'M'), ("Greydwarf", 1, 'M'), ("Deer", 1, 'A'), ("Eikthyr", 1, 'B'),
            ("Greydwarf_Elite", 2, 'M'), ("Greydwarf_Shaman", 2, 'M'), ("Troll", 2, 'M'), ("Skeleton", 2, 'M'), ("Skeleton_Poison", 2, 'M'), ("Ghost", 2, 'M'), ("gd_king", 2, 'B'),
            ("Draugr", 3, 'M'), ("Draugr_Elite", 3, 'M'), ("Wraith", 3, 'M'), ("Abomination", 3, 'M'), ("Blob", 3, 'M'), ("BlobElite", 3, 'M'), ("Leech", 3, 'M'), ("Bonemass", 3, 'B'),
            ("Wolf", 4, 'M'), ("Fenring", 4, 'M'), ("StoneGolem", 4, 'M'), ("Ulv", 4, 'M'), ("Fenring_Cultist", 4, 'M'), ("Bat", 4, 'M'), ("Hatchling", 4, 'M'), ("Dragon", 4, 'B'),
            ("Goblin", 5, 'M'), ("GoblinBrute", 5, 'M'), ("GoblinShaman", 5, 'M'), ("Lox", 5, 'M'), ("Deathsquito", 5, 'M'), ("GoblinKing", 5, 'B'),
            ("Seeker", 6, 'M'), ("SeekerBrute", 6, 'M'), ("Tick", 6, 'M'), ("Dverger", 6, 'D'), ("SeekerQueen", 6, 'B'),
            ("Charred_Melee", 7, 'M'), ("Charred_Archer", 7, 'M'), ("Charred_Mage", 7, 'M'), ("Morgen", 7, 'M'), ("Asksvin", 7, 'M'), ("Fader", 7, 'B'),
            ("Serpent", 4, 'S'), ("BonemawSerpent", 7, 'S'),
        };
        foreach ((string name, int tier, char kind) in creatures)
        {
            Creatures.Add(Creature(name, Tiers[tier - 1], kind));
        }
    }

    private static readonly Dictionary<string, Character.Faction> Factions = new Dictionary<string, Character.Faction>
    {
        { "Greyling", Character.Faction.ForestMonsters }, { "Greydwarf", Character.Faction.ForestMonsters },
        { "Greydwarf_Elite", Character.Faction.ForestMonsters }, { "Greydwarf_Shaman", Character.Faction.ForestMonsters },
        { "Troll", Character.Faction.ForestMonsters }, { "Skeleton", Character.Faction.Undead }, { "Skeleton_Poison", Character.Faction.Undead },
        { "Ghost", Character.Faction.Undead }, { "Draugr", Character.Faction.Undead }, { "Draugr_Elite", Character.Faction.Undead },
        { "Wraith", Character.Faction.Undead }, { "Blob", Character.Faction.Undead }, { "BlobElite", Character.Faction.Undead },
        { "Abomination", Character.Faction.Undead }, { "Leech", Character.Faction.Undead },
        { "Wolf", Character.Faction.MountainMonsters }, { "Fenring", Character.Faction.MountainMonsters }, { "StoneGolem", Character.Faction.MountainMonsters },
        { "Ulv", Character.Faction.MountainMonsters }, { "Fenring_Cultist", Character.Faction.MountainMonsters }, { "Bat", Character.Faction.MountainMonsters },
        { "Hatchling", Character.Faction.MountainMonsters },
        { "Goblin", Character.Faction.PlainsMonsters }, { "GoblinBrute", Character.Faction.PlainsMonsters }, { "GoblinShaman", Character.Faction.PlainsMonsters },
        { "Lox", Character.Faction.PlainsMonsters }, { "Deathsquito", Character.Faction.PlainsMonsters },
        { "Seeker", Character.Faction.MistlandsMonsters }, { "SeekerBrute", Character.Faction.MistlandsMonsters }, { "Tick", Character.Faction.MistlandsMonsters },
        { "Charred_Melee", Character.Faction.Demon }, { "Charred_Archer", Character.Faction.Demon }, { "Charred_Mage", Character.Faction.Demon },
        { "Morgen", Character.Faction.Demon }, { "Asksvin", Character.Faction.Demon },
    };

    /// <summary>A creature: ZNetView, a Humanoid with its own attack, an AI, drops, and a visual child with the animator, animation events and level looks.</summary>
    private GameObject Creature(string name, Tier tier, char kind)
    {
        bool boss = kind == 'B';
        GameObject go = Prefab(name);
        go.AddComponent<ZNetView>();
        Humanoid character = go.AddComponent<Humanoid>();
        character.m_name = "$enemy_" + name.ToLowerInvariant().Replace("_", "");
        character.m_boss = boss;
        character.m_flying = name == "Bat" || name == "Deathsquito" || name == "Hatchling" || name == "Dragon";
        // Health is the tier's figure times 10 for a boss and times 2 for the listed heavy kinds,
        // so a Troll gets 80 × 2 = 160 and Eikthyr 30 × 10 = 300, where the game's Troll has 600
        // and Eikthyr 500.
        character.m_health = tier.Health * (boss ? 10f : 1f) * (name.Contains("Elite") || name.Contains("Brute") || name == "Troll" || name == "Abomination" || name == "StoneGolem" || name == "Lox" ? 2f : 1f);
        character.m_faction = boss ? Character.Faction.Boss
            : kind == 'S' ? Character.Faction.SeaMonsters
            : kind == 'D' ? Character.Faction.Dverger
            : kind == 'A' ? Character.Faction.AnimalsVeg
            : Factions.TryGetValue(name, out Character.Faction faction) ? faction : Character.Faction.ForestMonsters;
        character.m_radius = boss ? 2f : 0.6f;
        character.m_height = boss ? 6f : 2f;
        character.m_inventoryWidth = 2;
        character.m_inventoryHeight = 2;
        if (boss)
        {
            // The keys the mod's boss list names: gd_king sets defeated_gdking, SeekerQueen defeated_queen.
            character.m_defeatSetGlobalKey = "defeated_" + name.ToLowerInvariant().Replace("_", "").Replace("seekerqueen", "queen");
            character.m_bossEvent = "boss_" + name.ToLowerInvariant();
        }
        if (tier.Number >= 3 && character.m_faction == Character.Faction.Undead)
        {
            character.m_damageModifiers.m_poison = HitData.DamageModifier.Immune;
            character.m_damageModifiers.m_spirit = HitData.DamageModifier.Weak;
        }
        if (character.m_faction == Character.Faction.Demon)
        {
            character.m_damageModifiers.m_fire = HitData.DamageModifier.Resistant;
            character.m_damageModifiers.m_frost = HitData.DamageModifier.Weak;
        }

        GameObject attack = Item(name + "_attack", "$enemy_attack", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 0f, 0, shared =>
        {
            shared.m_damages = new HitData.DamageTypes { m_slash = tier.Damage * (boss ? 2f : 1f) };
            shared.m_attack = new Attack { m_attackStamina = 0f, m_attackRange = boss ? 4f : 2f };
            shared.m_secondaryAttack = shared.m_attack.Clone();
        }, false);
        character.m_unarmedWeapon = attack.GetComponent<ItemDrop>();

        BaseAI ai = kind == 'A' ? go.AddComponent<AnimalAI>() : (BaseAI)go.AddComponent<MonsterAI>();
        ai.m_attackRange = boss ? 4f : 2f;
        if (kind == 'D')
        {
            ai.m_viewRange = 10f;
        }

        CharacterDrop drops = go.AddComponent<CharacterDrop>();
        string material = tier.Materials[Mathf.Abs(name.GetStableHashCode()) % tier.Materials.Length];
        drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = Find(material), m_amountMin = 1, m_amountMax = boss ? 10 : 2, m_chance = 1f });
        drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = Find("Coins"), m_amountMin = 1, m_amountMax = 5 * tier.Number, m_chance = 0.3f, m_levelMultiplier = true });
        if (boss)
        {
            drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = Find("Ruby"), m_amountMin = 1, m_amountMax = 3, m_chance = 1f, m_levelMultiplier = false });
        }
        string trophyName = "Trophy" + name.Replace("_", "");
        GameObject trophy = Item(trophyName, "$item_trophy_" + name.ToLowerInvariant().Replace("_", ""), ItemDrop.ItemData.ItemType.Trophy, 20, 0.5f, 5 * tier.Number);
        drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = trophy, m_amountMin = 1, m_amountMax = 1, m_chance = boss ? 1f : 0.1f, m_levelMultiplier = false });

        GameObject visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform, false);
        visual.AddComponent<Animator>();
        visual.AddComponent<CharacterAnimEvent>();
        LevelEffects looks = visual.AddComponent<LevelEffects>();
        looks.m_levelSetups.Add(new LevelEffects.LevelSetup { m_scale = 1.1f, m_hue = 0.05f, m_saturation = 0.1f, m_value = 0.05f });
        looks.m_levelSetups.Add(new LevelEffects.LevelSetup { m_scale = 1.2f, m_hue = 0.1f, m_saturation = 0.2f, m_value = 0.1f });

        CapsuleCollider body = go.AddComponent<CapsuleCollider>();
        body.radius = character.m_radius;
        body.height = character.m_height;
        // Characters have their own layer, which ground and wall probes leave out.
        go.layer = LayerMask.NameToLayer("character");

        Prefabs.Add(go);
        byName[name] = go;
        creatureTiers[go] = tier;
        return go;
    }

    // ----- chests -----

    private void BuildChests()
    {
        Chest("TreasureChest_meadows", Tiers[0], 4, 2);
        Chest("TreasureChest_blackforest", Tiers[1], 4, 2);
        Chest("TreasureChest_forestcrypt", Tiers[1], 4, 2);
        Chest("TreasureChest_swamp", Tiers[2], 4, 2);
        Chest("TreasureChest_sunkencrypt", Tiers[2], 4, 2);
        Chest("TreasureChest_mountains", Tiers[3], 4, 2);
        Chest("TreasureChest_mountaincave", Tiers[3], 4, 2);
        Chest("TreasureChest_heath", Tiers[4], 4, 2);
        Chest("TreasureChest_plains_stone", Tiers[4], 4, 2);
        Chest("TreasureChest_dvergrtower", Tiers[5], 5, 2);
        Chest("TreasureChest_dvergrtown", Tiers[5], 5, 3);
        Chest("TreasureChest_charredfortress", Tiers[6], 5, 3);
        GameObject wood = Chest("piece_chest_wood", Tiers[0], 5, 2);
        wood.GetComponent<Container>().m_name = "$piece_chestwood";
        Piece chestPiece = wood.AddComponent<Piece>();
        chestPiece.m_name = "$piece_chestwood";
        chestPiece.m_icon = blank;
        chestPiece.m_resources = new[] { new Piece.Requirement { m_resItem = Find("Wood").GetComponent<ItemDrop>(), m_amount = 10 } };
        wood.GetComponent<Container>().m_defaultItems = new DropTable { m_dropMin = 0, m_dropMax = 0, m_dropChance = 0f };
    }

    /// <summary>A treasure chest whose loot table holds coins, the valuables and the tier's materials (and a little gear).</summary>
    private GameObject Chest(string name, Tier tier, int width, int height)
    {
        GameObject go = Prefab(name);
        go.AddComponent<ZNetView>();
        Container container = go.AddComponent<Container>();
        container.m_name = "$piece_chesttreasure";
        container.m_width = width;
        container.m_height = height;
        DropTable table = new DropTable { m_dropMin = 2, m_dropMax = 4, m_dropChance = 1f, m_oneOfEach = true };
        int t = tier.Number;
        AddDrop(table, "Coins", 10 * t, 30 * t, 3f);
        AddDrop(table, "Amber", 1, 3, 1f);
        AddDrop(table, "AmberPearl", 1, 2, 1f);
        AddDrop(table, "Ruby", 1, 2, t >= 2 ? 1f : 0.5f);
        foreach (string material in tier.Materials)
        {
            AddDrop(table, material, 2, 4 + t, 1f);
        }
        if (t >= 2)
        {
            AddDrop(table, "SilverNecklace", 1, 1, 0.5f);
        }
        container.m_defaultItems = table;
        go.AddComponent<BoxCollider>();
        Chests.Add(go);
        Prefabs.Add(go);
        byName[name] = go;
        return go;
    }

    private void AddDrop(DropTable table, string item, int min, int max, float weight)
    {
        GameObject prefab = Find(item);
        if (prefab != null)
        {
            table.m_drops.Add(new DropTable.DropData { m_item = prefab, m_stackMin = min, m_stackMax = max, m_weight = weight });
        }
    }

    // ----- the rest -----

    private void BuildOther()
    {
        // The player: unarmed it still hits with its fists.
        GameObject unarmed = Item("PlayerUnarmed", "$item_unarmed", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 0f, 0, shared =>
        {
            shared.m_skillType = Skills.SkillType.Unarmed;
            shared.m_damages = new HitData.DamageTypes { m_blunt = 6f };
            shared.m_attack = new Attack { m_attackStamina = 6f, m_attackRange = 2f };
            shared.m_secondaryAttack = shared.m_attack.Clone();
        }, false);
        GameObject player = Prefab("Player");
        player.AddComponent<ZNetView>();
        Player p = player.AddComponent<Player>();
        p.m_name = "Human";
        p.m_faction = Character.Faction.Players;
        p.m_inventoryWidth = 8;
        p.m_inventoryHeight = 4;
        p.m_staggerWhenBlocked = true;
        p.m_unarmedWeapon = unarmed.GetComponent<ItemDrop>();
        GameObject visual = new GameObject("Visual");
        visual.transform.SetParent(player.transform, false);
        visual.AddComponent<Animator>();
        visual.AddComponent<CharacterAnimEvent>();
        CapsuleCollider body = player.AddComponent<CapsuleCollider>();
        body.radius = 0.5f;
        body.height = 1.8f;
        // Kinematic, so that walking into a trigger (a dungeon's entrance or exit) is noticed.
        player.AddComponent<Rigidbody>().isKinematic = true;
        player.layer = LayerMask.NameToLayer("character");
        PlayerPrefab = player;
        Prefabs.Add(player);
        byName["Player"] = player;

        GameObject tomb = Prefab("Player_tombstone");
        tomb.AddComponent<ZNetView>();
        // The tombstone carries only a Container here, while the game's tombstone also has a
        // TombStone component that records whose grave it is.
        Container grave = tomb.AddComponent<Container>();
        grave.m_name = "$piece_tombstone";
        grave.m_width = 8;
        grave.m_height = 4;
        grave.m_autoDestroyEmpty = true;
        grave.m_defaultItems = new DropTable { m_dropMin = 0, m_dropMax = 0, m_dropChance = 0f };
        Prefabs.Add(tomb);
        byName["Player_tombstone"] = tomb;

        GameObject fishingFloat = Prefab("fishingfloat");
        fishingFloat.AddComponent<ZNetView>().m_persistent = false;
        fishingFloat.AddComponent<FishingFloat>();
        Prefabs.Add(fishingFloat);
        byName["fishingfloat"] = fishingFloat;

        // The Karve: a ship with a hold (a container on a child that saves into the ship's ZDO).
        GameObject karve = Prefab("Karve");
        ZNetView karveView = karve.AddComponent<ZNetView>();
        Ship ship = karve.AddComponent<Ship>();
        ship.m_name = "$ship_karve";
        Piece karvePiece = karve.AddComponent<Piece>();
        karvePiece.m_name = "$ship_karve";
        karvePiece.m_icon = blank;
        // This Karve costs 30 fine wood and 10 bronze bars, whereas the game's Karve costs fine
        // wood, deer hide, resin and bronze nails.
        karvePiece.m_resources = new[]
        {
            new Piece.Requirement { m_resItem = Find("FineWood").GetComponent<ItemDrop>(), m_amount = 30 },
            new Piece.Requirement { m_resItem = Find("Bronze").GetComponent<ItemDrop>(), m_amount = 10 },
        };
        WearNTear wear = karve.AddComponent<WearNTear>();
        wear.m_health = 1000f;
        GameObject hold = new GameObject("piece_chest");
        hold.transform.SetParent(karve.transform, false);
        hold.transform.localPosition = new Vector3(0f, 0.5f, -1.5f);
        Container storage = hold.AddComponent<Container>();
        storage.m_name = "$msg_stored";
        storage.m_width = 2;
        storage.m_height = 2;
        storage.m_rootObjectOverride = karveView;
        storage.m_defaultItems = new DropTable { m_dropMin = 0, m_dropMax = 0, m_dropChance = 0f };
        karve.AddComponent<BoxCollider>();
        Prefabs.Add(karve);
        byName["Karve"] = karve;

        // Hildir: a trader selling a little gear, who takes her three lost chests back.
        GameObject hildir = Prefab("Hildir");
        hildir.AddComponent<ZNetView>();
        Trader trader = hildir.AddComponent<Trader>();
        trader.m_name = "$npc_hildir";
        trader.m_randomBuy = "$npc_hildir_randombuy";
        trader.m_randomSell = "$npc_hildir_randomsell";
        AddTradeItem(trader, "HelmetLeather", 150, "");
        AddTradeItem(trader, "CapeTrollHide", 350, "hildir1");
        AddTradeItem(trader, "HelmetWolf", 550, "hildir2");
        AddTradeItem(trader, "CapeLinenThread", 750, "hildir3");
        for (int i = 1; i <= 3; i++)
        {
            trader.m_useItems.Add(new Trader.TraderUseItem
            {
                m_prefab = Find("chest_hildir" + i).GetComponent<ItemDrop>(),
                m_removesItem = true,
                m_setsGlobalKey = "hildir" + i,
                m_dialog = "$npc_hildir_chest" + i,
            });
        }
        hildir.AddComponent<CapsuleCollider>();
        Prefabs.Add(hildir);
        byName["Hildir"] = hildir;
    }

    private void AddTradeItem(Trader trader, string item, int price, string key)
    {
        GameObject prefab = Find(item);
        if (prefab != null)
        {
            trader.m_items.Add(new Trader.TradeItem { m_prefab = prefab.GetComponent<ItemDrop>(), m_stack = 1, m_price = price, m_requiredGlobalKey = key });
        }
    }

    /// <summary>The world's spawn rules: each creature in its tier's biome (the serpent in deep ocean water), on a list the zone controller keeps.</summary>
    private void BuildSpawnLists()
    {
        GameObject listObject = Prefab("SpawnSystemList");
        SpawnSystemList list = listObject.AddComponent<SpawnSystemList>();
        foreach (GameObject creature in Creatures)
        {
            Character character = creature.GetComponent<Character>();
            if (character.m_boss || character.m_faction == Character.Faction.Dverger)
            {
                continue;
            }
            Tier tier = creatureTiers[creature];
            bool sea = character.m_faction == Character.Faction.SeaMonsters;
            list.m_spawners.Add(new SpawnSystem.SpawnData
            {
                m_name = creature.name,
                m_prefab = creature,
                m_biome = sea ? Heightmap.Biome.Ocean : tier.Biome,
                m_maxSpawned = 2,
                m_maxLevel = 3,
                m_minAltitude = sea ? -1000f : 0f,
                m_maxAltitude = sea ? -2f : 1000f,
                m_minOceanDepth = sea ? 10f : 0f,
                m_maxOceanDepth = sea ? 1000f : 0f,
            });
        }
        ZoneCtrlPrefab = Prefab("_ZoneCtrl");
        SpawnSystem system = ZoneCtrlPrefab.AddComponent<SpawnSystem>();
        system.m_spawnLists.Add(list);
    }


    private static GameObject Prefab(string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(Engine.PrefabRoot.transform, false);
        return go;
    }
}
