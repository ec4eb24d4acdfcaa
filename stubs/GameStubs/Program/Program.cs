// Part of the program that plays the game around the plug-in: it runs the frames and takes what the
// player does from standard input, one line each. A registered console command goes to the game's
// console; the player's other actions are the short commands listed by "help".
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GameStubs
{
    public static class Program
    {
        private const int FrameMilliseconds = 10;

        private static readonly string[] Help =
        {
            "learn ITEM        pick up an item and learn it (prefab name, e.g. Resin)",
            "near STATION      come near a crafting station (e.g. piece_workbench)",
            "inventory         open the inventory at the current station",
            "equip ITEM        equip an item; a build tool enters place mode",
            "talk              talk to the raven",
            "walk              walk away from where you stand",
            "click LABEL       click a visible button by its label",
            "type TEXT         type into the visible input field",
            "key KEY           press a key (F8, Escape, ...)",
            "hover TEXT        point at the visible element that shows TEXT",
            "drag DX DY        drag the window's resize grip by DX, DY",
            "wait SECONDS      let game time pass",
            "save              save the world (server, host) or the character (client)",
            "language NAME     change the game's language (English, German, ...)",
            "known             list what the character knows",
            "screen            show the screen: the visible UI texts in order",
            "settings          list the plug-in's settings as the configuration manager shows them",
            "logout            log out of the world",
            "say TEXT          print TEXT (a marker for scripts that drive the game)",
            "quit              quit the game",
            "Any registered console command (ds_sharealliknow, ds_listknown, ds_changemind) runs in the console."
        };

        private static readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
        private static Component _hovered;

        public static int Run(string[] args)
        {
            Options options = Parse(args);
            Session.Start(options);
            Session.StartWorld();
            new Thread(() =>
            {
                string line;
                while ((line = System.Console.ReadLine()) != null) Lines.Enqueue(line);
            }) { IsBackground = true }.Start();

            float waitUntil = 0f;
            while (true)
            {
                if (Time.unscaledTime >= waitUntil && Lines.TryDequeue(out string line))
                {
                    line = line.Trim();
                    if (line == "quit") break;
                    if (line.Length > 0) waitUntil = Act(line);
                }

                Engine.Frame();
                Thread.Sleep(FrameMilliseconds);
            }

            Session.Quit();
            return 0;
        }

        private static Options Parse(string[] args)
        {
            var options = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : string.Empty;
                switch (args[i])
                {
                    case "--server": options.Mode = GameMode.Server; break;
                    case "--host": options.Mode = GameMode.Host; break;
                    case "--client": options.Mode = GameMode.Client; break;
                    case "--world": options.WorldName = value; i++; break;
                    case "--port": options.Port = int.Parse(value); i++; break;
                    case "--name": options.Character = value; i++; break;
                    case "--id": options.PlatformId = value; i++; break;
                    case "--data": options.DataFolder = value; i++; break;
                    case "--plugin": options.PluginPath = value; i++; break;
                }
            }

            return options;
        }

        /// <summary>Does one line; returns the game time until which no further line is taken.</summary>
        private static float Act(string line)
        {
            string[] words = line.Split(new[] { ' ' }, 2);
            string rest = words.Length > 1 ? words[1].Trim() : string.Empty;
            if (global::Console.instance != null && global::Console.instance.TryRunCommand(line)) return 0f;

            Player player = Player.m_localPlayer;
            switch (words[0])
            {
                case "help":
                    foreach (string help in Help) GameOutput.Print("Help", help);
                    break;
                case "learn" when player != null && Item(rest) != null:
                    player.Pickup(Item(rest).m_itemData);
                    break;
                case "near" when player != null:
                    player.ComeNear(GameContent.Stations.FirstOrDefault(s => s.name == rest));
                    break;
                case "inventory" when InventoryGui.instance != null:
                    InventoryGui.instance.Show(null);
                    break;
                case "equip" when player != null && Item(rest) != null:
                    player.Equip(Item(rest).m_itemData);
                    break;
                case "talk":
                    if (!Raven.TalkToNearest()) GameOutput.Print("Game", "There is nobody to talk to.");
                    break;
                case "walk" when player != null:
                    player.transform.position += new Vector3(100f, 0f, 0f);
                    GameOutput.Print("Game", "You walk away.");
                    break;
                case "click":
                    Click(rest);
                    break;
                case "type":
                    Type(rest);
                    break;
                case "key" when Enum.TryParse(rest, true, out KeyCode key):
                    Input.PressedThisFrame.Add(key);
                    break;
                case "hover":
                    Hover(rest);
                    break;
                case "drag":
                    string[] delta = rest.Split(' ');
                    Drag(float.Parse(delta[0], CultureInfo.InvariantCulture), float.Parse(delta[1], CultureInfo.InvariantCulture));
                    break;
                case "wait" when float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds):
                    return Time.unscaledTime + seconds;
                case "save":
                    if (ZNet.instance != null && ZNet.instance.IsServer()) ZNet.instance.Save(false);
                    else Game.instance?.SavePlayerProfile();
                    break;
                case "language":
                    Localization.instance.SetupLanguage(rest);
                    break;
                case "known" when player != null:
                    GameOutput.Print("Known", string.Join(", ", ObjectDB.instance.m_items.Where(i => player.IsMaterialKnown(i.GetComponent<ItemDrop>().m_itemData.m_shared.m_name)).Select(i => i.name)));
                    break;
                case "say":
                    GameOutput.Print("Say", rest);
                    break;
                case "screen":
                    Screen();
                    break;
                case "settings":
                    Settings();
                    break;
                case "logout" when Game.instance != null:
                    Game.instance.Logout();
                    break;
                default:
                    GameOutput.Print("Game", "Can't do that now: " + line + " (help lists what can be done).");
                    break;
            }

            return 0f;
        }

        private static ItemDrop Item(string name) => ObjectDB.instance?.GetItemPrefab(name)?.GetComponent<ItemDrop>();

        private static IEnumerable<T> Visible<T>() =>
            GUIManager.CustomGUIFront == null ? Enumerable.Empty<T>() : GUIManager.CustomGUIFront.GetComponentsInChildren<T>();

        /// <summary>The visible texts in reading order: top to bottom, and those on one line left to right, joined by " | ".</summary>
        private static void Screen()
        {
            GameOutput.Print("Screen", "----");
            var texts = Visible<Text>().Where(t => t.text.Length > 0)
                .Select(t => (Position: Centre(t), Shown: Shown(t)))
                .OrderByDescending(t => Math.Round(t.Position.y / 4f)).ThenBy(t => t.Position.x);
            foreach (var line in texts.GroupBy(t => Math.Round(t.Position.y / 4f)))
                GameOutput.Print("Screen", string.Join(" | ", line.Select(t => t.Shown)));
            GameOutput.Print("Screen", "----");
        }

        private static string Shown(Text text)
        {
            string shown = text.supportRichText ? Regex.Replace(text.text, "<[^>]+>", string.Empty) : text.text;
            // A faded grey text is what a person reads as greyed out.
            Color c = text.color;
            if (c.a < 0.7f && Math.Abs(c.r - c.g) < 0.01f && Math.Abs(c.g - c.b) < 0.01f) shown = "(grey) " + shown;
            return text.GetComponentInParent<Button>() != null ? "[" + shown + "]" : shown;
        }

        private static void Click(string label)
        {
            // The onClick event is invoked directly. A Unity click goes through the Button's
            // pointer handler, which does nothing when the button is inactive or not interactable.
            // So a visible greyed-out button still fires here.
            Button button = Visible<Button>().FirstOrDefault(b => b.GetComponentInChildren<Text>()?.text.Trim() == label);
            if (button == null) GameOutput.Print("Game", "No button labelled " + label + " is visible.");
            else button.onClick.Invoke();
        }

        private static void Type(string text)
        {
            // Only the first visible field gets the text. Setting text in Unity raises
            // onValueChanged but not onEndEdit or onSubmit, so code that waits for editing to
            // finish is not reached by this command.
            InputField field = Visible<InputField>().FirstOrDefault();
            if (field == null) GameOutput.Print("Game", "No input field is visible.");
            else field.text = text;
        }

        private static Vector2 Centre(Component component)
        {
            var corners = new Vector3[4];
            ((RectTransform)component.transform).GetWorldCorners(corners);
            return new Vector2((corners[0].x + corners[2].x) / 2f, (corners[0].y + corners[2].y) / 2f);
        }

        /// <summary>Points at the element showing the text: the topmost pointer handler under its centre gets the events.</summary>
        private static void Hover(string shown)
        {
            Text text = Visible<Text>().FirstOrDefault(t => t.text.Contains(shown));
            Vector2 point = text != null ? Centre(text) : Vector2.zero;
            if (text != null && text.alignment.ToString().EndsWith("Left"))
            {
                // Left-aligned text: the pointer goes onto the matched characters themselves.
                var corners = new Vector3[4];
                text.rectTransform.GetWorldCorners(corners);
                point.x = corners[0].x + (text.text.IndexOf(shown, StringComparison.Ordinal) + shown.Length / 2f) * text.fontSize * 0.5f;
            }

            // Unity's event system sends pointer enter to each handler from the hit object up
            // through its parents. Here exactly one component gets it: the last in hierarchy order
            // whose rectangle holds the point. Pointer exit goes only to the previously hovered
            // component.
            Component handler = text == null ? null : Visible<Component>().LastOrDefault(c => c is IPointerEnterHandler && Contains(c, point));
            if (_hovered != null && _hovered != handler) (_hovered as IPointerExitHandler)?.OnPointerExit(new PointerEventData());
            _hovered = handler;
            if (handler == null)
            {
                GameOutput.Print("Game", "Nothing that reacts to the pointer shows " + shown + ".");
                return;
            }

            Input.mousePosition = point;
            ((IPointerEnterHandler)handler).OnPointerEnter(new PointerEventData { position = point });
        }

        private static bool Contains(Component component, Vector2 point)
        {
            var corners = new Vector3[4];
            ((RectTransform)component.transform).GetWorldCorners(corners);
            return point.x >= corners[0].x && point.x <= corners[2].x && point.y >= corners[0].y && point.y <= corners[2].y;
        }

        private static void Drag(float dx, float dy)
        {
            var grip = Visible<Component>().FirstOrDefault(c => c is IBeginDragHandler);
            if (grip == null)
            {
                GameOutput.Print("Game", "Nothing on screen can be dragged.");
                return;
            }

            // Unity waits for the drag threshold, spreads drag events over frames and fills in
            // delta. Here begin, one drag and end come at once with delta left unset, so a handler
            // must work from position alone.
            Vector2 start = Centre(grip);
            Vector2 end = start + new Vector2(dx, dy);
            ((IBeginDragHandler)grip).OnBeginDrag(new PointerEventData { position = start });
            ((IDragHandler)grip).OnDrag(new PointerEventData { position = end });
            ((IEndDragHandler)grip).OnEndDrag(new PointerEventData { position = end });
        }

        /// <summary>Each setting as the configuration manager shows it: its name, value, and whether locked or hidden.</summary>
        private static void Settings()
        {
            foreach (ConfigEntryBase entry in Session.Plugin.Config.Entries)
            {
                object attributes = entry.Description.Tags.FirstOrDefault();
                object Field(string name) => attributes?.GetType().GetField(name)?.GetValue(attributes);
                string name = Field("DispName") as string ?? entry.Definition.Key;
                bool locked = Field("ReadOnly") is bool readOnly && readOnly;
                bool hidden = Field("Browsable") is bool browsable && !browsable;
                GameOutput.Print("Setting", $"{entry.Definition.Section} | {name} = {entry.GetSerializedValue()}{(locked ? " (locked)" : string.Empty)}{(hidden ? " (hidden)" : string.Empty)}");
            }
        }
    }
}
