/*
 * Hands the game's events to the discovery services: an item the local character newly learns is
 * submitted (not one the applier is teaching, nor one restored with the character), a world save
 * on the server writes the world's discoveries, and a spawning character takes the discoveries
 * that waited for it.
 */
using HarmonyLib;

namespace DiscoverySync.Patches
{
    [HarmonyPatch(typeof(Player), "AddKnownItem")]
    internal static class LearnItemPatch
    {
        private static void Prefix(Player __instance, ItemDrop.ItemData item, out bool __state)
        {
            // Whether the item was known before the game's method runs.
            __state = item?.m_shared == null || __instance.IsMaterialKnown(item.m_shared.m_name);
        }

        private static void Postfix(Player __instance, ItemDrop.ItemData item, bool __state)
        {
            if (__state || !ModConfig.Enabled.Value || __instance != Player.m_localPlayer || Plugin.DiscoveryApplier.IsTeaching
                || item.m_dropPrefab == null || !__instance.IsMaterialKnown(item.m_shared.m_name)
                || Plugin.Session.WasKnownAtSpawn(item.m_dropPrefab.name))
            {
                return;
            }

            Plugin.Network.SubmitLocalDiscovery(item.m_dropPrefab.name);
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Save))]
    internal static class WorldSavePatch
    {
        private static void Postfix()
        {
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                Plugin.Discovery.RequestSave();
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    internal static class ApplyWaitingDiscoveriesPatch
    {
        private static void Postfix(Player __instance)
        {
            if (ModConfig.Enabled.Value && __instance == Player.m_localPlayer)
            {
                Plugin.DiscoveryApplier.ApplyWaiting();
            }
        }
    }
}
