// Stand-in for the game's ItemDrop: an item lying in the world, with its ItemData (one stack) and SharedData (what every such item shares).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0,
            Material = 1,
            Consumable = 2,
            OneHandedWeapon = 3,
            Bow = 4,
            Shield = 5,
            Helmet = 6,
            Chest = 7,
            Ammo = 9,
            Customization = 10,
            Legs = 11,
            Hands = 12,
            Trophy = 13,
            TwoHandedWeapon = 14,
            Torch = 15,
            Misc = 16,
            Shoulder = 17,
            Utility = 18,
            Tool = 19,
            Attach_Atgeir = 20,
            Fish = 21,
            TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23,
            Trinket = 24,
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public string m_dlc = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_scaleByQuality;
            public float m_weight = 1f;
            public float m_scaleWeightByQuality;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public float m_equipDuration = 1f;
            public int m_variants;
            public string m_setName = "";
            public int m_setSize;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_timedBlockBonus = 1.5f;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_canBeReparied = true;
            public float m_movementModifier;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public StatusEffect m_equipStatusEffect;
            public ItemDrop m_ammoType;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public byte m_worldLevel;
        public bool m_equipped;
        public bool m_pickedUp;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        /// <summary>A copy of the stack; the shared data stays shared and the custom data is copied.</summary>
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return copy;
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon:
                case ItemType.Bow:
                case ItemType.Shield:
                case ItemType.Helmet:
                case ItemType.Chest:
                case ItemType.Legs:
                case ItemType.Hands:
                case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Torch:
                case ItemType.Shoulder:
                case ItemType.Utility:
                case ItemType.Tool:
                case ItemType.Attach_Atgeir:
                case ItemType.Ammo:
                case ItemType.Trinket:
                    return true;
                default:
                    return false;
            }
        }

        public bool IsWeapon()
        {
            ItemType type = m_shared.m_itemType;
            return type == ItemType.OneHandedWeapon || type == ItemType.Bow || type == ItemType.TwoHandedWeapon
                || type == ItemType.TwoHandedWeaponLeft || type == ItemType.Torch || type == ItemType.Attach_Atgeir;
        }

        public bool IsTwoHanded()
        {
            ItemType type = m_shared.m_itemType;
            return type == ItemType.TwoHandedWeapon || type == ItemType.TwoHandedWeaponLeft || type == ItemType.Bow;
        }

        public bool HavePrimaryAttack()
        {
            return m_shared.m_attack != null && !string.IsNullOrEmpty(m_shared.m_attack.m_attackAnimation);
        }

        public Sprite GetIcon()
        {
            if (m_shared.m_icons == null || m_shared.m_icons.Length == 0)
            {
                return null;
            }
            return m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];
        }

        public HitData.DamageTypes GetDamage()
        {
            return GetDamage(m_quality, m_worldLevel);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            // worldLevel is ignored in this stub; in the game, a world level above zero also
            // raises the damage.
            HitData.DamageTypes damages = m_shared.m_damages.Clone();
            if (quality > 1)
            {
                damages.Add(m_shared.m_damagesPerLevel, quality - 1);
            }
            return damages;
        }

        public float GetArmor()
        {
            return GetArmor(m_quality, m_worldLevel);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetArmor(int quality, float worldLevel)
        {
            // worldLevel is ignored in this stub; in the game, a world level above zero also adds
            // to the armour.
            return m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;
        }

        public float GetBaseBlockPower()
        {
            return GetBaseBlockPower(m_quality);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetBaseBlockPower(int quality)
        {
            return m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;
        }

        public float GetBlockPower(float skillFactor)
        {
            float power = GetBaseBlockPower();
            return power + power * skillFactor * 0.5f;
        }

        public float GetMaxDurability()
        {
            return GetMaxDurability(m_quality);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetMaxDurability(int quality)
        {
            return m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetWeight(int stackOverride = -1)
        {
            // m_scaleWeightByQuality is not applied in this stub, while the game makes each unit
            // heavier by that factor for every quality level above 1.
            int stack = stackOverride >= 0 ? stackOverride : m_stack;
            return m_shared.m_weight * stack;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetNonStackedWeight()
        {
            return m_shared.m_weight;
        }

        public string GetTooltip(int stackOverride = -1)
        {
            return GetTooltip(this, m_quality, false, m_worldLevel, stackOverride, false);
        }

        /// <summary>The item's tooltip: description, then weight, value, durability and whichever of damage, armour and block fit its kind.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool hideDurability = false)
        {
            // This tooltip is shorter than the game's, which also shows things such as the
            // crafter's name and the food values of consumables.
            StringBuilder text = new StringBuilder();
            SharedData shared = item.m_shared;
            text.Append(shared.m_description);
            text.Append("\n");
            if (shared.m_maxStackSize > 1)
            {
                int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
                text.AppendFormat("\n$item_stack: <color=orange>{0}/{1}</color>", stack, shared.m_maxStackSize);
            }
            text.AppendFormat("\n$item_weight: <color=orange>{0:0.0}</color>", item.GetWeight(stackOverride));
            if (shared.m_value > 0)
            {
                text.AppendFormat("\n$item_value: <color=orange>{0}</color>", shared.m_value);
            }
            if (shared.m_maxQuality > 1)
            {
                text.AppendFormat("\n$item_quality: <color=orange>{0}</color>", qualityLevel);
            }
            if (shared.m_useDurability && !hideDurability)
            {
                float max = item.GetMaxDurability(qualityLevel);
                float current = crafting ? max : item.m_durability;
                text.AppendFormat("\n$item_durability: <color=orange>{0}%</color> ({1}/{2})",
                    Mathf.RoundToInt(max > 0f ? current / max * 100f : 0f), Mathf.RoundToInt(current), Mathf.RoundToInt(max));
            }
            if (item.IsWeapon())
            {
                string damage = item.GetDamage(qualityLevel, worldLevel).GetTooltipString();
                if (damage.Length > 0)
                {
                    text.Append("\n").Append(damage);
                }
                if (shared.m_attack != null && shared.m_attack.m_attackStamina > 0f)
                {
                    text.AppendFormat("\n$item_staminause: <color=orange>{0}</color>", shared.m_attack.m_attackStamina);
                }
                if (shared.m_attack != null && shared.m_attack.m_attackEitr > 0f)
                {
                    text.AppendFormat("\n$item_eitruse: <color=orange>{0}</color>", shared.m_attack.m_attackEitr);
                }
            }
            float block = item.GetBaseBlockPower(qualityLevel);
            if (block > 0f)
            {
                text.AppendFormat("\n$item_blockpower: <color=orange>{0}</color>", block);
                if (shared.m_timedBlockBonus > 1f)
                {
                    text.AppendFormat("\n$item_parrybonus: <color=orange>{0}x</color>", shared.m_timedBlockBonus);
                }
            }
            float armor = item.GetArmor(qualityLevel, worldLevel);
            if (armor > 0f)
            {
                text.AppendFormat("\n$item_armor: <color=orange>{0}</color>", armor);
            }
            if (shared.m_movementModifier != 0f)
            {
                text.AppendFormat("\n$item_movement_modifier: <color=orange>{0:+0;-0}%</color>", shared.m_movementModifier * 100f);
            }
            if (!string.IsNullOrEmpty(shared.m_setName))
            {
                text.AppendFormat("\n$item_seteffect: <color=orange>{0}</color>", shared.m_setName);
            }
            return text.ToString();
        }
    }

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    public ZNetView m_nview;

    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // The prefab this item drops as is found by its own name.
        if (ObjectDB.instance != null)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(GetPrefabName(gameObject.name));
            if (prefab != null)
            {
                m_itemData.m_dropPrefab = prefab;
            }
        }
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            Load(m_nview.GetZDO());
        }
        s_instances.Add(this);
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    /// <summary>A prefab's name without the " (Clone)" a copy carries.</summary>
    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOf('(');
        return cut > 0 ? name.Substring(0, cut).Trim() : name;
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
        Save();
    }

    public void SetQuality(int quality)
    {
        m_itemData.m_quality = quality;
        Save();
    }

    /// <summary>The stack, quality, durability and custom data go with the object's ZDO.</summary>
    public void Save()
    {
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("stack", m_itemData.m_stack);
        zdo.Set("quality", m_itemData.m_quality);
        zdo.Set("durability", m_itemData.m_durability);
        zdo.Set("worldLevel", (int)m_itemData.m_worldLevel);
        zdo.Set("dataCount", m_itemData.m_customData.Count);
        int i = 0;
        foreach (KeyValuePair<string, string> pair in m_itemData.m_customData)
        {
            zdo.Set("data_" + i, pair.Key);
            zdo.Set("data__" + i, pair.Value);
            i++;
        }
    }

    private void Load(ZDO zdo)
    {
        int stack = zdo.GetInt("stack", 0);
        if (stack <= 0)
        {
            return;
        }
        m_itemData = m_itemData.Clone();
        m_itemData.m_stack = stack;
        m_itemData.m_quality = zdo.GetInt("quality", m_itemData.m_quality);
        m_itemData.m_durability = zdo.GetFloat("durability", m_itemData.m_durability);
        m_itemData.m_worldLevel = (byte)zdo.GetInt("worldLevel", 0);
        m_itemData.m_customData.Clear();
        int count = zdo.GetInt("dataCount", 0);
        for (int i = 0; i < count; i++)
        {
            m_itemData.m_customData[zdo.GetString("data_" + i, "")] = zdo.GetString("data__" + i, "");
        }
    }

    /// <summary>Spawns the item's drop prefab at the spot carrying this stack (or the given amount of it).</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null)
        {
            return null;
        }
        ItemDrop drop = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        if (drop == null)
        {
            return null;
        }
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0)
        {
            drop.m_itemData.m_stack = amount;
        }
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        drop.Save();
        return drop;
    }

    public static void OnCreateNew(GameObject go)
    {
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop != null)
        {
            OnCreateNew(drop);
        }
    }

    public static void OnCreateNew(ItemDrop item)
    {
        item.m_itemData.m_durability = item.m_itemData.GetMaxDurability();
        item.Save();
    }

    public bool CanPickup()
    {
        return m_nview == null || m_nview.IsValid();
    }

    /// <summary>Removes the object once its stack is in someone's inventory.</summary>
    public void RemoveOne()
    {
        if (m_itemData.m_stack > 1)
        {
            SetStack(m_itemData.m_stack - 1);
            return;
        }
        Destroy();
    }

    public void Destroy()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Destroy();
        }
        else
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }

    public string GetHoverText()
    {
        string text = GetHoverName();
        if (m_itemData.m_stack > 1)
        {
            text += " x" + m_itemData.m_stack;
        }
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    }

    public string GetHoverName()
    {
        return m_itemData.m_shared.m_name;
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat)
        {
            return false;
        }
        return character.Pickup(gameObject);
    }

    public bool UseItem(Humanoid user, ItemData item)
    {
        return false;
    }
}
