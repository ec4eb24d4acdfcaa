/*
 * Hooks Valheim's Raven so MuninConsentRaven can run the consent prompt through an ordinary raven.
 * Each prefix hands the instance to MuninConsentRaven and skips the game's method only when that
 * class claims the raven; otherwise the vanilla code runs. The Update and CanHide postfixes pass
 * state along for tracing and change nothing.
 */
using HarmonyLib;
using DiscoverySync.UI;
using UnityEngine;

namespace DiscoverySync.Patches
{
    [HarmonyPatch(typeof(Raven), "GetBestText")]
    internal static class MuninConsentRavenTextPatch
    {
        private static bool Prefix(Raven __instance, ref Raven.RavenText __result)
        {
            // When the welcome text is supplied, __result already holds it and GetBestText is
            // skipped; otherwise the game picks its own text.
            return !MuninConsentRaven.TryGetWelcomeText(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(Raven), "Talk")]
    internal static class MuninConsentRavenTalkPatch
    {
        private static bool Prefix(Raven __instance, Raven.RavenText ___m_currentText, ref bool ___m_hasTalked)
        {
            if (!MuninConsentRaven.HandleWelcomeTalk(__instance, ___m_currentText)) return true;
            // The private m_hasTalked field is set here because the game's Talk does not run for
            // the consent text.
            ___m_hasTalked = true;
            return false;
        }
    }

    /// <summary>
    /// Valheim hides a Raven once the player walks away. While the consent Raven must stay
    /// available, hiding is refused; other Ravens keep the vanilla rule.
    /// </summary>
    [HarmonyPatch(typeof(Raven), "CanHide")]
    internal static class MuninConsentRavenCanHidePatch
    {
        private static bool Prefix(Raven __instance, ref bool __result)
        {
            if (!MuninConsentRaven.ShouldKeepRavenAvailable(__instance)) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// Receives the final result, whether it was forced to false above or computed by the game.
        /// </summary>
        private static void Postfix(Raven __instance, bool __result)
        {
            MuninConsentRaven.TraceCanHide(__instance, __result);
        }
    }

    /// <summary>
    /// Lets the consent flow decide whether a Raven may fly away.
    /// </summary>
    [HarmonyPatch(typeof(Raven), "FlyAway")]
    internal static class MuninConsentRavenFlyAwayPatch
    {
        private static bool Prefix(Raven __instance)
        {
            // The returned flag is used directly, so false skips FlyAway and the raven stays.
            return MuninConsentRaven.AllowFlyAway(__instance);
        }
    }

    /// <summary>
    /// Traces the Raven's state after each update for the consent flow.
    /// </summary>
    [HarmonyPatch(typeof(Raven), "Update")]
    internal static class MuninConsentRavenUpdatePatch
    {
        private static void Postfix(Raven __instance, Raven.RavenText ___m_currentText, bool ___m_hasTalked, Animator ___m_animator)
        {
            MuninConsentRaven.TraceRavenUpdate(__instance, ___m_currentText, ___m_hasTalked, ___m_animator);
        }
    }
}
