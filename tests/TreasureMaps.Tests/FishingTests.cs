/*
 * Runs one script in a fresh world holding two Meadows fishing hunts, then checks the casts in
 * order by cutting the output between command lines with HostRun.Between. A cast 67 m from the
 * first marker catches no treasure. One at that marker lands it with a richer haul from cave bait.
 * One from the shore at the second marker loses it and leaves that hunt pending. A cast from
 * nearer in then lands it.
 */
using Xunit;

namespace TreasureMaps.Tests
{
    public class FishingTests
    {
        [Fact]
        public void FishingTreasureBitesNearItsMarkerAndIsLandedOrLost()
        {
            string output = HostRun.Run(
                "devcommands",
                "treasuremaps_give Meadows fishing", // marker at 925.5, -1520.1 (seed 1)
                "treasuremaps_give Meadows fishing", // marker at 2441.2, 473.4, 40 m off the shore
                "spawnitem FishingBait 5",
                "spawnitem FishingBaitCave 5",
                "goto 915 -1510", // in the shallow sea
                "fish 880 -1470 FishingBaitCave", "wait 15", "reel", // 67 m from the marker
                "fish 925 -1520 FishingBaitCave", "wait 16", "reel",
                "goto 2395 473", // on the shore: reeling pulls the float out of the water
                "fish 2441 473 FishingBait", "wait 17", "reel",
                "treasuremaps_list",
                "goto 2430 473",
                "fish 2441 473 FishingBait", "wait 18", "reel",
                "inv", "treasuremaps_list");

            // Between runs from the first matching command line to the next "to" line, so each
            // slice holds one cast, its wait and its reel.
            string plain = HostRun.Between(output, "fish 880 -1470", "fish 925 -1520");
            Assert.DoesNotContain("Something heavy", plain);
            Assert.DoesNotContain("sunken treasure", plain);

            string better = HostRun.Between(output, "fish 925 -1520", "goto 2395 473");
            Assert.Contains("Something heavy is on the line!", better);
            Assert.Contains("You fished up a sunken treasure!", better);
            Assert.Contains("The Cave Fishing Bait drew up a richer haul!", better);
            Assert.Contains("Treasure map complete!", better);

            string lost = HostRun.Between(output, "goto 2395 473", "treasuremaps_list");
            Assert.Contains("Something heavy is on the line!", lost);
            Assert.Contains("The treasure slipped off the hook", lost);
            Assert.DoesNotContain("sunken treasure", lost);
            // The first hunt is already complete, so the remaining one is listed as number 0.
            Assert.Contains("0: Meadows fishing, Pending", HostRun.Between(output, "treasuremaps_list", "goto 2430 473"));

            string plainBait = HostRun.Between(output, "goto 2430 473", "inv");
            Assert.Contains("You fished up a sunken treasure!", plainBait);
            Assert.DoesNotContain("richer haul", plainBait);
            string inv = HostRun.After(output, "inv");
            // Five of each bait were spawned. These counts are what should remain after the two
            // cave-bait and two plain-bait casts.
            Assert.Contains("- Fishing Bait x5", inv);
            Assert.Contains("- Cave Fishing Bait x4", inv);
            Assert.Contains("No treasure hunts.", HostRun.After(output, "treasuremaps_list"));
        }
    }
}
