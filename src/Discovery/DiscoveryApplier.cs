/*
 * Teaches the local character the items that other characters discovered, through the game's own
 * learn-item method, so the game's recipe and piece unlocks and their messages follow. A batch above
 * the Catch Up Summary Threshold (when it is not 0) is taught quietly and announced by one summary.
 * Items that arrive while there is no local character wait and are applied once there is one.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace DiscoverySync.Discovery
{
    internal sealed class DiscoveryApplier
    {
        private static readonly MethodInfo AddKnownItem = AccessTools.Method(typeof(Player), "AddKnownItem");
        private readonly List<string> _waiting = new List<string>();

        /// <summary>
        /// True while this class is teaching an item, so the learn patch does not submit it back.
        /// </summary>
        public bool IsTeaching { get; private set; }

        public void ApplySnapshot(IReadOnlyList<string> itemIds)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                _waiting.AddRange(itemIds);
                return;
            }

            // Only items the character doesn't know yet count toward the threshold.
            var items = new List<ItemDrop.ItemData>();
            var names = new HashSet<string>();
            foreach (string itemId in itemIds)
            {
                ItemDrop.ItemData item = Resolve(itemId);
                if (item != null && !player.IsMaterialKnown(item.m_shared.m_name) && names.Add(item.m_shared.m_name))
                {
                    items.Add(item);
                }
            }

            int threshold = ModConfig.CatchUpSummaryThreshold.Value;
            bool summarize = threshold > 0 && items.Count > threshold;
            if (summarize)
            {
                UnlockAnnouncer.Quiet = true;
            }

            try
            {
                foreach (ItemDrop.ItemData item in items)
                {
                    Teach(player, item);
                }
            }
            finally
            {
                if (summarize)
                {
                    UnlockAnnouncer.Quiet = false;
                    UnlockAnnouncer.ShowCatchUpSummary(items.Count, items[0].GetIcon());
                }
            }

            Plugin.DebugLog($"Applied {items.Count} new discovery(s) of {itemIds.Count} received.");
        }

        public void ApplyOrQueue(string itemId)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                _waiting.Add(itemId);
                return;
            }

            ItemDrop.ItemData item = Resolve(itemId);
            if (item != null && !player.IsMaterialKnown(item.m_shared.m_name))
            {
                Teach(player, item);
            }
        }

        /// <summary>
        /// Applies what waited for a local character; called when one spawns.
        /// </summary>
        public void ApplyWaiting()
        {
            if (_waiting.Count == 0 || Player.m_localPlayer == null)
            {
                return;
            }

            var itemIds = new List<string>(_waiting);
            _waiting.Clear();
            ApplySnapshot(itemIds);
        }

        public void ClearPending()
        {
            _waiting.Clear();
        }

        private static ItemDrop.ItemData Resolve(string itemId)
        {
            ItemDrop drop = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemId)?.GetComponent<ItemDrop>() : null;
            if (drop?.m_itemData?.m_shared == null)
            {
                Plugin.DebugLog($"Skipped shared discovery '{itemId}': no such item here.");
                return null;
            }

            return drop.m_itemData;
        }

        private void Teach(Player player, ItemDrop.ItemData item)
        {
            IsTeaching = true;
            try
            {
                AddKnownItem.Invoke(player, new object[] { item });
            }
            finally
            {
                IsTeaching = false;
            }
        }
    }
}
