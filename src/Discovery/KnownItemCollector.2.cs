/*
 * Lists the ID of each registered item prefab the player knows as a material, sorted ordinally and
 * without duplicates. Prefabs lacking an ItemDrop or shared data, or whose name fails
 * DiscoveryValidator.IsValidItemId, are skipped. A missing player or ObjectDB yields an empty
 * list.
 */
using System;
using System.Collections.Generic;
using DiscoverySync.Core.Discovery;
using UnityEngine;

namespace DiscoverySync.Discovery;

internal static class KnownItemCollector
{
    public static List<string> CollectKnownItemIds(Player? player)
    {
        List<string> itemIds = new();

        if (player == null || ObjectDB.instance == null)
        {
            return itemIds;
        }

        HashSet<string> seen = new(StringComparer.Ordinal);

        foreach (GameObject prefab in ObjectDB.instance.m_items)
        {
            if (prefab == null)
            {
                continue;
            }

            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData?.m_shared == null)
            {
                continue;
            }

            // The prefab name is the item ID, while knowledge is checked against the shared name
            // below.
            string itemId = prefab.name;
            if (!DiscoveryValidator.IsValidItemId(itemId))
            {
                continue;
            }

            if (!player.IsMaterialKnown(drop.m_itemData.m_shared.m_name))
            {
                continue;
            }

            // Two prefabs with the same name are listed once.
            if (!seen.Add(itemId))
            {
                continue;
            }

            itemIds.Add(itemId);
        }

        // The ordinal sort makes the order independent of culture and of ObjectDB order.
        itemIds.Sort(StringComparer.Ordinal);
        return itemIds;
    }
}
