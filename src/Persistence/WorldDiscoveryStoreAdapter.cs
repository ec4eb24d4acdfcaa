/*
 * Wraps WorldDiscoveryStore so the plugin can load and save discovery state per world id. Files
 * live in a DiscoverySync/worlds folder under BepInEx's config directory, and the store's info and
 * warning messages go to the plugin log.
 */
using System.Collections.Generic;
using BepInEx;
using DiscoverySync.Core.Persistence;
using System.IO;

namespace DiscoverySync.Persistence
{
    internal sealed class WorldDiscoveryStoreAdapter
    {
        private readonly WorldDiscoveryStore _store;

        public WorldDiscoveryStoreAdapter()
        {
            string path = Path.Combine(Paths.ConfigPath, "DiscoverySync", "worlds");
            _store = new WorldDiscoveryStore(path, Plugin.Log.LogInfo, Plugin.Log.LogWarning);
        }

        public WorldDiscoveryData Load(string worldId) { return _store.LoadState(worldId); }

        /// <summary>
        /// Every collection is passed straight to the store, and its result is returned unchanged,
        /// so callers see the store's own success flag.
        /// </summary>
        public bool Save(string worldId,
                         IReadOnlyDictionary<string, int> discoveries,
                         IEnumerable<CharacterConsentRecord> characters,
                         IEnumerable<ModRecord> mods,
                         IReadOnlyDictionary<string, int> itemMods,
                         IEnumerable<string> sharedByCommand)
        {
            return _store.Save(worldId, discoveries, characters, mods, itemMods, sharedByCommand);
        }
    }
}
