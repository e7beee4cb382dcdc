using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace TreasureMaps.Tests
{
    /// <summary>Dungeon Keys: a key's dungeon in its sky slot, its creatures and champion, the ways out, and the
    /// champion gear's bonuses. The Black Forest's keys lead to its small troll cave at its normal size here, so every
    /// spawner is in reach of the entrance.</summary>
    public class DungeonsTests
    {
        private static readonly string[] SmallCave =
        {
            "[3e - Dungeons]", "SizeMin = 1", "SizeMax = 1", "SkippedDungeonTypes = MorgenHole",
            "[Biome 2 - BlackForest]", "DungeonLocations = TrollCave",
        };

        /// <summary>The console's answer to the <paramref name="n"/>th run (from 0) of a line starting with the command.</summary>
        private static string Nth(string output, string command, int n)
        {
            int at = -1;
            for (int i = 0; i <= n; i++)
            {
                at = output.IndexOf("> " + command, at + 1, StringComparison.Ordinal);
                Assert.True(at >= 0, "no " + (n + 1) + " runs of '" + command + "' in:\n" + output);
            }
            int end = output.IndexOf("\n> ", at + 2, StringComparison.Ordinal);
            if (end < 0) end = output.IndexOf("--- log ---", at, StringComparison.Ordinal);
            return output.Substring(at, end - at);
        }

        private static float[] Position(string pos)
        {
            Match m = Regex.Match(pos, @"position: (-?[\d.]+), (-?[\d.]+), (-?[\d.]+)");
            Assert.True(m.Success, pos);
            return new[] { 1, 2, 3 }.Select(i => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray();
        }

        /// <summary>Health, max health, stars and size of each creature line of a nearby list whose name ends with the name.</summary>
        private static float[][] Creatures(string nearby, string name) =>
            Regex.Matches(nearby, @"\[creature\] " + name + @" \([\d.]+ m\) health ([\d.]+)/([\d.]+), stars (\d+)[^\n]*?, size ([\d.]+)")
                .Select(m => new[] { 1, 2, 3, 4 }.Select(i => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray())
                .ToArray();

        private static float Sum(string text, string pattern) =>
            Regex.Matches(text, pattern).Sum(m => float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));

        private static void AtHildir(string pos)
        {
            float[] p = Position(pos);
            Assert.True(p[1] < 3000f && Math.Abs(p[0]) < 1000f && Math.Abs(p[2]) < 1000f, pos);
        }

        [Fact]
        public void KeyBoughtFromHildirOpensItsBiomesDungeonWithAChampion()
        {
            string dir = HostRun.NewDir(SmallCave.Concat(new[] { "[3e - Dungeons]", "KeyTierWeights = 1,0,0", "SealedEntrances = TrollCave" }).ToArray());
            string output = HostRun.RunIn(dir, "",
                "spawnitem chest_hildir1", "interact Hildir", "close", "use chest_hildir1", "spawnitem Coins 2000",
                "interact Hildir", "ui", "click Buy#8", "close",
                "use TM_DungeonKey_BlackForest", "wait 4", "pos", "nearby 60", "kill 4", "kill 5", "kill 6", "kill 7", "kill 8",
                "interact Sealed door", "wait 3", "pos", "wait 5", "nearby 20000",
                // A second key, to fall out of its dungeon.
                "spawnitem TM_DungeonKey_BlackForest 1 1", "use TM_DungeonKey_BlackForest", "wait 4", "goto 0 0 4000", "wait 3", "pos", "inv");

            Assert.Matches(@"Map_Dungeon_BlackForest: ""Black Forest \(Tier 1\)"".*\[Buy#8\]", HostRun.After(output, "ui"));
            Assert.Contains("Entering the dungeon", Nth(output, "wait 4", 0));

            // Inside the slot, high above the map.
            float[] inside = Position(Nth(output, "pos", 0));
            Assert.True(inside[1] > 3000f && Math.Abs(Math.Abs(inside[0]) - 9600f) <= 240f, Nth(output, "pos", 0));

            // Tier 1: creatures with 1 or 2 stars; one champion at 2 stars with five times the health (each star
            // doubles it) and no bigger than a 2 star troll inside.
            string nearby = Nth(output, "nearby 60", 0);
            float[][] trolls = Creatures(nearby, "Troll");
            float[][] champions = Creatures(nearby, "Bounty Troll");
            Assert.True(trolls.Length > 0 && champions.Length == 1, nearby);
            Assert.All(trolls, t => Assert.InRange(t[2], 1f, 2f));
            Assert.Equal(2f, champions[0][2]);
            Assert.Equal(5f * trolls[0][1] * (float)Math.Pow(2, 2 - trolls[0][2]), champions[0][1]);
            Assert.Equal(1.2f, champions[0][3]);
            Assert.Equal(2, Regex.Matches(nearby, @"\[usable\] Sealed door").Count);

            // The sealed door leads back to Hildir, and the emptied dungeon is swept away.
            Assert.Contains("The dungeon closes behind you", Nth(output, "wait 3", 0));
            AtHildir(Nth(output, "pos", 1));
            string world = Nth(output, "nearby 20000", 0);
            Assert.DoesNotContain("Troll", world);
            Assert.DoesNotContain("Sealed door", world);
            Assert.DoesNotContain("[teleport]", world);

            // Falling far below the entrance: back at Hildir's, key in hand.
            Assert.Contains("You fell out of the dungeon", Nth(output, "goto 0 0 4000", 0));
            AtHildir(Nth(output, "pos", 2));
            Assert.Contains("Dungeon Key (Black Forest)", Nth(output, "inv", 0));
        }

        [Fact]
        public void TierThreeDungeonChampionDropsGearAndEveryWayOutLeaves()
        {
            // The champion drops a bronze sword, so it is easy to find among the loot.
            string dir = HostRun.NewDir(SmallCave.Concat(new[] { "[3f - Dungeon Champion Loot]", "Weapons = SwordBronze", "ArmorChance = 0" }).ToArray());
            string output = HostRun.RunIn(dir, "",
                "spawnitem TM_DungeonKey_BlackForest 3 3",
                "use TM_DungeonKey_BlackForest", "wait 4", "nearby 60", "kill 2", "kill 3", "kill 4", "kill 5", "kill 6",
                "interact Bronze Sword", "inv",
                "relog", "wait 4", "pos",
                "use TM_DungeonKey_BlackForest", "wait 4", "pos", "nearby 60", "kill 2", "kill 3", "kill 4", "kill 5", "kill 6",
                "interact exit", "wait 3", "pos",
                "use TM_DungeonKey_BlackForest", "wait 4", "pos", "die", "wait 8", "pos", "nearby 20");

            // Tier 3: 3 or 4 stars, the champion 4.
            string nearby = Nth(output, "nearby 60", 0);
            Assert.All(Creatures(nearby, "Troll"), t => Assert.InRange(t[2], 3f, 4f));
            Assert.Equal(4f, Assert.Single(Creatures(nearby, "Bounty Troll"))[2]);

            // Its gear: a champion's sword with its rolled bonus in the tooltip.
            Assert.Contains("Added Bronze Sword", Nth(output, "interact Bronze Sword", 0));
            Assert.Matches(@"- Bronze Sword\n\s+<color=orange>\w+ champion's weapon</color>\n\s+\+\d+ damage", Nth(output, "inv", 0));

            // Relogging, the dungeon's exit and dying each end up outside, the grave brought to Hildir's camp.
            Assert.Contains("The dungeon closes behind you", Nth(output, "wait 4", 1));
            AtHildir(Nth(output, "pos", 0));
            Assert.True(Position(Nth(output, "pos", 1))[1] > 3000f, Nth(output, "pos", 1));
            Assert.Contains("Interact with exit: done.", output);
            AtHildir(Nth(output, "pos", 2));
            Assert.True(Position(Nth(output, "pos", 3))[1] > 3000f, Nth(output, "pos", 3));
            Assert.Contains("You died", Nth(output, "die", 0));
            AtHildir(Nth(output, "pos", 4));
            Assert.Contains("[container] Tombstone", Nth(output, "nearby 20", 0));
        }

        [Fact]
        public void ChampionGearBonusesShowInTheTooltipAndTakeEffectWhenEquipped()
        {
            string dir = HostRun.NewDir(SmallCave.Concat(new[] { "[3f - Dungeon Champion Loot]", "ExtraStatChance = 100", "MaxExtraStats = 5",
                "[3g - Dvergr Redux]", "CaptiveChampionChance = 100" }).ToArray());
            string output = HostRun.RunIn(dir, "dvergrredux",
                "devcommands", "treasuremaps_spawn SwordBronze", "spawnitem SwordBronze",
                "treasuremaps_spawn HelmetBronze", "treasuremaps_spawn ArmorBronzeChest", "treasuremaps_spawn ArmorBronzeLegs",
                "use HelmetBronze", "use ArmorBronzeChest", "use ArmorBronzeLegs", "use SwordBronze", "inv",
                "spawnitem TM_DungeonKey_BlackForest 1 1", "use TM_DungeonKey_BlackForest", "wait 4", "hit Troll",
                "dvergrredux_freecaptive", "inv");

            string inv = Nth(output, "inv", 0);
            string[] items = inv.Split("\n- ");
            string champion = items.Single(i => i.StartsWith("Bronze Sword (equipped)"));
            string plain = items.Single(i => i.StartsWith("Bronze Sword\n"));
            Assert.Matches(@"champion's weapon</color>\n\s+\+\d+ damage", champion);

            // A swing of the champion's sword deals the damage its tooltip shows, more than the plain sword's.
            const string Damage = @"(?:Blunt|Slash|Pierce|Fire|Frost|Lightning|Poison|Spirit): <color=orange>([\d.]+)";
            float shown = Sum(champion, Damage);
            Assert.True(shown > Sum(plain, Damage), inv);
            Match hit = Regex.Match(Nth(output, "hit Troll", 0), @"health ([\d.]+)/([\d.]+)");
            Assert.True(hit.Success, Nth(output, "hit Troll", 0));
            Assert.Equal(shown, float.Parse(hit.Groups[2].Value, CultureInfo.InvariantCulture) - float.Parse(hit.Groups[1].Value, CultureInfo.InvariantCulture));

            // The worn pieces' carry weight raises the limit, their armor and bonus armor the armor.
            float carry = Sum(inv, @"\+(\d+) carry weight");
            Assert.True(carry > 0f, inv);
            Assert.Matches(@"Weight [\d.]+/" + (300f + carry).ToString(CultureInfo.InvariantCulture) + ", armor "
                + (Sum(inv, @"Armor: <color=orange>(\d+)") + Sum(inv, @"\+(\d+) bonus armor to you")).ToString(CultureInfo.InvariantCulture) + @"\.", inv);

            // Dvergr Redux's freed captive hands over champion gear instead of coins.
            Assert.Contains("The freed Dvergr gives you a champion ", Nth(output, "dvergrredux_freecaptive", 0));
            Assert.Equal(Regex.Matches(inv, "champion's").Count + 1, Regex.Matches(Nth(output, "inv", 1), "champion's").Count);
        }
    }
}
