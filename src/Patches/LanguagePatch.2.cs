/*
 * Before Valheim sets up a language, makes the mod's localization switch to that same language,
 * ahead of other prefixes.
 */
using DiscoverySync.UI;
using HarmonyLib;

namespace DiscoverySync.Patches
{
    [HarmonyPatch(typeof(Localization), "SetupLanguage")]
    internal static class LanguagePatch
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(string __0)
        {
            ModLocalization.EnsureLanguage(__0);
        }
    }
}
