/*
 * Checks what a character sees on joining a world whose shared discoveries are already stored.
 * Above the summary threshold, one summary toast and one chat line replace the per-item toasts.
 * Recipe and piece announcements are then held until the character uses the matching station, tool
 * or inventory. At threshold zero, every discovery gets its own toast. The Join helper writes the
 * world seed and the client settings before it starts the server and then the client, so both
 * processes start with them.
 */
using Xunit;

namespace DiscoverySync.Tests
{
    /// <summary>Job 4: catch-up on joining, and the unlock announcements.</summary>
    public class CatchUpTests
    {
        /// <summary>
        /// Eight item ids seeded as shared discoveries; the tests that seed them expect the summary
        /// to count 8.
        /// </summary>
        private static readonly string[] EightItems = { "Wood", "Stone", "Resin", "Flint", "LeatherScraps", "DeerHide", "Raspberry", "GlowMushroom" };

        /// <summary>
        /// Seeds one character entry whose id matches the id the client joins with (111). The two
        /// client settings pick the summary threshold and whether recipe unlocks are grouped.
        /// </summary>
        private static GameProcess Join(TestWorld world, bool grouped, int threshold, string[] items)
        {
            world.Seed(new[] { "111:Alice:yes" }, items);
            world.Settings("Alice", "4 - Client|Catch Up Summary Threshold = " + threshold, "4 - Client|Group Recipe Unlocks = " + (grouped ? "true" : "false"));
            world.Server();
            return world.Client("Alice", "111");
        }

        [Fact]
        public void AboveTheThresholdOneSummaryShowsAndStationsAndToolsAnnounceTheirsLater()
        {
            using var world = new TestWorld();
            // Called before Join, so this character setup already exists when the client process
            // starts.
            world.Character("Alice", new[] { "$item_hammer" }, new[] { "$piece_workbench" }, new[] { "Hammer" });
            GameProcess alice = Join(world, true, 3, EightItems);
            alice.WaitFor("[Unlock] Shared discoveries: 8 discoveries learned");
            alice.WaitFor("[Chat] Discovery Sync: caught up on 8 shared discoveries. New recipes and pieces are announced when you next use their station or tool.");
            // Opening the inventory releases the held by-hand recipes as one grouped line.
            alice.Do("inventory");
            alice.WaitFor("[Unlock] Crafted by hand: 2 new recipes");
            // Only near the workbench does the inventory release the recipes held for that
            // station.
            alice.Do("near piece_workbench", "inventory");
            alice.WaitFor("[Unlock] Workbench: 3 new recipes");
            alice.Do("equip Hammer");
            alice.WaitFor("[Unlock] Hammer: 4 new pieces");
            // Repeating both actions must not announce again; each Assert.Single below requires
            // exactly one line per group.
            alice.Do("inventory", "equip Hammer");
            Assert.Single(alice.Output.Split('\n'), line => line.Contains("Workbench: 3 new recipes"));
            Assert.Single(alice.Output.Split('\n'), line => line.Contains("Hammer: 4 new pieces"));
            // Once the summary is used, no per-item toast may follow.
            Assert.DoesNotContain("[Unlock] New item", alice.Output);
        }

        [Fact]
        public void WithoutGroupingTheChatLineCountsRecipesAndPieces()
        {
            using var world = new TestWorld();
            world.Character("Alice", new string[0], new[] { "$piece_workbench" }, new string[0]);
            GameProcess alice = Join(world, false, 3, EightItems);
            // Without grouping, nothing is held back: the chat line itself counts the 5 recipes
            // and 4 pieces, and no unlock toast appears.
            alice.WaitFor("[Chat] Discovery Sync: caught up on 8 shared discoveries. 5 new recipes and 4 new pieces.");
            Assert.DoesNotContain("[Unlock] New", alice.Output);
        }

        [Fact]
        public void AtThresholdZeroEveryToastShowsAndANewStationGroupsItsRecipes()
        {
            using var world = new TestWorld();
            GameProcess alice = Join(world, true, 0, EightItems);
            // Waits for the last seeded item, then checks the rest. The toasts use display names,
            // so Raspberry appears as Raspberries.
            alice.WaitFor("[Unlock] New item: Glow mushroom");
            foreach (string item in new[] { "Wood", "Stone", "Resin", "Flint", "Leather scraps", "Deer hide", "Raspberries" })
                Assert.Contains("[Unlock] New item: " + item, alice.Output);
            Assert.Contains("[Unlock] New recipe: Club", alice.Output);
            Assert.Contains("[Unlock] New piece: Wood wall", alice.Output);
            Assert.DoesNotContain("Shared discoveries", alice.Output);
            // Even at threshold zero, the recipes of a newly reached station come as one grouped
            // line and not as single recipe toasts.
            alice.Do("near piece_workbench");
            alice.WaitFor("[Unlock] Workbench: 3 new recipes");
            Assert.DoesNotContain("New recipe: Torch", alice.Output);
        }

        [Fact]
        public void OneHeldToastIsItselfByHandRecipesShowAtTheInventoryAndPiecesNoCarriedToolBuildsStayQuiet()
        {
            using var world = new TestWorld();
            world.Character("Alice", new[] { "$item_wood", "$item_flint" }, new string[0], new string[0]);
            // Four items against a threshold of 3 still give the summary.
            GameProcess alice = Join(world, true, 3, new[] { "Stone", "DeerHide", "Raspberry", "GlowMushroom" });
            alice.WaitFor("[Unlock] Shared discoveries: 4 discoveries learned");
            alice.Do("inventory");
            alice.WaitFor("[Unlock] Crafted by hand: 2 new recipes");
            alice.Do("near piece_workbench");
            // A group holding a single unlock is announced as that unlock itself, here the station
            // followed by its one recipe.
            alice.WaitFor("[Unlock] New station: Workbench");
            alice.WaitFor("[Unlock] New recipe: Flint axe");
            // The test expects pieces learned while no building tool was carried to stay
            // unannounced even once the tool is equipped: place mode lists them, but no new-pieces
            // line appears.
            alice.Do("learn Hammer", "equip Hammer");
            alice.WaitFor("[Game] Place mode: 4 piece(s).");
            Assert.DoesNotContain("new pieces", alice.Output);
            Assert.DoesNotContain("Workbench: ", alice.Output);
        }
    }
}
