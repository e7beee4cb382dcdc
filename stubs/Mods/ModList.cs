// Stand-in only: the other mods a run can install, by the names the host's --mods option takes.
using System;
using System.Collections.Generic;

namespace Mods
{
    public static class ModList
    {
        public static readonly Dictionary<string, Type> ByName = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "jewelcrafting", typeof(Jewelcrafting.Jewelcrafting) },
            { "dvergrredux", typeof(DvergrRedux.DvergrReduxPlugin) },
            { "tradersextended", typeof(TradersExtended.TradersExtendedPlugin) },
            { "configsync", typeof(ConditionalConfigSync.ConditionalConfigSyncPlugin) },
            { "jatify", typeof(Jatify.UI.Plugin) },
        };
    }
}
