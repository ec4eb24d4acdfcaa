/*
 * Entry point that wires the mod's services together and drives them from Unity's lifecycle. Awake
 * binds the settings, starts the file watcher, builds the store, services, network and UI
 * components, patches the game and listens for the Enabled switch. Update ticks the watcher, the
 * hand-off settings and the discovery service each frame, and OnDestroy undoes all of it. The
 * static properties hold the single instances that other code reaches through Plugin.
 * ResetSessionState is the one routine that clears every piece of session state together.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using DiscoverySync.Discovery;
using DiscoverySync.Network;
using DiscoverySync.Patches;
using DiscoverySync.Persistence;
using DiscoverySync.UI;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace DiscoverySync
{
    [BepInPlugin("Truncated.DiscoverySync", "DiscoverySync", "1.1.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    internal sealed class Plugin : BaseUnityPlugin
    {
        private readonly Harmony _harmony = new Harmony("Truncated.DiscoverySync");
        private ConfigWatcher _configWatcher;
        internal static Plugin Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }
        internal static DiscoveryService Discovery { get; private set; }
        internal static DiscoveryApplier DiscoveryApplier { get; private set; }
        internal static DiscoveryNetwork Network { get; private set; }
        internal static DiscoverySessionState Session { get; private set; }

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Bind runs before the watcher exists, so the single save it makes is not picked up as
            // an outside edit that would trigger a reload.
            ModConfig.Bind(Config);
            _configWatcher = new ConfigWatcher(Config);

            ModLocalization.Initialize();
            ModSourceLookup.Enable();

            // The store feeds DiscoveryService, and the network needs both that service and the
            // applier, so these are built in this order.
            WorldDiscoveryStoreAdapter store = new WorldDiscoveryStoreAdapter();
            Session = new DiscoverySessionState();
            Discovery = new DiscoveryService(store);
            DiscoveryApplier = new DiscoveryApplier();
            Network = new DiscoveryNetwork(Discovery, DiscoveryApplier);

            gameObject.AddComponent<SharedListWindow>();
            gameObject.AddComponent<DiscoveryConsentPrompt>();
            gameObject.AddComponent<MuninConsentRaven>();
            gameObject.AddComponent<ClientLogRelay>();
            _harmony.PatchAll(typeof(Plugin).Assembly);
            Network.TryRegister();
            ModConfig.Enabled.SettingChanged += OnEnabledSettingChanged;
            Log.LogInfo("DiscoverySync 1.1.0 loaded.");
        }


        // The Enabled switch.

        private static void OnEnabledSettingChanged(object sender, EventArgs e)
        {
            OnEnabledChanged();
        }

        /// <summary>
        /// A failure while stopping or resuming is logged together with the state being entered
        /// instead of being thrown back into the settings event.
        /// </summary>
        private static void OnEnabledChanged()
        {
            try
            {
                if (!ModConfig.Enabled.Value)
                {
                    Log.LogInfo("Discovery Sync turned off: stopping. Discoveries already learned stay learned.");
                    StopActivity();
                }
                else
                {
                    Log.LogInfo("Discovery Sync turned on: resuming.");
                    ResumeActivity();
                }
            }
            catch (Exception exception)
            {
                string state = ModConfig.Enabled.Value ? "on" : "off";
                Log.LogError("Discovery Sync could not finish turning " + state + ": " + exception);
            }
        }

        // Off: close the window and prompts and drop anything still in flight. A server saves the world's
        // discoveries before clearing them from memory.
        private static void StopActivity()
        {
            SharedListWindow.Close();
            DiscoveryConsentPrompt.Close();
            MuninConsentRaven.Reset();
            DiscoveryApplier.ClearPending();
            UnlockAnnouncer.Reset();
            Network.ClearTransfers();

            // On a client the in-memory discoveries are left in place; only windows, pending work
            // and transfers are dropped.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                Discovery.SaveCurrentWorld();
                Discovery.Clear();
            }
        }

        // On: catch up, like joining the world: ask for the snapshot, or mark the player ready.
        private static void ResumeActivity()
        {
            // Runs before the player check, so a host or headless server with no local player
            // still sends its status to connected players.
            Network.SendStatusToConnectedPlayers();

            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null)
                return;
            Network.TryRegister();
            // A player already marked ready only needs the snapshot again. Otherwise the player is
            // marked ready now, unless still in the intro, in which case nothing more happens
            // here.
            if (Session.IsLocalPlayerReady)
            {
                Network.RequestSnapshot();
                return;
            }

            if (!player.InIntro())
                PlayerSpawnedPatch.MarkPlayerReady(player);
        }


        // Config Watcher

        private void Update()
        {
            // The watcher ticks first, so values from a reloaded file are what the hand-off update
            // and the discovery service see in the same frame.
            _configWatcher?.Tick();
            ModConfig.UpdateServerControlledSettings();
            Discovery.Update();
        }

        private void OnDestroy()
        {
            // Patches are removed first, so no patched game code calls into services that are
            // reset below.
            _harmony.UnpatchSelf();
            ModConfig.Enabled.SettingChanged -= OnEnabledSettingChanged;
            _configWatcher?.Dispose();
            _configWatcher = null;
            ModConfig.ReleaseServerControlledSettings();
            CommandsPatch.Unregister();
            ResetSessionState(save: true);
            Log.LogInfo("DiscoverySync unloaded.");
        }


        // Reset

        internal static void ResetSessionState(bool save)
        {
            // Saving must come before Discovery.Clear below, which empties what would be saved.
            // Passing false drops the session without writing.
            if (save)
                Discovery.SaveCurrentWorld();

            Session.Reset();
            SharedListWindow.Close();
            DiscoveryConsentPrompt.Close();
            MuninConsentRaven.Reset();
            Discovery.Clear();
            DiscoveryApplier.ClearPending();
            UnlockAnnouncer.Reset();

            Network.ResetSession();
            ClientLogRelay.ResetServerState();
        }

        internal static void DebugLog(string message)
        {
            // Debug lines are written at Info level, and only while the effective debug logging
            // setting is on.
            if (ModConfig.EffectiveDebugLogging)
                Log.LogInfo(message);
        }
    }
}
