/*
 * Decides whether a discovery the server records must also be taught to the host's own character.
 * A discovery from the host itself (sender 0) is already on the host's character.
 */
namespace DiscoverySync.Core.Discovery
{
    public static class DiscoveryOriginPolicy
    {
        public static bool ShouldApplyToHost(long sender, bool isServer)
        {
            return isServer && sender != 0;
        }
    }
}
