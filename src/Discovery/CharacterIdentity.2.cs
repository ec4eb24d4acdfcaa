/*
 * Builds a character's identity from a platform account ID and a character name, either for a
 * connected peer or for the local host, and derives a lookup key from the trimmed pair. Every path
 * goes through TryCreate, which returns false and leaves the out value at default unless both
 * parts pass CharacterKey.IsValidPart.
 */
using System;
using DiscoverySync.Core.Persistence;

namespace DiscoverySync.Discovery;

internal readonly struct CharacterIdentity
{
    private CharacterIdentity(string platformId, string name)
    {
        PlatformId = platformId.Trim();
        Name = name.Trim();
        // The key is derived after trimming, so ' Bob' and 'Bob' under the same platform ID give
        // the same key.
        Key = CharacterKey.Create(PlatformId, Name);
    }

    public string PlatformId { get; }

    public string Name { get; }

    public string Key { get; }

    public override string ToString()
    {
        return $"'{Name}' ({PlatformId})";
    }

    public static bool TryFromPeer(ZNetPeer? peer, out CharacterIdentity identity)
    {
        identity = default;
        if (peer?.m_socket == null)
        {
            return false;
        }

        // For a remote peer, the socket's host name serves as the platform ID.
        return TryCreate(peer.m_socket.GetHostName(), peer.m_playerName, out identity);
    }

    public static bool TryFromLocalHost(out CharacterIdentity identity)
    {
        identity = default;
        // Null when there is no game instance or no profile is returned; it then goes to the same
        // validity check as any other name.
        string? name = Game.instance != null ? Game.instance.GetPlayerProfile()?.GetName() : null;
        return TryCreate(GetLocalPlatformId(), name, out identity);
    }

    private static string? GetLocalPlatformId()
    {
        try
        {
            return UserInfo.GetLocalUser().UserId.m_userID;
        }
        catch (Exception exception)
        {
            // A failure here is logged and turned into null, so callers get a false result instead
            // of an exception.
            Plugin.Log.LogWarning($"Could not read the host's platform account ID: {exception.Message}");
            return null;
        }
    }

    private static bool TryCreate(string? platformId, string? name, out CharacterIdentity identity)
    {
        identity = default;

        if (!CharacterKey.IsValidPart(platformId) || !CharacterKey.IsValidPart(name))
        {
            return false;
        }

        identity = new CharacterIdentity(platformId!, name!);
        return true;
    }
}
