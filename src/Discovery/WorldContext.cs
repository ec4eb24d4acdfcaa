/*
 * The current world's id: its UID as text, known to the server from its world and to a client
 * from the server once connected.
 */
using System.Globalization;

namespace DiscoverySync.Discovery
{
    internal static class WorldContext
    {
        public static bool TryGetCurrentWorldId(out string worldId)
        {
            worldId = null;
            long uid = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0;
            if (uid == 0)
            {
                return false;
            }

            worldId = uid.ToString(CultureInfo.InvariantCulture);
            return true;
        }
    }
}
