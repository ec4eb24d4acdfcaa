/*
 * Runs plugin code inside the test process: a static initializer points BepInEx's config path at a
 * fresh temp folder, sets the plugin's non-public static Log through reflection, binds the
 * settings and builds the game content once. Each test reads Setup first so that initializer has
 * run. One test checks how SharedListModel groups, sorts and counts items, recipes and pieces; the
 * other reaches into DiscoveryNetwork's private pending set and confirmation handler by reflection
 * to check that only the server's peer id can confirm.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using DiscoverySync.Discovery;
using DiscoverySync.Network;
using DiscoverySync.Persistence;
using DiscoverySync.UI;
using Xunit;

namespace DiscoverySync.Tests
{
    /// <summary>Rules checked inside this process, on the stand-in game's item database.</summary>
    public class InProcessRulesTests
    {
        /// <summary>
        /// A static field initializer, run once for the type before the field is first read.
        /// </summary>
        private static readonly object Setup = Start();

        private static object Start()
        {
            BepInEx.Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "ds-inprocess-" + Guid.NewGuid().ToString("N"));
            typeof(Plugin).GetProperty("Log", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, new ManualLogSource("DiscoverySync"));
            ModConfig.Bind(new ConfigFile(Path.Combine(BepInEx.Paths.ConfigPath, "test.cfg"), false));
            GameStubs.GameContent.Build();
            return new object();
        }

        [Fact]
        public void TheModelGroupsItemsInTheFixedOrderAndSortsModsFirstThenNames()
        {
            // Reading Setup guarantees the setup in Start has run.
            Assert.NotNull(Setup);
            // Arguments are the shared ids, discoverer names by id, mod names by id, the ids
            // shared by command, and -1.
            var data = new SharedListData(
                new[] { "Wood", "Raspberry", "Club", "GlowMushroom", "Stone", "GoneItem" },
                new Dictionary<string, string> { ["Wood"] = "Bo", ["Stone"] = "bo", ["Club"] = "Ann" },
                new Dictionary<string, string> { ["GlowMushroom"] = "Mushroom Mod", ["GoneItem"] = "Gone Mod" },
                new HashSet<string> { "Stone", "Raspberry" },
                -1);
            SharedListModel model = SharedListModel.Build(data);

            // Club lands in weapons and GoneItem, whose id the item database lacks, in the last
            // group.
            Assert.Equal(new[] { "category_materials", "category_food", "category_weapons", "category_not_installed" }, model.Items.Select(g => g.Title));
            Assert.Equal(new[] { "Stone", "Wood" }, model.Items[0].Entries.Select(e => e.Name));
            Assert.Equal(new[] { "Glow mushroom", "Raspberries" }, model.Items[1].Entries.Select(e => e.Name));
            // Stone is in the command-shared set, so its discoverer "bo" is followed by ‡;
            // Raspberry has no discoverer and shows only ‡.
            Assert.Equal("bo ‡", model.Items[0].Entries[0].Characters);
            Assert.Equal("‡", model.Items[1].Entries[1].Characters);
            Assert.Equal("Gone Mod", model.Items[3].Entries[0].Mod);
            Assert.Equal(5, model.ItemCount);
            // Three discoverer entries "Bo", "bo" and "Ann" count as 2 characters, so names
            // differing only in case count once.
            Assert.Equal(2, model.CharacterCount);

            // Recipes are listed only when every ingredient is shared; stations sort by name.
            Assert.Equal(new[] { "Club", "Hammer" }, model.Recipes.Single().Entries.Select(e => e.Name));
            Assert.Equal(new[] { "Stone floor", "Wood wall", "Workbench" }, model.Pieces.Single().Entries.Select(e => e.Name));
        }

        [Fact]
        public void AConfirmationCountsOnlyFromTheServer()
        {
            Assert.NotNull(Setup);
            // The network is built over a discovery service on the store adapter and an applier.
            var network = new DiscoveryNetwork(new DiscoveryService(new WorldDiscoveryStoreAdapter()), new DiscoveryApplier());
            // A client whose server is not known yet: the server's peer id reads 0.
            new ZRoutedRpc(false);
            network.SubmitLocalDiscovery("Resin");
            // The private pending set, the private confirmation handler and the set's Count are
            // all reached through reflection.
            object pending = typeof(DiscoveryNetwork).GetField("_unconfirmed", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(network);
            MethodInfo confirm = typeof(DiscoveryNetwork).GetMethod("RPC_ConfirmDiscoveries", BindingFlags.Instance | BindingFlags.NonPublic);
            int Count() => (int)pending.GetType().GetProperty("Count").GetValue(pending);

            // Peer 777 is not the server's peer id, so the confirmation is ignored and Resin stays
            // pending.
            confirm.Invoke(network, new object[] { 777L, Package("Resin") });
            Assert.Equal(1, Count());
            confirm.Invoke(network, new object[] { ZRoutedRpc.instance.GetServerPeerID(), Package("Resin") });
            Assert.Equal(0, Count());
        }

        /// <summary>
        /// Writes the count and then each id, and rebuilds the package from its bytes so reading
        /// starts at the beginning, as with a received package.
        /// </summary>
        private static ZPackage Package(params string[] ids)
        {
            var package = new ZPackage();
            package.Write(ids.Length);
            foreach (string id in ids) package.Write(id);
            return new ZPackage(package.GetArray());
        }
    }
}
