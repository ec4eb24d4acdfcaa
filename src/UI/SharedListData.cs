/*
 * Holds read-only data for the shared-discoveries list. SharedListData carries the source
 * collections and character count, SharedListEntry is one row with a lowercase search string built
 * ahead of time, and SharedListGroup is a titled set of rows.
 */
using System.Collections.Generic;

namespace DiscoverySync.UI
{
    internal sealed class SharedListData
    {
        public SharedListData(
            IReadOnlyList<string> itemIds,
            IReadOnlyDictionary<string, string> discoverers,
            IReadOnlyDictionary<string, string> modNames,
            ICollection<string> sharedByCommand,
            int characterCount)
        {
            ItemIds = itemIds;
            Discoverers = discoverers;
            ModNames = modNames;
            SharedByCommand = sharedByCommand;
            CharacterCount = characterCount;
        }

        public IReadOnlyList<string> ItemIds { get; }
        public IReadOnlyDictionary<string, string> Discoverers { get; }
        public IReadOnlyDictionary<string, string> ModNames { get; }
        public ICollection<string> SharedByCommand { get; }
        public int CharacterCount { get; }
    }

    internal sealed class SharedListEntry
    {
        /// <summary>
        /// SearchText joins mod, name, code and characters with spaces and lowercases them with
        /// invariant culture. For example, "Core", "Iron Sword", "IS" and "hero" become "core iron
        /// sword is hero". A null part is joined as empty.
        /// </summary>
        public SharedListEntry(string name, bool known, string mod = "", string code = "", string characters = "", int level = 1)
        {
            Name = name;
            Known = known;
            Mod = mod;
            Code = code;
            Characters = characters;
            Level = level;
            SearchText = (mod + " " + name + " " + code + " " + characters).ToLowerInvariant();
        }

        public string Name { get; }
        public bool Known { get; }
        public string Mod { get; }
        public string Code { get; }
        public string Characters { get; }
        public int Level { get; }
        public string SearchText { get; }
    }

    internal sealed class SharedListGroup
    {
        /// <summary>
        /// The list is stored by reference, so later changes to it show through Entries.
        /// </summary>
        public SharedListGroup(string title, List<SharedListEntry> entries)
        {
            Title = title;
            Entries = entries;
        }

        public string Title { get; }
        public List<SharedListEntry> Entries { get; }
    }
}
