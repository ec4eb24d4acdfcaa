/*
 * Registers the mod's network handlers after ZNet wakes, and resets session state with saving
 * before ZNet is destroyed.
 */
using DiscoverySync.Network;
using HarmonyLib;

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
            // As a prefix, this runs while ZNet still exists during teardown.
            Plugin.ResetSessionState(save: true);
        }
    }
}
