// Stand-in for the game's Trader: a merchant with items for sale (some only after a global key), items she takes from the player (each setting a global key), and her store opened on use.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Trader : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
    }

    [Serializable]
    public class TraderUseItem
    {
        public ItemDrop m_prefab;
        public bool m_removesItem = true;
        public string m_setsGlobalKey = "";
        public string m_dialog = "";
    }

    public string m_name = "";
    public float m_standRange = 15f;
    public float m_greetRange = 5f;
    public float m_byeRange = 5f;
    public List<TradeItem> m_items = new List<TradeItem>();
    public List<TraderUseItem> m_useItems = new List<TraderUseItem>();
    public string m_randomBuy = "$npc_haldor_buy";
    public string m_randomSell = "$npc_haldor_sell";
    public string m_randomUseItemAlreadyRecieved = "$npc_alreadyrecieved";
    public EffectList m_randomBuyFX = new EffectList();
    public EffectList m_randomSellFX = new EffectList();

    public string m_lastSaid = "";

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $raven_interact");
    }

    public string GetHoverName() => Localization.instance.Localize(m_name);

    /// <summary>Opens the store for the player.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || StoreGui.instance == null)
        {
            return false;
        }
        StoreGui.instance.Show(this);
        return true;
    }

    /// <summary>Takes an item the trader wants (if it is one of her use items): it may be kept, and it sets its global key.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null)
        {
            return false;
        }
        foreach (TraderUseItem use in m_useItems)
        {
            if (use == null || use.m_prefab == null || use.m_prefab.m_itemData.m_shared.m_name != item.m_shared.m_name)
            {
                continue;
            }
            if (!string.IsNullOrEmpty(use.m_setsGlobalKey) && ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(use.m_setsGlobalKey))
            {
                Say(m_randomUseItemAlreadyRecieved, user);
                return true;
            }
            if (use.m_removesItem)
            {
                user.GetInventory().RemoveOneItem(item);
            }
            if (!string.IsNullOrEmpty(use.m_setsGlobalKey) && ZoneSystem.instance != null)
            {
                ZoneSystem.instance.SetGlobalKey(use.m_setsGlobalKey);
            }
            Say(use.m_dialog, user);
            return true;
        }
        return false;
    }

    /// <summary>What is for sale now: items without a key, and those whose key is set.</summary>
    public List<TradeItem> GetAvailableItems()
    {
        List<TradeItem> result = new List<TradeItem>();
        foreach (TradeItem item in m_items)
        {
            if (item.m_prefab == null)
            {
                continue;
            }
            if (string.IsNullOrEmpty(item.m_requiredGlobalKey) || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey)))
            {
                result.Add(item);
            }
        }
        return result;
    }

    public void OnBought(TradeItem item)
    {
        m_randomBuyFX.Create(transform.position, Quaternion.identity);
        Say(m_randomBuy, Player.m_localPlayer);
    }

    public void OnSold()
    {
        m_randomSellFX.Create(transform.position, Quaternion.identity);
        Say(m_randomSell, Player.m_localPlayer);
    }

    /// <summary>What the trader says shows as a message to the player.</summary>
    public void Say(string text, Character listener)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        m_lastSaid = text;
        if (listener != null)
        {
            listener.Message(MessageHud.MessageType.Center, m_name + ": " + text);
        }
    }
}
