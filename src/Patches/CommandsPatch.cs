/*
 * Adds three console commands after Terminal.InitTerminal runs. One submits the local player's
 * known item ids for sharing, one requests the shared list, and one queues the raven consent
 * prompt again for the current world. Each command first passes CheckReady, which requires the mod
 * to be enabled, a local player, a ZNet instance and a ready session. Failures are reported
 * through ShareKnownItemsFeedback. Registered keeps each command object created here, so
 * Unregister can remove exactly those entries and let Postfix register again.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using DiscoverySync.Discovery;
using DiscoverySync.Network;
using DiscoverySync.UI;
using UnityEngine;

namespace DiscoverySync.Patches
{
    /// <summary>
    /// Registers the three console commands right after Valheim builds its own command list.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    internal static class CommandsPatch
    {
        public const string ShareCommand = "ds_sharealliknow";
        public const string ListCommand = "ds_listknown";
        public const string ChangeMindCommand = "ds_changemind";
        /// <summary>
        /// Set after the first Postfix and cleared by Unregister, so later InitTerminal calls
        /// create no new commands.
        /// </summary>
        private static bool _registered;
        private static readonly List<KeyValuePair<string, Terminal.ConsoleCommand>> Registered =
            new List<KeyValuePair<string, Terminal.ConsoleCommand>>();

        private static void Postfix()
        {
            if (_registered) return;
            Track(ShareCommand, new Terminal.ConsoleCommand(ShareCommand, ModLocalization.Get("command_share_description"), RunShare));
            Track(ListCommand, new Terminal.ConsoleCommand(ListCommand, ModLocalization.Get("command_list_description"), RunList));
            Track(ChangeMindCommand, new Terminal.ConsoleCommand(ChangeMindCommand, ModLocalization.Get("command_changemind_description"), RunChangeMind));
            _registered = true;
        }

        /// <summary>
        /// Keys are remembered lower-case so the commands can be removed again.
        /// </summary>
        private static void Track(string name, Terminal.ConsoleCommand command)
        {
            Registered.Add(new KeyValuePair<string, Terminal.ConsoleCommand>(name.ToLower(), command));
        }

        internal static void Unregister()
        {
            foreach (KeyValuePair<string, Terminal.ConsoleCommand> registration in Registered)
            {
                // An entry is removed only if it is still the same object tracked here, so a
                // command registered elsewhere under the same name is left in place.
                if (Terminal.commands.TryGetValue(registration.Key, out Terminal.ConsoleCommand existing) && object.ReferenceEquals(existing, registration.Value))
                {
                    Terminal.commands.Remove(registration.Key);
                }
            }

            Registered.Clear();
            _registered = false;

            // The live console rebuilds its autocomplete from this dictionary only when asked.
            if (Console.instance != null) Console.instance.updateCommandList();
            if (Chat.instance != null) Chat.instance.updateCommandList();
        }

        private static bool CheckReady()
        {
            if (!ModConfig.Enabled.Value)
            {
                ShareKnownItemsFeedback.Show(ModLocalization.Get("config_disabled"));
                return false;
            }

            if (Player.m_localPlayer == null || ZNet.instance == null || !Plugin.Session.IsLocalPlayerReady)
            {
                ShareKnownItemsFeedback.Show(ModLocalization.Get("join_world_first"));
                return false;
            }

            return true;
        }

        private static void RunShare(Terminal.ConsoleEventArgs args)
        {
            if (!CheckReady()) return;

            List<string> localIds = KnownItemCollector.CollectKnownItemIds(Player.m_localPlayer);
            if (localIds.Count == 0)
            {
                ShareKnownItemsFeedback.Show(ModLocalization.Get("no_known_items"));
                return;
            }

            bool isServer = ZNet.instance.IsServer();
            // On the host, ids that are already shared are filtered out first; a client sends its
            // full list. For example, a host that knows 40 items, all of them already shared, gets
            // the all_items_shared message with 40.
            List<string> toSend = isServer ? Plugin.Network.GetNotYetSharedOnHost(localIds) : localIds;
            if (toSend.Count == 0)
            {
                ShareKnownItemsFeedback.Show(ModLocalization.Format("all_items_shared", localIds.Count));
                return;
            }

            if (!Plugin.Network.SubmitLocalKnownItems(toSend))
            {
                ShareKnownItemsFeedback.Show(ModLocalization.Get("network_unavailable"));
                return;
            }

            // Only clients see a sending message; after a successful submit on the host this
            // method shows nothing.
            if (!isServer)
            {
                ShareKnownItemsFeedback.Show(ModLocalization.Format("sending_items", toSend.Count));
            }
        }

        private static void RunList(Terminal.ConsoleEventArgs args)
        {
            if (!CheckReady()) return;

            // A false return is reported as the network being unavailable; on success this method
            // shows nothing.
            if (!Plugin.Network.RequestSharedList())
            {
                ShareKnownItemsFeedback.Show(ModLocalization.Get("network_unavailable"));
            }
        }

        /// <summary>
        /// Queues Munin's consent opening again for the current world so the player can revisit
        /// their choice without reloading the world.
        /// </summary>
        private static void RunChangeMind(Terminal.ConsoleEventArgs args)
        {
            if (!CheckReady()) return;

            // Passing CheckReady does not guarantee a world id here, so a failed lookup gets the
            // same join-world message.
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
