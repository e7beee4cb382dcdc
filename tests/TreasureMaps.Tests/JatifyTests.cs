using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace TreasureMaps.Tests
{
    public class JatifyTests
    {
        [Fact]
        public void JatifyHostsThePanelTheTreasureTabTheTrackerAndTheFeed()
        {
            string output = HostRun.RunIn(HostRun.NewDir(), "jatify",
                "spawnitem chest_hildir1", "interact Hildir", "close", "use chest_hildir1", "interact Hildir", "ui", "close",
                "devcommands", "treasuremaps_give Meadows chest", "treasuremaps_give Meadows bounty",
                "inventory", "click Treasure", "ui", "ui Treasure-tab", "ui Label", "ui box", "ui jatify-inventory", "ui Foot", "click [ ]#1", "close", "wait 1", "ui", "jatify_feed");

            // What each "ui" showed, in order.
            string[] ui = output.Split("\n> ui\n");
            for (int i = 1; i < ui.Length; i++) ui[i] = ui[i].Split("\n> ")[0];

            // The Treasure Maps panel is moved under Jatify's root, beside its store window.
            string jatify = ui[1].Substring(ui[1].IndexOf("== JatifyUI =="));
            Assert.Contains("jatify-store/Window", jatify);
            Assert.Contains("TreasureMaps_HildirPanel:", jatify);

            string tab = ui[2];
            for (int i = 0; i < 5; i++) Assert.Contains("Stat" + i + ": \"0\"", tab);
            Assert.Contains("\"2 active\"", tab);
            Assert.Contains("Row: \"Meadows Treasure Chest\"  \"Treasure map\"  \"searching\"  \"You\"  [[ ]#1]", tab);
            Assert.Contains("Row: \"Meadows Bounty\"  \"Bounty\"  \"searching\"  \"You\"  [[ ]#2]", tab);

            // The tab's label and icon sit inside the tab, and the page's foot inside Jatify's window.
            int[] tabRect = Rects(output, "Treasure-tab")[0], window = Rects(output, "jatify-inventory")[0];
            Assert.Contains(Rects(output, "Label"), r => Inside(r, tabRect));
            Assert.True(Inside(Rects(output, "box")[0], tabRect));
            Assert.True(Inside(Rects(output, "Foot")[0], window));

            // The followed hunt's card hangs under Jatify's deed tracker once the inventory is closed.
            string hud = ui[3];
            Assert.Contains("[DEEDS]", hud);
            Assert.Contains("[TREASURE 1]", hud);
            Assert.Contains("Card: \"Meadows Treasure Chest\"  \"Treasure map\"  \"Searching\"", hud);

            string feed = HostRun.After(output, "jatify_feed");
            Assert.Contains("[x] Meadows Treasure Chest (Treasure map) | searching | You", feed);
            Assert.Contains("[ ] Meadows Bounty (Bounty) | searching | You", feed);
            Assert.Contains("TREASURE\n  Meadows Treasure Chest | Treasure map\n    Searching\n", feed);
            Assert.DoesNotContain("Exception", output);

            // Without Jatify nothing of it shows and nothing fails.
            string plain = HostRun.RunIn(HostRun.NewDir(), "", "devcommands", "treasuremaps_give Meadows chest",
                "inventory", "ui", "close", "wait 1", "ui");
            Assert.DoesNotContain("JatifyUI", plain);
            Assert.DoesNotContain("TREASURE", plain);
            Assert.DoesNotContain("Exception", plain);
        }

        /// <summary>The screen rectangles (x0, x1, y0, y1) that "ui name" printed.</summary>
        private static int[][] Rects(string output, string name) =>
            Regex.Matches(HostRun.After(output, "ui " + name + "\n"), @"x (-?\d+)\.\.(-?\d+), y (-?\d+)\.\.(-?\d+)")
                .Select(m => Enumerable.Range(1, 4).Select(i => int.Parse(m.Groups[i].Value)).ToArray()).ToArray();

        private static bool Inside(int[] r, int[] outer) => r[0] >= outer[0] && r[1] <= outer[1] && r[2] >= outer[2] && r[3] <= outer[3];
    }
}
