// Stand-in for the game's Fish: a fish swimming in the water that a float can hook (only what the float keeps a reference to).
using UnityEngine;

public class Fish : MonoBehaviour
{
    public string m_name = "$animal_fish";
    public ItemDrop m_pickupItem;
}
