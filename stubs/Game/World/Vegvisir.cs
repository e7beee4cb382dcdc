// Stand-in for the game's Vegvisir: a map table or rune stone that marks a location on the player's map when read.
using UnityEngine;

public class Vegvisir : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_maptable";
    /// <summary>The location type whose nearest placed instance gets marked.</summary>
    public string m_locationName = "";
    public string m_pinName = "";
    public Minimap.PinType m_pinType = Minimap.PinType.Icon3;

    public string GetHoverText() => GetHoverName() + " (read)";

    public string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || ZoneSystem.instance == null || Minimap.instance == null || string.IsNullOrEmpty(m_locationName))
        {
            return false;
        }
        if (!ZoneSystem.instance.FindClosestLocation(m_locationName, transform.position, out ZoneSystem.LocationInstance location))
        {
            return false;
        }
        Minimap.instance.AddPin(location.m_position, m_pinType, m_pinName, true, false);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
