/*
 * Starts a server and one client, then checks the load message and the settings sections written
 * on first start, the connection seen from both sides, a refused List Known request from a client
 * that is not an admin, and the unload message each process prints as it quits.
 */
using System.IO;
using Xunit;

namespace DiscoverySync.Tests
{
    public class LoadAndJoinTests
    {
        [Fact]
        public void ServerLoadsThePluginAndAClientJoinsAndBothUnload()
        {
            using var world = new TestWorld();
            GameProcess server = world.Server();
            Assert.Contains("DiscoverySync 1.1.0 loaded.", server.Output);
            string settings = File.ReadAllText(Path.Combine(world.Data("server"), "BepInEx", "config", "Truncated.DiscoverySync.cfg"));
            foreach (string section in new[] { "[1 - Overall]", "[2 - Administration]", "[3 - Server Settings]", "[4 - Client]" })
                Assert.Contains(section, settings);
            Assert.Contains("Own Debug Logging While Server Sets It = ", settings);
            Assert.Contains("Own List Known Hotkey While Server Sets It = ", settings);

            GameProcess client = world.Client("Alice", "111");
            Assert.Contains("[Net] Connected to the server", client.Output);
            server.WaitFor("Peer connected: Alice (111)");

            // No admin list was written, so Alice's request is refused.
            client.Send("ds_listknown");
            client.WaitFor("[Chat] Only admins can open the List Known window on this server.");

            client.Quit();
            client.WaitFor("DiscoverySync unloaded.");
            server.WaitFor("Peer disconnected: Alice");
            server.Quit();
            server.WaitFor("DiscoverySync unloaded.");
        }
    }
}
