/*
 * A bare host run in a fresh directory checks that the plugin starts, writes its config sections,
 * lists each treasuremaps_ command with a description in help, and begins with no hunts.
 */
using System.IO;
using Xunit;

namespace TreasureMaps.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginLoadsWritesItsConfigAndRegistersItsCommands()
        {
            string dir = HostRun.NewDir();
            string output = HostRun.RunIn(dir, "", "help", "treasuremaps_list");

            string cfg = File.ReadAllText(Path.Combine(dir, "BepInEx", "config", TreasureMapsPlugin.Guid + ".cfg"));
            Assert.Contains("[1 - General]", cfg);
            Assert.Contains("[3e - Dungeons]", cfg);
            Assert.Contains("[Biome 1 - Meadows]", cfg);
            string help = HostRun.After(output, "help");
            // Each name is matched with its " - " separator so that only real help entries count.
            foreach (string command in new[] { "list", "map", "abandon", "clear", "restock", "restock_maps",
                "restock_bounties", "restock_keys", "give", "spawn" })
                Assert.Contains("treasuremaps_" + command + " - ", help);
            Assert.Contains("No treasure hunts.", HostRun.After(output, "treasuremaps_list"));
        }
    }
}
