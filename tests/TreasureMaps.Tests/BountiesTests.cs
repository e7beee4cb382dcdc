/*
 * Plays a bounty through two starts of the same world folder. The first run reads the camp's
 * position, takes a bounty from the table and prints the map. PinAndCamp then pulls the marker's
 * and the camp's x and z out of that output. The second run walks to a spot beside the marker,
 * kills the bounty, returns to the camp's spot and turns it in. Replies are sliced with
 * HostRun.After, which takes a command's last run, so repeated commands are checked against their
 * final answer.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace TreasureMaps.Tests
{
    public class BountiesTests
    {
        // The first run accepts and reads the pin and the camp's spot; the second, in the same world, hunts and turns in.
        private static (string pin, string camp) PinAndCamp(string output)
        {
            // The marker line gives x and z after "at". The position line gives x, height and z,
            // and the height is skipped, so both results are "x z" pairs that a goto line takes.
            Match pin = Regex.Match(HostRun.After(output, "map"), @"Bounty \(.*\) at (\S+), (\S+)");
            Match camp = Regex.Match(HostRun.After(output, "pos"), @"position: (\S+), \S+, (\S+)  biome");
            // The whole console text is the failure message, so a missed pattern shows what was
            // printed.
            Assert.True(pin.Success && camp.Success, output);
            return (pin.Groups[1].Value + " " + pin.Groups[2].Value, camp.Groups[1].Value + " " + camp.Groups[2].Value);
        }

        [Fact]
        public void OutdoorBountyIsAcceptedHuntedKilledAndTurnedIn()
        {
            // One bounty at a time, so the second Accept click below must be refused.
            string dir = HostRun.NewDir("[3d - Bounties]", "MaxActiveBounties = 1");
            string first = HostRun.RunIn(dir, "", "pos", "wait 3", "nearby", "interact Bounty Table", "ui",
                "click Accept#1", "ui", "click Accept#1", "close", "wait 0.2", "close", "map");

            Assert.Contains("Bounty Table", HostRun.After(first, "nearby"));
            // Piece 1 runs from the first ui up to the second, so it also holds the first click's
            // reply; piece 2 runs from the second ui to the end, log included.
            string board = first.Split("\n> ui\n")[1];
            Assert.Contains("\"New bounties in ", board);
            // Exactly eight rows, each a bounty name, its quoted title and an Accept button
            // numbered by one digit.
            Assert.Equal(8, Regex.Matches(board, @"Bounty_\w+: ""[^""]+""  \[Accept#\d\]\n").Count);
            Assert.Contains("Bounty accepted, your map is marked", first);
            string taken = first.Split("\n> ui\n")[2];
            Assert.Contains("Bounty_Meadows: [Abandon]  [Add to Map] (disabled)  \"Meadows\"  \"Your bounty\"", taken);
            // MaxActiveBounties = 1: the other bounties can't be taken now.
            Assert.Contains("Bounty_BlackForest: \"Black Forest\"  [Accept#1] (disabled)", taken);
            // After finds the last "click Accept#1", which is the second click, made while one
            // bounty is already held.
            Assert.Contains("button 'Accept' is disabled", HostRun.After(first, "click Accept#1"));
            // Escape closes the board, then the input is the game's again (the menu opens).
            Assert.Contains("Menu opened.", HostRun.After(first, "close"));

            (string pin, string camp) = PinAndCamp(first);
            // Beside the entrance, not in it: walking into it would take you inside.
            string[] at = pin.Split(' ');
            // Adds 8 to x and keeps z, in invariant culture so the decimal point stays a dot; for
            // example "120.5 -340" becomes "128.5 -340".
            string beside = (double.Parse(at[0], CultureInfo.InvariantCulture) + 8).ToString(CultureInfo.InvariantCulture) + " " + at[1];
            // Same folder, so this run continues the world saved by the first and the accepted
            // bounty is still active.
            string second = HostRun.RunIn(dir, "", "goto " + beside, "wait 1", "nearby 40", "kill Bounty", "treasuremaps_list",
                "goto " + camp, "wait 3", "interact Bounty Table", "ui", "click Turn In", "inv", "treasuremaps_list");

            // Level 3 (two stars shown) and BossScale 1.25 on the two-star size.
            Assert.Matches(@"\[creature\] Bounty \S+ .* stars 2 .*size 1\.5", HostRun.After(second, "nearby 40"));
            Assert.Contains("Bounty killed! Return to the Bounty Table", HostRun.After(second, "kill Bounty"));
            Assert.Contains("Meadows bounty, Killed", second);
            Assert.Contains("Bounty_Meadows: \"Meadows\"  \"Killed - ready to turn in\"  [Turn In]", HostRun.After(second, "ui"));
            // Both tests expect 300 coins more than the claim (400 − 100 here, 500 − 200 below),
            // so the two rewards are checked against the same starting purse.
            Assert.Contains("Bounty claimed: 100 coins.", HostRun.After(second, "click Turn In"));
            // Case-insensitive with an optional bracket, to match either form of the coins line in
            // the inventory listing.
            Assert.Matches(@"(?i)coins\]? x400", HostRun.After(second, "inv"));
            // The last treasuremaps_list runs after the turn-in, so the hunt must be gone from the
            // list.
            Assert.Contains("No treasure hunts.", HostRun.After(second, "treasuremaps_list"));
            // Both outputs include the text after "--- log ---", so exceptions logged by the game
            // or the mod fail the test.
            Assert.DoesNotContain("Exception", first + second);
        }

        [Fact]
        public void DungeonBountyWaitsInsideTheBiomesDungeon()
        {
            // A dungeon chance of 100 sends the bounty target into a dungeon rather than out in
            // the open.
            string dir = HostRun.NewDir("[3d - Bounties]", "BountyDungeonChance = 100");
            string first = HostRun.RunIn(dir, "", "pos", "wait 3", "interact Bounty Table", "click Accept#2", "ui",
                "click X", "map");

            // Accept#2 was clicked without a ui listing first, and this shows it took the Black
            // Forest row.
            Assert.Contains("Bounty_BlackForest: [Abandon]  [Add to Map] (disabled)  \"Black Forest\"  \"Your target is hiding\"",
                HostRun.After(first, "ui"));

            (string pin, string camp) = PinAndCamp(first);
            // Beside the entrance, not in it: walking into it would take you inside.
            string[] at = pin.Split(' ');
            // Same as the outdoor test: 8 m east of the entrance, z unchanged.
            string beside = (double.Parse(at[0], CultureInfo.InvariantCulture) + 8).ToString(CultureInfo.InvariantCulture) + " " + at[1];
            string second = HostRun.RunIn(dir, "", "goto " + beside, "wait 1", "nearby 60", "treasuremaps_list",
                "interact entrance", "wait 2", "pos", "nearby 60", "kill Bounty", "interact exit", "wait 2",
                "goto " + camp, "wait 3", "interact Bounty Table", "click Turn In", "inv");

            // Outside, at the entrance, nothing waits; it is inside the dungeon.
            string outside = second.Substring(0, second.IndexOf("> interact entrance"));
            // Everything before the first "interact entrance": the entrance shows as a teleport,
            // but no bounty creature is near it.
            Assert.Contains("[teleport] entrance", outside);
            Assert.DoesNotContain("[creature] Bounty", outside);
            Assert.Contains("BlackForest bounty, Pending", outside);
            // The height has four digits from 3000 to 9999 before the dot, so the player is far
            // above the map, inside the dungeon.
            Assert.Matches(@"position: \S+, [3-9]\d{3}\.", HostRun.After(second, "pos"));
            // After takes the last "nearby 60", the one run inside.
            Assert.Matches(@"\[creature\] Bounty \S+ .* stars 2", HostRun.After(second, "nearby 60"));
            Assert.Contains("Bounty killed!", HostRun.After(second, "kill Bounty"));
            Assert.Contains("Bounty claimed: 200 coins.", HostRun.After(second, "click Turn In"));
            Assert.Matches(@"(?i)coins\]? x500", HostRun.After(second, "inv"));
            Assert.DoesNotContain("Exception", first + second);
        }
    }
}
