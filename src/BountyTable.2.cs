using UnityEngine;

namespace TreasureMaps
{
    /// <summary>
    ///     The Bounty Table at Hildir's camp. Hovering shows its name; using it opens the bounty board for the local player.
    /// </summary>
    internal class BountyTable : MonoBehaviour, Hoverable, Interactable
    {
        public string GetHoverText()
        {
            return Localization.instance.Localize("$tm_bounty_table\n[<color=yellow><b>$KEY_Use</b></color>] $tm_bounty_table_use");
        }

        public string GetHoverName()
        {
            return Localization.instance.Localize("$tm_bounty_table");
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only the local player's single press opens the board. Holding the key, or another
            // character using it, does nothing.
            if (hold || user != Player.m_localPlayer)
            {
                return false;
            }

            HildirMapPanel.OpenBountyBoard(transform);

            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }
}
