/*
 * Patches every method declared on Game named Logout or OnApplicationQuit with a prefix that
 * flushes ClientLogRelay. Prepare and TargetMethods both use FindTargets, so they see the same
 * set. When none exist, Prepare logs a warning and returns false, so Harmony skips the patch.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DiscoverySync.Network;
using HarmonyLib;

namespace DiscoverySync.Patches
{
    /// <summary>
    /// Flushes the client log relay when the player logs out or the application quits. The
    /// targets are discovered when patching actually runs.
    /// </summary>
    [HarmonyPatch]
    internal static class LogoutPatch
    {
        private static readonly string[] MethodNames = { "Logout", "OnApplicationQuit" };

        private static bool Prepare()
        {
            bool any = FindTargets().Any();
            if (!any) Plugin.Log.LogWarning("Could not find Valheim's logout methods; the last client log lines won't be sent on logoff.");
            return any;
        }

        private static IEnumerable<MethodBase> TargetMethods()
        {
            return FindTargets();
        }

        private static IEnumerable<MethodBase> FindTargets()
        {
            // Only methods declared directly on Game are considered, and every overload with
            // either name is included.
            return AccessTools.GetDeclaredMethods(typeof(Game))
                .Where(method => MethodNames.Contains(method.Name))
                .Cast<MethodBase>();
        }

        private static void Prefix()
        {
            ClientLogRelay.FlushOnLogout();
        }
    }
}
