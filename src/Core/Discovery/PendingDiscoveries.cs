/*
 * The client's list of discoveries submitted but not yet confirmed as saved by the server, in the
 * order they were first added. Serialize writes one id per line, which is how the list is kept in
 * the character's custom data; Merge reads such a text back and ignores invalid ids.
 */
using System;
using System.Collections.Generic;

namespace DiscoverySync.Core.Discovery
{
    public sealed class PendingDiscoveries
    {
        private readonly List<string> _items = new List<string>();
        private readonly HashSet<string> _set = new HashSet<string>(StringComparer.Ordinal);

        public int Count => _items.Count;

        /// <summary>
        /// A copy, so the caller may keep it while the list changes.
        /// </summary>
        public IReadOnlyList<string> Items => _items.ToArray();

        /// <summary>
        /// True when the id was valid and not yet pending.
        /// </summary>
        public bool Add(string itemId)
        {
            if (!DiscoveryValidator.IsValidItemId(itemId) || !_set.Add(itemId))
            {
                return false;
            }

            _items.Add(itemId);
            return true;
        }

        public void Merge(string stored)
        {
            if (string.IsNullOrEmpty(stored))
            {
                return;
            }

            foreach (string itemId in stored.Split('\n'))
            {
                Add(itemId);
            }
        }

        public string Serialize()
        {
            return string.Join("\n", _items);
        }

        /// <summary>
        /// Removes the confirmed ids; true when any of them was pending.
        /// </summary>
        public bool Confirm(List<string> itemIds)
        {
            bool removed = false;
            foreach (string itemId in itemIds)
            {
                if (itemId != null && _set.Remove(itemId))
                {
                    _items.Remove(itemId);
                    removed = true;
                }
            }

            return removed;
        }

        public void Clear()
        {
            _items.Clear();
            _set.Clear();
        }
    }
}
