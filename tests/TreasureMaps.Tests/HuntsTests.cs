/*
 * Places hunts with treasuremaps_give in one start of a world and reads each marker's x and z from
 * the map. It then plays them in a second start of that folder, reaching each marker with goto
 * lines. Give puts MarkerOffset = 0 before any extra config, so markers lie on the hunt's spot and
 * Goto and removepin can use their numbers directly. Tests check where the player lands, what
 * stands nearby, the messages on kills and on emptying containers, and the tallies texts prints.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace TreasureMaps.Tests
{
    /// <summary>Chest, guardian, bounty and shipwreck hunts: placed by treasuremaps_give, then played out in a second
    /// start of the same world, going to the spot its marker shows (MarkerOffset 0 puts the marker on the spot).</summary>
    public class HuntsTests
    {
        /// <summary>
        /// Two config lines joined by a newline. Give splits them again so each becomes its own
        /// line in the config file.
        /// </summary>
        private const string ExactMarker = "[1 - General]\nMarkerOffset = 0";

        /// <summary>Gives the hunts in a fresh world and returns its folder and each marker's x and z, in map order.</summary>
        private static (string dir, List<float[]> pins) Give(string config, params string[] gives)
        {
            // Splitting on newlines lets a test pass several config lines in one string, such as a
            // section header and a key.
            string dir = HostRun.NewDir((ExactMarker + "\n" + config).Split('\n'));
            var lines = new List<string> { "devcommands" };
            foreach (string give in gives) lines.Add("treasuremaps_give " + give);
            lines.Add("wait 1");
            lines.Add("map");
            // Only the map reply is kept; the pins are read from it.
            string map = HostRun.After(HostRun.RunIn(dir, "", lines.ToArray()), "map");
            var pins = new List<float[]>();
            // Every " at x, z" in the map reply counts as a marker, and the pins are taken in
            // printed order, which the tests treat as the order of the gives.
            foreach (Match m in Regex.Matches(map, @" at (-?[\d.]+), (-?[\d.]+)"))
                pins.Add(new[] { float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) });
            // One marker per give, so a hunt that failed to place fails here with the map text
            // shown.
            Assert.True(pins.Count == gives.Length, map);
            return (dir, pins);
        }

        /// <summary>A goto line to the marker, moved <paramref name="east"/> metres east.</summary>
        private static string Goto(float[] pin, float east = 0f) =>
            string.Format(CultureInfo.InvariantCulture, "goto {0} {1}", pin[0] + east, pin[1]);

        /// <summary>
        /// Reads the second number of a position line, the height; x and z are skipped.
        /// </summary>
        private static float Height(string pos) =>
            float.Parse(Regex.Match(pos, @"position: -?[\d.]+, (-?[\d.]+),").Groups[1].Value, CultureInfo.InvariantCulture);

        [Fact]
        public void GivePlacesEachKindOnItsBiomesLandOrAtSea()
        {
            // One hunt of each kind, so pins[0] to pins[4] follow this order.
            var (dir, pins) = Give("", "BlackForest chest", "Swamp fishing", "Ocean shipwreck", "Plains guardian", "Mountain bounty");
            string output = HostRun.RunIn(dir, "", Goto(pins[0]), Goto(pins[1]), Goto(pins[2]), Goto(pins[3]), Goto(pins[4]));

            string chest = HostRun.After(output, Goto(pins[0]));
            Assert.Contains("biome BlackForest", chest);
            Assert.True(Height(chest) > 30f, chest); // above the water level
            string fishing = HostRun.After(output, Goto(pins[1]));
            Assert.InRange(Height(fishing), -100f, 28.5f); // at least 1.5 m of water
            string wreck = HostRun.After(output, Goto(pins[2]));
            Assert.Contains("biome Ocean", wreck);
            Assert.True(Height(wreck) <= 18f, wreck); // MinWaterDepth 12
            Assert.Contains("biome Plains", HostRun.After(output, Goto(pins[3])));
            Assert.Contains("biome Mountain", HostRun.After(output, Goto(pins[4])));
        }

        [Fact]
        public void GuardedChestStaysShutUntilItsGuardianDies()
        {
            var (dir, pins) = Give("", "BlackForest guardian");
            // Lands 40 m east of the marker, away from the chest, before looking around and trying
            // the chest.
            string output = HostRun.RunIn(dir, "", Goto(pins[0], 40f), "wait 2", "nearby 60", "interact Treasure Chest",
                "kill Guardian", "wait 2", "interact Treasure Chest", "ui");

            Assert.Matches(@"\[creature\] Guardian .*stars [12]", HostRun.After(output, "nearby 60"));
            // From the first chest interaction up to the kill, so only the attempt made while the
            // guardian lives is checked.
            string locked = output.Substring(output.IndexOf("> interact Treasure Chest", StringComparison.Ordinal));
            Assert.Contains("The guardian won't let you open this chest while it lives.", locked.Substring(0, locked.IndexOf("> kill", StringComparison.Ordinal)));
            Assert.Contains("Treasure map complete!", HostRun.After(output, "kill Guardian"));
            // After takes the last interaction, the one after the guardian's death.
            Assert.Contains(": done.", HostRun.After(output, "interact Treasure Chest"));
            Assert.Contains("Container:", HostRun.After(output, "ui"));
        }

        [Fact]
        public void ChestHuntSpawnsOnceIsEmptiedAndCompletes()
        {
            var (dir, pins) = Give("", "Meadows chest");
            // With MarkerOffset 0 the pin sits at the hunt's own x and z, so these numbers address
            // it exactly.
            string removepin = string.Format(CultureInfo.InvariantCulture, "removepin {0} {1}", pins[0][0], pins[0][1]);
            string output = HostRun.RunIn(dir, "", removepin, "map", Goto(pins[0]), "wait 3", "nearby 60",
                "interact Treasure Chest", "take all", "close", "wait 2", "nearby 60", "treasuremaps_list", "texts Treasure");

            Assert.Contains("Pin removed.", HostRun.After(output, removepin));
            Assert.Contains("0 pins", HostRun.After(output, "map"));
            // Counted from the first "nearby 60" to the end of output, so the chest must appear
            // once across both listings and must not come back.
            Assert.Single(Regex.Matches(output.Substring(output.IndexOf("> nearby 60", StringComparison.Ordinal)), @"\[container\] Treasure Chest"));
            Assert.Contains("Took Coins", HostRun.After(output, "take all"));
            Assert.Contains("Treasure map complete!", HostRun.After(output, "close"));
            // After returns the last "nearby 60", run after the chest was emptied and closed.
            Assert.Contains("0 things within 60 m", HostRun.After(output, "nearby 60"));
            Assert.Contains("No treasure hunts.", HostRun.After(output, "treasuremaps_list"));
            Assert.Contains("Treasure chests opened: <color=orange>1</color>", HostRun.After(output, "texts Treasure"));
        }

        [Fact]
        public void GuardianHuntWithoutGuardedChestDropsItsTreasureChestOnDeath()
        {
            var (dir, pins) = Give("[2 - Guardian]\nGuardsChest = false", "BlackForest guardian");
            string output = HostRun.RunIn(dir, "", Goto(pins[0], 40f), "wait 2", "nearby 60", "kill Guardian", "wait 2",
                "interact Treasure Chest", "take all", "map", "treasuremaps_list", "texts Treasure");

            string nearby = HostRun.After(output, "nearby 60");
            // The backreference makes current health equal max health, so the guardian is unhurt;
            // its stars and the shown stars are both 1 or 2.
            Assert.Matches(@"\[creature\] Guardian .* health (\d+)/\1, stars [12] \([12] shown\)", nearby);
            Assert.DoesNotContain("Treasure Chest", nearby);
            Assert.Contains("Treasure map complete!", HostRun.After(output, "kill Guardian"));
            Assert.Contains("Took Coins", HostRun.After(output, "take all"));
            Assert.Contains("0 pins", HostRun.After(output, "map"));
            Assert.Contains("No treasure hunts.", HostRun.After(output, "treasuremaps_list"));
            Assert.Contains("Guardians killed: <color=orange>1</color>", HostRun.After(output, "texts Treasure"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DerelictKarveHoldEmptiedCompletesAndTheShipStaysOnlyWhenSalvageable(bool salvageable)
        {
            // Each case is a fresh world whose only difference is the Salvageable setting.
            var (dir, pins) = Give("[3c - Shipwreck]\nSalvageable = " + (salvageable ? "true" : "false"), "Ocean shipwreck");
            string output = HostRun.RunIn(dir, "", Goto(pins[0], 10f), "wait 2", "nearby 80", "interact Stored",
                "take all", "close", "wait 2", "nearby 80", "treasuremaps_list", "texts Treasure");

            // From the first "nearby 80" onward; the next line narrows it to before the hold is
            // opened.
            string before = output.Substring(output.IndexOf("> nearby 80", StringComparison.Ordinal));
            Assert.Contains("[ship] Karve", before.Substring(0, before.IndexOf("> interact", StringComparison.Ordinal)));
            Assert.Contains("health 350/1000", before); // WreckHealthPercent 35
            Assert.Matches(@"\[creature\] Guardian .*stars [12]", before); // SerpentMinStars 1
            Assert.Contains("Treasure map complete!", HostRun.After(output, "close"));
            string after = HostRun.After(output, "nearby 80");
            // The ship is still listed after the hold is emptied exactly when Salvageable is true.
            Assert.Equal(salvageable, after.Contains("[ship] Karve"));
            Assert.Contains("No treasure hunts.", HostRun.After(output, "treasuremaps_list"));
            Assert.Contains("Shipwrecks plundered: <color=orange>1</color>", HostRun.After(output, "texts Treasure"));
        }
    }
}
