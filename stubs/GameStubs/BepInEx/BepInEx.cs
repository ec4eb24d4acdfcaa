// Stand-in for BepInEx (plug-in base class and attributes, Paths, logging, configuration): only the
// members the plug-in calls. ConfigFile binds entries, writes the settings file, reads it back on
// Reload, raises SettingChanged and honours SaveOnConfigSet; the log source raises LogEvent.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// BepInEx parses the version text into a System.Version, which is null when the text can't
        /// be parsed. This stub keeps the string as given, so a malformed version passes through
        /// unchanged into the settings file header.
        /// </summary>
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) => this.DependencyGUID = DependencyGUID;
        public string DependencyGUID { get; }
    }

    public static class Paths
    {
        /// <summary>The BepInEx config folder; the program sets it to its data folder's BepInEx/config.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // Without a BepInPlugin attribute, info is null here and the lines below throw a
            // NullReferenceException. BepInEx instead throws an InvalidOperationException that
            // names the missing attribute.
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            // BepInEx's own base class passes false for saveOnInit, so it writes no file until an
            // entry is bound. This stub passes true and writes an empty settings file at
            // construction when none exists.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true, info);
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public sealed class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }
    }

    /// <summary>Writes each line to standard output as BepInEx's console does, and raises LogEvent.</summary>
    public sealed class ManualLogSource
    {
        private static readonly object Output = new object();

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data)
        {
            // In BepInEx a log source writes nowhere itself, and registered listeners such as its
            // console take each LogEvent. This stub writes to standard output directly, under a
            // shared lock so lines from several threads don't interleave.
            lock (Output) System.Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
            LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
        public override bool Equals(object obj) => obj is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class AcceptableValueBase { }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        private static readonly ManualLogSource ConfigLog = new ManualLogSource("BepInEx");

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription(string.Empty);
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Serialize(BoxedValue);

        /// <summary>A value that can't be read is ignored with a warning; the entry keeps its value.</summary>
        public void SetSerializedValue(string value)
        {
            object parsed;
            try { parsed = Deserialize(value, SettingType); }
            catch (Exception exception)
            {
                ConfigLog.LogWarning($"The value \"{value}\" of setting \"{Definition}\" can't be read and is ignored: {exception.Message}");
                return;
            }

            BoxedValue = parsed;
        }

        internal static string Serialize(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            null => string.Empty,
            _ => value.ToString()
        };

        internal static object Deserialize(string text, Type type)
        {
            text = text.Trim();
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                // BepInEx first clamps the value through the description's AcceptableValues. Here
                // AcceptableValueBase has no members and nothing is clamped, so any value of T is
                // stored.
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;

        /// <summary>Every settings file made in this process, for the network's sync of admin-only entries.</summary>
        public static readonly List<ConfigFile> All = new List<ConfigFile>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (File.Exists(configPath)) ReadFile();
            else if (saveOnInit) Save();
            // BepInEx's ConfigFile keeps no such registry. Nothing removes a file from All, so
            // each one made here stays listed for the life of the process.
            All.Add(this);
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public IEnumerable<ConfigEntryBase> Entries => _entries.Values;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries[definition] = entry;
            if (_orphans.TryGetValue(definition, out string stored))
            {
                _orphans.Remove(definition);
                entry.SetSerializedValue(stored);
            }

            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }

        public void Reload()
        {
            ReadFile();
        }

        /// <summary>Reads each "key = value" line; a bound entry takes the value, others wait until bound.</summary>
        private void ReadFile()
        {
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }

                int split = line.IndexOf('=');
                if (split < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                string value = line.Substring(split + 1).Trim();
                if (_entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                else _orphans[definition] = value;
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var text = new StringBuilder();
            if (_owner != null)
            {
                text.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                text.AppendLine($"## Plugin GUID: {_owner.GUID}");
            }

            var all = _entries.Values.Select(e => (Definition: e.Definition, Description: e.Description.Description, e.SettingType, Default: ConfigEntryBase.Serialize(e.DefaultValue), Value: e.GetSerializedValue()))
                .Concat(_orphans.Select(o => (Definition: o.Key, Description: (string)null, SettingType: (Type)null, Default: (string)null, Value: o.Value)));
            foreach (var section in all.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine().AppendLine($"[{section.Key}]");
                foreach (var entry in section)
                {
                    text.AppendLine();
                    if (!string.IsNullOrEmpty(entry.Description)) text.AppendLine("## " + entry.Description.Replace("\n", "\n## "));
                    if (entry.SettingType != null)
                    {
                        text.AppendLine("# Setting type: " + entry.SettingType.Name);
                        text.AppendLine("# Default value: " + entry.Default);
                    }

                    text.AppendLine($"{entry.Definition.Key} = {entry.Value}");
                }
            }

            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
