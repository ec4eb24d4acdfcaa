/*
 * Tests ds_sharealliknow, which sends every item the player's character knows to the server to add
 * to the world's shared discoveries. The tests check counts of added and skipped items, each
 * refusal message, the rows saved to the world file, and the host path, where already shared items
 * are filtered out before anything is added.
 */
using Xunit;

namespace DiscoverySync.Tests
{
    /// <summary>Job 5: ds_sharealliknow and its refusals.</summary>
    public class ShareKnownItemsTests
    {
        [Fact]
        public void AnAdminAddsWhatTheWorldLacksAndOthersLearnIt()
        {
            using var world = new TestWorld();
            world.Seed(new[] { "111:Alice:yes", "222:Bob:yes", "333:Cid:yes" }, "Wood");
            world.Admins("111");
            // Alice knows Wood, Stone and Flint; Wood is already seeded, so 3 items are sent, 2
            // are added and 1 is skipped.
            world.Character("Alice", new[] { "$item_wood", "$item_stone", "$item_flint" }, new string[0], new string[0]);
            world.Character("Cid", new[] { "$item_resin" }, new string[0], new string[0]);
            GameProcess server = world.Server();
            GameProcess alice = world.Client("Alice", "111");
            GameProcess bob = world.Client("Bob", "222");
            GameProcess cid = world.Client("Cid", "333");

            // The one-second wait lets the characters load before the command runs.
            alice.Do("wait 1", "ds_sharealliknow");
            alice.WaitFor("[Chat] Sending 3 known item(s) to the server...");
            alice.WaitFor("[Chat] Added 2 item(s) to this world's shared discoveries; skipped 1 item(s) already shared or unknown to the server.");
            bob.WaitFor("[Unlock] New item: Flint");
            alice.Do("ds_sharealliknow");
            // A second run finds nothing new and gets a different message from the skip count.
            alice.WaitFor("[Chat] This world already shares every item you know.");

            // Cid knows Resin but is not an admin, so Resin is never added.
            cid.Do("wait 1", "ds_sharealliknow");
            cid.WaitFor("[Chat] Only admins can share known items on this server.");
            bob.Do("ds_sharealliknow");
            bob.WaitFor("[Chat] Only admins can share known items on this server.");

            // The items the command added are marked as shared by command.
            server.Do("save");
            // 3 = seeded Wood plus Stone and Flint from the command.
            server.WaitFor("Saved 3 shared discovery(s)");
            Assert.Contains("item\tStone\t0\t-1\t1", world.WorldFile);
            Assert.Contains("item\tWood\t-1\t-1\t0", world.WorldFile);
        }

        [Fact]
        public void TheSwitchedOffCommandAndACharacterThatKnowsNothingAreRefused()
        {
            using var world = new TestWorld();
            world.Seed(new[] { "111:Alice:yes", "222:Bob:yes" });
            // The admin restriction is lifted so that the other refusals can be reached by
            // non-admins.
            world.Settings("server", "1 - Overall|Share Known Items Command Enabled = false", "2 - Administration|Restrict Share Known Items Command to Admins = false");
            world.Character("Alice", new[] { "$item_wood" }, new string[0], new string[0]);
            world.Server();
            GameProcess alice = world.Client("Alice", "111");
            GameProcess bob = world.Client("Bob", "222");
            alice.Do("wait 1", "ds_sharealliknow");
            alice.WaitFor("[Chat] Sharing known items is turned off on this server.");
            bob.Do("wait 1", "ds_sharealliknow");
            // Bob's character has no items; he gets this message rather than the switched-off one,
            // so this test expects the empty check to come before it.
            bob.WaitFor("[Chat] Your character doesn't know any items yet.");
        }

        [Fact]
        public void OnTheHostSharedItemsAreFilteredFirst()
        {
            using var world = new TestWorld();
            world.Seed(new[] { "900:Host:yes" }, "Wood", "Stone");
            // Wood and Stone are seeded and the host also knows Resin: 1 item added, then all 3
            // already shared.
            world.Character("server", new[] { "$item_wood", "$item_stone", "$item_resin" }, new string[0], new string[0]);
            GameProcess host = world.Start($"--host --world Test --port {world.Port} --data \"{world.Data("server")}\" --name server --id 900");
            host.WaitFor("Player server spawned");
            host.Do("wait 1", "ds_sharealliknow");
            host.WaitFor("[Chat] Added 1 item(s) to this world's shared discoveries.");
            host.Do("ds_sharealliknow");
            host.WaitFor("[Chat] All 3 item(s) you know are already shared in this world.");
        }
    }
}
