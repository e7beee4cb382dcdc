// Stand-in for Jewelcrafting's GemLocation: where on the player a gem sits (equipment slot or weapon kind).
namespace Jewelcrafting
{
    public enum GemLocation
    {
        None,
        Head,
        Cloak,
        Chest,
        Legs,
        Utility,
        Weapon,
        Shield,
        Tool,
        Sword,
        Knife,
        Club,
        Polearm,
        Spear,
        Axe,
        Bow,
        Magic,
    }
}
