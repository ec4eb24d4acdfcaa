/*
 * End-to-end tests that start a real server and clients through TestWorld and GameProcess, write
 * settings into their config files, and read results back from console output or from files on
 * disk. Setting runs the client's "settings" command and waits for the line for one name, which
 * each assertion then checks the end of. The tests cover values the server controls, a running
 * game picking up edits to its config file, switching the mod off and on at run time, and
 * translation files loaded from a plugin folder built inside the test.
 */
using System.IO;
using Xunit;

namespace DiscoverySync.Tests
{
    /// <summary>Jobs 1 and 10 to 13: settings the server takes over, reloading, Mod Enabled at run time, and language.</summary>
    public class SettingsTests
    {
        /// <summary>
        /// Matches "| name = " so that a name like "Debug Logging" does not also match a line whose
        /// name only ends with it, such as "Server Debug Logging".
        /// </summary>
        private static string Setting(GameProcess game, string name)
        {
            game.Do("settings");
            return game.WaitFor("| " + name + " = ");
        }

        [Fact]
        public void WhileTheServerSetsThemAClientShowsItsValuesLockedAndGetsItsOwnBack()
        {
            using var world = new TestWorld();
            world.Seed(new[] { "111:Alice:yes" });
            // The two "Server Sets" switches make the server push its own Debug Logging value
            // (true) and hotkey value (F7) to clients in place of the clients' values.
            world.Settings("server", "2 - Administration|Server Sets Debug Logging = true", "2 - Administration|Server Sets List Known Hotkey = true",
                "3 - Server Settings|Enable Server Debug Logging = true", "3 - Server Settings|Server List Known Hotkey = F7");
            GameProcess server = world.Server();
            GameProcess alice = world.Client("Alice", "111");
            // Gives Alice half a second after joining before her settings are read.
            alice.Do("wait 0.5");
            Assert.EndsWith("Debug Logging (set by server) = true (locked)", Setting(alice, "Debug Logging (set by server)"));
            Assert.EndsWith("List Known Hotkey (set by server) = F7 (locked)", Setting(alice, "List Known Hotkey (set by server)"));
            // Alice's own debug value, False, stays stored but is hidden while the server's true
            // is in force.
            Assert.EndsWith("Own Debug Logging While Server Sets It = False (hidden)", Setting(alice, "Own Debug Logging While Server Sets It"));

            // Killed while controlled: the file keeps the server's values and the user's own ones beside them.
            alice.Kill();
            string file = File.ReadAllText(Path.Combine(world.Data("Alice"), "BepInEx", "config", "Truncated.DiscoverySync.cfg"));
            Assert.Contains("Own List Known Hotkey While Server Sets It = F8", file);
            // Only Debug Logging changes from the earlier file (true to false), which is why the
            // server reports exactly 1 reloaded setting.
            world.Settings("server", "2 - Administration|Server Sets Debug Logging = false", "2 - Administration|Server Sets List Known Hotkey = true");
            server.WaitFor("Reloaded 1 setting(s)");

            // Alice rejoins: Debug Logging is hers again (false) while the hotkey stays locked at
            // F7.
            alice = world.Client("Alice", "111");
            alice.Do("wait 0.5");
            Assert.EndsWith("| Debug Logging = false", Setting(alice, "Debug Logging"));
            Assert.EndsWith("List Known Hotkey (set by server) = F7 (locked)", Setting(alice, "List Known Hotkey (set by server)"));
            // After logout nothing is controlled, so her own F8 from the file is back and its
            // hidden copy is empty.
            alice.Do("logout", "wait 0.5");
            Assert.EndsWith("| List Known Hotkey = F8", Setting(alice, "List Known Hotkey"));
            Assert.EndsWith("Own List Known Hotkey While Server Sets It =  (hidden)", Setting(alice, "Own List Known Hotkey While Server Sets It"));
        }

        [Fact]
        public void EditingTheFileOnDiskReloadsItHalfASecondLater()
        {
            using var world = new TestWorld();
            world.Server();
            GameProcess alice = world.Client("Alice", "111");
            // The file is written while Alice is running; the test passes only if the running
            // client picks up the edit and logs that one setting was reloaded.
            world.Settings("Alice", "4 - Client|Catch Up Summary Threshold = 5");
            alice.WaitFor("[Info   :DiscoverySync] Reloaded 1 setting(s) from Truncated.DiscoverySync.cfg.");
            Assert.EndsWith("| Catch Up Summary Threshold = 5", Setting(alice, "Catch Up Summary Threshold"));
        }

        [Fact]
        public void ModEnabledOffStopsClosesAndSavesAndOnCatchesUp()
        {
            using var world = new TestWorld();
            world.Seed(new[] { "111:Alice:yes" }, "Resin");
            world.Admins("111");
            world.Settings("server", "1 - Overall|Mod Enabled = true");
            GameProcess server = world.Server();
            GameProcess alice = world.Client("Alice", "111");
            // Bob (222) is not seeded, so he gets Munin's consent prompt; "talk" opens that
            // dialogue without answering it, so it is still open when the mod is switched off.
            GameProcess bob = world.Client("Bob", "222");
            alice.WaitFor("[Unlock] New item: Resin");
            bob.WaitFor("[Raven] Munin lands near you.");
            bob.Do("talk");
            // Alice opens the known-items window and learns Flint, so the world holds Resin and
            // Flint before shutdown.
            alice.Do("ds_listknown", "wait 0.5", "learn Flint", "wait 0.5");

            world.Settings("server", "1 - Overall|Mod Enabled = false");
            server.WaitFor("Discovery Sync turned off: stopping.");
            // Switching off saves first: 2 discoveries, Resin and Flint.
            server.WaitFor("Saved 2 shared discovery(s)");
            alice.WaitFor("Discovery Sync turned off: stopping.");
            alice.Do("wait 0.5", "screen");
            alice.WaitFor("[Screen] ----");
            // The next [Screen] line after the first separator is expected to be a separator
            // again, so nothing is drawn: Alice's window and Bob's dialogue are both closed.
            Assert.Equal("[Screen] ----", alice.WaitFor("[Screen]"));
            bob.Do("screen");
            bob.WaitFor("[Screen] ----");
            Assert.Equal("[Screen] ----", bob.WaitFor("[Screen]"));
            alice.Do("learn Stone", "wait 1");

            world.Settings("server", "1 - Overall|Mod Enabled = true");
            server.WaitFor("Discovery Sync turned on: resuming.");
            GameProcess carl = world.Client("Carl", "333");
            carl.WaitFor("[Raven] Munin lands near you.");
            carl.Do("talk", "click Yes, share");
            carl.WaitFor("[Unlock] New item: Flint");
            carl.Do("wait 1", "known");
            Assert.DoesNotContain("Stone", carl.WaitFor("[Known]"));
        }

        [Fact]
        public void ALanguageWithAFileIsLoadedAndOneWithoutFallsBackToEnglishAndTheWindowFollows()
        {
            using var world = new TestWorld();
            // Builds its own plugin folder holding the built DLL, the English file and a one-key
            // German file, with no French file.
            string plugin = Path.Combine(world.Root, "plugin");
            string built = Path.Combine(Path.GetDirectoryName(GameProcess.HostDll), "BepInEx", "plugins", "DiscoverySync");
            Directory.CreateDirectory(Path.Combine(plugin, "Translations"));
            File.Copy(Path.Combine(built, "DiscoverySync.dll"), Path.Combine(plugin, "DiscoverySync.dll"));
            File.Copy(Path.Combine(built, "Translations", "DiscoverySync-en.json"), Path.Combine(plugin, "Translations", "DiscoverySync-en.json"));
            File.WriteAllText(Path.Combine(plugin, "Translations", "DiscoverySync-de.json"), "{ \"ds_list_title\": \"In dieser Welt bekannt\" }");
            world.Seed(new[] { "900:Hilda:yes" });
            GameProcess host = world.Start($"--host --world Test --port {world.Port} --data \"{world.Data("server")}\" --name Hilda --id 900 --plugin \"{Path.Combine(plugin, "DiscoverySync.dll")}\"");
            host.WaitFor("Player Hilda spawned");
            // The known-items window is opened before the language changes, so the title checks
            // show the open window is redrawn in the new language.
            host.Do("wait 0.5", "ds_listknown", "wait 0.2", "language German", "wait 0.2", "screen");
            host.WaitFor("[Screen] In dieser Welt bekannt");
            host.Do("language French", "wait 0.2", "screen");
            host.WaitFor("Discovery Sync translation file is missing, English is used:");
            host.WaitFor("[Screen] Known in this world");
        }
    }
}
