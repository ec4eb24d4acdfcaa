/*
 * Sends the client's remaining log lines before the game's logout or application-quit methods run.
 * Targets are found by name among the methods declared on Game. If none exist, Prepare logs a
 * warning and returns false, so Harmony skips the patch.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DiscoverySync.Network;
using HarmonyLib;

namespace DiscoverySync.Patches
{
    [HarmonyPatch]
    internal static class LogoutPatch
    {
        private static readonly string[] MethodNames = { "Logout", "OnApplicationQuit" };

        private static bool Prepare()
        {
            bool found = FindTargets().Any();
            if (!found)
            {
                Plugin.Log.LogWarning(
                    "Could not find Valheim's logout methods; the last client log lines won't be sent on logoff.");
            }

            return found;
        }

        private static IEnumerable<MethodBase> TargetMethods()
        {
            return FindTargets();
        }

        private static IEnumerable<MethodBase> FindTargets()
        {
            // Only methods declared directly on Game count, and every overload with a matching
            // name is patched.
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
