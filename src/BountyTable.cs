using UnityEngine;

namespace TreasureMaps
{
  /// <summary>
  /// The board for taking and handing in bounties, put on the table at Hildir's camp. Interacting opens the
  /// map panel on the bounty page.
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
      // Holding the use key does nothing, and only the local player opens the panel, since it is
      // this client's own interface.
      if (hold || user != Player.m_localPlayer)
      {
        return false;
      }

      HildirMapPanel.OpenBountyBoard(transform);
      return true;
    }

    /// <summary>
    /// Items can't be used on the board.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
      // Returning false leaves the item with the player.
      return false;
    }
  }
}
