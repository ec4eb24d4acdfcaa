/*
 * The one check every item id passes before it is recorded, sent or read: a prefab name that is
 * not empty, not padded with whitespace, holds no control characters and stays within a length
 * that a network package and the world file can carry.
 */
namespace DiscoverySync.Core.Discovery
{
    public static class DiscoveryValidator
    {
        public const int MaxItemIdLength = 128;

        public static bool IsValidItemId(string itemId)
        {
            if (string.IsNullOrWhiteSpace(itemId) || itemId.Length > MaxItemIdLength || itemId.Trim().Length != itemId.Length)
            {
                return false;
            }

            foreach (char c in itemId)
            {
                if (char.IsControl(c))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
