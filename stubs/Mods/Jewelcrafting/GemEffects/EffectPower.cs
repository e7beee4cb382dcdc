// Stand-in for Jewelcrafting's EffectPower: one effect a gem gives on a location, rolled between two values.
namespace Jewelcrafting.GemEffects
{
    public class EffectPower
    {
        public Effect Effect;
        /// <summary>The colour whose seed rolls this power.</summary>
        public GemType Type;
        public float MinPower;
        public float MaxPower;
    }
}
