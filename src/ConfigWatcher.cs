/*
 * Watches the settings file and reloads it on the main thread shortly after it changes.
 * File-system events only set a flag. Tick, called every frame by Plugin.Update, turns that flag
 * into a reload time half a second ahead and reloads once that time passes, so a burst of writes
 * from one save leads to a single reload. Dispose stops the underlying watcher.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using DiscoverySync.Core.Settings;

namespace DiscoverySync
{
    // Reloads the config when its file changes on disk.
    internal sealed class ConfigWatcher : IDisposable
    {
        private readonly ConfigFile _config;
        private readonly FileSystemWatcher _watcher;
        /// <summary>
        /// Set from the watcher's event threads and read in Tick on the main thread, hence
        /// volatile.
        /// </summary>
        private volatile bool _changed;
        /// <summary>
        /// A value of -1 means no reload is scheduled.
        /// </summary>
        private float _reloadAt = -1f;
        private const float ReloadDelay = 0.5f;

        internal ConfigWatcher(ConfigFile config)
        {
            _config = config;

            string path = config.ConfigFilePath;
            string directory = Path.GetDirectoryName(path) ?? throw new InvalidOperationException($"Config path '{path}' has no parent directory.");
            _watcher = new FileSystemWatcher(directory, Path.GetFileName(path))
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                IncludeSubdirectories = false,
            };
            _watcher.Changed += OnFileEvent;
            _watcher.Created += OnFileEvent;
            _watcher.Renamed += OnFileEvent;
            _watcher.EnableRaisingEvents = true;
        }

        private void OnFileEvent(object sender, FileSystemEventArgs e)
        {
            _changed = true;
        }

        internal void Tick()
        {
            if (_changed)
            {
                _changed = false;
                // Each new event pushes the reload back: an event seen at 10.0 seconds schedules
                // 10.5, and another seen at 10.3 moves it to 10.8. Unscaled time keeps the delay
                // the same while the game is paused or slowed.
                _reloadAt = UnityEngine.Time.unscaledTime + ReloadDelay;
            }

            if (_reloadAt < 0 || UnityEngine.Time.unscaledTime < _reloadAt)
                return;

            _reloadAt = -1f;

            // If the file is missing, for example between a delete and a rewrite, nothing is
            // reloaded. The Created event for the new file schedules another attempt.
            if (!File.Exists(_config.ConfigFilePath))
                return;

            // Suppress SaveOnConfigSet while reloading, or each SettingChanged callback during Reload() below
            // would rewrite the very file being read.

            int changedCount = 0;
            bool saveOnConfigSet = _config.SaveOnConfigSet;
            _config.SaveOnConfigSet = false;
            // Counts the SettingChanged events that Reload raises, so the log reports a reload
            // only when it changed something.
            EventHandler<SettingChangedEventArgs> countChange = (sender, e) => changedCount++;
            _config.SettingChanged += countChange;
            try
            {
                _config.Reload();
            }
            catch (IOException exception)
            {
                Plugin.Log.LogError($"Could not reload {Path.GetFileName(_config.ConfigFilePath)}: {exception.Message}");
            }
            catch (UnauthorizedAccessException exception)
            {
                Plugin.Log.LogError($"Could not reload {Path.GetFileName(_config.ConfigFilePath)}: {exception.Message}");
            }
            catch (FormatException exception)
            {
                Plugin.Log.LogError($"Could not reload {Path.GetFileName(_config.ConfigFilePath)}: {exception.Message}. Check the file for typos.");
            }
            finally
            {
                _config.SettingChanged -= countChange;
                _config.SaveOnConfigSet = saveOnConfigSet;
            }
            if (changedCount > 0)
                Plugin.Log.LogInfo($"Reloaded {changedCount} setting(s) from {Path.GetFileName(_config.ConfigFilePath)}.");
        }

        public void Dispose()
        {
            _watcher.EnableRaisingEvents = false;
            _watcher.Dispose();
        }
    }
}
