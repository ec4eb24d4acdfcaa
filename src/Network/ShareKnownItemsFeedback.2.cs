/*
 * Reports a message to the log and to chat when chat exists. Show also displays it in the centre
 * of the local player's screen when a local player exists.
 */
namespace DiscoverySync.Network;

internal static class ShareKnownItemsFeedback
{
    public static void Show(string message)
    {
        Plugin.Log.LogInfo(message);

        Player? player = Player.m_localPlayer;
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
        Plugin.Log.LogInfo(message);

        if (Chat.instance != null)
        {
            Chat.instance.AddString(message);
        }
    }
}
