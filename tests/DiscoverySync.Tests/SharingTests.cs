/*
 * Tests live sharing of discoveries between clients that agreed to share, and how each discovery
 * survives restarts. A client keeps the items it sends in a key named by Pending in its character
 * file's CustomData. The key stays until the server has saved the world and confirmed the items,
 * so items the server never wrote are sent again on the next join. The world file written on save
 * is what later joiners receive.
 */
using System.IO;
using Xunit;

namespace DiscoverySync.Tests
{
    /// <summary>Jobs 2 and 8: live sharing, and keeping what was shared.</summary>
    public class SharingTests
    {
        private const string Pending = "DiscoverySync_Unconfirmed_" + TestWorld.WorldUid;

        [Fact]
        public void ADiscoveryReachesTheOthersWhoSaidYesAndIsConfirmedAfterTheSave()
        {
            using var world = new TestWorld();
            // Cid answered no, so he must not receive Alice's Resin, while the --host server, Host
            // (900), both receives it and shares its own Flint.
            world.Seed(new[] { "111:Alice:yes", "222:Bob:yes", "333:Cid:no", "900:Host:yes" });
            GameProcess server = world.Server("--host");
            GameProcess alice = world.Client("Alice", "111");
            GameProcess bob = world.Client("Bob", "222");
            GameProcess cid = world.Client("Cid", "333");

            alice.Do("learn Resin");
            bob.WaitFor("[Unlock] New item: Resin");
            server.WaitFor("[Unlock] New item: Resin");
            server.Do("learn Flint");
            alice.WaitFor("[Unlock] New item: Flint");
            bob.WaitFor("[Unlock] New item: Flint");
            cid.Do("known");
            Assert.DoesNotContain("New item: Resin", cid.Output);

            alice.Do("save");
            // Before the server saves, Alice's sent Resin is still pending in her save.
            Assert.Contains(Pending, world.CharacterSave("Alice"));
            server.Do("save");
            server.WaitFor("Saved 2 shared discovery(s)");
            // The wait lets the server's confirmation arrive before Alice saves again without the
            // pending key.
            alice.Do("wait 1", "save");
            Assert.DoesNotContain(Pending, world.CharacterSave("Alice"));
            Assert.Contains("item\tResin\t0\t", world.WorldFile);
        }

        [Fact]
        public void WhatTheServerNeverWroteIsSentAgainAndSharedItemsOutliveARestart()
        {
            using var world = new TestWorld();
            world.Seed(new[] { "111:Alice:yes", "444:Dag:yes" });
            GameProcess server = world.Server();
            GameProcess alice = world.Client("Alice", "111");
            alice.Do("learn Resin", "learn Stone");
            server.WaitFor("Peer connected");
            alice.Quit();
            // Killing the server leaves no world save, so both items stay pending in Alice's file
            // (checked on the next line).
            server.Kill();
            Assert.Contains("Resin\\nStone", world.CharacterSave("Alice"));

            server = world.Server();
            alice = world.Client("Alice", "111");
            // On rejoin Alice resends Resin and Stone; the server saves both and confirms them.
            server.Do("wait 1", "save");
            server.WaitFor("Saved 2 shared discovery(s)");
            alice.Do("wait 1");
            alice.Quit();
            Assert.DoesNotContain(Pending, world.CharacterSave("Alice"));
            server.Quit();

            // Dag joins a fresh server process and receives both items, so they came from the
            // saved world file.
            server = world.Server();
            GameProcess dag = world.Client("Dag", "444");
            dag.WaitFor("[Unlock] New item: Resin");
            dag.WaitFor("[Unlock] New item: Stone");
        }

        [Fact]
        public void AServerThatQuitsWithoutASaveKeepsItsWorldItsDiscoveriesAndItsConsents()
        {
            using var world = new TestWorld();
            // Nothing is seeded, so Alice's consent comes only from her answer to Munin.
            GameProcess server = world.Server();
            GameProcess alice = world.Client("Alice", "111");
            alice.WaitFor("[Raven] Munin lands near you.");
            alice.Do("talk", "click Yes, share");
            alice.WaitFor("[Npc] Munin: Then what one of you finds, all of you shall know. Farewell!");
            alice.Do("learn Resin", "learn Flint", "wait 1");
            alice.Quit();
            // A quit, unlike the kill above, still keeps the discoveries, as Bob's unlocks after
            // the restart show.
            server.Quit();

            server = world.Server();
            GameProcess bob = world.Client("Bob", "222");
            bob.WaitFor("[Raven] Munin lands near you.");
            bob.Do("talk", "click Yes, share");
            bob.WaitFor("[Unlock] New item: Resin");
            bob.WaitFor("[Unlock] New item: Flint");
            alice = world.Client("Alice", "111");
            bob.Do("learn Stone");
            alice.WaitFor("[Unlock] New item: Stone");
            // Alice's consent survived the restart, so she is not asked again.
            Assert.DoesNotContain("[Raven]", alice.Output);
        }

        [Fact]
        public void AMissingPrefabIsConfirmedAndDroppedAndAPeerThatLeftGetsNothing()
        {
            using var world = new TestWorld();
            world.Seed(new[] { "111:Alice:yes" });
            Directory.CreateDirectory(Path.Combine(world.Data("Alice"), "characters"));
            File.WriteAllText(Path.Combine(world.Data("Alice"), "characters", "Alice.json"),
                "{\"CustomData\":{\"" + Pending + "\":\"NoSuchItem\\nWood\"}}");
            GameProcess server = world.Server();
            GameProcess alice = world.Client("Alice", "111");
            // NoSuchItem has no item prefab, so the server rejects it at once.
            server.WaitFor("Rejected discovery for missing item prefab from peer");
            alice.Do("wait 1");
            alice.Quit();
            // Wood waits for the save; the peer left before it, so its reply is lost and Wood stays pending.
            server.Do("save");
            server.WaitFor("Saved 1 shared discovery(s)");
            Assert.Contains("NoSuchItem\\nWood", world.CharacterSave("Alice"));

            // On this join the server confirms both NoSuchItem (rejected but dropped) and Wood, so
            // the key is gone after the quit.
            alice = world.Client("Alice", "111");
            alice.Do("wait 1");
            alice.Quit();
            Assert.DoesNotContain(Pending, world.CharacterSave("Alice"));
        }
    }
}
