/*
 * The local character's state for one connection: whether it is ready (marked once per session),
 * whether it receives other characters' discoveries, and the items it already knew when it
 * spawned. Reset clears all of it before the next connection.
 */
using System;
using System.Collections.Generic;

namespace DiscoverySync.Discovery
{
    internal sealed class DiscoverySessionState
    {
        private readonly HashSet<string> _initialRestoredItems = new HashSet<string>(StringComparer.Ordinal);

        public bool IsLocalPlayerReady { get; private set; }

        /// <summary>
        /// False until the server says this character accepted updates.
        /// </summary>
        public bool AcceptRemoteDiscoveries { get; private set; }

        public void SetRemoteDiscoveryConsent(bool accepted)
        {
            AcceptRemoteDiscoveries = accepted;
        }

        public void CaptureInitialRestoredItems(Player player)
        {
            _initialRestoredItems.Clear();
            _initialRestoredItems.UnionWith(KnownItemCollector.CollectKnownItemIds(player));
        }

        /// <summary>
        /// Items restored with the character are not discoveries of this session.
        /// </summary>
        public bool WasKnownAtSpawn(string itemId)
        {
            return _initialRestoredItems.Contains(itemId);
        }

        /// <summary>
        /// True only the first time in a session, so the snapshot is requested once.
        /// </summary>
        public bool MarkLocalPlayerReady(Player player)
        {
            if (IsLocalPlayerReady || player == null)
            {
                return false;
            }

            IsLocalPlayerReady = true;
            return true;
        }

        public void Reset()
        {
            IsLocalPlayerReady = false;
            AcceptRemoteDiscoveries = false;
            _initialRestoredItems.Clear();
        }
    }
}
