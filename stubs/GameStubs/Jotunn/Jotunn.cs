// Stand-in for Jotunn (the mod library): only what the plug-in calls from Jotunn, Jotunn.Utils and
// Jotunn.Managers. The localization reads the JSON text and translates tokens (an unknown token
// comes back as it is); GUIManager builds real GameObject hierarchies of the UI stand-ins; ModQuery
// tells which mod registered a prefab; the sync of admin-only settings is done by the network stand-in.
using System;
using System.Collections.Generic;
using System.Text.Json;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NoNeedForSync, OnlySyncWhenInstalled, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod, VersionCheckOnly }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }

    public interface IModPrefab
    {
        GameObject Prefab { get; }
        BepInPlugin SourceMod { get; }
    }

    /// <summary>Which mod added which prefab; prefabs are registered by the game (its mod content).</summary>
    public static class ModQuery
    {
        private sealed class ModPrefab : IModPrefab
        {
            public GameObject Prefab { get; set; }
            public BepInPlugin SourceMod { get; set; }
        }

        private static readonly Dictionary<string, ModPrefab> Prefabs = new Dictionary<string, ModPrefab>();
        private static bool _enabled;

        public static void Enable() => _enabled = true;

        public static void Register(GameObject prefab, BepInPlugin mod) => Prefabs[prefab.name] = new ModPrefab { Prefab = prefab, SourceMod = mod };

        public static IModPrefab GetPrefab(string name) => _enabled && name != null && Prefabs.TryGetValue(name, out ModPrefab found) ? found : null;
    }
}

namespace Jotunn.Entities
{
    /// <summary>Translations per language, read from Jotunn's JSON format (token without '$' to text).</summary>
    public sealed class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> _languages = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public void AddJsonFile(string language, string fileContent)
        {
            if (!_languages.TryGetValue(language, out Dictionary<string, string> texts))
            {
                texts = new Dictionary<string, string>();
                _languages[language] = texts;
            }

            foreach (KeyValuePair<string, string> pair in JsonSerializer.Deserialize<Dictionary<string, string>>(fileContent))
                texts[pair.Key.TrimStart('$')] = pair.Value;
        }

        /// <summary>The selected language's text, then English, else the token unchanged.</summary>
        public string TryTranslate(string word)
        {
            string key = word.TrimStart('$');
            string language = global::Localization.instance?.GetSelectedLanguage() ?? "English";
            if (_languages.TryGetValue(language, out Dictionary<string, string> texts) && texts.TryGetValue(key, out string text)) return text;
            if (_languages.TryGetValue("English", out texts) && texts.TryGetValue(key, out text)) return text;
            return word;
        }
    }
}

namespace Jotunn.Managers
{
    using Jotunn.Entities;

    public sealed class LocalizationManager
    {
        private readonly CustomLocalization _localization = new CustomLocalization();
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        /// <summary>
        /// One CustomLocalization is shared by every caller here, unlike Jotunn, which gives each
        /// calling mod its own localization.
        /// </summary>
        public CustomLocalization GetLocalization() => _localization;
    }

    public sealed class PrefabManager
    {
        public static class Cache
        {
            private static readonly Dictionary<string, UnityEngine.Object> Prefabs = new Dictionary<string, UnityEngine.Object>();
            public static void Add(UnityEngine.Object prefab) => Prefabs[prefab.name] = prefab;
            /// <summary>
            /// Finds only objects that were passed to Add, unlike Jotunn's cache, which searches
            /// the game's loaded assets of type T.
            /// </summary>
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object => Prefabs.TryGetValue(name, out UnityEngine.Object found) ? found as T : null;
        }
    }

    /// <summary>Builds UI elements as GameObject hierarchies of the UI stand-ins.</summary>
    public sealed class GUIManager
    {
        private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();

        public static GUIManager Instance { get; } = new GUIManager();

        /// <summary>The front GUI layer, made by the game once its GUI exists.</summary>
        public static GameObject CustomGUIFront { get; set; }
        public static bool InputBlocked { get; private set; }

        /// <summary>
        /// Here this only sets the flag, unlike Jotunn, which also stops the game from taking the
        /// player's input and frees the mouse cursor.
        /// </summary>
        public static void BlockInput(bool block) => InputBlocked = block;

        public Font AveriaSerif { get; } = new Font { name = "AveriaSerifLibre-Regular" };
        public Font AveriaSerifBold { get; } = new Font { name = "AveriaSerifLibre-Bold" };
        public Color ValheimOrange => new Color(1f, 0.631f, 0.235f, 1f);
        public Color ValheimBeige => new Color(0.913f, 0.855f, 0.761f, 1f);
        /// <summary>
        /// Gives Unity's default ColorBlock, not the scrollbar handle colours that Jotunn defines
        /// for this property.
        /// </summary>
        public ColorBlock ValheimScrollbarHandleColorBlock => ColorBlock.defaultColorBlock;

        public Sprite GetSprite(string spriteName)
        {
            if (!Sprites.TryGetValue(spriteName, out Sprite sprite))
            {
                sprite = new Sprite { name = spriteName };
                Sprites[spriteName] = sprite;
            }

            return sprite;
        }

        private static GameObject Create(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, params Type[] components)
        {
            var types = new List<Type> { typeof(RectTransform) };
            types.AddRange(components);
            var go = new GameObject(name, types.ToArray());
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return go;
        }

        /// <summary>
        /// The draggable argument is ignored, so the panel never gets a drag handler, unlike
        /// Jotunn, which adds one to make the window draggable when draggable is true.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f, bool draggable = true)
        {
            GameObject panel = Create("Woodpanel", parent, anchorMin, anchorMax, position, width, height, typeof(Image));
            panel.GetComponent<Image>().sprite = GetSprite("woodpanel_trophys");
            return panel;
        }

        /// <summary>
        /// The outlineColor argument is ignored because ApplyTextStyle adds a plain Outline, unlike
        /// Jotunn, which gives the outline that colour.
        /// </summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            GameObject go = Create("Text", parent, anchorMin, anchorMax, position, width, height, typeof(Text));
            Text component = go.GetComponent<Text>();
            component.text = text;
            ApplyTextStyle(component, font, color, fontSize, outline);
            if (addContentSizeFitter) go.AddComponent<ContentSizeFitter>();
            return go;
        }

        public void ApplyTextStyle(Text text, Font font, Color color, int fontSize = -1, bool createOutline = true)
        {
            text.font = font;
            text.color = color;
            if (fontSize > 0) text.fontSize = fontSize;
            if (createOutline && text.GetComponent<Outline>() == null) text.gameObject.AddComponent<Outline>();
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 160f, float height = 30f)
        {
            GameObject go = Create("Button", parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(Button));
            go.GetComponent<Button>().targetGraphic = go.GetComponent<Image>();
            GameObject label = Create("Text", go.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f, typeof(Text));
            Text component = label.GetComponent<Text>();
            component.text = text;
            ApplyTextStyle(component, AveriaSerifBold, ValheimOrange, 16, true);
            return go;
        }

        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, InputField.ContentType contentType = InputField.ContentType.Standard, string placeholderText = "", int fontSize = 16, float width = 160f, float height = 30f)
        {
            GameObject go = Create("InputField", parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(InputField));
            GameObject placeholder = Create("Placeholder", go.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f, typeof(Text));
            GameObject textObject = Create("Text", go.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f, typeof(Text));
            Text placeholderComponent = placeholder.GetComponent<Text>();
            placeholderComponent.text = placeholderText;
            placeholderComponent.fontSize = fontSize;
            placeholderComponent.fontStyle = FontStyle.Italic;
            Text textComponent = textObject.GetComponent<Text>();
            textComponent.fontSize = fontSize;
            InputField field = go.GetComponent<InputField>();
            field.contentType = contentType;
            field.textComponent = textComponent;
            field.placeholder = placeholderComponent;
            field.targetGraphic = go.GetComponent<Image>();
            return go;
        }
    }
}
