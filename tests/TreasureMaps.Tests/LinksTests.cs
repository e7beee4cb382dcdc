/*
 * Three host runs check how the mod works alongside other systems: the compendium's texts page,
 * server config syncing of the admin settings, and gem loot when Jewelcrafting is loaded. Each
 * test makes a fresh directory with HostRun.NewDir, sometimes passing section and setting lines,
 * then runs console commands through HostRun.RunIn with a mode string ("", "configsync" or
 * "jewelcrafting"). The assertions then read slices of the printed output. The shared ChestHunt
 * script gives a Meadows chest map, walks to its spot and loots it, so later steps can inspect
 * what was taken.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace TreasureMaps.Tests
{
    /// <summary>The compendium page, the admin settings with ConditionalConfigSync, and Jewelcrafting's gems.</summary>
    public class LinksTests
    {
        // With seed 1 the first Meadows chest map leads to 764.8, 114.9; the player takes the chest's loot.
        private static readonly string[] ChestHunt =
            { "devcommands", "treasuremaps_give Meadows chest", "goto 764 114", "wait 3", "nearby 40", "interact 1", "take all", "close" };

        [Fact]
        public void CompendiumShowsTheRecordsAndActiveHuntsWithoutJewelcraftingGems()
        {
            // GemChance is forced to 100 although the run has no Jewelcrafting mode, so a chest
            // without crystals shows that gems depend on Jewelcrafting being loaded, not on
            // chance.
            string dir = HostRun.NewDir("[4b - Jewelcrafting]", "GemChance = 100");
            string output = HostRun.RunIn(dir, "", ChestHunt.Concat(new[]
                { "treasuremaps_give Meadows bounty", "texts", "texts Treasure" }).ToArray());

            Assert.DoesNotContain("crystal", HostRun.After(output, "take all"));
            Assert.DoesNotContain("Jewelcrafting", output);
            // Carriage returns are stripped so the two-line match holds whatever line endings the
            // host prints.
            Assert.Contains("1. Active effects\n2. Treasure and Bounties", HostRun.Between(output, "texts", "texts Treasure").Replace("\r", ""));
            string page = HostRun.After(output, "texts Treasure");
            // The ChestHunt loot counts as one opened chest, while the bounty given afterwards is
            // listed as searching and is not reported as an active map.
            Assert.Contains("Treasure chests opened: <color=orange>1</color>", page);
            Assert.Contains("Guardians killed: <color=orange>0</color>", page);
            Assert.Contains("No active treasure maps.", page);
            Assert.Contains("<b>Meadows Bounty</b> - searching", page);
        }

        [Fact]
        public void WithConfigSyncEveryAdminSettingIsSyncedAndLockedAndAnEditReprices()
        {
            const string Settings = "settings " + TreasureMapsPlugin.Guid;
            string dir = HostRun.NewDir();
            string output = HostRun.RunIn(dir, "configsync",
                "devcommands", "spawnitem chest_hildir1", "interact Hildir", "close", "use chest_hildir1",
                "interact Hildir", "ui", "close",
                Settings,
                Settings + " 4 - Loot/CoinsMin = 2000",
                Settings + " 4 - Loot/CoinsMax = 3000",
                "treasuremaps_restock_maps", "interact Hildir", "ui");

            Assert.Contains("Lock Configuration = true", File.ReadAllText(Path.Combine(dir, "BepInEx", "config", TreasureMapsPlugin.Guid + ".cfg")));
            // Only lines starting with "[" are kept, taken from the full settings listing printed
            // before the first edit.
            string[] entries = HostRun.Between(output, Settings, Settings + " 4 - Loot").Replace("\r", "").Split('\n').Where(l => l.StartsWith("[")).ToArray();
            // The lower bound stops the loop below from passing on a nearly empty listing.
            Assert.True(entries.Length > 200, "too few settings:\n" + string.Join("\n", entries));
            foreach (string entry in entries)
            {
                // The UI and Bounty Table sections must stay unsynced, and every other entry must
                // end with "(synced, locked)".
                bool local = entry.StartsWith("[6 - UI]") || entry.StartsWith("[7 - Bounty Table]");
                Assert.True(local ? !entry.Contains("(synced") : entry.EndsWith("(synced, locked)"), entry);
                Assert.DoesNotContain("(admin only)", entry);
            }
            Assert.Contains("[1 - General] Lock Configuration = true (synced, locked)", entries);

            // Auto pricing: the map's price follows its loot's value, estimated again after the edit.
            var prices = Regex.Matches(output, "Map_Meadows_Chest: \"Treasure Chest\"  \"(\\d+)\"").Select(m => int.Parse(m.Groups[1].Value)).ToArray();
            // Two matches are expected, one from the store view before the coin edit and one after
            // the restock.
            Assert.Equal(2, prices.Length);
            // For example, a first price of 190 must rise above 950 once coin loot is raised to
            // 2000–3000.
            Assert.True(prices[1] > 5 * prices[0], "prices " + prices[0] + " then " + prices[1]);
        }

        [Fact]
        public void WithJewelcraftingChestsGiveGemsAndChampionGearListsItsBuiltInGem()
        {
            // Both chances are set to 100 so that the single looted chest and the spawned armor
            // are certain to carry gems.
            string dir = HostRun.NewDir("[4b - Jewelcrafting]", "GemChance = 100", "[3f - Dungeon Champion Loot]", "GemEffectChance = 100");
            string output = HostRun.RunIn(dir, "jewelcrafting", ChestHunt.Concat(new[]
                { "treasuremaps_spawn ArmorBronzeChest 1 1 1", "inv", "use ArmorBronzeChest", "jc_effects" }).ToArray());

            Assert.DoesNotContain("Jewelcrafting has changed", output);
            Assert.Matches("Took Shattered \\w+ crystal", HostRun.After(output, "take all"));
            Assert.Matches("Built-in Simple \\w+ gem</color>: \\w+", HostRun.After(output, "inv"));
            Assert.DoesNotContain("No gem effects", HostRun.After(output, "jc_effects"));
        }
    }
}
