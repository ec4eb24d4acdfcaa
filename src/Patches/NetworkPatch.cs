/*
 * Ties the mod's network and session state to ZNet and to the local player's lifecycle.
 * Registration is tried on ZNet.Awake, state is reset on ZNet.OnDestroy, and the player is marked
 * ready once in the world. A player who spawns during the intro is marked ready only after the
 * Valkyrie drops them, and both paths go through MarkPlayerReady.
 */
using HarmonyLib;
using DiscoverySync.Discovery;

namespace DiscoverySync.Patches
{
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class ZNetAwakePatch
    {
        private static void Postfix()
        {
            Plugin.Network.TryRegister();
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    internal static class ZNetDestroyPatch
    {
        private static void Prefix()
        {
            Plugin.ResetSessionState(true);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    internal static class PlayerSpawnedPatch
    {
        private static void Postfix(Player __instance)
        {
            if (!ModConfig.Enabled.Value || __instance == null || __instance != Player.m_localPlayer) return;

            Plugin.Network.TryRegister();
            // Restored items are captured even during the intro, before readiness is set.
            Plugin.Session.CaptureInitialRestoredItems(__instance);
            if (__instance.InIntro())
            {
                Plugin.DebugLog("Local player spawned in intro; waiting for Valkyrie.DropPlayer before requesting snapshot.");
                return;
            }

            MarkPlayerReady(__instance);
        }

        internal static void MarkPlayerReady(Player player)
        {
            // The restore and the snapshot request run only when MarkLocalPlayerReady returns
            // true, and unconfirmed discoveries are restored before the snapshot is requested.
            if (Plugin.Session.MarkLocalPlayerReady(player))
            {
                Plugin.Network.RestoreUnconfirmedDiscoveries();
                Plugin.Network.RequestSnapshot();
            }
        }
    }

    [HarmonyPatch(typeof(Valkyrie), "DropPlayer")]
    internal static class ValkyrieDropPlayerPatch
    {
        private static void Postfix()
        {
            Player player = Player.m_localPlayer;
            // A player still in the intro is skipped here as well.
            if (!ModConfig.Enabled.Value || player == null || player.InIntro()) return;

            Plugin.DebugLog("Valkyrie dropped the local player; requesting snapshot.");
            PlayerSpawnedPatch.MarkPlayerReady(player);
        }
    }
}
