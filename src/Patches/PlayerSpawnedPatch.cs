using HarmonyLib;

namespace DiscoverySync.Patches
{
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class PlayerSpawnedPatch
    {
        private static void Postfix(Player __instance)
        {
            // Only the local player's spawn is handled; other Player instances are ignored.
            if (!ModConfig.Enabled.Value || __instance == null || __instance != Player.m_localPlayer)
            {
                return;
            }

            Plugin.Network.TryRegister();
            // Captured before the intro check, so restored items are recorded even when readiness
            // waits for the intro.
            Plugin.Session.CaptureInitialRestoredItems(__instance);

            // The local player can spawn inside the intro. Mod data must not be
            // requested until Valheim's intro has ended; Valkyrie.DropPlayer is
            // the normal transition point.
            if (__instance.InIntro())
            {
                Plugin.DebugLog("Local player spawned in intro; waiting for Valkyrie.DropPlayer before requesting snapshot.");
                return;
            }

            MarkPlayerReady(__instance);
        }

        internal static void MarkPlayerReady(Player player)
        {
            // Unconfirmed discoveries are restored and the snapshot is requested only when
            // MarkLocalPlayerReady returns true.
            if (Plugin.Session.MarkLocalPlayerReady(player))
            {
                Plugin.Network.RestoreUnconfirmedDiscoveries();
                Plugin.Network.RequestSnapshot();
            }
        }
    }
}
