// Stand-in for the game's Teleport: a dungeon entrance or exit that moves the player to its linked point (use it or walk into it).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Teleport : MonoBehaviour, Hoverable, Interactable
{
    public string m_hoverText = "$location_enter";
    /// <summary>Where this teleport sends its user (the arrival point of the linked teleport).</summary>
    public Transform m_targetPoint;
    /// <summary>Where users of the linked teleport arrive, a little in front of this one.</summary>
    public Transform m_arrivalPoint;

    public string GetHoverText() => Localization.instance != null ? Localization.instance.Localize(m_hoverText) : m_hoverText;

    public string GetHoverName() => "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_targetPoint == null)
        {
            return false;
        }
        Player player = character as Player;
        if (player == null || player.IsTeleporting())
        {
            return false;
        }
        return player.TeleportTo(m_targetPoint.position, m_targetPoint.rotation, true);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter(Collider collider)
    {
        Player player = collider != null ? collider.GetComponent<Player>() : null;
        if (player == null || player != Player.m_localPlayer)
        {
            return;
        }
        Interact(player, false, false);
    }
}
