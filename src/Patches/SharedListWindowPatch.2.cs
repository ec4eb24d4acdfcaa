using DiscoverySync.UI;
using HarmonyLib;

namespace DiscoverySync.Patches
{
    // Reports the menu as visible while the shared list window is open.
    [HarmonyPatch(typeof(Menu), nameof(Menu.IsVisible))]
    internal static class SharedListWindowPatch
    {
        private static void Postfix(ref bool __result)
        {
            if (SharedListWindow.IsOpen)
            {
                // Only ever forces true; when the window is closed the game's own result stands.
                __result = true;
            }
        }
    }
}
