// Stand-in for Jewelcrafting's Effect: the gem effects (their texts are the $jc_effect_<name> tokens).
namespace Jewelcrafting.GemEffects
{
    public enum Effect
    {
        Power,
        Precision,
        Endurance,
        Vitality,
        Guard,
    }
}
