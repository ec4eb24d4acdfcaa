/*
 * Hands several Raven methods over to MuninConsentRaven. Each prefix returns true, letting the
 * original run, unless MuninConsentRaven claims that raven. Returning false skips the original and
 * supplies the result instead. The CanHide postfix and the Update postfix only pass the current
 * state along for tracing.
 */
using DiscoverySync.UI;
using HarmonyLib;

namespace DiscoverySync.Patches
{
    [HarmonyPatch(typeof(Raven), "GetBestText")]
    internal static class MuninConsentRavenTextPatch
    {
        private static bool Prefix(Raven __instance, ref Raven.RavenText __result)
        {
            // When TryGetWelcomeText fills the result and returns true, the original text lookup
            // is skipped.
            return !MuninConsentRaven.TryGetWelcomeText(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(Raven), "Talk")]
    internal static class MuninConsentRavenTalkPatch
    {
        private static bool Prefix(
            Raven __instance,
            Raven.RavenText ___m_currentText,
            ref bool ___m_hasTalked)
        {
            if (!MuninConsentRaven.HandleWelcomeTalk(__instance, ___m_currentText))
            {
                return true;
            }

            // Because the original Talk is skipped, the raven's talked flag is set here through
            // Harmony's private-field access.
            ___m_hasTalked = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Raven), "CanHide")]
    internal static class MuninConsentRavenCanHidePatch
    {
        private static bool Prefix(Raven __instance, ref bool __result)
        {
            if (!MuninConsentRaven.ShouldKeepRavenAvailable(__instance))
            {
                return true;
            }

            // Forcing CanHide to false keeps the raven from hiding while it is claimed.
            __result = false;
            return false;
        }

        private static void Postfix(Raven __instance, bool __result)
        {
            // Postfixes still run after a skipping prefix, so the traced result is either the
            // forced value or the original's.
            MuninConsentRaven.TraceCanHide(__instance, __result);
        }
    }

    [HarmonyPatch(typeof(Raven), "FlyAway")]
    internal static class MuninConsentRavenFlyAwayPatch
    {
        private static bool Prefix(Raven __instance)
        {
            // A false result cancels the fly-away.
            return MuninConsentRaven.AllowFlyAway(__instance);
        }
    }

    [HarmonyPatch(typeof(Raven), "Update")]
    internal static class MuninConsentRavenUpdatePatch
    {
        private static void Postfix(
            Raven __instance,
            Raven.RavenText ___m_currentText,
            bool ___m_hasTalked,
            UnityEngine.Animator ___m_animator)
        {
            MuninConsentRaven.TraceRavenUpdate(
                __instance,
                ___m_currentText,
                ___m_hasTalked,
                ___m_animator);
        }
    }
}
