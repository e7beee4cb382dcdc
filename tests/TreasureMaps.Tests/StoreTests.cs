using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace TreasureMaps.Tests
{
    // Hildir's store (the maps, hunts and keys panels), the hunt manager behind it, and the mod's console commands.
    public class StoreTests
    {
        // Returns Hildir's first lost chest so the Meadows and Black Forest maps are sold, and opens her store.
        private static readonly string[] OpenStore =
            { "spawnitem chest_hildir1", "interact Hildir", "close", "use chest_hildir1", "interact Hildir" };

        private static string[] With(string[] before, params string[] lines) => before.Concat(lines).ToArray();

        // What the n-th run (from 1) of a command printed.
        private static string Nth(string output, string command, int n)
        {
            string[] parts = ("\n" + output).Split("\n> " + command + "\n");
            Assert.True(parts.Length > n, "no run " + n + " of '" + command + "' in:\n" + output);
            int end = parts[n].IndexOf("\n> ", System.StringComparison.Ordinal);
            return end < 0 ? parts[n] : parts[n].Substring(0, end);
        }

        private static int Coins(string inv) =>
            Regex.Matches(inv, @"Coins\]? x(\d+)").Sum(m => int.Parse(m.Groups[1].Value));

        // The manager takes the price, marks the map, lists the hunt, spawns its reward and abandons it.
        [Fact]
        public void BoughtMapIsMarkedListedSpawnedAndAbandoned()
        {
            string dir = HostRun.NewDir();
            string first = HostRun.RunIn(dir, "", With(OpenStore, "spawnitem Coins 2000", "click Buy#2", "map",
                "treasuremaps_list", "inv"));

            Assert.Contains("A spot in the Meadows has been marked on your map.", HostRun.After(first, "click Buy#2"));
            Assert.Equal(2300 - 190, Coins(HostRun.After(first, "inv")));
            Match pin = Regex.Match(HostRun.After(first, "map"), @"1 pins.*\n1\. Treasure \(Meadows\).* at (\S+), (\S+) ");
            Assert.True(pin.Success, first);
            Assert.Contains("*0: Meadows chest, Pending, owner", HostRun.After(first, "treasuremaps_list"));

            string second = HostRun.RunIn(dir, "", "nearby 40", "goto " + pin.Groups[1].Value + " " + pin.Groups[2].Value,
                "wait 3", "nearby 40", "treasuremaps_list", "treasuremaps_abandon 0", "treasuremaps_list", "map");

            Assert.DoesNotContain("[container]", Nth(second, "nearby 40", 1));
            Assert.Contains("[container]", Nth(second, "nearby 40", 2));
            Assert.Contains("*0: Meadows chest, Spawned", Nth(second, "treasuremaps_list", 1));
            Assert.Contains("No treasure hunts.", Nth(second, "treasuremaps_list", 2));
            Assert.Contains(", 0 pins", HostRun.After(second, "map"));
            Assert.DoesNotContain("Exception", first + second);
        }

        // List, map (toggle, bad index) and abandon (bad index, one, all) on hunts of two biomes and kinds.
        [Fact]
        public void ListMapAndAbandonCommands()
        {
            string output = HostRun.Run("treasuremaps_list", "devcommands", "treasuremaps_give Meadows chest",
                "treasuremaps_give BlackForest guardian", "wait 1", "treasuremaps_list", "treasuremaps_map 1", "treasuremaps_list",
                "map", "treasuremaps_map 2", "treasuremaps_abandon -1", "treasuremaps_abandon 0", "wait 1", "treasuremaps_list",
                "treasuremaps_abandon all", "wait 1", "treasuremaps_list", "map");

            Assert.Contains("No treasure hunts.", Nth(output, "treasuremaps_list", 1));
            string both = Nth(output, "treasuremaps_list", 2);
            Assert.Contains("*0: Meadows chest, Pending", both);
            Assert.Contains("*1: BlackForest guardian, Pending", both);
            Assert.Contains("Marker removed from your map.", HostRun.After(output, "treasuremaps_map 1"));
            Assert.Contains(" 1: BlackForest guardian, Pending", Nth(output, "treasuremaps_list", 3));
            Assert.Contains(", 1 pins", Nth(output, "map", 1));
            Assert.Contains("treasuremaps_map <index>", HostRun.After(output, "treasuremaps_map 2"));
            Assert.Contains("treasuremaps_abandon <index|all>", HostRun.After(output, "treasuremaps_abandon -1"));
            string left = Nth(output, "treasuremaps_list", 4);
            Assert.Contains("0: BlackForest guardian", left);
            Assert.DoesNotContain("Meadows", left);
            Assert.Contains("No treasure hunts.", Nth(output, "treasuremaps_list", 5));
            Assert.Contains(", 0 pins", Nth(output, "map", 2));
        }

        // The restock cheats refill the maps' and the keys' stock (refused before devcommands).
        [Fact]
        public void RestockCommandsRefillTheStock()
        {
            // Once the Meadows chest map is sold out the key's Buy is the 7th.
            string output = HostRun.Run(With(OpenStore, "spawnitem Coins 2000", "click Buy#2", "click Buy#7", "ui",
                "treasuremaps_restock", "devcommands", "treasuremaps_restock_maps", "wait 1", "ui",
                "treasuremaps_restock_keys", "wait 1", "ui", "treasuremaps_restock_bounties"));

            string sold = Nth(output, "ui", 1);
            Assert.Contains("Map_Meadows_Chest: \"Treasure Chest\"  \"190\"  [Sold out", sold);
            Assert.Matches(@"Map_Dungeon_BlackForest: .*\[Sold out", sold);
            Assert.Contains("run devcommands first", HostRun.After(output, "treasuremaps_restock\n"));
            Assert.Contains("Treasure map stock refreshed.", HostRun.After(output, "treasuremaps_restock_maps"));
            string maps = Nth(output, "ui", 2);
            Assert.Matches(@"Map_Meadows_Chest: ""Treasure Chest""  ""\d+""  \[Buy#2\]", maps);
            Assert.Matches(@"Map_Dungeon_BlackForest: .*\[Sold out", maps);
            Assert.Matches(@"Map_Dungeon_BlackForest: ""Black Forest \(Tier \d\)""  ""\d+""  \[Buy#8\]", Nth(output, "ui", 3));
            Assert.Contains("Bounty board refreshed.", HostRun.After(output, "treasuremaps_restock_bounties"));
        }

        // Give (two biomes and kinds; unknown biome; a kind the biome lacks; before devcommands) and clear.
        [Fact]
        public void GiveAndClearCommands()
        {
            string output = HostRun.Run("treasuremaps_give Meadows chest", "devcommands", "treasuremaps_give Nowhere",
                "treasuremaps_give Ocean chest", "treasuremaps_give Ocean shipwreck", "treasuremaps_give Swamp fishing", "wait 1",
                "treasuremaps_list", "treasuremaps_clear", "wait 1", "treasuremaps_list");

            Assert.Contains("run devcommands first", HostRun.After(output, "treasuremaps_give Meadows"));
            Assert.Contains("Biomes: Ocean, Meadows, BlackForest", HostRun.After(output, "treasuremaps_give Nowhere"));
            Assert.Contains("Ocean only has shipwreck maps", HostRun.After(output, "treasuremaps_give Ocean chest"));
            string list = Nth(output, "treasuremaps_list", 1);
            Assert.Contains("0: Ocean shipwreck, Pending", list);
            Assert.Contains("1: Swamp fishing, Pending", list);
            Assert.DoesNotContain("2:", list);
            Assert.Contains("No treasure hunts.", Nth(output, "treasuremaps_list", 2));
        }

        // Champion gear into the inventory with its stats in the tooltip, overflow on the ground, refusals.
        [Fact]
        public void SpawnCommandGivesChampionGear()
        {
            string output = HostRun.Run("treasuremaps_spawn SwordIron", "devcommands", "treasuremaps_spawn Coins",
                "treasuremaps_spawn SwordIron 2 2 3", "inv", "treasuremaps_spawn ShieldBronze 40", "nearby 3");

            Assert.Contains("run devcommands first", HostRun.After(output, "treasuremaps_spawn SwordIron\n"));
            Assert.Contains("Coins isn't a weapon, shield or armor piece", HostRun.After(output, "treasuremaps_spawn Coins"));
            Assert.Contains("Spawned 2 champion SwordIron (quality 2, tier 3).", output);
            string inv = HostRun.After(output, "inv");
            Assert.Equal(2, Regex.Matches(inv, @"champion's weapon").Count);
            Assert.Matches(@"\+\d+ damage, \+\d+ durability", inv);
            // 1 slot of coins, 2 swords: 29 shields fit in the 32 slots, 11 fall in front of the player.
            Assert.Equal(11, Regex.Matches(HostRun.After(output, "nearby 3"), @"(?i)\[item\] .*shield").Count);
        }

        // The maps panel: locked until a chest is back, too poor, two buys, the limit, tooltip, restock, unlock, close.
        [Fact]
        public void MapsPanelBuysRefusesRestocksAndUnlocks()
        {
            string dir = HostRun.NewDir("[1 - General]", "MaxActiveMaps = 2");
            string output = HostRun.RunIn(dir, "", "spawnitem chest_hildir2", "interact Hildir", "ui", "close",
                "spawnitem chest_hildir1", "use chest_hildir1", "interact Hildir", "ui", "click Buy#6", "spawnitem Coins 1000",
                "click Buy#2", "click Buy#5", "ui", "click Buy#1", "inv", "map", "ui Fill", "hover Map_BlackForest_Guardian",
                "skipdays 2", "wait 1", "ui", "ui Fill", "close", "ui", "use chest_hildir2", "interact Hildir", "ui", "click Abandon#1",
                "ui", "click Sure?", "wait 1", "treasuremaps_list");

            Assert.DoesNotContain("TreasureMaps_HildirPanel", Nth(output, "ui", 1));
            string open = Nth(output, "ui", 2);
            Assert.Contains("\"Next restock in 1.8 days\"", open);
            Assert.Contains("Map_Meadows_Chest: \"Treasure Chest\"  \"190\"  [Buy#2]", open);
            Assert.Contains("LockedHint: \"Return Hildir's lost chests to unlock more treasure maps (1/3 returned).\"", open);
            Assert.DoesNotContain("Swamp", open);
            // 300 coins: the 490 coin guardian map can't be bought.
            Assert.Contains("Map_BlackForest_Guardian: \"Guardian Hunt\"  \"490\"  [Buy#6] (disabled)", open);
            Assert.Contains("button 'Buy' is disabled", HostRun.After(output, "click Buy#6"));
            Assert.Contains("A spot in the Meadows has been marked on your map.", HostRun.After(output, "click Buy#2"));
            Assert.Contains("A spot in the Black Forest has been marked on your map.", HostRun.After(output, "click Buy#5"));
            string bought = Nth(output, "ui", 3);
            Assert.Contains("\"Hunts (your maps: 2/2)\"", bought);
            Assert.Contains("\"Black Forest Guardian Hunt\"", bought);
            Assert.Contains("Map_BlackForest_Guardian: \"Guardian Hunt\"  \"490\"  [Sold out", bought);
            // At MaxActiveMaps every Buy is off, and a click leaves coins and stock alone.
            Assert.Contains("Map_Ocean_Shipwreck: \"Derelict Karve\"  \"190\"  [Buy#1] (disabled)", bought);
            Assert.Contains("button 'Buy' is disabled", HostRun.After(output, "click Buy#1"));
            Assert.Equal(1300 - 190 - 490, Coins(HostRun.After(output, "inv")));
            Assert.Contains(", 2 pins", HostRun.After(output, "map"));
            // The restock bar fills as the restock nears: 1.8 of 3 days left, then 2.8 after it.
            Assert.Matches(@"Fill: .* \(11\d x 8\)", Nth(output, "ui Fill", 1));
            Assert.Contains("\"A Black Forest creature guards its treasure.\"", HostRun.After(output, "hover"));
            string restocked = Nth(output, "ui", 4);
            Assert.Contains("\"Next restock in 2.8 days\"", restocked);
            Assert.Matches(@"Map_BlackForest_Guardian: ""Guardian Hunt""  ""\d+""  \[Buy#6\] \(disabled\)", restocked);
            Assert.Matches(@"Fill: .* \(1\d x 8\)", Nth(output, "ui Fill", 2));
            Assert.DoesNotContain("TreasureMaps_", Nth(output, "ui", 5));
            string unlocked = Nth(output, "ui", 6);
            Assert.Contains("Map_Swamp_Chest: \"Treasure Chest\"", unlocked);
            Assert.Contains("(2/3 returned)", unlocked);
            // Abandon asks "Sure?" first; the second press drops the hunt.
            Assert.Contains("[Sure?]  [Add to Map#1] (disabled)  \"Meadows Treasure Chest\"", Nth(output, "ui", 7));
            string left = HostRun.After(output, "treasuremaps_list");
            Assert.DoesNotContain("Meadows", left);
            Assert.Contains("0: BlackForest guardian", left);
        }

        // The keys panel: a full inventory refuses, a bought key is in the inventory and its price taken;
        // with Traders Extended the panels keep clear of the store's right side.
        [Fact]
        public void KeysPanelSellsAKeyIntoTheInventory()
        {
            // The second chest unlocks the keys; the first, kept, fills the last slot until it is handed over.
            string output = HostRun.RunIn(HostRun.NewDir(), "tradersextended", "spawnitem chest_hildir1", "spawnitem chest_hildir2",
                "interact Hildir", "close", "use chest_hildir2", "spawnitem Coins 1000", "spawnitem SwordIron 29", "interact Hildir",
                "click Buy#8", "inv", "close", "use chest_hildir1", "interact Hildir", "ui", "click Buy#17", "ui", "inv",
                "ui Store", "ui TreasureMaps_HildirPanel");

            Assert.Contains("You need a free inventory slot.", HostRun.After(output, "click Buy#8"));
            string full = Nth(output, "inv", 1);
            Assert.DoesNotContain("Dungeon Key", full);
            Assert.Equal(1300, Coins(full));
            Assert.Matches(@"Map_Dungeon_BlackForest: ""Black Forest \(Tier 3\)""  ""1050""  \[Buy#17\]\n", Nth(output, "ui", 1));
            string after = Nth(output, "ui", 2);
            Assert.Matches(@"Map_Dungeon_BlackForest: ""Black Forest \(Tier 3\)""  ""1050""  \[Sold out", after);
            Assert.Contains("TreasureMaps_HildirPanel:", after);
            string inv = Nth(output, "inv", 2);
            Assert.Contains("Dungeon Key (Black Forest) (quality 3)", inv);
            Assert.Equal(1300 - 1050, Coins(inv));
            // PanelNudgeXTradersExtended (380) leaves no room right of the store, so the maps panel goes left of it.
            Match store = Regex.Match(HostRun.After(output, "ui Store"), @"Store: x (\d+)\.\.\d+, y \d+\.\.\d+ \(400 x 500\)");
            Match maps = Regex.Match(HostRun.After(output, "ui TreasureMaps_HildirPanel"), @"x \d+\.\.(\d+),");
            Assert.True(store.Success && maps.Success, output);
            Assert.True(int.Parse(maps.Groups[1].Value) <= int.Parse(store.Groups[1].Value), output);
            Assert.DoesNotContain("Exception", output);
        }
    }
}
