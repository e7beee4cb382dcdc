// Stand-in for the game's Recipe: how to craft an item (the amount made, the station level, the resources it takes).
using UnityEngine;

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public string m_craftingStationName = "";
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public int GetAmount(int quality, out int need, out ItemDrop.ItemData singleReqItem, int craftMultiplier = 1)
    {
        need = 0;
        singleReqItem = null;
        foreach (Piece.Requirement requirement in m_resources)
        {
            if (requirement.m_resItem != null)
            {
                need += requirement.GetAmount(quality) * craftMultiplier;
                singleReqItem = requirement.m_resItem.m_itemData;
            }
        }
        return m_amount * craftMultiplier;
    }
}
