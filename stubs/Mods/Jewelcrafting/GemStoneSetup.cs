// Stand-in for Jewelcrafting's GemStoneSetup: the socketable gems, by prefab name.
using System.Collections.Generic;

namespace Jewelcrafting
{
    public static class GemStoneSetup
    {
        public static readonly Dictionary<string, GemInfo> GemInfos = new Dictionary<string, GemInfo>();
    }
}
