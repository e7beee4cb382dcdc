// Stand-in for Jewelcrafting's GemInfo: a socketable gem's colour and tier (1 simple, 2 advanced, 3 perfect).
namespace Jewelcrafting
{
    public class GemInfo
    {
        public GemType Type;
        public int Tier;
    }
}
