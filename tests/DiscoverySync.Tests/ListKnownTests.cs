/*
 * End-to-end tests of the List Known window, each starting a server and clients through TestWorld
 * and reading the rendered window through the host's "screen" command. Screen collects the lines
 * between two marker lines, while Do sends clicks, hovers, typing, drags and keys. The tests cover
 * the tabs, groups, marks and filter, refusals for non-admins and for a turned-off command, the
 * hotkey the server sets, and a list long enough to arrive in several parts.
 */
using System.Linq;
using Xunit;

namespace DiscoverySync.Tests
{
    /// <summary>Job 6: ds_listknown, the hotkey and the List Known window.</summary>
    public class ListKnownTests
    {
        /// <summary>The screen's lines between the markers of the next "screen".</summary>
        private static string[] Screen(GameProcess game)
        {
            // Do returns once "screen" has been taken, and the opening marker is then found among
            // its output.
            game.Do("screen");
            game.WaitFor("[Screen] ----");
            var lines = new System.Collections.Generic.List<string>();
            // Each "[Screen]" line up to the closing marker is kept without its prefix; a closed
            // window yields no lines.
            for (string line = game.WaitFor("[Screen]"); line != "[Screen] ----"; line = game.WaitFor("[Screen]"))
                lines.Add(line.Substring("[Screen] ".Length));
            return lines.ToArray();
        }

        [Fact]
        public void TheWindowShowsTabsGroupsColumnsAndMarksAndClosesBothWays()
        {
            using var world = new TestWorld();
            // Alice declined and Bob accepted; Wood is credited to Alice, the rest to Bob, and
            // Stone was also shared by command.
            world.Seed(new[] { "111:Alice:no", "222:Bob:yes" }, "Wood:0", "Stone:1:cmd", "Resin:1", "LeatherScraps:1", "DeerHide:1");
            world.Admins("111");
            // Alice knows only the wood and stone materials, so the other shared entries show grey
            // for her.
            world.Character("Alice", new[] { "$item_wood", "$item_stone" }, new string[0], new string[0]);
            world.Server();
            GameProcess alice = world.Client("Alice", "111");
            // Learning GlowMushroom adds a sixth discovery, credited to Alice.
            alice.Do("wait 1", "learn GlowMushroom", "wait 1", "ds_listknown", "wait 1");

            string[] recipes = Screen(alice);
            Assert.Equal("Known in this world", recipes[0]);
            // Six discoveries: the five seeded plus GlowMushroom.
            Assert.Equal("4 recipe(s), 4 build piece(s) and 6 item(s) shared by 2 character(s) (6 discovery(s)).", recipes[1]);
            Assert.StartsWith("[Recipes] | [Build pieces] | [Items] | Filter...", recipes[3]);
            Assert.Contains("[[-]] | [Workbench (2)]", recipes);
            Assert.Contains("[[-] Workbench level 2 (1)]", recipes);
            Assert.Contains("(grey) Leather tunic", recipes);

            alice.Do("click Build pieces");
            Assert.Contains("(grey) Sconce", Screen(alice));

            alice.Do("click Items");
            string[] items = Screen(alice);
            // The ‡ after Bob marks Stone as shared by command.
            Assert.Contains("Stone | Stone | Bob ‡", items);
            Assert.Contains("[Mushroom Mod] Glow mushroom | GlowMushroom | Alice", items);
            // Resin is known to Bob but not to Alice, so every column of its row is grey.
            Assert.Contains("(grey) Resin | (grey) Resin | (grey) Bob", items);

            alice.Do("hover Deer hide");
            Assert.Contains("Your character doesn't know this yet.", Screen(alice));
            alice.Do("hover ‡");
            Assert.Contains("Shared with the ds_sharealliknow command.", Screen(alice));

            alice.Do("type glow");
            string[] filtered = Screen(alice);
            Assert.Contains("[Mushroom Mod] Glow mushroom | GlowMushroom | Alice", filtered);
            Assert.DoesNotContain("Stone | Stone | Bob ‡", filtered);
            alice.Do("click ×");
            Assert.Contains("Stone | Stone | Bob ‡", Screen(alice));

            // "[-]" collapses the first group, whose header then shows "[+]" and its count of 5.
            alice.Do("click [-]");
            string[] collapsed = Screen(alice);
            Assert.Contains("[[+] Materials (5)]", collapsed);
            Assert.DoesNotContain("Stone | Stone | Bob ‡", collapsed);
            alice.Do("click [+]");
            Assert.Contains("Stone | Stone | Bob ‡", Screen(alice));

            alice.Do("click Recipes", "drag 600 0", "wait 0.2");
            Assert.Contains("Club | Hammer", Screen(alice));

            // Escape closes the window and F8 opens it again.
            alice.Do("key Escape", "wait 0.2");
            Assert.Empty(Screen(alice));
            alice.Do("key F8", "wait 0.5");
            Assert.Contains("Known in this world", Screen(alice));
            alice.Do("click Close (Esc)");
            Assert.Empty(Screen(alice));
        }

        [Fact]
        public void RefusalsAndTheServersHotkey()
        {
            using var world = new TestWorld();
            world.Seed(new[] { "111:Alice:yes", "222:Bob:yes" }, "Wood");
            world.Admins("111");
            // The server makes F7 the List Known hotkey for its clients.
            world.Settings("server", "2 - Administration|Server Sets List Known Hotkey = true", "3 - Server Settings|Server List Known Hotkey = F7");
            GameProcess server = world.Server();
            GameProcess bob = world.Client("Bob", "222");
            bob.Do("wait 1", "ds_listknown");
            // Bob is not in the admin list, so both the command and the hotkey are refused.
            bob.WaitFor("[Chat] Only admins can open the List Known window on this server.");
            bob.Do("key F7");
            bob.WaitFor("[Chat] Only admins can open the List Known window on this server.");

            GameProcess alice = world.Client("Alice", "111");
            alice.Do("wait 1", "key F8", "wait 0.5");
            // While the server sets the hotkey, Alice's own F8 opens nothing and F7 does.
            Assert.Empty(Screen(alice));
            alice.Do("key F7", "wait 0.5");
            Assert.Contains("Known in this world", Screen(alice));

            // The settings file is rewritten while the server runs, and the test waits for the
            // server to report the reload.
            world.Settings("server", "1 - Overall|List Known Command Enabled = false");
            server.WaitFor("Reloaded 1 setting(s)");
            alice.Do("wait 1", "ds_listknown");
            alice.WaitFor("[Chat] The List Known window is turned off on this server.");
        }

        [Fact]
        public void AListTooLongForOnePartArrivesInPartsAndShowsWhole()
        {
            using var world = new TestWorld();
            // Wood plus 5000 ids of items that aren't installed make 5001 discoveries, too many
            // for one part.
            string[] items = new[] { "Wood" }.Concat(Enumerable.Range(0, 5000).Select(i => "GoneModItem" + i.ToString("D4"))).ToArray();
            world.Seed(new[] { "111:Alice:no" }, items);
            world.Admins("111");
            world.Server();
            GameProcess alice = world.Client("Alice", "111");
            alice.Do("wait 1", "ds_listknown", "wait 1", "click Items");
            string[] screen = Screen(alice);
            // All 5000 unknown ids are counted as discoveries and listed under Not installed,
            // while the items count shows only Wood.
            Assert.Equal("1 recipe(s), 2 build piece(s) and 1 item(s) shared by 0 character(s) (5001 discovery(s)).", screen[1]);
            Assert.Contains("[[-] Materials (1)]", screen);
            Assert.Contains("[[-] Not installed (5000)]", screen);
        }
    }
}
