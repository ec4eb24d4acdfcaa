/*
 * Loads this mod's translation JSON files into Jotunn's localization and looks up its texts.
 * Initialize finds a Translations folder beside the plugin assembly, then loads English and the
 * language saved in the player preferences. EnsureLanguage maps a game language name to a file
 * code, reads that file and records the language so each is added once. Get and Format translate
 * keys under a fixed token prefix, and LanguageVersion is a counter that NoteLanguageChange raises
 * so UI built from these texts knows to rebuild.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;

namespace DiscoverySync.UI
{
    internal static class ModLocalization
    {
        private const string TokenPrefix = "$ds_";
        private const string FilePrefix = "DiscoverySync-";
        private const string EnglishLanguage = "English";

        private static string _translationsDirectory;
        /// <summary>
        /// Languages already added, compared case-insensitively, so repeated EnsureLanguage calls
        /// never add a file twice.
        /// </summary>
        private static readonly HashSet<string> Loaded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Maps game language names to the code in the file name, so "German" loads
        /// DiscoverySync-de.json; names absent here are never loaded.
        /// </summary>
        private static readonly Dictionary<string, string> LanguageCodes = new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase)
        {
            { EnglishLanguage, "en" },
            { "French", "fr" },
            { "German", "de" },
            { "Italian", "it" },
            { "Spanish", "es" },
            { "Russian", "ru" },
            { "Turkish", "tr" },
            { "Polish", "pl" },
            { "Ukrainian", "uk" },
            { "Japanese", "ja" },
            { "Korean", "ko" },
            { "Portuguese_Brazilian", "pt-BR" },
            { "Chinese", "zh-Hans" },
            { "Chinese_Trad", "zh-Hant" }
        };

        /// <summary>
        /// Only ever increases; the prompt compares it with the value it was built with.
        /// </summary>
        internal static int LanguageVersion { get; private set; }

        internal static void NoteLanguageChange()
        {
            LanguageVersion++;
        }

        public static void Initialize()
        {
            // In batch mode _translationsDirectory stays null, so every later EnsureLanguage call
            // returns false.
            if (Application.isBatchMode)
            {
                Plugin.DebugLog("Dedicated server: Discovery Sync translations are not loaded.");
                return;
            }

            string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (directory == null)
            {
                throw new InvalidOperationException("Could not locate the Discovery Sync plugin directory.");
            }

            _translationsDirectory = Path.Combine(directory, "Translations");
            // A missing English file is logged as an error, but startup continues.
            if (!EnsureLanguage(EnglishLanguage))
            {
                Plugin.Log.LogError($"Discovery Sync English localization file was not found: {FilePath("en")}");
            }

            // Language.GetPublicLanguageNames can omit a custom culture during early startup; try the
            // player's effective language too, but do not let a missing custom file affect the menu.
            EnsureLanguage(PlayerPrefs.GetString("language", EnglishLanguage));
        }

        internal static bool EnsureLanguage(string language)
        {
            // Returns false before Initialize has set the directory, or for an empty language
            // name.
            if (_translationsDirectory == null || string.IsNullOrEmpty(language))
            {
                return false;
            }

            if (Loaded.Contains(language))
            {
                return true;
            }

            if (!LanguageCodes.TryGetValue(language, out string code))
            {
                Plugin.DebugLog($"No Discovery Sync translation for '{language}'; English is used.");
                return false;
            }

            string file = FilePath(code);
            if (!File.Exists(file))
            {
                Plugin.Log.LogWarning($"Discovery Sync translation file is missing, English is used: {file}");
                return false;
            }

            // Only read and access errors are caught; the language then stays unrecorded, so a
            // later call tries the file again.
            try
            {
                LocalizationManager.Instance.GetLocalization().AddJsonFile(language, File.ReadAllText(file));
                Loaded.Add(language);
                Plugin.DebugLog($"Loaded Discovery Sync translation '{Path.GetFileName(file)}' for {language}.");
                return true;
            }
            catch (IOException exception)
            {
                Plugin.Log.LogError($"Could not read Discovery Sync localization file '{file}': {exception.Message}");
            }
            catch (UnauthorizedAccessException exception)
            {
                Plugin.Log.LogError(
                    $"Could not access Discovery Sync localization file '{file}': {exception.Message}");
            }

            return false;
        }

        /// <summary>
        /// Keys get the token prefix, so "consent_title" is looked up as "$ds_consent_title".
        /// </summary>
        public static string Get(string key)
        {
            return LocalizationManager.Instance.GetLocalization().TryTranslate(TokenPrefix + key);
        }

        public static string Format(string key, params object[] values)
        {
            // CreateString uses Jotunn/Valheim's translation dictionary. This formatting decision
            // belongs to this mod, so use current UI culture rather than the game language fallback.
            return string.Format(CultureInfo.CurrentCulture, Get(key), values);
        }

        private static string FilePath(string code)
        {
            return Path.Combine(_translationsDirectory, FilePrefix + code + ".json");
        }
    }
}
