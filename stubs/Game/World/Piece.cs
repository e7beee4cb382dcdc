// Stand-in for the game's Piece: a building piece (name, icon, the resources it costs).
using System;
using UnityEngine;

public class Piece : MonoBehaviour
{
    /// <summary>One resource of a recipe or piece: the item and how many.</summary>
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_canBeRemoved = true;
}
