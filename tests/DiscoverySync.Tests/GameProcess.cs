/*
 * Test harness that runs the GameHost program as a separate dotnet process and drives it through
 * standard input, while both output streams are gathered into one shared list of lines. WaitFor
 * scans that list from a cursor, so each match moves forward, and Do follows a batch of commands
 * with a unique "say" marker so the test knows they were consumed, then rewinds the cursor so
 * their output can still be matched. TestWorld gives each test a free loopback port and a
 * temporary root, writes settings, world, character and admin files in the layout the game reads,
 * starts the server and clients with matching arguments, and disposes every process it started
 * before deleting the root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DiscoverySync.Tests
{
    /// <summary>One run of the program that plays the game, started as the README says, read line by line.</summary>
    internal sealed class GameProcess : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// Filled by the output events on other threads and read by the test thread, so every
        /// access locks this list.
        /// </summary>
        private readonly List<string> _lines = new List<string>();
        /// <summary>
        /// Index of the first line WaitFor still searches; lines before it count as consumed.
        /// </summary>
        private int _cursor;

        private GameProcess(string arguments)
        {
            // The dll path is quoted so a path with spaces stays one argument.
            var start = new ProcessStartInfo("dotnet", "\"" + HostDll + "\" " + arguments)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            _process = Process.Start(start);
            // Data is null when a stream closes; those events add nothing.
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public static string HostDll
        {
            get
            {
                string dir = AppContext.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "DiscoverySync.slnx"))) dir = Path.GetDirectoryName(dir);
                // The configuration is the name of the output folder's parent, for example "Debug"
                // from bin/Debug/net10.0, so the host built in the same configuration is run.
                string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
                return Path.Combine(dir, "stubs", "GameHost", "bin", configuration, "net10.0", "GameHost.dll");
            }
        }

        public static GameProcess Start(string arguments) => new GameProcess(arguments);

        public string Output
        {
            // Includes every line gathered so far, also those the cursor has passed.
            get { lock (_lines) return string.Join("\n", _lines); }
        }

        public void Send(params string[] lines)
        {
            foreach (string line in lines) _process.StandardInput.WriteLine(line);
            // Flushed so the commands reach the process now instead of waiting in the writer's
            // buffer.
            _process.StandardInput.Flush();
        }

        /// <summary>Waits for a line after the last one matched that contains the text, and moves past it.</summary>
        public string WaitFor(string text, int seconds = 30)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            // Polls every 20 ms; the lock is released during the sleep so output events can add
            // lines meanwhile.
            while (DateTime.UtcNow < end)
            {
                lock (_lines)
                {
                    for (int i = _cursor; i < _lines.Count; i++)
                    {
                        if (_lines[i].Contains(text))
                        {
                            // The next search starts after this line, so the same line never
                            // matches twice.
                            _cursor = i + 1;
                            return _lines[i];
                        }
                    }
                }

                Thread.Sleep(20);
            }

            // The whole output goes into the message so a failing test shows what the program
            // printed.
            throw new TimeoutException("Did not see '" + text + "'. Output so far:\n" + Output);
        }

        /// <summary>Runs the lines and waits until the program has taken all of them; WaitFor then still sees what they printed.</summary>
        public void Do(params string[] lines)
        {
            // A fresh GUID makes the marker text unique, so it cannot match any earlier line.
            string mark = "mark-" + Guid.NewGuid().ToString("N");
            int cursor;
            // Taken before sending, so everything printed in response to these lines lies at or
            // after this index.
            lock (_lines) cursor = _lines.Count;
            Send(lines);
            Send("say " + mark);
            WaitFor(mark);
            // Rewinding lets later WaitFor calls find the lines printed between sending and the
            // marker.
            _cursor = cursor;
        }

        public void Quit()
        {
            Send("quit");
            // Waits up to 30 seconds; the parameterless WaitForExit then also waits for the
            // redirected output to be fully read.
            if (!_process.WaitForExit(30000)) throw new TimeoutException("The game did not quit:\n" + Output);
            _process.WaitForExit();
        }

        public void Kill()
        {
            // Kill(true) ends the whole process tree, not just the dotnet process.
            _process.Kill(true);
            _process.WaitForExit();
        }

        public void Dispose()
        {
            // A process that already exited is only disposed.
            if (!_process.HasExited) Kill();
            _process.Dispose();
        }
    }

    /// <summary>A world for one test: a free port and data folders under a temporary root.</summary>
    internal sealed class TestWorld : IDisposable
    {
        private readonly List<GameProcess> _games = new List<GameProcess>();

        /// <summary>
        /// Binding port 0 lets the system pick a free port; the listener is stopped at once so the
        /// server can bind that port.
        /// </summary>
        public TestWorld()
        {
            Root = Path.Combine(Path.GetTempPath(), "ds-world-" + Guid.NewGuid().ToString("N"));
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
        }

        public string Root { get; }
        public int Port { get; }

        public string Data(string name) => Path.Combine(Root, name);

        /// <summary>Writes settings into a game's settings file before it starts: "section|key=value".</summary>
        public void Settings(string game, params string[] settings)
        {
            // The settings file sits in BepInEx/config under the game's own data folder.
            string folder = Path.Combine(Data(game), "BepInEx", "config");
            Directory.CreateDirectory(folder);
            var text = new System.Text.StringBuilder();
            // Settings are grouped by the text before '|', giving one header per section; "1 -
            // Overall|List Known Command Enabled = false" writes "[1 - Overall]" and then "List
            // Known Command Enabled = false".
            foreach (IGrouping<string, string> section in settings.GroupBy(s => s.Split('|')[0]))
            {
                text.AppendLine("[" + section.Key + "]");
                foreach (string setting in section) text.AppendLine(setting.Split('|')[1]);
            }

            // The whole file is replaced, so only the settings given in this call remain.
            File.WriteAllText(Path.Combine(folder, "Truncated.DiscoverySync.cfg"), text.ToString());
        }

        public const string WorldUid = "4242";

        /// <summary>
        /// The server's world and its discovery record, as a save would leave them: "id:name:yes|no|none"
        /// characters, then "Item[:discoverer index[:cmd]]" items.
        /// </summary>
        public void Seed(string[] characters, params string[] items)
        {
            Directory.CreateDirectory(Path.Combine(Data("server"), "worlds"));
            // The world file holds just the uid, which also names the discovery record below.
            File.WriteAllText(Path.Combine(Data("server"), "worlds", "Test.world"), WorldUid);
            string folder = Path.Combine(Data("server"), "BepInEx", "config", "DiscoverySync", "worlds");
            Directory.CreateDirectory(folder);
            var text = new System.Text.StringBuilder("DiscoverySync world 1\n");
            // Status "yes" writes 1, "no" writes 2 and anything else 0, followed by the id and the
            // name, tab separated.
            foreach (string[] c in characters.Select(c => c.Split(':')))
                text.Append("character\t").Append(c[2] == "yes" ? 1 : c[2] == "no" ? 2 : 0).Append('\t').Append(c[0]).Append('\t').Append(c[1]).Append('\n');
            // "Stone:1:cmd" writes item, Stone, 1, -1, 1; a bare "Wood" writes -1 as its index and
            // 0 as the last field, and any third part sets that field to 1 whatever its text.
            foreach (string[] item in items.Select(i => i.Split(':')))
                text.Append("item\t").Append(item[0]).Append('\t').Append(item.Length > 1 ? item[1] : "-1").Append("\t-1\t")
                    .Append(item.Length > 2 ? '1' : '0').Append('\n');
            File.WriteAllText(Path.Combine(folder, WorldUid + ".txt"), text.ToString());
        }

        public string WorldFile => File.ReadAllText(Path.Combine(Data("server"), "BepInEx", "config", "DiscoverySync", "worlds", WorldUid + ".txt"));

        /// <summary>A character's save before it starts: known material tokens, station tokens, carried prefabs.</summary>
        public void Character(string name, string[] materials, string[] stations, string[] inventory)
        {
            Directory.CreateDirectory(Path.Combine(Data(name), "characters"));
            // Each value is put in double quotes and joined with commas inside brackets.
            string List(IEnumerable<string> values) => "[" + string.Join(",", values.Select(v => "\"" + v + "\"")) + "]";
            // Stations become an object that maps each token to 1.
            File.WriteAllText(Path.Combine(Data(name), "characters", name + ".json"),
                "{\"Materials\":" + List(materials) + ",\"Stations\":{" + string.Join(",", stations.Select(s => "\"" + s + "\":1")) +
                "},\"Inventory\":" + List(inventory) + "}");
        }

        public string CharacterSave(string name) => File.ReadAllText(Path.Combine(Data(name), "characters", name + ".json"));

        public void Admins(params string[] platformIds)
        {
            Directory.CreateDirectory(Data("server"));
            // One platform id per line.
            File.WriteAllLines(Path.Combine(Data("server"), "adminlist.txt"), platformIds);
        }

        public GameProcess Server(string mode = "--server", string name = "Host", string id = "900")
        {
            // Returns only after the server reports it is listening, so a client started next can
            // connect.
            GameProcess game = Start($"{mode} --world Test --port {Port} --data \"{Data("server")}\" --name {name} --id {id}");
            game.WaitFor("Server listening");
            return game;
        }

        public GameProcess Client(string name, string id)
        {
            GameProcess game = Start($"--client --port {Port} --data \"{Data(name)}\" --name {name} --id {id}");
            // Returns once the named player has spawned.
            game.WaitFor("Player " + name + " spawned");
            return game;
        }

        public GameProcess Start(string arguments)
        {
            GameProcess game = GameProcess.Start(arguments);
            // Recorded so Dispose can end the process.
            _games.Add(game);
            return game;
        }

        public void Dispose()
        {
            foreach (GameProcess game in _games) game.Dispose();
            // An IOException while deleting the root is ignored so cleanup cannot fail the test.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
