/*
 * Adds three console commands once the game's terminal is initialized: share every known item,
 * list what has been shared, and reopen the consent choice. The registration flag ensures a later
 * InitTerminal call adds nothing. Each handler first calls CheckReady, which checks that the mod
 * is enabled and the local player and session are ready. The handler then calls the network or
 * raven component and reports the outcome through ShareKnownItemsFeedback using localized text.
 */
using DiscoverySync.Discovery;
using DiscoverySync.Network;
using DiscoverySync.UI;
using HarmonyLib;
using UnityEngine;

namespace DiscoverySync.Patches
{
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class CommandsPatch
    {
        public const string ShareCommand = "ds_sharealliknow";
        public const string ListCommand = "ds_listknown";
        public const string ChangeMindCommand = "ds_changemind";
        private static bool _registered;

        private static void Postfix()
        {
            if (_registered)
            {
                return;
            }

            // Constructing a ConsoleCommand adds it to the terminal's command table, so the
            // instance itself is not kept. Because isCheat is false, the command works without
            // cheat commands enabled.
            new Terminal.ConsoleCommand(
                ShareCommand,
                ModLocalization.Get("command_share_description"),
                RunShare,
                isCheat: false);

            new Terminal.ConsoleCommand(
                ListCommand,
                ModLocalization.Get("command_list_description"),
                RunList,
                isCheat: false);

            new Terminal.ConsoleCommand(
                ChangeMindCommand,
                ModLocalization.Get("command_changemind_description"),
                RunChangeMind,
                isCheat: false);

            _registered = true;
        }

        // Returns true when the client is ready to interact with the session.
        // Otherwise shows the reason and returns false.
        private static bool CheckReady()
        {
            if (!ModConfig.Enabled.Value)
            {
                ShareKnownItemsFeedback.Show(ModLocalization.Get("config_disabled"));
                return false;
            }

            // A missing player, a missing network object and an unready session all produce the
            // same join-world message.
            if (Player.m_localPlayer == null || ZNet.instance == null || !Plugin.Session.IsLocalPlayerReady)
            {
                ShareKnownItemsFeedback.Show(ModLocalization.Get("join_world_first"));
                return false;
            }

            return true;
        }

        private static void RunShare(Terminal.ConsoleEventArgs args)
        {
            if (!CheckReady())
            {
                return;
            }

            var knownItemIds = KnownItemCollector.CollectKnownItemIds(Player.m_localPlayer);

            if (knownItemIds.Count == 0)
            {
                ShareKnownItemsFeedback.Show(ModLocalization.Get("no_known_items"));
                return;
            }

            var notYetShared = Plugin.Network.GetNotYetShared(knownItemIds);
            // Example: 50 known items with 12 not yet shared gives 38 already shared.
            int alreadyShared = knownItemIds.Count - notYetShared.Count;

            if (notYetShared.Count == 0)
            {
                // When nothing is new, only the total known count is reported and nothing is sent.
                ShareKnownItemsFeedback.Show(
                    ModLocalization.Format("all_items_shared", knownItemIds.Count));

                return;
            }

            // A false return means the items could not be handed to the network layer, so the
            // player gets the network-unavailable message.
            if (!Plugin.Network.SubmitLocalKnownItems(notYetShared))
            {
                ShareKnownItemsFeedback.Show(ModLocalization.Get("network_unavailable"));
                return;
            }

            // The "sending" message is shown only on a client; a server or host shows nothing
            // here.
            if (!ZNet.instance.IsServer())
            {
                ShareKnownItemsFeedback.Show(
                    ModLocalization.Format("sending_items", notYetShared.Count, alreadyShared));
            }
        }

        private static void RunList(Terminal.ConsoleEventArgs args)
        {
            if (!CheckReady())
            {
                return;
            }

            // Only a failed request is reported here.
            if (!Plugin.Network.RequestSharedList())
            {
                ShareKnownItemsFeedback.Show(ModLocalization.Get("network_unavailable"));
            }
        }

        private static void RunChangeMind(Terminal.ConsoleEventArgs args)
        {
            if (!CheckReady())
            {
                return;
            }

            // The world id keys the consent choice. If it is missing, the same join-world message
            // is shown.
            if (!WorldContext.TryGetCurrentWorldId(out string worldId))
            {
                ShareKnownItemsFeedback.Show(ModLocalization.Get("join_world_first"));
                return;
            }

            MuninConsentRaven.QueueChangeMind(worldId);
            ShareKnownItemsFeedback.Show(ModLocalization.Get("changemind_summoned"));
        }
    }
}
