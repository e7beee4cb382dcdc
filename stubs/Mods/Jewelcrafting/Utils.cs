// Stand-in for Jewelcrafting's Utils: which gem location an item fills.
using System.Runtime.CompilerServices;

namespace Jewelcrafting
{
    public static class Utils
    {
        /// <summary>The equipment slot of the item kind (any weapon is Weapon).</summary>
        public static GemLocation GetGemLocation(ItemDrop.ItemData.SharedData item, Player player)
        {
            switch (item.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet: return GemLocation.Head;
                case ItemDrop.ItemData.ItemType.Shoulder: return GemLocation.Cloak;
                case ItemDrop.ItemData.ItemType.Chest: return GemLocation.Chest;
                case ItemDrop.ItemData.ItemType.Legs: return GemLocation.Legs;
                case ItemDrop.ItemData.ItemType.Utility: return GemLocation.Utility;
                case ItemDrop.ItemData.ItemType.Shield: return GemLocation.Shield;
                case ItemDrop.ItemData.ItemType.Tool: return GemLocation.Tool;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Bow:
                    return GemLocation.Weapon;
                default: return GemLocation.None;
            }
        }

        /// <summary>The weapon kind of a weapon (by its skill); None for anything else.</summary>
        public static GemLocation GetItemGemLocation(ItemDrop.ItemData item)
        {
            if (GetGemLocation(item.m_shared, null) != GemLocation.Weapon) return GemLocation.None;
            switch (item.m_shared.m_skillType)
            {
                case Skills.SkillType.Swords: return GemLocation.Sword;
                case Skills.SkillType.Knives: return GemLocation.Knife;
                case Skills.SkillType.Clubs: return GemLocation.Club;
                case Skills.SkillType.Polearms: return GemLocation.Polearm;
                case Skills.SkillType.Spears: return GemLocation.Spear;
                case Skills.SkillType.Axes: return GemLocation.Axe;
                case Skills.SkillType.Bows: return GemLocation.Bow;
                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic:
                    return GemLocation.Magic;
                default: return GemLocation.None;
            }
        }
    }
}
