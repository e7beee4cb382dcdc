// Stand-in for the game's Humanoid: a character with an inventory and equipment slots that attacks with its weapon, blocks with its shield and uses items.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    public const float NotBlocking = -1f;

    public int m_inventoryWidth = 8;
    public int m_inventoryHeight = 4;
    public GameObject[] m_defaultItems = new GameObject[0];
    public ItemDrop m_unarmedWeapon;
    public float m_useDistance = 5f;

    public Inventory m_inventory;
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    /// <summary>The hand items while put away (the stand-in has no sheathing, so these stay empty).</summary>
    public ItemDrop.ItemData m_hiddenRightItem;
    public ItemDrop.ItemData m_hiddenLeftItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_utilityItem;
    public ItemDrop.ItemData m_trinketItem;
    public ItemDrop.ItemData m_ammoItem;
    public Attack m_currentAttack;
    public float m_blockTimer = NotBlocking;
    public bool m_blocking;

    protected override void OnAwake()
    {
        m_inventory = new Inventory("Inventory", null, m_inventoryWidth, m_inventoryHeight);
        if (m_nview == null || m_nview.GetZDO() == null || !m_nview.GetZDO().GetBool("addedDefaultItems"))
        {
            GiveDefaultItems();
        }
    }

    public void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems)
        {
            ItemDrop.ItemData item = m_inventory.AddItem(prefab, 1);
            if (item != null && item.IsEquipable())
            {
                EquipItem(item, false);
            }
        }
        m_nview?.GetZDO()?.Set("addedDefaultItems", true);
    }

    public Inventory GetInventory() => m_inventory;

    protected override void UpdateCharacter(float dt)
    {
        if (m_blockTimer != NotBlocking)
        {
            m_blockTimer += dt;
        }
        if (m_currentAttack != null && m_currentAttack.IsDone())
        {
            m_currentAttack = null;
        }
    }

    /// <summary>Called each fixed step by the character's animation events with the animator's pace.</summary>
    public void UpdateAttack(float dt, float animationSpeed)
    {
        if (m_currentAttack == null)
        {
            return;
        }
        m_currentAttack.Update(dt, animationSpeed);
    }

    public override bool InAttack() => m_currentAttack != null && !m_currentAttack.IsDone();

    protected override void OnStagger()
    {
        m_currentAttack = null;
    }

    /// <summary>Swings the current weapon (or bare fists) at the target; the blow lands part way through the swing.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (IsDead() || InAttack() || IsStaggering())
        {
            return false;
        }
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        Attack template = weapon != null ? (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack) : null;
        if (template == null)
        {
            return false;
        }
        Attack attack = template.Clone();
        if (!attack.Start(this, weapon, target))
        {
            return false;
        }
        StopBlocking();
        // Each swing starts at the animation's normal pace.
        if (m_animator != null)
        {
            m_animator.speed = 1f;
        }
        m_currentAttack = attack;
        return true;
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon())
        {
            return m_rightItem;
        }
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch)
        {
            return m_leftItem;
        }
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    /// <summary>The shield in the left hand, else the weapon in hand, else bare fists.</summary>
    public ItemDrop.ItemData GetCurrentBlocker()
    {
        if (m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
        {
            return m_leftItem;
        }
        return GetCurrentWeapon();
    }

    public void StartBlocking()
    {
        if (InAttack())
        {
            return;
        }
        m_blocking = true;
        m_blockTimer = 0f;
    }

    public void StopBlocking()
    {
        m_blocking = false;
        m_blockTimer = NotBlocking;
    }

    public override bool IsBlocking() => m_blocking && !IsStaggering();

    /// <summary>Blocks the hit with the current blocker: a block early enough is a parry worth more. What gets through is taken off the hit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (blocker == null)
        {
            return false;
        }
        bool parry = blocker.m_shared.m_timedBlockBonus > 1f && m_blockTimer != NotBlocking && m_blockTimer < 0.25f;
        // The skill factor passed here is 0, so the Blocking skill adds nothing to block power in
        // this stub; in the game, the character's Blocking skill level raises it.
        float power = blocker.GetBlockPower(0f);
        if (parry)
        {
            power *= blocker.m_shared.m_timedBlockBonus;
        }
        float total = hit.m_damage.GetTotalPhysicalDamage() + hit.m_damage.m_damage;
        float staminaCost = 10f;
        if (!HaveStamina(staminaCost))
        {
            return false;
        }
        UseStamina(staminaCost);
        if (total > power)
        {
            // Part of the blow gets through: the rest of the hit is scaled down by what the blocker stopped.
            hit.m_damage.Modify((total - power) / total);
            AddStaggerDamage(total - power, hit.m_dir);
            return false;
        }
        if (parry && attacker != null && attacker.m_staggerWhenBlocked)
        {
            attacker.Stagger(-hit.m_dir);
        }
        if (blocker.m_shared.m_useDurability)
        {
            blocker.m_durability = Mathf.Max(0f, blocker.m_durability - blocker.m_shared.m_useDurabilityDrain);
        }
        return true;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem
            || item == m_helmetItem || item == m_shoulderItem || item == m_utilityItem || item == m_trinketItem || item == m_ammoItem);
    }

    /// <summary>Puts the item in its slot, taking off whatever was there (both hands for a two-handed weapon).</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable() || IsItemEquiped(item))
        {
            return false;
        }
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                if (m_rightItem != null) UnequipItem(m_rightItem, false);
                if (m_leftItem != null && m_leftItem.IsTwoHanded()) UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Torch:
                if (m_leftItem != null) UnequipItem(m_leftItem, false);
                if (m_rightItem != null && m_rightItem.IsTwoHanded()) UnequipItem(m_rightItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                if (m_rightItem != null) UnequipItem(m_rightItem, false);
                if (m_leftItem != null) UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                if (m_rightItem != null) UnequipItem(m_rightItem, false);
                if (m_leftItem != null) UnequipItem(m_leftItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                if (m_chestItem != null) UnequipItem(m_chestItem, false);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                if (m_legItem != null) UnequipItem(m_legItem, false);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                if (m_helmetItem != null) UnequipItem(m_helmetItem, false);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                if (m_shoulderItem != null) UnequipItem(m_shoulderItem, false);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                if (m_utilityItem != null) UnequipItem(m_utilityItem, false);
                m_utilityItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Trinket:
                if (m_trinketItem != null) UnequipItem(m_trinketItem, false);
                m_trinketItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
                if (m_ammoItem != null) UnequipItem(m_ammoItem, false);
                m_ammoItem = item;
                break;
            default:
                return false;
        }
        item.m_equipped = true;
        if (item.m_shared.m_equipStatusEffect != null)
        {
            m_seman.AddStatusEffect(item.m_shared.m_equipStatusEffect);
        }
        if (triggerEquipEffects)
        {
            Message(MessageHud.MessageType.TopLeft, "$msg_equipped " + item.m_shared.m_name);
        }
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return;
        }
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
        if (item.m_shared.m_equipStatusEffect != null)
        {
            m_seman.RemoveStatusEffect(item.m_shared.m_equipStatusEffect.NameHash());
        }
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory.GetEquippedItems()))
        {
            UnequipItem(item, false);
        }
    }

    /// <summary>Using an item from the inventory: gear is put on or taken off; a usable item is offered to what the character is next to.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null)
        {
            inventory = m_inventory;
        }
        if (item == null || !inventory.ContainsItem(item))
        {
            return;
        }
        if (item.IsEquipable())
        {
            if (IsItemEquiped(item))
            {
                UnequipItem(item);
            }
            else
            {
                EquipItem(item);
            }
            return;
        }
        // Eating here takes one item off the stack and heals at once by the food value; in the
        // game, eating a food fills one of the player's food slots, which raise maximum health and
        // stamina over time.
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && item.m_shared.m_food > 0f)
        {
            inventory.RemoveOneItem(item);
            Heal(item.m_shared.m_food, true);
            return;
        }
        foreach (Interactable target in FindUseTargets())
        {
            if (target.UseItem(this, item))
            {
                return;
            }
        }
        Message(MessageHud.MessageType.Center, "$msg_cantuseitem");
    }

    /// <summary>The objects within reach that items can be used on, nearest first.</summary>
    public List<Interactable> FindUseTargets()
    {
        List<(float distance, Interactable target)> found = new List<(float, Interactable)>();
        foreach (GameObject go in Engine.AllObjects)
        {
            if (go == null || go == gameObject || !go.activeInHierarchy)
            {
                continue;
            }
            Interactable interactable = go.GetComponent<Interactable>();
            if (interactable == null)
            {
                continue;
            }
            float distance = Vector3.Distance(go.transform.position, transform.position);
            if (distance <= m_useDistance)
            {
                found.Add((distance, interactable));
            }
        }
        found.Sort((a, b) => a.distance.CompareTo(b.distance));
        List<Interactable> result = new List<Interactable>();
        foreach ((float _, Interactable target) in found)
        {
            result.Add(target);
        }
        return result;
    }

    /// <summary>Picks up an item lying in the world into the inventory, if it fits.</summary>
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || !drop.CanPickup() || IsDead())
        {
            return false;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        if (item.m_dropPrefab == null && ObjectDB.instance != null)
        {
            item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(ItemDrop.GetPrefabName(go.name));
        }
        item.m_pickedUp = true;
        if (!m_inventory.AddItem(item))
        {
            Message(MessageHud.MessageType.Center, "$msg_noroom");
            return false;
        }
        drop.Destroy();
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, item.m_stack, item.GetIcon());
        return true;
    }

    /// <summary>Drops an amount of an inventory stack in front of the character.</summary>
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (item == null || amount <= 0 || !inventory.ContainsItem(item))
        {
            return false;
        }
        if (IsItemEquiped(item))
        {
            UnequipItem(item, false);
        }
        amount = Mathf.Min(amount, item.m_stack);
        ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        inventory.RemoveItem(item, amount);
        return true;
    }

    public override float GetBodyArmor()
    {
        float armor = 0f;
        if (m_chestItem != null) armor += m_chestItem.GetArmor();
        if (m_legItem != null) armor += m_legItem.GetArmor();
        if (m_helmetItem != null) armor += m_helmetItem.GetArmor();
        if (m_shoulderItem != null) armor += m_shoulderItem.GetArmor();
        return armor;
    }
}
