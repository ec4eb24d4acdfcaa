/*
 * The key that names one character on one platform account in the world's record, and the check
 * that every part of it, and every name read from the network, must pass.
 */
namespace DiscoverySync.Core.Persistence
{
    public static class CharacterKey
    {
        public const int MaxPartLength = 128;

        /// <summary>
        /// For platform id "42" and name "Hero" this gives "42:Hero".
        /// </summary>
        public static string Create(string platformId, string name)
        {
            return platformId + ":" + name;
        }

        /// <summary>
        /// Not blank, no longer than 128 characters and free of control characters, so it can stand
        /// on one line of the world's file.
        /// </summary>
        public static bool IsValidPart(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > MaxPartLength)
            {
                return false;
            }

            foreach (char c in value)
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
