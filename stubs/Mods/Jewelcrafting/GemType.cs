// Stand-in for Jewelcrafting's GemType: the gem colours.
namespace Jewelcrafting
{
    public enum GemType
    {
        Red,
        Blue,
        Green,
    }
}
