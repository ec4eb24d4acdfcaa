/*
 * Stores world discovery data under BepInEx's config folder in DiscoverySync/worlds, passing the
 * plugin's info and warning loggers to WorldDiscoveryStore. Loads and saves by world id are
 * forwarded unchanged.
 */
using System.Collections.Generic;
using System.IO;
using DiscoverySync.Core.Persistence;

namespace DiscoverySync.Persistence
{
    internal sealed class WorldDiscoveryStoreAdapter
    {
        private readonly WorldDiscoveryStore _store;

        public WorldDiscoveryStoreAdapter()
        {
            string root = Path.Combine(BepInEx.Paths.ConfigPath, "DiscoverySync", "worlds");
            _store = new WorldDiscoveryStore(root, Plugin.Log.LogInfo, Plugin.Log.LogWarning);
        }

        public WorldDiscoveryData Load(string worldId)
        {
            return _store.LoadState(worldId);
        }

        public bool Save(
            string worldId,
            IReadOnlyDictionary<string, int> discoveries,
            IEnumerable<CharacterConsentRecord> characters)
        {
            // Returns the store's own success flag.
            return _store.Save(worldId, discoveries, characters);
        }
    }
}
