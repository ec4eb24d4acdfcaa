// Part of the program that plays the game around the plug-in: one process is one game, started as
// a dedicated server, a host (server with a local character) or a client, with a data folder of its
// own. Session loads the plug-in as BepInEx does, and brings the world up and down as the game does.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace GameStubs
{
    public enum GameMode { Server, Host, Client }

    public sealed class Options
    {
        public GameMode Mode = GameMode.Client;
        public string WorldName = "Midgard";
        public int Port = 2456;
        public string Character = "Hero";
        public string PlatformId = "76561190000000001";
        public string DataFolder = Path.Combine(Directory.GetCurrentDirectory(), "gamedata");
        public string PluginPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins", "DiscoverySync", "DiscoverySync.dll");
    }

    /// <summary>The world's save: its UID, kept in the data folder's worlds/NAME.world.</summary>
    public sealed class World
    {
        private readonly string _path;

        public World(string folder, string name)
        {
            _path = Path.Combine(folder, "worlds", name + ".world");
            Uid = File.Exists(_path) ? long.Parse(File.ReadAllText(_path).Trim()) : Session.NewUid();
        }

        public long Uid { get; }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, Uid.ToString());
        }
    }

    public static class Session
    {
        private static readonly Random Random = new Random();
        private static GameObject _worldRoot;

        public static Options Options { get; private set; } = new Options();
        public static World World { get; private set; }
        public static BaseUnityPlugin Plugin { get; private set; }
        public static bool InWorld => _worldRoot != null;

        public static long NewUid()
        {
            lock (Random) return 1 + (long)(Random.NextDouble() * 1_000_000_000_000L);
        }

        /// <summary>The game's start: GUI, HUD, texts, then the plug-in loaded from its folder.</summary>
        public static void Start(Options options)
        {
            Options = options;
            Paths.ConfigPath = Path.Combine(options.DataFolder, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            Application.isBatchMode = options.Mode == GameMode.Server;
            UserInfo.LocalPlatformId = options.PlatformId;

            var hud = new GameObject("_GameMain");
            hud.AddComponent<MessageHud>();
            hud.AddComponent<Chat>();
            hud.AddComponent<global::Console>();
            var gui = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
            new GameObject("Menu", typeof(RectTransform), typeof(Menu)).transform.SetParent(gui.transform, false);
            if (!Application.isBatchMode)
            {
                var front = new GameObject("CustomGUIFront", typeof(RectTransform));
                front.transform.SetParent(gui.transform, false);
                var rect = (RectTransform)front.transform;
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.sizeDelta = Vector2.zero;
                GUIManager.CustomGUIFront = front;
            }

            Localization.instance.SetupLanguage(PlayerPrefs.GetString("language", "English"));
            LoadPlugin(options.PluginPath);
            Terminal.InitTerminal();
        }

        private static void LoadPlugin(string path)
        {
            Assembly assembly = Assembly.LoadFrom(Path.GetFullPath(path));
            Type pluginType = assembly.GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract);
            var manager = new GameObject("BepInEx_Manager");
            Plugin = (BaseUnityPlugin)manager.AddComponent(pluginType);
        }

        /// <summary>Entering the world: the item database, the tutorial's raven, the game and the network.</summary>
        public static void StartWorld()
        {
            World = new World(Options.DataFolder, Options.WorldName);
            _worldRoot = new GameObject("_GameWorld");
            GameContent.Build().transform.SetParent(_worldRoot.transform);
            var raven = new GameObject("Raven");
            Engine.MakePrefab(raven);
            raven.AddComponent<Animator>();
            raven.AddComponent<Raven>();
            _worldRoot.AddComponent<Tutorial>().m_ravenPrefab = raven;
            _worldRoot.AddComponent<InventoryGui>();
            Game game = _worldRoot.AddComponent<Game>();
            if (Options.Mode != GameMode.Server) game.m_profile = new PlayerProfile(Options.Character, Options.DataFolder);
            _worldRoot.AddComponent<ZNet>();
            if (Options.Mode == GameMode.Host) SpawnLocalPlayer();
        }

        public static void SpawnLocalPlayer()
        {
            if (Options.Mode == GameMode.Client) ZNet.instance.SendSpawned();
            Game.instance.SpawnPlayer();
        }

        /// <summary>Leaving the world: the character is saved, then the world's objects go, the network with them.</summary>
        public static void EndWorld()
        {
            if (_worldRoot == null) return;
            Game.instance?.SavePlayerProfile();
            if (Player.m_localPlayer != null) UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
            foreach (Raven raven in Engine.AllComponents().OfType<Raven>().ToList()) UnityEngine.Object.Destroy(raven.gameObject);
            GameObject root = _worldRoot;
            _worldRoot = null;
            UnityEngine.Object.Destroy(root);
            GameOutput.Print("Game", "Left the world.");
        }

        /// <summary>Quitting: the game's quit, a server saves its world, the world ends, then every object is destroyed.</summary>
        public static void Quit()
        {
            Game.instance?.Quit();
            if (ZNet.instance != null && ZNet.instance.IsServer()) ZNet.instance.Save(false);
            EndWorld();
            Engine.DestroyAll();
        }
    }
}
