/*
 * Collects this plugin's own log events on the client while the server has debug logging switched
 * on, and every 30 seconds sends up to four batches of them through a routed RPC. The server side
 * receives those batches, checks and trims them again, and appends them to one file per world,
 * character and day. Update polls the config and connection every frame: switching collection off
 * empties the buffer, and switching it on schedules the first send. The queue, its character count
 * and the dropped-line counter are only touched while holding Sync.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using DiscoverySync.Discovery;
using UnityEngine;
using Jotunn.Managers;

namespace DiscoverySync.Network
{
    internal sealed class ClientLogRelay : MonoBehaviour
    {
        private const float SendIntervalSeconds = 30f;
        /// <summary>
        /// The client fills a batch only up to 32,568 chars, which leaves 200 chars of headroom.
        /// The server stops reading at 34,768 cumulative chars.
        /// </summary>
        private const int MaxBatchChars = 32_768;
        /// <summary>
        /// When buffered text passes this cap, the oldest lines are dropped and counted, and a
        /// notice about them goes out with the next batch.
        /// </summary>
        private const int MaxBufferedChars = 262_144;
        private const int MaxBatchesPerSend = 4;
        private const int MaxLineChars = 2_000;
        private const int MaxLinesPerBatch = 2_000;
        private const long MaxFileBytesPerDay = 5L * 1024 * 1024;

        private static readonly object Sync = new object();
        private static readonly Queue<string> Pending = new Queue<string>();
        private static int _pendingChars;
        private static int _droppedLines;
        /// <summary>
        /// Keyed by connection id rather than by file, so each connection gets one header until
        /// ResetServerState runs. A new day's file for the same connection gets no header.
        /// </summary>
        private static readonly HashSet<long> HeaderWritten = new HashSet<long>();
        /// <summary>
        /// Holds full file paths, compared case-insensitively. Once a file is at the cap, later
        /// batches for it return before any disk access.
        /// </summary>
        private static readonly HashSet<string> FullFiles = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Volatile because OnLogEvent reads it without taking the lock.
        /// </summary>
        private static volatile bool _collecting;
        private static ClientLogRelay _instance;
        private float _nextSendAt;

        private void Awake()
        {
            // Lets the static FlushOnLogout tell whether a relay component exists.
            _instance = this;
            Plugin.Log.LogEvent += OnLogEvent;
        }

        private void OnDestroy()
        {
            Plugin.Log.LogEvent -= OnLogEvent;
            _collecting = false;
            ClearPending();
            // Clears the static reference only if no newer instance has replaced it.
            if (ReferenceEquals(_instance, this)) _instance = null;
        }

        private void Update()
        {
            bool collecting = IsCollecting();
            // Acts only on transitions. Turning on delays the first send by a full interval, and
            // turning off discards everything buffered.
            if (collecting != _collecting)
            {
                _collecting = collecting;
                if (!collecting) ClearPending();
                else _nextSendAt = Time.unscaledTime + SendIntervalSeconds;
            }

            if (collecting && Time.unscaledTime >= _nextSendAt)
            {
                _nextSendAt = Time.unscaledTime + SendIntervalSeconds;
                SendPending(MaxBatchesPerSend, final: false);
            }
        }

        internal static void FlushOnLogout()
        {
            // The flag is cleared before draining, so OnLogEvent stops queuing new lines,
            // including any logged while the batches are being sent.
            if (_instance == null || !_collecting || !IsCollecting()) return;
            _collecting = false;
            // There is no batch limit here. The loop ends once TakeBatch returns the batch
            // carrying "Logged off.".
            SendPending(int.MaxValue, final: true);
            ClearPending();
        }

        internal static void ResetServerState()
        {
            HeaderWritten.Clear();
            FullFiles.Clear();
        }

        private static bool IsCollecting()
        {
            return ModConfig.Enabled.Value && ModConfig.ServerSetsDebugLogging.Value &&
                   ModConfig.ServerDebugLogging.Value &&
                   ZRoutedRpc.instance != null &&
                   ZNet.instance != null && !ZNet.instance.IsServer() && ZNet.instance.GetServerPeer() != null;
        }

        private static void OnLogEvent(object sender, LogEventArgs e)
        {
            if (!_collecting) return;
            // Flattening line breaks keeps every entry on one line in the file.
            string message = Clean(e.Data?.ToString() ?? string.Empty);
            string line = $"[{System.DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{e.Level}] {message}";
            lock (Sync)
            {
                Pending.Enqueue(line);
                _pendingChars += line.Length;
                // Example: with 262,000 chars buffered, a 500-char line raises the total to
                // 262,500, so the oldest lines are removed until the total is at most 262,144.
                while (_pendingChars > MaxBufferedChars && Pending.Count > 0)
                {
                    _pendingChars -= Pending.Dequeue().Length;
                    _droppedLines++;
                }
            }
        }

        private static void SendPending(int maxBatches, bool final)
        {
            // Without an RPC instance nothing is taken, so the lines stay queued.
            if (ZRoutedRpc.instance == null) return;
            for (int sent = 0; sent < maxBatches; sent++)
            {
                List<string> batch = TakeBatch(final, out bool last);
                if (batch.Count == 0) return;

                ZPackage pkg = new ZPackage();
                // The count is written first, then each string, which is the order RPC_ClientLog
                // reads them.
                pkg.Write(batch.Count);
                foreach (string line in batch) pkg.Write(line);
                ZRoutedRpc.instance.InvokeRoutedRPC("DiscoverySync_ClientLog", pkg);

                if (last) return;
            }
        }

        private static List<string> TakeBatch(bool final, out bool lastBatch)
        {
            lastBatch = false;
            List<string> batch = new List<string>();
            int chars = 0;
            lock (Sync)
            {
                // The dropped-lines notice always opens the next batch and resets the counter.
                if (_droppedLines > 0)
                {
                    string noticeLine = $"[{System.DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [Warning] {_droppedLines} earlier lines were dropped because they couldn't be sent in time.";
                    batch.Add(noticeLine);
                    chars += noticeLine.Length;
                    _droppedLines = 0;
                }

                // Peek before Dequeue keeps a line that doesn't fit in the queue for the next
                // batch. A line from Clean plus its prefix always fits in an empty batch.
                while (Pending.Count > 0 && chars + Pending.Peek().Length <= MaxBatchChars - 200)
                {
                    string line = Pending.Dequeue();
                    _pendingChars -= line.Length;
                    batch.Add(line);
                    chars += line.Length;
                }

                // "Logged off." is added only once the queue is empty. If space ran out first,
                // this batch is not marked last and SendPending keeps looping.
                if (final && Pending.Count == 0)
                {
                    batch.Add($"[{System.DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [Info] Logged off.");
                    lastBatch = true;
                }
            }
            return batch;
        }

        private static void ClearPending()
        {
            lock (Sync)
            {
                Pending.Clear();
                _pendingChars = 0;
                _droppedLines = 0;
            }
        }

        internal static void RPC_ClientLog(long sender, ZPackage package)
        {
            // Only the server handles this, and never for sender 0.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || sender == 0L) return;
            if (!ModConfig.Enabled.Value || !ModConfig.ServerSetsDebugLogging.Value ||
                !ModConfig.ServerDebugLogging.Value) return;

            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null || !WorldContext.TryGetCurrentWorldId(out string worldId)) return;

            List<string> lines = new List<string>();
            try
            {
                int count = package.ReadInt();
                // A count outside 0 to 2,000 discards the whole package.
                if (count < 0 || count > MaxLinesPerBatch) return;
                int chars = 0;
                for (int i = 0; i < count; i++)
                {
                    string line = Clean(package.ReadString());
                    chars += line.Length;
                    // Lines read before the cumulative limit was passed are still written; the
                    // rest are ignored.
                    if (chars > MaxBatchChars + 2_000) break;
                    lines.Add(line);
                }
            }
            catch (System.Exception)
            {
                // A malformed package discards even the lines that were already read.
                return;
            }

            if (lines.Count > 0) WriteClientLines(sender, peer, worldId, lines);
        }

        private static void WriteClientLines(long sender, ZNetPeer peer, string worldId, List<string> lines)
        {
            string name;
            string platformId;
            // Falls back to the peer's name and host name, or to the connection id, when no
            // character identity is available.
            if (CharacterIdentity.TryFromPeer(peer, out CharacterIdentity identity))
            {
                name = identity.Name;
                platformId = identity.PlatformId;
            }
            else
            {
                name = string.IsNullOrWhiteSpace(peer.m_playerName) ? "unknown" : peer.m_playerName;
                platformId = peer.m_socket?.GetHostName() ?? sender.ToString();
            }

            try
            {
                // Every path part goes through SafeFileName, so names sent by the client cannot
                // leave the clientlogs folder.
                string folder = Path.Combine(Paths.ConfigPath, "DiscoverySync", "clientlogs", SafeFileName(worldId));
                string file = Path.Combine(folder,
                    $"{SafeFileName(name)}_{SafeFileName(platformId)}_{System.DateTime.Now:yyyy-MM-dd}.log");
                if (FullFiles.Contains(file)) return;

                Directory.CreateDirectory(folder);
                FileInfo info = new FileInfo(file);
                StringBuilder builder = new StringBuilder();
                // Size is checked before appending, so the last accepted batch can push a file
                // past 5 MiB. The limit notice is written only once per server session, because
                // FullFiles short-circuits later calls.
                if (info.Exists && info.Length >= MaxFileBytesPerDay)
                {
                    FullFiles.Add(file);
                    builder.AppendLine($"[{System.DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [Server] Daily log limit reached; further lines from this character are not saved today.");
                    File.AppendAllText(file, builder.ToString(), Encoding.UTF8);
                    return;
                }

                // HashSet.Add returns true only the first time for a given sender.
                if (HeaderWritten.Add(sender))
                {
                    builder.AppendLine($"===== {System.DateTime.Now:yyyy-MM-dd HH:mm:ss} (server time): Discovery Sync log from '{name}' ({platformId}), connection {sender} =====");
                }
                foreach (string line in lines) builder.AppendLine(line);
                File.AppendAllText(file, builder.ToString(), Encoding.UTF8);
            }
            catch (System.Exception ex)
            {
                // On an I/O failure the warning is logged and these lines are lost.
                Plugin.Log.LogWarning($"Could not save Discovery Sync log lines from '{name}': {ex.Message}");
            }
        }

        private static string Clean(string text)
        {
            string cleaned = text.Replace("\r", " ").Replace("\n", " ");
            // Example: a 2,500-char message becomes its first 2,000 chars plus "...", 2,003 chars
            // in all.
            return cleaned.Length <= MaxLineChars ? cleaned : cleaned.Substring(0, MaxLineChars) + "...";
        }

        private static string SafeFileName(string value)
        {
            StringBuilder stringBuilder = new StringBuilder(value.Length);
            foreach (char c in value)
                stringBuilder.Append(
                        System.Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ||
                        char.IsWhiteSpace(c)
                            ? '_'
                            : c);
            // Example: "  Bob.  " becomes "__Bob.__" and then "Bob". Names that trim to nothing
            // become "unknown", and results are capped at 64 chars.
            string safe = stringBuilder.ToString().Trim('.', '_');
            if (safe.Length > 64) safe = safe.Substring(0, 64);
            return safe.Length == 0 ? "unknown" : safe;
        }
    }
}
