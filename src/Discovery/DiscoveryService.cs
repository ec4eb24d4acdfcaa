/*
 * The server's record of the current world: which items were discovered, by which character, which
 * mod provides each, which came by the share command, and each character's consent. The world's
 * file is read the first time the record is needed, and written through the adapter when the game
 * saves its world (RequestSave from the save patch, carried out on the main thread by Update) or
 * when SaveCurrentWorld is called; every completed write raises WorldSaved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DiscoverySync.Core.Discovery;
using DiscoverySync.Core.Persistence;
using DiscoverySync.Persistence;

namespace DiscoverySync.Discovery
{
    internal sealed class DiscoveryService
    {
        private readonly WorldDiscoveryStoreAdapter _store;
        /// <summary>
        /// Item ids in the order they were recorded, with the key of their discoverer (null when
        /// unknown) and the name of their providing mod (null for the game's own items).
        /// </summary>
        private readonly List<string> _order = new List<string>();
        private readonly HashSet<string> _items = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _discovererKeys = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _mods = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, CharacterConsentRecord> _characters = new Dictionary<string, CharacterConsentRecord>(StringComparer.Ordinal);
        private readonly List<CharacterConsentRecord> _characterOrder = new List<CharacterConsentRecord>();
        private readonly HashSet<string> _sharedByCommand = new HashSet<string>(StringComparer.Ordinal);
        private string _worldId;
        private volatile bool _saveRequested;

        public DiscoveryService(WorldDiscoveryStoreAdapter store)
        {
            _store = store;
        }

        public event Action WorldSaved;

        public bool HasUnsavedChanges { get; private set; }

        public IReadOnlyList<string> Snapshot => _order.ToArray();

        /// <summary>
        /// Loads the current world's record the first time it is needed. False off the server or
        /// while no world id is known.
        /// </summary>
        public bool EnsureWorldLoaded()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !WorldContext.TryGetCurrentWorldId(out string worldId))
            {
                return false;
            }

            if (_worldId == worldId)
            {
                return true;
            }

            Clear();
            WorldDiscoveryData data = _store.Load(worldId);
            foreach (CharacterConsentRecord character in data.Characters)
            {
                AddCharacter(character);
            }

            foreach (KeyValuePair<string, int> item in data.Discoveries)
            {
                _order.Add(item.Key);
                _items.Add(item.Key);
                if (item.Value >= 0)
                {
                    _discovererKeys[item.Key] = data.Characters[item.Value].Key;
                }

                if (data.ItemMods.TryGetValue(item.Key, out int mod))
                {
                    _mods[item.Key] = data.Mods[mod].Name;
                }
            }

            _sharedByCommand.UnionWith(data.SharedByCommand);
            _worldId = worldId;
            return true;
        }

        public bool Contains(string itemId)
        {
            return itemId != null && _items.Contains(itemId);
        }

        /// <summary>
        /// True when the id was new to the world and is now recorded.
        /// </summary>
        public bool TryAddServerDiscovery(string itemId, CharacterIdentity? discoverer)
        {
            if (!EnsureWorldLoaded() || !DiscoveryValidator.IsValidItemId(itemId) || Contains(itemId))
            {
                return false;
            }

            _order.Add(itemId);
            _items.Add(itemId);
            if (discoverer.HasValue)
            {
                _discovererKeys[itemId] = Character(discoverer.Value).Key;
            }

            string mod = ModSourceLookup.FindMod(itemId)?.Name;
            if (CharacterKey.IsValidPart(mod))
            {
                _mods[itemId] = mod;
            }

            HasUnsavedChanges = true;
            Plugin.DebugLog($"Recorded discovery '{itemId}'" + (discoverer.HasValue ? $" by {discoverer.Value}." : "."));
            return true;
        }

        public IReadOnlyList<string> TryAddServerDiscoveries(IReadOnlyList<string> itemIds, CharacterIdentity? discoverer)
        {
            var added = new List<string>();
            foreach (string itemId in itemIds)
            {
                if (TryAddServerDiscovery(itemId, discoverer))
                {
                    added.Add(itemId);
                }
            }

            return added;
        }

        public void MarkSharedByCommand(IReadOnlyList<string> itemIds)
        {
            foreach (string itemId in itemIds)
            {
                if (Contains(itemId) && _sharedByCommand.Add(itemId))
                {
                    HasUnsavedChanges = true;
                }
            }
        }

        /// <summary>
        /// Each discovered item's discoverer, by character name.
        /// </summary>
        public Dictionary<string, string> GetDiscovererNames()
        {
            var names = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> item in _discovererKeys)
            {
                names[item.Key] = _characters[item.Value].Name;
            }

            return names;
        }

        public Dictionary<string, string> GetModNames()
        {
            return new Dictionary<string, string>(_mods, StringComparer.Ordinal);
        }

        public HashSet<string> GetSharedByCommand()
        {
            return new HashSet<string>(_sharedByCommand, StringComparer.Ordinal);
        }

        /// <summary>
        /// How many characters discovered at least one item.
        /// </summary>
        public int CountDiscoverers()
        {
            return _discovererKeys.Values.Distinct(StringComparer.Ordinal).Count();
        }

        /// <summary>
        /// Records a character that has not chosen yet, so it is known to the world's record.
        /// </summary>
        public void MarkConsentPending(CharacterIdentity character)
        {
            Character(character);
        }

        public CharacterConsentStatus GetConsentStatus(CharacterIdentity character)
        {
            return _characters.TryGetValue(character.Key, out CharacterConsentRecord record)
                ? record.Status
                : CharacterConsentStatus.NotChosen;
        }

        public void SetDiscoveryConsent(CharacterIdentity character, bool accepted)
        {
            Character(character).Status = accepted ? CharacterConsentStatus.Accepted : CharacterConsentStatus.Declined;
            HasUnsavedChanges = true;
        }

        public bool CanReceiveDiscoveries(CharacterIdentity character)
        {
            return GetConsentStatus(character) == CharacterConsentStatus.Accepted;
        }

        /// <summary>
        /// Called by the world save patch, possibly off the main thread; Update does the writing.
        /// </summary>
        public void RequestSave()
        {
            _saveRequested = true;
        }

        public void Update()
        {
            if (_saveRequested)
            {
                _saveRequested = false;
                SaveCurrentWorld();
            }
        }

        /// <summary>
        /// Writes the loaded world's record; WorldSaved follows a completed write.
        /// </summary>
        public void SaveCurrentWorld()
        {
            if (_worldId == null)
            {
                return;
            }

            var characterIndex = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < _characterOrder.Count; i++)
            {
                characterIndex[_characterOrder[i].Key] = i;
            }

            List<string> modNames = _mods.Values.Distinct(StringComparer.Ordinal).ToList();
            var discoveries = new Dictionary<string, int>(StringComparer.Ordinal);
            var itemMods = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (string itemId in _order)
            {
                discoveries[itemId] = _discovererKeys.TryGetValue(itemId, out string key) ? characterIndex[key] : -1;
                if (_mods.TryGetValue(itemId, out string mod))
                {
                    itemMods[itemId] = modNames.IndexOf(mod);
                }
            }

            if (!_store.Save(_worldId, discoveries, _characterOrder, modNames.Select(name => new ModRecord(name)), itemMods, _sharedByCommand))
            {
                return;
            }

            HasUnsavedChanges = false;
            WorldSaved?.Invoke();
        }

        public void Clear()
        {
            _order.Clear();
            _items.Clear();
            _discovererKeys.Clear();
            _mods.Clear();
            _characters.Clear();
            _characterOrder.Clear();
            _sharedByCommand.Clear();
            _worldId = null;
            HasUnsavedChanges = false;
        }

        private CharacterConsentRecord Character(CharacterIdentity character)
        {
            if (!_characters.TryGetValue(character.Key, out CharacterConsentRecord record))
            {
                record = new CharacterConsentRecord(character.PlatformId, character.Name, CharacterConsentStatus.NotChosen);
                AddCharacter(record);
            }

            return record;
        }

        private void AddCharacter(CharacterConsentRecord record)
        {
            _characters[record.Key] = record;
            _characterOrder.Add(record);
        }
    }
}
