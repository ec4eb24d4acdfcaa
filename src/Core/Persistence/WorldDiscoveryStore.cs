/*
 * Keeps one plain text file per world id under a root folder. Each line is one record, its fields
 * separated by tabs: "character", status, platform id, name; "mod", name; "item", id, discoverer
 * index, mod index, shared by command (1 or 0). Indexes count the character and mod lines in file
 * order. A file that can't be read is reported as a warning and loads as an empty world; a save
 * writes a temporary file first and then replaces the old one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using DiscoverySync.Core.Discovery;

namespace DiscoverySync.Core.Persistence
{
    public sealed class WorldDiscoveryStore
    {
        /// <summary>
        /// The first line of every saved file. LoadState rejects a file whose first line differs,
        /// so changing this text makes every existing file load as an empty world, with a warning.
        /// </summary>
        private const string Header = "DiscoverySync world 1";
        private readonly string _root;
        private readonly Action<string> _info;
        private readonly Action<string> _warning;

        public WorldDiscoveryStore(string root, Action<string> info, Action<string> warning)
        {
            _root = root;
            _info = info;
            _warning = warning;
        }

        public WorldDiscoveryData LoadState(string worldId)
        {
            var data = new WorldDiscoveryData();
            string path = FilePath(worldId);
            // A missing file is simply a new world: it gets empty data and no message. An invalid
            // id was already reported by FilePath.
            if (path == null || !File.Exists(path))
            {
                return data;
            }

            try
            {
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                if (lines.Length == 0 || lines[0] != Header)
                {
                    throw new FormatException("the file does not start with '" + Header + "'");
                }

                // Blank lines are skipped. Any other line that ReadLine rejects throws, which
                // discards the whole file rather than keeping the lines read before it.
                for (int i = 1; i < lines.Length; i++)
                {
                    if (lines[i].Length > 0)
                    {
                        ReadLine(data, lines[i].Split('\t'));
                    }
                }
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException
                                              || exception is FormatException || exception is OverflowException)
            {
                // int.Parse in ParseStatus and ParseIndex throws FormatException or
                // OverflowException, which is why both are caught. Other exception types still
                // reach the caller.
                _warning("Could not read the discoveries of world " + worldId + " (" + path + "): " + exception.Message +
                         ". The world starts with no shared discoveries.");
                // A fresh object, not data, so records taken from lines before the bad one are
                // dropped too.
                return new WorldDiscoveryData();
            }

            _info("Loaded " + data.Discoveries.Count + " shared discovery(s) and " + data.Characters.Count +
                  " character(s) for world " + worldId + ".");
            return data;
        }

        private static void ReadLine(WorldDiscoveryData data, string[] fields)
        {
            // Each kind of record is matched only with its exact field count and valid names.
            // Anything else falls through the when guards to default and fails the load.
            switch (fields[0])
            {
                case "character" when fields.Length == 4 && CharacterKey.IsValidPart(fields[2]) && CharacterKey.IsValidPart(fields[3]):
                    data.Characters.Add(new CharacterConsentRecord(fields[2], fields[3], ParseStatus(fields[1])));
                    break;
                case "mod" when fields.Length == 2 && CharacterKey.IsValidPart(fields[1]):
                    data.Mods.Add(new ModRecord(fields[1]));
                    break;
                case "item" when fields.Length == 5 && DiscoveryValidator.IsValidItemId(fields[1]):
                    // The discoverer index is checked against the characters read so far.
                    // Character lines must therefore come before item lines, which is the order
                    // Save writes them in.
                    data.Discoveries[fields[1]] = ParseIndex(fields[2], data.Characters.Count);
                    int mod = ParseIndex(fields[3], data.Mods.Count);
                    // A mod index of -1 leaves the item with no ItemMods entry, and Save writes
                    // that back as -1.
                    if (mod >= 0)
                    {
                        data.ItemMods[fields[1]] = mod;
                    }

                    // Any last field other than "1", including "0", means the item was not shared
                    // by command.
                    if (fields[4] == "1")
                    {
                        data.SharedByCommand.Add(fields[1]);
                    }
                    break;
                default:
                    throw new FormatException("unexpected line '" + string.Join(" ", fields) + "'");
            }
        }

        private static CharacterConsentStatus ParseStatus(string value)
        {
            int status = int.Parse(value, CultureInfo.InvariantCulture);
            // Only 0, 1 and 2 are accepted. A status of "3" throws, so a single bad status fails
            // the whole load.
            return Enum.IsDefined(typeof(CharacterConsentStatus), status)
                ? (CharacterConsentStatus)status
                : throw new FormatException("unknown consent status " + value);
        }

        /// <summary>
        /// An index must name a record already read, or be -1 for none.
        /// </summary>
        private static int ParseIndex(string value, int count)
        {
            int index = int.Parse(value, CultureInfo.InvariantCulture);
            // With two characters read, "-1", "0" and "1" pass, while "2" or "-2" throws.
            return index >= -1 && index < count ? index : throw new FormatException("index " + value + " out of range");
        }

        public bool Save(string worldId,
                         IReadOnlyDictionary<string, int> discoveries,
                         IEnumerable<CharacterConsentRecord> characters,
                         IEnumerable<ModRecord> mods,
                         IReadOnlyDictionary<string, int> itemMods,
                         IEnumerable<string> sharedByCommand)
        {
            string path = FilePath(worldId);
            if (path == null)
            {
                return false;
            }

            var command = new HashSet<string>(sharedByCommand, StringComparer.Ordinal);
            var text = new StringBuilder().Append(Header).Append('\n');
            foreach (CharacterConsentRecord character in characters)
            {
                // Values are written as they are, so each name must pass CharacterKey.IsValidPart.
                // That check excludes tabs and newlines, and a name holding one makes the next
                // load reject the whole file.
                text.Append("character\t").Append((int)character.Status).Append('\t')
                    .Append(character.PlatformId).Append('\t').Append(character.Name).Append('\n');
            }

            foreach (ModRecord mod in mods)
            {
                text.Append("mod\t").Append(mod.Name).Append('\n');
            }

            // Each discoverer index must point into the characters enumerated above, and each mod
            // index into the mods. LoadState checks them against the counts it has read at that
            // point.
            foreach (KeyValuePair<string, int> item in discoveries)
            {
                // An item with no entry in itemMods is written with mod index -1.
                int mod = itemMods.TryGetValue(item.Key, out int index) ? index : -1;
                text.Append("item\t").Append(item.Key).Append('\t').Append(item.Value.ToString(CultureInfo.InvariantCulture))
                    .Append('\t').Append(mod.ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(command.Contains(item.Key) ? '1' : '0').Append('\n');
            }

            try
            {
                Directory.CreateDirectory(_root);
                string temporary = path + ".tmp";
                // The full text goes to "<id>.txt.tmp" first, and the move with overwrite then
                // replaces the old file. A write that fails before the move leaves the previous
                // file in place. The UTF-8 encoding writes no byte order mark.
                File.WriteAllText(temporary, text.ToString(), new UTF8Encoding(false));
                File.Move(temporary, path, true);
                _info("Saved " + discoveries.Count + " shared discovery(s) for world " + worldId + ".");
                return true;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                _warning("Could not save the discoveries of world " + worldId + ": " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Null for an id that could leave the folder or name no file.
        /// </summary>
        private string FilePath(string worldId)
        {
            // Rejects blank ids, characters not allowed in a file name, "..", and leading or
            // trailing whitespace. An id like "../x" therefore never reaches Path.Combine.
            if (string.IsNullOrWhiteSpace(worldId) || worldId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || worldId.Contains("..") || worldId.Trim().Length != worldId.Length)
            {
                _warning("Ignored the invalid world id '" + worldId + "'.");
                return null;
            }

            // For world id "Alpha" this gives "Alpha.txt" inside the root folder.
            return Path.Combine(_root, worldId + ".txt");
        }
    }
}
