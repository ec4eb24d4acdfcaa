/*
 * Builds a validated identity for a character from a platform account ID and a character name. The
 * two values come either from a connected peer or from the local host's profile and account. Both
 * sources pass through one validity check before construction, so every created identity holds
 * trimmed parts and the key derived from them.
 */
using System;
using DiscoverySync.Core.Persistence;

    namespace DiscoverySync.Discovery
    {
        internal readonly struct CharacterIdentity
        {
            /// <summary>
            /// Both parts are trimmed before Key is derived, so inputs that differ only in
            /// surrounding whitespace produce the same key.
            /// </summary>
            private CharacterIdentity(string platformId, string name)
            {
                PlatformId = platformId.Trim();
                Name = name.Trim();
                Key = CharacterKey.Create(PlatformId, Name);
            }

            public string PlatformId { get; }
            public string Name { get; }
            public string Key { get; }

            /// <summary>
            /// For name "Hero" and platform ID "42" this gives 'Hero' (42).
            /// </summary>
            public override string ToString() => "'" + Name + "' (" + PlatformId + ")";

            public static bool TryFromPeer(ZNetPeer peer, out CharacterIdentity identity)
            {
                identity = default;

                // A peer without a socket has no host name to read, so it yields no identity.
                if (peer?.m_socket == null)
                {
                    return false;
                }

                return TryCreate(peer.m_socket.GetHostName(), peer.m_playerName, out identity);
            }

            public static bool TryFromLocalHost(out CharacterIdentity identity)
            {
                identity = default;

                // If Game.instance is absent, the name stays null and is left to the validity
                // check.
                var profileName = Game.instance != null
                    ? Game.instance.GetPlayerProfile()?.GetName()
                    : null;

                return TryCreate(
                    GetLocalPlatformId(),
                    profileName,
                    out identity);
            }

            private static string GetLocalPlatformId()
            {
                // A failure to read the account ID is logged as a warning and returns null instead
                // of throwing.
                try
                {
                    return UserInfo.GetLocalUser().UserId.m_userID;
                }
                catch (Exception exception)
                {
                    Plugin.Log.LogWarning(
                        $"Could not read the host's platform account ID: {exception.Message}");
                    return null;
                }
            }

            private static bool TryCreate(
                string platformId,
                string name,
                out CharacterIdentity identity)
            {
                identity = default;

                if (
                    !CharacterKey.IsValidPart(platformId)
                    || !CharacterKey.IsValidPart(name))
                {
                    return false;
                }

                identity = new CharacterIdentity(platformId, name);
                return true;
            }
        }
    }
