/*
 * Declares the mod's settings in a BepInEx config file and exposes them as static entries. Bind
 * must run once at startup before any property is read, because every entry stays null until
 * BindEntries assigns it. It binds all entries with auto-save off, writes the file once, and then
 * starts a file watcher. Two derived properties choose between a server-wide value and this
 * client's own value, one for debug logging and one for the List Known hotkey.
 */
using BepInEx.Configuration;
using Jotunn.Utils;
using UnityEngine;

namespace DiscoverySync
{
    internal static class ModConfig
    {
        // Config entries live in four sections:
        //   "Overall"            -> synced global mod settings (admin-only)
        //   "Administration"     -> who may share, and per-client overrides of server settings (admin-only)
        //   "Server Settings"    -> server-side settings (admin-only)
        //   "Client"             -> client-only settings, controlled by each client's own config file
        private const string OverallSection = "1 - Overall";
        private const string AdministrationSection = "2 - Administration";
        private const string ServerSettingsSection = "3 - Server Settings";
        private const string ClientSection = "4 - Client";

        /// <summary>
        /// Created by Bind; its reload event is wired only to a log line here.
        /// </summary>
        private static ConfigFileWatcher _watcher;

        /// <summary>
        /// Assigned once by BindEntries; the private setters leave every other class only able to
        /// read the entry objects.
        /// </summary>
        internal static ConfigEntry<bool> Enabled { get; private set; }
        internal static ConfigEntry<bool> AllowShareKnownItems { get; private set; }
        internal static ConfigEntry<bool> ListKnownEnabled { get; private set; }
        internal static ConfigEntry<bool> ShareKnownItemsAdminOnly { get; private set; }
        internal static ConfigEntry<bool> SharedListAdminOnly { get; private set; }

        internal static ConfigEntry<bool> ServerSetsDebugLogging { get; private set; }
        internal static ConfigEntry<bool> ServerSetsSharedListHotkey { get; private set; }

        internal static ConfigEntry<bool> ServerDebugLogging { get; private set; }
        internal static ConfigEntry<KeyCode> ServerSharedListHotkey { get; private set; }

        internal static ConfigEntry<int> CatchUpSummaryThreshold { get; private set; }
        internal static ConfigEntry<bool> GroupRecipeUnlocks { get; private set; }
        /// <summary>
        /// Read through EffectiveSharedListHotkey, which ignores it while
        /// ServerSetsSharedListHotkey is on; its F8 default matches the server default, so turning
        /// that switch on changes nothing until the server key is edited.
        /// </summary>
        internal static ConfigEntry<KeyCode> SharedListHotkey { get; private set; }
        /// <summary>
        /// Read through EffectiveDebugLogging, which ignores it on a server, in batch mode, or
        /// while ServerSetsDebugLogging is on. Example: ServerSets off, this on, server value off
        /// gives debug logging on for this client.
        /// </summary>
        internal static ConfigEntry<bool> DebugLogging { get; private set; }

        // The debug logging to act on: the server's setting when ``Server Sets`` is on (and on the server itself),
        // otherwise this client's own.
        internal static bool EffectiveDebugLogging => (ZNet.instance != null && ZNet.instance.IsServer()) || Application.isBatchMode || ServerSetsDebugLogging.Value ? ServerDebugLogging.Value : DebugLogging.Value;

        // The List Known Hotkey to use: the server's when ``Server Sets`` is on,
        // otherwise this client's own.
        internal static KeyCode EffectiveSharedListHotkey => !ServerSetsSharedListHotkey.Value ? SharedListHotkey.Value : ServerSharedListHotkey.Value;

        /// <summary>
        /// Must run before any entry or Effective property is read, since those dereference the
        /// entries assigned here.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            // With SaveOnConfigSet on, BepInEx's Bind writes the file each time it adds a new
            // entry; turning it off lets the single Save below replace those writes, and the
            // caller's setting is put back afterwards even when a bind throws.
            bool previousAutoSave = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;

            try
            {
                BindEntries(config);
            }
            finally
            {
                // Write the .cfg even if a bind failed.
                config.Save();
                config.SaveOnConfigSet = previousAutoSave;
            }

            // Reached only if every bind succeeded, because an exception from BindEntries leaves
            // the method right after the finally block.
            _watcher = new ConfigFileWatcher(config, 1000);
            _watcher.OnConfigFileReloaded += OnConfigurationReloaded;
        }

        private static void BindEntries(ConfigFile config)
        {
            // Each Synced or Local call takes the current order and then decrements it, so the
            // thirteen entries get 100 down to 88; ConfigurationManager lists higher Order first,
            // so entries show in bind order.
            int order = 100;

            // Overall and Administration entries go through Synced, so Jotunn treats them as
            // admin-only values owned by the server.
            Enabled = config.Bind(OverallSection, "Mod Enabled", true,
                Synced("Turns the whole mod on or off. When on, item discoveries are shared between everyone in the current world. Synced from the server.", order--));
            AllowShareKnownItems = config.Bind(OverallSection, "Share Known Items Command Enabled", true,
                Synced("Allows the 'ds_sharealliknow' command, which adds everything a character already knows to this world's shared discoveries. Synced from the server.", order--));
            ListKnownEnabled = config.Bind(OverallSection, "List Known Command Enabled", true,
                Synced("Allows the 'ds_listknown' command and the List Known Hotkey, which open the List Known window showing everything this world shares. When off, nobody can open it, admins included. Synced from the server.", order--));
            ShareKnownItemsAdminOnly = config.Bind(AdministrationSection, "Restrict Share Known Items Command to Admins", true,
                Synced("Only players in the server's adminlist.txt (and the host of a local game) can run the 'ds_sharealliknow' command. Synced from the server.", order--));
            SharedListAdminOnly = config.Bind(AdministrationSection, "Restrict List Known Command to Admins", true,
                Synced("Only players in the server's adminlist.txt (and the host of a local game) can run the 'ds_listknown' command or use the List Known Hotkey. Synced from the server.", order--));

            // These two switches decide whether the Effective properties read the Server Settings
            // entries or the Client ones.
            ServerSetsDebugLogging = config.Bind(AdministrationSection, "Server Sets Debug Logging", false,
                Synced("When on, every client uses the server's Enable Server Debug Logging value instead of its own Debug Logging setting. While both are on, clients also send this mod's log lines to the server. Synced from the server.", order--));
            ServerSetsSharedListHotkey = config.Bind(AdministrationSection, "Server Sets List Known Hotkey", false,
                Synced("When on, every client uses the server's Server List Known Hotkey instead of its own List Known Hotkey setting. Synced from the server.", order--));

            ServerDebugLogging = config.Bind(ServerSettingsSection, "Enable Server Debug Logging", false,
                Synced("Writes detailed Discovery Sync logs to BepInEx\\LogOutput.log on the server. While Server Sets Debug Logging is on, it also turns debug logging on or off for every client. Synced from the server.", order--));
            ServerSharedListHotkey = config.Bind(ServerSettingsSection, "Server List Known Hotkey", KeyCode.F8,
                Synced("Hotkey that opens or closes the List Known window on every client, only while Server Sets List Known Hotkey is on; ignored otherwise. Set to None to disable it for everyone. Synced from the server.", order--));

            // Client entries go through Local and carry no admin flag, so each player's own file
            // sets them.
            CatchUpSummaryThreshold = config.Bind(ClientSection, "Catch Up Summary Threshold", 20,
                Local("When more than this many shared discoveries arrive at once (for example when you join a world), skip the individual unlock pop-ups and show one summary instead. Set to 0 to always show every pop-up. Client-only.", order--));
            GroupRecipeUnlocks = config.Bind(ClientSection, "Group Recipe Unlocks", true,
                Local("Show one pop-up per crafting station or build tool (for example 'Forge: 23 new recipes') instead of one per recipe or piece. Recipes and pieces learned from a catch-up are announced when you next use that station or equip that tool. Client-only.", order--));
            SharedListHotkey = config.Bind(ClientSection, "List Known Hotkey", KeyCode.F8,
                Local("Hotkey to open or close the List Known window. Set to None to disable. The server's List Known settings still decide who can open it. Ignored while the server's Server Sets List Known Hotkey is on. Client-only.", order--));
            DebugLogging = config.Bind(ClientSection, "Debug Logging", false,
                Local("Writes detailed Discovery Sync logs to BepInEx\\LogOutput.log on this client only. The server uses Enable Server Debug Logging instead. Ignored while the server's Server Sets Debug Logging is on. Client-only.", order--));
        }

        /// <summary>
        /// IsAdminOnly is the flag Jotunn uses to sync a value from the server and let only admins
        /// change it; Order sets the entry's place in ConfigurationManager's list.
        /// </summary>
        private static ConfigDescription Synced(string description, int order) => new(description, null, new ConfigurationManagerAttributes { IsAdminOnly = true, Order = order });

        /// <summary>
        /// Same Order handling as Synced but without the admin flag, so the value stays per-client.
        /// </summary>
        private static ConfigDescription Local(string description, int order) => new(description, null, new ConfigurationManagerAttributes { Order = order });

        /// <summary>
        /// Only logs; this handler touches no entry.
        /// </summary>
        private static void OnConfigurationReloaded() => Plugin.Log.LogInfo("Discovery Sync settings reloaded from the config file.");
    }
}
