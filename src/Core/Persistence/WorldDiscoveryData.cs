/*
 * What one world's file holds: each discovered item with the index of its discoverer and of its
 * providing mod, the characters with their consent, the mods, and the items shared by command.
 * An index of -1 means unknown.
 */
using System;
using System.Collections.Generic;

namespace DiscoverySync.Core.Persistence
{
    public enum CharacterConsentStatus
    {
        NotChosen = 0,
        Accepted = 1,
        Declined = 2
    }

    public sealed class CharacterConsentRecord
    {
        public CharacterConsentRecord(string platformId, string name, CharacterConsentStatus status)
        {
            PlatformId = platformId;
            Name = name;
            Status = status;
        }

        public string PlatformId { get; }
        public string Name { get; }
        public string Key => CharacterKey.Create(PlatformId, Name);
        public CharacterConsentStatus Status { get; set; }
    }

    public sealed class ModRecord
    {
        public ModRecord(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public sealed class WorldDiscoveryData
    {
        public Dictionary<string, int> Discoveries { get; } = new Dictionary<string, int>(StringComparer.Ordinal);
        public List<CharacterConsentRecord> Characters { get; } = new List<CharacterConsentRecord>();
        public List<ModRecord> Mods { get; } = new List<ModRecord>();
        public Dictionary<string, int> ItemMods { get; } = new Dictionary<string, int>(StringComparer.Ordinal);
        public HashSet<string> SharedByCommand { get; } = new HashSet<string>(StringComparer.Ordinal);
    }
}
