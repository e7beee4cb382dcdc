// Stand-in for the ConditionalConfigSync mod's plugin entry (its library, ConfigSync, is part of the stand-in game).
using BepInEx;

namespace ConditionalConfigSync
{
    [BepInPlugin(Guid, "ConditionalConfigSync", "1.0.0")]
    public class ConditionalConfigSyncPlugin : BaseUnityPlugin
    {
        public const string Guid = "_shudnal.ConditionalConfigSync";
    }
}
