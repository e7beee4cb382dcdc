// Stand-in for Dvergr Redux's captive quest: freeing the Dvergr held in Morkhalla earns the player a reward.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DvergrRedux
{
    public static class CaptiveQuest
    {
        public const string RewardItem = "Coins";
        public const int RewardAmount = 150;

        /// <summary>The captive's usual reward: coins into the pack (or at the player's feet). Returns what the Dvergr says.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GiveReward(Player player)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(RewardItem) : null;
            if (prefab == null) return "The Dvergr has nothing to give you.";
            if (player.GetInventory().AddItem(prefab, RewardAmount) == null)
            {
                ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = prefab;
                item.m_stack = RewardAmount;
                ItemDrop.DropItem(item, 0, player.transform.position + player.transform.forward + Vector3.up, player.transform.rotation);
            }
            return RewardAmount + " " + Localization.instance.Localize(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        }

        /// <summary>The player frees the captive, who hands over the reward and says so.</summary>
        public static void Free(Player player)
        {
            string reward = GiveReward(player);
            player.Message(MessageHud.MessageType.Center, "The freed Dvergr gives you " + reward + ".");
        }
    }
}
