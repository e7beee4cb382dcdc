// Stand-in for the Traders Extended mod: only its plugin entry (other mods check that it is installed).
using BepInEx;

namespace TradersExtended
{
    [BepInPlugin(Guid, "Traders Extended", "1.3.0")]
    public class TradersExtendedPlugin : BaseUnityPlugin
    {
        public const string Guid = "shudnal.TradersExtended";
    }
}
