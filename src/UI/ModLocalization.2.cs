/*
 * Loads this mod's JSON translation files into Jotunn's localization and looks up its tokens.
 * Initialize is skipped in batch mode; otherwise it finds the Translations folder next to the
 * plugin assembly, then loads English and the language stored under the PlayerPrefs key "language"
 * (English when unset). EnsureLanguage can load more languages later and adds each one at most
 * once. Get and Format read strings back by prefixing keys with $ds_.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace DiscoverySync.UI
{
    internal static class ModLocalization
    {
        private const string TokenPrefix = "$ds_";
        private const string FilePrefix = "DiscoverySync-";
        private const string EnglishLanguage = "English";

        /// <summary>
        /// Maps a language name to the code used in the file name; lookups ignore case, so "german"
        /// finds "de", and unlisted names load nothing.
        /// </summary>
        private static readonly Dictionary<string, string> LanguageCodes = new(StringComparer.OrdinalIgnoreCase)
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
        /// Null until Initialize runs outside batch mode; EnsureLanguage returns false while it is
        /// null.
        /// </summary>
        private static string _translationsDirectory;
        /// <summary>
        /// Language names already added to Jotunn, so a repeat call returns true without reading
        /// the file again.
        /// </summary>
        private static readonly HashSet<string> Loaded = new(StringComparer.OrdinalIgnoreCase);

        public static void Initialize()
        {
            if (Application.isBatchMode)
            {
                Plugin.Log.LogInfo("Dedicated server: Discovery Sync translations are not loaded.");
                return;
            }

            // A null directory name throws and aborts Initialize before any language loads.
            _translationsDirectory = Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? throw new InvalidOperationException("Could not locate the Discovery Sync plugin directory."),
                "Translations");

            if (!EnsureLanguage(EnglishLanguage))
            {
                Plugin.Log.LogError($"Discovery Sync English localization file was not found: {FilePath("en")}");
            }

            // Tried even if English failed; when the stored name is English it returns true from
            // the Loaded set.
            EnsureLanguage(PlayerPrefs.GetString("language", EnglishLanguage));
        }

        internal static bool EnsureLanguage(string language)
        {
            if (_translationsDirectory == null || string.IsNullOrEmpty(language)) return false;
            if (Loaded.Contains(language)) return true;
            if (!LanguageCodes.TryGetValue(language, out string code))
            {
                Plugin.DebugLog($"No Discovery Sync translation for '{language}'; English is used.");
                return false;
            }

            // Example: "German" maps to "de" and reads Translations/DiscoverySync-de.json.
            string path = FilePath(code);

            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning($"Discovery Sync translation file is missing, English is used: {path}");
                return false;
            }

            try
            {
                CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
                localization.AddJsonFile(language, File.ReadAllText(path));
                // Recorded only after AddJsonFile returns, so a failed read leaves the language
                // unrecorded and a later call tries again.
                Loaded.Add(language);

                Plugin.Log.LogInfo($"Loaded Discovery Sync translation '{Path.GetFileName(path)}' for {language}.");
                return true;
            }

            catch (IOException e)
            {
                Plugin.Log.LogError($"Could not read Discovery Sync localization file '{path}': {e.Message}");
            }
            catch (UnauthorizedAccessException e)
            {
                Plugin.Log.LogError($"Could not access Discovery Sync localization file '{path}': {e.Message}");
            }
            // Only IO and access errors are caught here; other exceptions reach the caller.
            return false;
        }

        /// <summary>
        /// Example: Get("consent_title") looks up $ds_consent_title.
        /// </summary>
        public static string Get(string key) => LocalizationManager.Instance.GetLocalization().TryTranslate(TokenPrefix + key);

        /// <summary>
        /// Formats with CultureInfo.CurrentCulture, and the translated string supplies the
        /// {0}-style placeholders that values fill.
        /// </summary>
        public static string Format(string key, params object[] values) => string.Format(CultureInfo.CurrentCulture, Get(key), values);

        private static string FilePath(string code) => Path.Combine(_translationsDirectory, FilePrefix + code + ".json");
    }
}
