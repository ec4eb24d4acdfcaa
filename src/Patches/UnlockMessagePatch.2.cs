using DiscoverySync.Discovery;
using HarmonyLib;
using UnityEngine;

namespace DiscoverySync.Patches
{
    // Lets UnlockAnnouncer decide whether each unlock message is shown.
    [HarmonyPatch(typeof(MessageHud), nameof(MessageHud.QueueUnlockMsg))]
    internal static class UnlockMessagePatch
    {
        private static bool Prefix(Sprite icon, string topic, string description)
        {
            // Returning false skips the game's unlock message entirely, so a suppressed unlock is
            // never queued.
            return UnlockAnnouncer.AllowUnlockMessage(icon, topic, description);
        }
    }
}
