/*
 * Declares and binds every setting of the mod in four sections, and runs the hand-off that lets a
 * server take over two client settings. Bind must run once before anything reads the entries,
 * because every property stays null until BindEntries assigns it. Entries built with Synced carry
 * IsAdminOnly, and those built with Local do not. Both kinds carry a descending Order, so the
 * ConfigurationManager lists them in the order they are declared. The client copies of Debug
 * Logging and List Known Hotkey are wrapped in ServerControlledEntry objects:
 * UpdateServerControlledSettings refreshes them every frame from Plugin.Update, and
 * ReleaseServerControlledSettings lets go of them on unload. The rest of the mod reads the
 * Effective properties instead of the raw entries.
 */
using System;
using BepInEx.Configuration;
using DiscoverySync.Core.Settings;
using UnityEngine;

namespace DiscoverySync
{
    internal static class ModConfig
    {
        /// <summary>
        /// The leading digits keep the four sections in this order, since section names are sorted
        /// alphabetically where they are listed.
        /// </summary>
        private const string OverallSection = "1 - Overall";
        private const string AdministrationSection = "2 - Administration";
        private const string ServerSettingsSection = "3 - Server Settings";
        private const string ClientSection = "4 - Client";

        // Overall
        internal static ConfigEntry<bool> Enabled { get; private set; }

        // Commands
        internal static ConfigEntry<bool> AllowShareKnownItems { get; private set; }
        internal static ConfigEntry<bool> ListKnownEnabled { get; private set; }

        // Administration
        internal static ConfigEntry<bool> ShareKnownItemsAdminOnly { get; private set; }
        internal static ConfigEntry<bool> SharedListAdminOnly { get; private set; }

        // Hand-off switches
        internal static ConfigEntry<bool> ServerSetsDebugLogging { get; private set; }
        internal static ConfigEntry<bool> ServerSetsSharedListHotkey { get; private set; }

        // Server Settings
        internal static ConfigEntry<bool> ServerDebugLogging { get; private set; }
        internal static ConfigEntry<KeyCode> ServerSharedListHotkey { get; private set; }

        // Client Settings
        internal static ConfigEntry<int> CatchUpSummaryThreshold { get; private set; }
        internal static ConfigEntry<bool> GroupRecipeUnlocks { get; private set; }
        internal static ConfigEntry<KeyCode> SharedListHotkey { get; private set; }
        internal static ConfigEntry<bool> DebugLogging { get; private set; }


        // Hand-off: while the server sets a paired setting, the client copy shows the server's value, locked,
        // and the user's own choice is kept aside until the server stops setting it.
        private static ServerControlledEntry<bool> _debugLoggingControl;
        private static ServerControlledEntry<KeyCode> _sharedListHotkeyControl;

        /// <summary>
        /// Only a connected client (ZNet present and not the server) can be controlled, so on the
        /// host, on a headless server and in the main menu both copies are handed back to the user.
        /// For example, a client whose server has Server Sets Debug Logging on and Enable Server
        /// Debug Logging off calls Update(true, false), so its Debug Logging shows false and is
        /// locked.
        /// </summary>
        internal static void UpdateServerControlledSettings()
        {
            bool remote = ZNet.instance != null && !ZNet.instance.IsServer();

            _debugLoggingControl.Update(remote && ServerSetsDebugLogging.Value, ServerDebugLogging.Value);
            _sharedListHotkeyControl.Update(remote && ServerSetsSharedListHotkey.Value, ServerSharedListHotkey.Value);
        }

        /// <summary>
        /// Called once from Plugin.OnDestroy, after the file watcher is disposed and before the
        /// session is reset, so each control's Release runs on unload.
        /// </summary>
        internal static void ReleaseServerControlledSettings()
        {
            _debugLoggingControl.Release();
            _sharedListHotkeyControl.Release();
        }


        // Effective values

        // What debug logging is really on: the host or a headless server always uses its own server setting;
        // otherwise Server Sets Debug Logging decides between the server's value and the client's own.
        internal static bool EffectiveDebugLogging =>
            ZNet.instance != null && ZNet.instance.IsServer() || Application.isBatchMode
                ? ServerDebugLogging.Value
                : (ServerSetsDebugLogging.Value ? ServerDebugLogging : DebugLogging).Value;

        // Uses the server's hotkey while Server Sets List Known Hotkey is on, else the client's own.
        internal static KeyCode EffectiveSharedListHotkey =>
            ServerSetsSharedListHotkey.Value ? ServerSharedListHotkey.Value : SharedListHotkey.Value;


        // Register

        internal static void Bind(ConfigFile config)
        {
            // With SaveOnConfigSet off, the many Bind calls below write the file once, in the
            // finally, instead of once per new entry. The caller's setting is restored even if
            // binding throws.
            bool saveOnConfigSet = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            try { BindEntries(config); }
            finally { config.Save(); config.SaveOnConfigSet = saveOnConfigSet; }
        }

        private static void BindEntries(ConfigFile config)
        {
            // order-- passes the current value and then lowers it, so Mod Enabled gets 100, the
            // next entry 99, and the last kept copy 86. Each Synced, Local or Create call below
            // takes exactly one number.
            int order = 100; // Order Numbers run highest to lowest, top to bottom, in the ConfigurationManager.

            // 1 - Overall
            Enabled = config.Bind(OverallSection, "Mod Enabled", true, Synced(
                "Turns the whole mod on or off, at once and without a restart. When on, item discoveries are shared " +
                "between everyone in the current world. When off, everything stops: nothing is recorded, sent or " +
                "applied, and open windows and Munin go away. Discoveries already learned stay learned, and " +
                "every player still needs the mod installed. Synced from the server.", order--));

            AllowShareKnownItems = config.Bind(OverallSection, "Share Known Items Command Enabled", true, Synced(
                "Allows the 'ds_sharealliknow' command, which adds everything a character already knows to this " +
                "world's shared discoveries. Synced from the server.", order--));
            ListKnownEnabled = config.Bind(OverallSection, "List Known Command Enabled", true, Synced(
                "Allows the 'ds_listknown' command and the List Known Hotkey, which open the List Known window " +
                "showing everything this world shares. When off, nobody can open it, admins included. Synced from " +
                "the server.", order--));

            // 2 - Administration
            ShareKnownItemsAdminOnly = config.Bind(AdministrationSection, "Restrict Share Known Items Command to Admins", true, Synced(
                "Only players in the server's adminlist.txt (and the host of a local game) can run the " +
                "'ds_sharealliknow' command. Synced from the server.", order--));
            SharedListAdminOnly = config.Bind(AdministrationSection, "Restrict List Known Command to Admins", true, Synced(
                "Only players in the server's adminlist.txt (and the host of a local game) can run the " +
                "'ds_listknown' command or use the List Known Hotkey. Synced from the server.", order--));
            // These two switches are read both by UpdateServerControlledSettings and by the
            // Effective properties. Their paired values live in Server Settings, and the client
            // copies live in Client.
            ServerSetsDebugLogging = config.Bind(AdministrationSection, "Server Sets Debug Logging", false, Synced(
                "When on, every client uses the server's Enable Server Debug Logging value instead of its own " +
                "Debug Logging setting. While both are on, clients also send this mod's log lines to the server. " +
                "Synced from the server.", order--));
            ServerSetsSharedListHotkey = config.Bind(AdministrationSection, "Server Sets List Known Hotkey", false, Synced(
                "When on, every client uses the server's Server List Known Hotkey instead of its own List Known " +
                "Hotkey setting. Synced from the server.", order--));

            // 3 - Server Settings
            ServerDebugLogging = config.Bind(ServerSettingsSection, "Enable Server Debug Logging", false, Synced(
                "Writes detailed Discovery Sync logs to BepInEx\\LogOutput.log on the server. While Server Sets Debug " +
                "Logging is on, it also turns debug logging on or off for every client. Synced from the " +
                "server.", order--));

            ServerSharedListHotkey = config.Bind(ServerSettingsSection, "Server List Known Hotkey", KeyCode.F8, Synced(
                "Hotkey that opens or closes the List Known window on every client, only while Server Sets List Known " +
                "Hotkey is on; ignored otherwise. Set to None to disable it for everyone. Synced from the server.", order--));

            // 4 - Client
            CatchUpSummaryThreshold = config.Bind(ClientSection, "Catch Up Summary Threshold", 20, Local(
                "When more than this many shared discoveries arrive at once (for example when you join a world), skip " +
                "the individual unlock pop-ups and show one summary instead. Set to 0 to always show every pop-up. " +
                "Client-only.", order--));
            GroupRecipeUnlocks = config.Bind(ClientSection, "Group Recipe Unlocks", true, Local(
                "Show one pop-up per crafting station or build tool (for example 'Forge: 23 new recipes') instead of " +
                "one per recipe or piece. Recipes and pieces learned from a catch-up are announced when you next use " +
                "that station or equip that tool. Client-only.", order--));

            // The description is held in a variable because ServerControlledEntry.Create receives
            // it too and changes the attributes inside it. That is how the locked display name and
            // text reach this very entry.
            ConfigDescription sharedListHotkeyDescription = Local(
                "Hotkey to open or close the List Known window. Set to None to disable. The server's List Known " +
                "settings still decide who can open it. While the server's Server Sets List Known Hotkey is on, " +
                "this shows the server's key and is locked; your own key comes back afterwards. Client-only.", order--);
            SharedListHotkey = config.Bind(ClientSection, "List Known Hotkey", KeyCode.F8, sharedListHotkeyDescription);

            // Same pattern as the hotkey: this description object is shared with the hand-off
            // control created below.
            ConfigDescription debugLoggingDescription = Local(
                "Writes detailed Discovery Sync logs to BepInEx\\LogOutput.log on this client only. The server uses " +
                "Enable Server Debug Logging instead. While the server's Server Sets Debug Logging is on, this shows the " +
                "server's value and is locked; your own choice comes back afterwards. Client-only.", order--);
            DebugLogging = config.Bind(ClientSection, "Debug Logging", false, debugLoggingDescription);

            // Each Create binds one hidden string entry beside the client setting to hold the kept
            // choice. The parser given here, Enum.TryParse for the key and bool.TryParse for the
            // flag, turns that string back into the setting's type.
            _sharedListHotkeyControl = ServerControlledEntry<KeyCode>.Create(
                config, SharedListHotkey, sharedListHotkeyDescription, "Own List Known Hotkey While Server Sets It",
                Enum.TryParse,
                "Set by the server: its Server Sets List Known Hotkey is on, so this shows the server's Server List " +
                "Known Hotkey. Your own key comes back when you leave the server or it stops setting this.", order--);
            _debugLoggingControl = ServerControlledEntry<bool>.Create(
                config, DebugLogging, debugLoggingDescription, "Own Debug Logging While Server Sets It", bool.TryParse,
                "Set by the server: its Server Sets Debug Logging is on, so this shows the server's Enable Server " +
                "Debug Logging value. Your own choice comes back when you leave the server or it stops setting this.", order--);
        }

        /// <summary>
        /// Every description passed here ends in Synced from the server, and each is flagged
        /// IsAdminOnly. The attributes object becomes the description's first tag.
        /// </summary>
        private static ConfigDescription Synced(string description, int order) =>
            new ConfigDescription(description, null, new ConfigurationManagerAttributes { IsAdminOnly = true, Order = order });

        /// <summary>
        /// Leaves IsAdminOnly unset. ServerControlledEntry.Create casts Tags[0] of these
        /// descriptions, so the attributes must stay the first and only tag.
        /// </summary>
        private static ConfigDescription Local(string description, int order) =>
            new ConfigDescription(description, null, new ConfigurationManagerAttributes { Order = order });
    }
}
