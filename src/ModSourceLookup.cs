/*
 * Tells which mod provides a prefab, through Jotunn's record of the prefabs each mod registered.
 * Enable must run once at load so Jotunn starts keeping that record.
 */
using BepInEx;
using Jotunn.Utils;

namespace DiscoverySync
{
    internal static class ModSourceLookup
    {
        internal static void Enable()
        {
            ModQuery.Enable();
        }

        /// <summary>
        /// Null for a prefab of the game itself or one nobody registered.
        /// </summary>
        internal static BepInPlugin FindMod(string prefabName)
        {
            return ModQuery.GetPrefab(prefabName)?.SourceMod;
        }
    }
}
