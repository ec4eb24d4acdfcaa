/*
 * Lists the prefab names of the items in the object database that the given player knows. Entries
 * without an ItemDrop or shared item data are skipped.
 */
using System.Collections.Generic;
using DiscoverySync.Core.Discovery;
using UnityEngine;

namespace DiscoverySync.Discovery
{
    internal static class KnownItemCollector
    {
        // Returns the sorted, deduplicated prefab names of items the player currently knows.
        public static List<string> CollectKnownItemIds(Player player)
        {
            var itemIds = new List<string>();
            // With no player or no object database, an empty list is returned rather than null.
            if (player == null || ObjectDB.instance == null)
            {
                return itemIds;
            }

            var seen = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (var itemPrefab in ObjectDB.instance.m_items)
            {
                if (itemPrefab == null)
                {
                    continue;
                }

                var itemDrop = itemPrefab.GetComponent<ItemDrop>();
                if (itemDrop == null || itemDrop.m_itemData?.m_shared == null)
                {
                    continue;
                }

                var itemId = itemPrefab.name;
                // Knowledge is checked by the shared item name, but the result records the prefab
                // name. The seen set drops repeats, so "Wood", "Stone", "Wood" keeps one "Wood".
                if (
                    DiscoveryValidator.IsValidItemId(itemId)
                    && player.IsMaterialKnown(itemDrop.m_itemData.m_shared.m_name)
                    && seen.Add(itemId))
                {
                    itemIds.Add(itemId);
                }
            }

            // An ordinal sort makes the order independent of database order and culture, so
            // "Wood", "Stone" becomes "Stone", "Wood".
            itemIds.Sort(System.StringComparer.Ordinal);
            return itemIds;
        }
    }
}
