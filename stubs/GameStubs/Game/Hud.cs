// Stand-in for the game's HUD, console, chat, menus and texts (MessageHud, Chat, Terminal, Console,
// Menu, InventoryGui, Localization, Valkyrie, ButtonSfx): only the members the plug-in calls.
// Everything the game would show is printed to standard output, one line each.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using GameStubs;
using UnityEngine;

public sealed class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text) =>
        GameOutput.Print(type == MessageType.Center ? "Center" : "Message", Localization.instance.Localize(text));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueUnlockMsg(Sprite icon, string topic, string description) =>
        GameOutput.Print("Unlock", Localization.instance.Localize(topic) + ": " + Localization.instance.Localize(description));
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public sealed class ConsoleEventArgs
    {
        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public string FullLine { get; }
        public string[] Args { get; }
        public Terminal Context { get; }
    }

    public sealed class ConsoleCommand
    {
        public readonly string Command;
        public readonly string Description;
        private readonly ConsoleEvent _action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false)
        {
            Command = command;
            Description = description;
            _action = action;
            commands[command.ToLower()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => _action(args);
    }

    /// <summary>Builds the game's own command list; the program runs it when the console is set up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal() => GameOutput.Print("Game", "Console ready.");

    /// <summary>Runs the line when its first word is a registered command.</summary>
    public bool TryRunCommand(string line)
    {
        string name = line.Split(' ')[0].ToLower();
        if (!commands.TryGetValue(name, out ConsoleCommand command)) return false;
        command.RunAction(new ConsoleEventArgs(line, this));
        return true;
    }

    public virtual void AddString(string text) => GameOutput.Print("Console", text);

    public void updateCommandList() { }
}

public sealed class Console : Terminal
{
    public static Console instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

/// <summary>The chat window, and the speech of NPCs shown above them for a while.</summary>
public sealed class Chat : Terminal
{
    public static Chat instance;
    private readonly Dictionary<GameObject, float> _npcTexts = new Dictionary<GameObject, float>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public override void AddString(string text) => GameOutput.Print("Chat", text);

    public void SetNpcText(GameObject talker, string name, float ttl, string topic, string text)
    {
        _npcTexts[talker] = Time.unscaledTime + ttl;
        string shown = Localization.instance.Localize(text);
        GameOutput.Print("Npc", Localization.instance.Localize(name) + ": " + (topic.Length > 0 ? Localization.instance.Localize(topic) + " - " : string.Empty) + shown);
    }

    public bool IsDialogVisible(GameObject talker) => talker != null && _npcTexts.TryGetValue(talker, out float until) && Time.unscaledTime < until;

    public void ClearNpcText(GameObject talker)
    {
        if (talker != null) _npcTexts.Remove(talker);
    }
}

public sealed class Menu : MonoBehaviour
{
    public static Menu instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// In this stub the menu is never reported as open, so this always returns false; the game's
    /// Menu returns whether its menu is being shown.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => false;
}

public sealed class Container : MonoBehaviour { }

public sealed class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Opens the inventory, with the crafting tab of the station the player stands at.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        // The container and activeGroup arguments are ignored in this stub, which only prints a
        // line; the game's Show opens the given container beside the inventory and picks the
        // active tab.
        CraftingStation station = Player.m_localPlayer != null ? Player.m_localPlayer.GetCurrentCraftingStation() : null;
        GameOutput.Print("Game", "Inventory opened" + (station != null ? " at " + Localization.instance.Localize(station.m_name) : string.Empty) + ".");
    }
}

public sealed class Valkyrie : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DropPlayer() => GameOutput.Print("Game", "The valkyrie drops the player.");
}

public sealed class ButtonSfx : MonoBehaviour
{
    public GameObject m_sfxPrefab;
    public GameObject m_sfxPrefabVibrationOnly;
}

/// <summary>The game's texts: tokens such as $item_wood are replaced by the selected language's words.</summary>
public sealed class Localization
{
    public static Localization instance { get; private set; } = new Localization();

    private static readonly Dictionary<string, string> Words = new Dictionary<string, string>
    {
        { "$msg_newmaterial", "New item" }, { "$msg_newrecipe", "New recipe" }, { "$msg_newpiece", "New piece" },
        { "$msg_newstation", "New station" }, { "$npc_munin", "Munin" }, { "$npc_hugin", "Hugin" }
    };

    private string _language = "English";

    public string GetSelectedLanguage() => _language;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLanguage(string language)
    {
        _language = language;
        PlayerPrefs.SetString("language", language);
        GameOutput.Print("Game", "Language set to " + language + ".");
    }

    public string Localize(string text) =>
        Regex.Replace(text ?? string.Empty, @"\$[A-Za-z0-9_]+", match =>
            Words.TryGetValue(match.Value, out string word) || GameContent.EnglishNames.TryGetValue(match.Value, out word) ? word : match.Value);
}

namespace GameStubs
{
    /// <summary>Prints what the game shows, one tagged line each, so a person or a test can read it.</summary>
    public static class GameOutput
    {
        private static readonly object Lock = new object();

        public static void Print(string channel, string text)
        {
            lock (Lock) System.Console.WriteLine($"[{channel}] {text}");
        }
    }
}
