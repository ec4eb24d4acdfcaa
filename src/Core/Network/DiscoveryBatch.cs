/*
 * Splits id lists into the parts that go over the network: by id count, and by the bytes a part
 * of the shared list takes together with the two name tables written beside its ids. IsValidCount
 * bounds every count read back from a package.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DiscoverySync.Core.Network
{
    public static class DiscoveryBatch
    {
        /// <summary>
        /// The largest count a reader accepts for an id list or a name table.
        /// </summary>
        public const int MaxCount = 65536;

        public static bool IsValidCount(int count)
        {
            return count >= 0 && count <= MaxCount;
        }

        /// <summary>
        /// Consecutive parts of at most maxCount ids; none for an empty list.
        /// </summary>
        public static IReadOnlyList<IReadOnlyList<string>> Split(IReadOnlyList<string> itemIds, int maxCount)
        {
            if (maxCount < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(maxCount));
            }

            var parts = new List<IReadOnlyList<string>>();
            for (int start = 0; start < itemIds.Count; start += maxCount)
            {
                var part = new List<string>(Math.Min(maxCount, itemIds.Count - start));
                for (int i = start; i < itemIds.Count && i < start + maxCount; i++)
                {
                    part.Add(itemIds[i]);
                }

                parts.Add(part);
            }

            return parts;
        }

        /// <summary>
        /// Consecutive parts of at most maxCount ids whose written size, ids and both name tables
        /// with their references and flags, stays within maxBytes. A single id that is larger on its
        /// own still gets a part of its own.
        /// </summary>
        public static IReadOnlyList<IReadOnlyList<string>> SplitBySize(
            IReadOnlyList<string> itemIds,
            int maxCount,
            int maxBytes,
            IReadOnlyDictionary<string, string> discoverers,
            IReadOnlyDictionary<string, string> modNames)
        {
            var parts = new List<IReadOnlyList<string>>();
            var part = new List<string>();
            var partNames = new HashSet<string>(StringComparer.Ordinal);
            var partMods = new HashSet<string>(StringComparer.Ordinal);
            // Status, id count, both table counts, part header and discoverer count.
            const int fixedBytes = 6 * 4;
            int bytes = fixedBytes;
            foreach (string itemId in itemIds)
            {
                // The id itself, one reference in each table and one shared-by-command flag.
                int cost = StringBytes(itemId) + 4 + 4 + 1;
                string discoverer = Lookup(discoverers, itemId);
                string mod = Lookup(modNames, itemId);
                bool newName = discoverer != null && !partNames.Contains(discoverer);
                bool newMod = mod != null && !partMods.Contains(mod);
                cost += (newName ? StringBytes(discoverer) : 0) + (newMod ? StringBytes(mod) : 0);

                if (part.Count > 0 && (part.Count >= maxCount || bytes + cost > maxBytes))
                {
                    parts.Add(part);
                    part = new List<string>();
                    partNames.Clear();
                    partMods.Clear();
                    bytes = fixedBytes;
                    cost = StringBytes(itemId) + 4 + 4 + 1
                        + (discoverer != null ? StringBytes(discoverer) : 0) + (mod != null ? StringBytes(mod) : 0);
                }

                part.Add(itemId);
                if (discoverer != null)
                {
                    partNames.Add(discoverer);
                }

                if (mod != null)
                {
                    partMods.Add(mod);
                }

                bytes += cost;
            }

            if (part.Count > 0)
            {
                parts.Add(part);
            }

            return parts;
        }

        private static string Lookup(IReadOnlyDictionary<string, string> names, string itemId)
        {
            return names != null && names.TryGetValue(itemId, out string name) ? name : null;
        }

        /// <summary>
        /// A written string: its UTF-8 bytes after a 7-bit encoded length.
        /// </summary>
        private static int StringBytes(string value)
        {
            int length = Encoding.UTF8.GetByteCount(value);
            int prefix = 1;
            for (int rest = length >> 7; rest > 0; rest >>= 7)
            {
                prefix++;
            }

            return prefix + length;
        }
    }
}
