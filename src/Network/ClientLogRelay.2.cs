/*
 * Buffers this plugin's own log events while the server's debug-logging settings are on and the
 * game is a connected client, then sends them to the server as routed-RPC batches. On the server,
 * the same class receives those batches and appends them to per-world, per-character daily files.
 * Update checks IsCollecting every frame, clears the buffer when collection stops, and sends up to
 * four batches every 30 unscaled seconds. FlushOnLogout drains everything instead. The queue and
 * its counters are shared by the log handler, Update and the logout flush, so every access is
 * guarded by Sync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace DiscoverySync.Network
{
    // Collects this client's log lines and flushes the buffer to the server
    // on logout, or at a 30-second cadence while the server has logging
    // turned on.
    internal sealed class ClientLogRelay : MonoBehaviour
    {
        /// <summary>
        /// Measured in unscaled time, so pausing the game or changing the time scale does not
        /// stretch the interval.
        /// </summary>
        private const float SendIntervalSeconds = 30f;
        /// <summary>
        /// TakeBatch fills a batch to 200 characters below this value, which is 32,568. The server
        /// accepts up to this value plus MaxLineChars (34,768 characters) per package.
        /// </summary>
        private const int MaxBatchChars = 32768;
        /// <summary>
        /// Once the buffered text exceeds this size, OnLogEvent discards the oldest entries and
        /// counts them as dropped.
        /// </summary>
        private const int MaxBufferedChars = 262144;
        /// <summary>
        /// A timed send moves at most about 4 × 32,568 characters per 30 seconds, and any excess
        /// waits for the next tick.
        /// </summary>
        private const int MaxBatchesPerSend = 4;
        private const int MaxLineChars = 2000;
        /// <summary>
        /// The server rejects a whole package whose declared line count is negative or above this
        /// value.
        /// </summary>
        private const int MaxLinesPerBatch = 2000;
        /// <summary>
        /// 5 × 1024 × 1024 = 5,242,880 bytes, checked against a file's size before each append.
        /// </summary>
        private const long MaxFileBytesPerDay = 5 * 1024 * 1024;

        private static readonly object Sync = new object();
        private static readonly Queue<string> Pending = new Queue<string>();
        /// <summary>
        /// Holds sender connection ids whose header line has been written; it is only emptied by
        /// ResetServerState.
        /// </summary>
        private static readonly HashSet<long> HeaderWritten = new HashSet<long>();
        /// <summary>
        /// Holds log paths already found at the daily size limit, so later batches for them skip
        /// the disk. Paths that differ only in letter case count as the same file.
        /// </summary>
        private static readonly HashSet<string> FullFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static int _pendingChars;
        private static int _droppedLines;
        /// <summary>
        /// Volatile because OnLogEvent reads it outside the lock.
        /// </summary>
        private static volatile bool _collecting;
        /// <summary>
        /// FlushOnLogout uses this to tell whether a relay component exists.
        /// </summary>
        private static ClientLogRelay _instance;

        private float _nextSendAt;

        private void Awake()
        {
            _instance = this;
            // Every log event from the plugin's log source reaches OnLogEvent, which drops it
            // unless collection is on.
            Plugin.Log.LogEvent += OnLogEvent;
        }

        private void OnDestroy()
        {
            Plugin.Log.LogEvent -= OnLogEvent;
            // Turning collection off before clearing keeps any late log events out of the buffer.
            _collecting = false;
            ClearPending();
            // Clears the static reference only if it still points to this component, so destroying
            // a stale copy leaves a newer instance registered.
            if (_instance == this)
            {
                _instance = null;
            }
        }

        private void Update()
        {
            bool collecting = IsCollecting();
            // Acts only when collection switches state. Switching off discards the buffer, and
            // switching on schedules the first send one full interval later.
            if (collecting != _collecting)
            {
                _collecting = collecting;
                if (!collecting)
                {
                    ClearPending();
                }
                else
                {
                    _nextSendAt = Time.unscaledTime + SendIntervalSeconds;
                }
            }

            if (collecting && Time.unscaledTime >= _nextSendAt)
            {
                // The next send is scheduled from the current time, so frames that were missed do
                // not trigger catch-up sends.
                _nextSendAt = Time.unscaledTime + SendIntervalSeconds;
                SendPending(MaxBatchesPerSend, false);
            }
        }

        // Sends everything still buffered in one or more final batches,
        // ending with a logged-off line.
        internal static void FlushOnLogout()
        {
            // Needs both the cached flag and a fresh check, so no flush happens once the server
            // peer is gone or the server has turned logging off.
            if (_instance == null || !_collecting || !IsCollecting())
            {
                return;
            }

            // Clearing the flag first means lines logged while sending, including by the send
            // itself, are not added to the final batches.
            _collecting = false;
            // With an unlimited batch count, the loop ends only when TakeBatch returns nothing or
            // a final batch leaves the queue empty.
            SendPending(int.MaxValue, true);
            ClearPending();
        }

        internal static void ResetServerState()
        {
            HeaderWritten.Clear();
            FullFiles.Clear();
        }

        private static bool IsCollecting()
        {
            // False on a server or host and whenever either server setting is off. The server-peer
            // check means the client is actually connected.
            return ModConfig.ServerSetsDebugLogging.Value
                && ModConfig.ServerDebugLogging.Value
                && ZRoutedRpc.instance != null
                && ZNet.instance != null
                && !ZNet.instance.IsServer()
                && ZNet.instance.GetServerPeer() != null;
        }

        private static void OnLogEvent(object sender, LogEventArgs e)
        {
            // Lines that arrive while collection is off are ignored entirely rather than held for
            // later.
            if (!_collecting)
            {
                return;
            }

            // Clean turns the entry into a single line, and null event data becomes an empty line.
            string line = Clean(e.Data?.ToString() ?? string.Empty);
            string entry = string.Format(
                "[{0:yyyy-MM-dd HH:mm:ss.fff}] [{1}] {2}",
                DateTime.Now, e.Level, line);

            lock (Sync)
            {
                Pending.Enqueue(entry);
                _pendingChars += entry.Length;
                // Example: with 262,000 characters buffered, an 800-character entry raises the
                // total to 262,800, so the oldest entries are dequeued until the total is at most
                // 262,144. The drop count is reported in the next batch.
                while (_pendingChars > MaxBufferedChars && Pending.Count > 0)
                {
                    _pendingChars -= Pending.Dequeue().Length;
                    _droppedLines++;
                }
            }
        }

        private static void SendPending(int maxBatches, bool final)
        {
            // Without a routed-RPC instance, nothing is taken, so the buffer is kept.
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            for (int i = 0; i < maxBatches; i++)
            {
                // TakeBatch removes the lines from the queue before the RPC call, so they are
                // never sent twice.
                var lines = TakeBatch(final);
                if (lines.Count == 0)
                {
                    return;
                }

                // Wire format is a line count followed by each string, which RPC_ClientLog reads
                // back in the same order.
                var package = new ZPackage();
                package.Write(lines.Count);
                foreach (var line in lines)
                {
                    package.Write(line);
                }

                ZRoutedRpc.instance.InvokeRoutedRPC(
                    "DiscoverySync_ClientLog",
                    new object[] { package });

                // A final flush stops once the queue is empty, because that batch already carried
                // the logged-off line.
                if (final)
                {
                    lock (Sync)
                    {
                        if (Pending.Count == 0)
                        {
                            return;
                        }
                    }
                }
            }
        }

        private static List<string> TakeBatch(bool final)
        {
            var lines = new List<string>();
            int chars = 0;
            lock (Sync)
            {
                // The dropped-lines notice always comes first in the batch and resets the drop
                // count.
                if (_droppedLines > 0)
                {
                    var notice = string.Format(
                        "[{0:yyyy-MM-dd HH:mm:ss.fff}] [Warning] {1} earlier lines were dropped because they couldn't be sent in time.",
                        DateTime.Now, _droppedLines);
                    lines.Add(notice);
                    chars += notice.Length;
                    _droppedLines = 0;
                }

                // Peek keeps an entry that would overflow in the queue for the next batch.
                // Example: at 32,000 characters, a 600-character entry gives 32,600 > 32,568, so
                // it stays.
                while (Pending.Count > 0 && chars + Pending.Peek().Length <= MaxBatchChars - 200)
                {
                    var entry = Pending.Dequeue();
                    _pendingChars -= entry.Length;
                    lines.Add(entry);
                    chars += entry.Length;
                }

                // The logged-off line is added only when a final batch empties the queue. The
                // 200-character margin left above leaves room for it.
                if (final && Pending.Count == 0)
                {
                    lines.Add(string.Format(
                        "[{0:yyyy-MM-dd HH:mm:ss.fff}] [Info] Logged off.", DateTime.Now));
                }
            }

            return lines;
        }

        private static void ClearPending()
        {
            // The queue and both counters are reset together under the lock so the counts always
            // match the queue.
            lock (Sync)
            {
                Pending.Clear();
                _pendingChars = 0;
                _droppedLines = 0;
            }
        }

        /// <summary>
        /// Server-side receiver. It ignores calls unless this is the server with both logging
        /// settings on, and it ignores a sender id of 0.
        /// </summary>
        internal static void RPC_ClientLog(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || sender == 0
                || !ModConfig.ServerSetsDebugLogging.Value
                || !ModConfig.ServerDebugLogging.Value)
            {
                return;
            }

            var peer = ZNet.instance.GetPeer(sender);
            // A known peer and a current world id are both required because the world id names the
            // log directory.
            if (peer == null || !Discovery.WorldContext.TryGetCurrentWorldId(out string worldId))
            {
                return;
            }

            var lines = new List<string>();
            try
            {
                int count = package.ReadInt();
                // The count is checked before any strings are read, so a bad count discards the
                // whole package.
                if (count < 0 || count > MaxLinesPerBatch)
                {
                    return;
                }

                int readChars = 0;
                for (int i = 0; i < count; i++)
                {
                    var line = Clean(package.ReadString());
                    readChars += line.Length;
                    // The line that pushes the running total past 34,768 characters is dropped
                    // along with everything after it, while earlier lines are kept. Each line is
                    // cleaned again, so no line exceeds 2,003 characters.
                    if (readChars > MaxBatchChars + MaxLineChars)
                    {
                        break;
                    }

                    lines.Add(line);
                }
            }
            catch (Exception)
            {
                // If reading fails partway, the lines already read are discarded as well.
                return;
            }

            if (lines.Count == 0)
            {
                return;
            }

            WriteClientLines(sender, peer, worldId, lines);
        }

        private static void WriteClientLines(
            long sender,
            ZNetPeer peer,
            string worldId,
            List<string> lines)
        {
            string characterName;
            string platformId;
            // Falls back to the peer's player name, or "unknown", and to the socket host name, or
            // the sender id, when no character identity is available.
            if (Discovery.CharacterIdentity.TryFromPeer(peer, out var identity))
            {
                characterName = identity.Name;
                platformId = identity.PlatformId;
            }
            else
            {
                characterName = string.IsNullOrWhiteSpace(peer.m_playerName)
                    ? "unknown" : peer.m_playerName;
                platformId = peer.m_socket?.GetHostName() ?? sender.ToString();
            }

            try
            {
                // The path has the form clientlogs/<world>/<character>_<platform>_<date>.log,
                // using the server's local date, so each day starts a new file.
                string directory = Path.Combine(
                    BepInEx.Paths.ConfigPath, "DiscoverySync", "clientlogs", SafeFileName(worldId));
                string path = Path.Combine(directory, string.Format(
                    "{0}_{1}_{2:yyyy-MM-dd}.log",
                    SafeFileName(characterName), SafeFileName(platformId), DateTime.Now));

                if (FullFiles.Contains(path))
                {
                    return;
                }

                Directory.CreateDirectory(directory);
                var existing = new FileInfo(path);
                var builder = new StringBuilder();
                // The limit is checked before appending, so a file can go past 5 MiB by up to one
                // batch. The limit notice is written once per path until ResetServerState.
                if (existing.Exists && existing.Length >= MaxFileBytesPerDay)
                {
                    FullFiles.Add(path);
                    builder.AppendLine(string.Format(
                        "[{0:yyyy-MM-dd HH:mm:ss.fff}] [Server] Daily log limit reached; further lines from this character are not saved today.",
                        DateTime.Now));
                    File.AppendAllText(path, builder.ToString(), Encoding.UTF8);
                    return;
                }

                // HashSet.Add returns true only the first time a sender is seen, so the header is
                // written once per connection. A new day's file started during the same connection
                // gets no header.
                if (HeaderWritten.Add(sender))
                {
                    builder.AppendLine(string.Format(
                        "===== {0:yyyy-MM-dd HH:mm:ss} (server time): Discovery Sync log from '{1}' ({2}), connection {3} =====",
                        DateTime.Now, characterName, platformId, sender));
                }

                foreach (var line in lines)
                {
                    builder.AppendLine(line);
                }

                // The header and all lines are appended in a single write.
                File.AppendAllText(path, builder.ToString(), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // Any file error costs only this batch, which is reported as a warning.
                Plugin.Log.LogWarning(
                    "Could not save Discovery Sync log lines from '" + characterName + "': " + ex.Message);
            }
        }

        private static string Clean(string text)
        {
            // Carriage returns and line feeds each become a space. Text over 2,000 characters is
            // cut to 2,000 plus "...", which is 2,003 characters.
            string cleaned = text.Replace("\r", " ").Replace("\n", " ");
            return cleaned.Length <= MaxLineChars
                ? cleaned
                : cleaned.Substring(0, MaxLineChars) + "...";
        }

        private static string SafeFileName(string value)
        {
            // Invalid file-name characters and whitespace become '_', leading and trailing dots
            // and underscores are trimmed, and the result is cut to 64 characters. Example: " My
            // World." becomes "_My_World." and then "My_World". An empty result becomes "unknown".
            var builder = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                builder.Append(
                    Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 || char.IsWhiteSpace(c)
                        ? '_' : c);
            }

            string result = builder.ToString().Trim('.', '_');
            if (result.Length > 64)
            {
                result = result.Substring(0, 64);
            }

            return result.Length == 0 ? "unknown" : result;
        }
    }
}
