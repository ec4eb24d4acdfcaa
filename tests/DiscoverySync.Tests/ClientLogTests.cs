/*
 * Checks that a client's log lines are collected on the server into one file per character, world
 * and day. Lines are flushed about every thirty seconds and at logout, and both single lines and
 * the day's file are capped. Nothing is collected when the server's own debug logging is off.
 * Start seeds a character whose name begins with a parent-folder segment, turns on server-set
 * debug logging, and starts the server and then the client.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace DiscoverySync.Tests
{
    /// <summary>Job 9: client log lines written on the server, with their caps.</summary>
    public class ClientLogTests
    {
        /// <summary>
        /// The folder for the test world's client logs, under the server's data folder.
        /// </summary>
        private static string Folder(TestWorld world) =>
            Path.Combine(world.Data("server"), "BepInEx", "config", "DiscoverySync", "clientlogs", TestWorld.WorldUid);

        private static GameProcess Start(TestWorld world, bool serverLogging)
        {
            world.Seed(new[] { "555:../Eve:yes" });
            world.Settings("server", "2 - Administration|Server Sets Debug Logging = true",
                "3 - Server Settings|Enable Server Debug Logging = " + (serverLogging ? "true" : "false"));
            world.Server();
            // Starts the client with an explicit command line that carries the unusual name and
            // the id 555.
            return world.Start($"--client --port {world.Port} --data \"{world.Data("Eve")}\" --name ../Eve --id 555");
        }

        [Fact]
        public void ClientLinesReachTheServersFileEveryThirtySecondsAndAtLogoutWithTheirCaps()
        {
            using var world = new TestWorld();
            GameProcess eve = Start(world, true);
            eve.WaitFor("Player ../Eve spawned");
            // A 2,500-character line is logged; the 31-second wait crosses one flush interval, and
            // the final wait gives the write time to land.
            eve.Do("wait 1", "language " + new string('x', 2500), "wait 31", "wait 1");
            // The file name keeps only the bare character name, plus the id and the local date, so
            // a new file starts each day.
            string file = Path.Combine(Folder(world), "Eve_555_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            string[] lines = File.ReadAllLines(file);
            Assert.StartsWith("===== ", lines[0]);
            Assert.Contains("Discovery Sync log from '../Eve' (555)", lines[0]);
            Assert.Contains(lines, line => line.Contains("Received discovery consent status 'Accepted'"));
            string longLine = lines.Single(line => line.Contains("xxxx"));
            Assert.EndsWith(new string('x', 10) + "...", longLine);
            // The client caps the message at 2,000 characters, and the server caps the whole line again.
            Assert.Equal(2003, longLine.Length);

            // 140 long lines inside one flush window are more than can be sent in time, so the
            // file must record that earlier lines were dropped.
            eve.Do(Enumerable.Repeat("language " + new string('y', 2500), 140).ToArray());
            eve.Do("wait 31", "wait 1", "logout", "wait 1");
            lines = File.ReadAllLines(file);
            Assert.Contains(lines, line => line.Contains("earlier lines were dropped because they couldn't be sent in time."));
            Assert.EndsWith("Logged off.", lines.Last());
            // Exactly one file exists anywhere under the client-log tree, so the name's
            // parent-folder segment never placed a file outside the world folder.
            Assert.Single(Directory.GetFiles(Path.Combine(world.Data("server"), "BepInEx", "config", "DiscoverySync", "clientlogs"), "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void AFullDayFileTakesOneNoticeAndNothingElse()
        {
            using var world = new TestWorld();
            string file = Path.Combine(Folder(world), "Eve_555_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            Directory.CreateDirectory(Folder(world));
            // Prefills today's file with 5 × 1024 × 1024 = 5,242,880 characters so it starts at
            // the daily limit.
            File.WriteAllText(file, new string('z', 5 * 1024 * 1024));
            GameProcess eve = Start(world, true);
            eve.WaitFor("Player ../Eve spawned");
            eve.Do("wait 31", "wait 1", "logout", "wait 1");
            // Reads only what was appended after the prefill: the limit notice, and not even the
            // logout line.
            string added = File.ReadAllText(file).Substring(5 * 1024 * 1024);
            Assert.Contains("Daily log limit reached; further lines from this character are not saved today.", added);
            Assert.DoesNotContain("Logged off.", added);
        }

        [Fact]
        public void WithTheServersLoggingOffNothingIsCollected()
        {
            using var world = new TestWorld();
            GameProcess eve = Start(world, false);
            eve.WaitFor("Player ../Eve spawned");
            eve.Do("wait 31", "wait 1", "logout", "wait 1");
            // With server logging off, the world's log folder is never created.
            Assert.False(Directory.Exists(Folder(world)));
        }
    }
}
