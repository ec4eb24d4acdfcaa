/*
 * Before Valheim sets up a language, the mod loads its own strings for that language and records
 * the change, running ahead of other prefixes.
 */
using HarmonyLib;
using DiscoverySync.UI;

namespace DiscoverySync.Patches
{
    [HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
    internal static class LanguagePatch
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(string __0)
        {
            ModLocalization.EnsureLanguage(__0);
            ModLocalization.NoteLanguageChange();
        }
    }
}
