/*
 * Covers the consent visit by Munin and the ds_changemind command. The Answer helper waits for
 * Munin to land, talks to him, waits for each line of the prompt screen and then clicks a button.
 * The tests check that a yes starts the catch-up and a no blocks later discoveries. They also
 * check that each character's answer is stored in the world file, that a failed save leaves the
 * prompt open, and that an unrequested status from the server clears a visit that was queued.
 */
using Xunit;

namespace DiscoverySync.Tests
{
    /// <summary>Jobs 3 and 7: Munin's consent visit, and ds_changemind.</summary>
    public class ConsentTests
    {
        /// <summary>
        /// Every expected prompt line is awaited before the click is sent, so the click only goes
        /// once the whole prompt has been shown.
        /// </summary>
        private static void Answer(GameProcess game, string button)
        {
            game.WaitFor("[Raven] Munin lands near you.");
            game.Do("talk", "screen");
            game.WaitFor("[Npc] Munin: Greetings, explorer.");
            game.WaitFor("[Screen] Share discoveries?");
            game.WaitFor("[Screen] Other explorers of this world share");
            game.WaitFor("[Screen] [Yes, share] | [No, I explore alone]");
            game.WaitFor("[Screen] You can change your mind later");
            game.Send("click " + button);
        }

        [Fact]
        public void YesIsSavedPerCharacterAndCatchesUpWhileNoReceivesNothing()
        {
            using var world = new TestWorld();
            world.Seed(new string[0], "Resin");
            // Client debug logging is on so the test can wait for the departure-complete log line.
            world.Settings("Alice", "4 - Client|Debug Logging = true");
            GameProcess server = world.Server();
            GameProcess alice = world.Client("Alice", "111");
            Answer(alice, "Yes, share");
            alice.WaitFor("[Npc] Munin: Then what one of you finds, all of you shall know. Farewell!");
            alice.WaitFor("[Unlock] New item: Resin");
            alice.WaitFor("[Raven] Munin flies away.");
            alice.WaitFor("Munin completed his departure");
            // After the departure, the screen dump shows two separators with nothing between them,
            // so the prompt is gone.
            alice.Do("screen");
            alice.WaitFor("[Screen] ----");
            Assert.Equal("[Screen] ----", alice.WaitFor("[Screen]"));

            GameProcess bob = world.Client("Bob", "222");
            Answer(bob, "No, I explore alone");
            bob.WaitFor("[Npc] Munin: As you wish: you explore alone. Farewell!");
            // A discovery made after one character consented must not reach the character who
            // declined.
            alice.Do("learn Flint");
            bob.Do("wait 1", "known");
            bob.WaitFor("[Known]");
            Assert.DoesNotContain("New item:", bob.Output);

            server.Do("save");
            // The two saved discoveries are Resin and Flint; the world file stores one
            // tab-separated line for each character who answered.
            server.WaitFor("Saved 2 shared discovery(s)");
            Assert.Contains("character\t1\t111\tAlice", world.WorldFile);
            Assert.Contains("character\t2\t222\tBob", world.WorldFile);
        }

        [Fact]
        public void AWelcomeThatFlewOffUnansweredAndCameBackStillEndsWithMuninsDeparture()
        {
            using var world = new TestWorld();
            world.Settings("Alice", "4 - Client|Debug Logging = true");
            world.Server();
            GameProcess alice = world.Client("Alice", "111");
            alice.WaitFor("[Raven] Munin lands near you.");
            // Walking off before answering sends Munin away. He must come back, take the answer,
            // still finish his departure, and restore the Raven's normal text once the player
            // leaves the area.
            alice.Do("walk");
            alice.WaitFor("[Raven] Munin flies away.");
            Answer(alice, "Yes, share");
            alice.WaitFor("Munin completed his departure");
            alice.Do("walk");
            alice.WaitFor("Player left Munin's departure area; restoring the Raven's normal text selection.");
        }

        [Fact]
        public void ChangeMindBringsMuninBackAndTheNewAnswerReplacesTheOldOnTheHost()
        {
            using var world = new TestWorld();
            // The host character is seeded with a no; --host makes the server process also play.
            world.Seed(new[] { "900:Host:no" }, "Resin");
            GameProcess host = world.Server("--host");
            host.Do("ds_changemind");
            host.WaitFor("[Chat] Munin is on his way to hear your choice again.");
            host.WaitFor("[Raven] Munin lands near you.");
            host.Do("talk", "click Yes, share");
            // Munin greets a recalled visit differently and acknowledges the changed answer.
            host.WaitFor("[Npc] Munin: You called me back?");
            host.WaitFor("[Npc] Munin: So you will share after all.");
            host.WaitFor("[Unlock] New item: Resin");
            host.Do("save");
            host.WaitFor("Saved 1 shared discovery(s)");
            Assert.Contains("character\t1\t900\tHost", world.WorldFile);
        }

        [Fact]
        public void AnUnidentifiedCharacterIsAskedAndAFailedSaveKeepsThePromptOpen()
        {
            using var world = new TestWorld();
            GameProcess server = world.Server();
            // A 130-digit id leaves the server unable to identify the character. The prompt is
            // still shown, but saving the answer fails.
            string id = new string('9', 130);
            GameProcess stranger = world.Client("Stranger", id);
            server.WaitFor("Could not determine character identity for peer");
            Answer(stranger, "Yes, share");
            stranger.WaitFor("The server could not save the discovery consent choice. The prompt remains open so you can retry.");
            stranger.Do("screen");
            stranger.WaitFor("[Screen] [Yes, share] | [No, I explore alone]");
        }

        [Fact]
        public void AStatusNobodyAskedForClearsAQueuedVisit()
        {
            using var world = new TestWorld();
            world.Seed(new[] { "111:Alice:yes" });
            // Turning the mod off and on makes the server send a status the client did not ask
            // for.
            world.Settings("server", "1 - Overall|Mod Enabled = true");
            GameProcess server = world.Server();
            GameProcess alice = world.Client("Alice", "111");
            // The character already consented, so ds_changemind queues a visit that the later
            // status must clear.
            alice.Do("wait 1", "ds_changemind");
            alice.WaitFor("[Raven] Munin lands near you.");
            world.Settings("server", "1 - Overall|Mod Enabled = false");
            server.WaitFor("Discovery Sync turned off");
            world.Settings("server", "1 - Overall|Mod Enabled = true");
            server.WaitFor("Discovery Sync turned on");
            alice.WaitFor("Discovery Sync turned on");
            alice.Do("wait 1", "talk", "screen");
            alice.WaitFor("[Screen] ----");
            // Talking after the restart shows an empty screen, so the queued prompt was dropped.
            Assert.Equal("[Screen] ----", alice.WaitFor("[Screen]"));
        }
    }
}
