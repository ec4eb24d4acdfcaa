/*
 * Postfix on Menu.IsVisible that forces true while SharedListWindow.IsOpen and otherwise leaves
 * the game's own answer.
 */
using DiscoverySync.UI;
using HarmonyLib;

namespace DiscoverySync.Patches
{
    /// <summary>
    /// Reports the menu as visible while the shared list is open, so the game treats the window
    /// like one of its own menus.
    /// </summary>
    [HarmonyPatch(typeof(Menu), nameof(Menu.IsVisible))]
    internal static class SharedListWindowPatch
    {
        private static void Postfix(ref bool __result)
        {
            if (SharedListWindow.IsOpen) __result = true;
        }
    }
}
