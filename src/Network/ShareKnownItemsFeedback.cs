/*
 * Reports a status message: both methods write it to the debug log, and each appends it to chat
 * when a chat instance exists. Show also puts it at the centre of the screen when there is a local
 * player.
 */
using DiscoverySync.Core.Discovery;
using UnityEngine;

namespace DiscoverySync.Network
{
    internal static class ShareKnownItemsFeedback
    {
        public static void Show(string message)
        {
            Plugin.DebugLog(message);

            var player = Player.m_localPlayer;
            if (player != null)
            {
                player.Message(MessageHud.MessageType.Center, message);
            }

            if (Chat.instance != null)
            {
                Chat.instance.AddString(message);
            }
        }

        public static void ShowInChat(string message)
        {
            Plugin.DebugLog(message);

            if (Chat.instance != null)
            {
                Chat.instance.AddString(message);
            }
        }
    }
}
