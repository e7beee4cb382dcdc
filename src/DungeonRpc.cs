/*
 * Holds the routed RPC names for the dungeon exchange and registers every handler on every peer.
 * Open, Built, Leave and Fell go to DungeonServer, whose handlers return unless this peer is the
 * server; Build, Enter, Fail and Rescue go to DungeonClient. A round trip runs Open, then Build to
 * the opener, then Built, then Enter to each member.
 */
namespace TreasureMaps
{
    // The dungeon RPC names, and their registration on both the server and client side.
    internal static class DungeonRpc
    {
        internal const string Open = "TreasureMaps_DungeonOpen";
        internal const string Build = "TreasureMaps_DungeonBuild";
        internal const string Built = "TreasureMaps_DungeonBuilt";
        internal const string Enter = "TreasureMaps_DungeonEnter";
        internal const string Leave = "TreasureMaps_DungeonLeave";
        internal const string Fail = "TreasureMaps_DungeonFail";
        internal const string Fell = "TreasureMaps_DungeonFell";
        internal const string Rescue = "TreasureMaps_DungeonRescue";

        /// <summary>
        /// ZRoutedRpc.instance must exist first. The payload type registered for each name must
        /// match what its sender passes.
        /// </summary>
        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(Open, DungeonServer.OnOpen);
            ZRoutedRpc.instance.Register<ZPackage>(Built, DungeonServer.OnBuilt);
            ZRoutedRpc.instance.Register<string>(Leave, DungeonServer.OnLeave);

            ZRoutedRpc.instance.Register<ZPackage>(Build, DungeonClient.OnBuild);
            ZRoutedRpc.instance.Register<ZPackage>(Enter, DungeonClient.OnEnter);
            ZRoutedRpc.instance.Register<string>(Fail, DungeonClient.OnFail);
            ZRoutedRpc.instance.Register<string>(Fell, DungeonServer.OnFell);
            ZRoutedRpc.instance.Register<ZPackage>(Rescue, DungeonClient.OnRescue);
        }
    }
}
