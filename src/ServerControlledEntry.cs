/*
 * Ties one client setting to a hidden kept-choice entry and a ServerControlledSetting, and
 * switches how the ConfigurationManager shows that setting between normal and locked. Create binds
 * the kept entry and wires the logic through delegates over both entries. Update is then called
 * every frame with whether the server is in control, and Release is called once on unload.
 */
using BepInEx.Configuration;
using DiscoverySync.Core.Settings;
using UnityEngine;

namespace DiscoverySync
{
    // One hand-off setting's client copy, shown locked while a server sets the twin, read-only.
    internal sealed class ServerControlledEntry<T>
    {
        private readonly ServerControlledSetting<T> _setting;
        private readonly ConfigurationManagerAttributes _attributes;
        private readonly string _controlledName;
        private readonly string _controlledDescription;

        private ServerControlledEntry(
            ServerControlledSetting<T> setting,
            ConfigurationManagerAttributes attributes,
            string controlledName,
            string controlledDescription)
        {
            _setting = setting;
            _attributes = attributes;
            _controlledName = controlledName;
            _controlledDescription = controlledDescription;
        }

        public static ServerControlledEntry<T> Create(
            ConfigFile config,
            ConfigEntry<T> entry,
            ConfigDescription description,
            string keptName,
            SettingParser<T> parse,
            string controlledDescription,
            int order)
        {
            // The setting's key names both the kept entry's description and the locked display
            // name, for example "Debug Logging (set by server)". The kept entry sits in the same
            // section, starts empty, and is hidden by Browsable = false.
            string settingName = entry.Definition.Key;
            // Deliberately no Synced(): the kept copy is the user's own choice, wherever the server points the other twin.
            ConfigEntry<string> kept = config.Bind(entry.Definition.Section, keptName, string.Empty, new ConfigDescription(
                "Kept by the mod: your own " + settingName + " choice while the server sets it, restored afterwards. " +
                "Empty otherwise. Don't edit.", null,
                new ConfigurationManagerAttributes { Browsable = false, Order = order }));

            // The control reaches the two entries only through these getters and setters, and it
            // uses parse to turn the kept string back into T.
            ServerControlledSetting<T> control = new ServerControlledSetting<T>(
                () => entry.Value, value => entry.Value = value, () => kept.Value, value => kept.Value = value, parse);
            // Tags[0] must be the ConfigurationManagerAttributes built by Local, because Update
            // writes the locked state straight into that object.
            return new ServerControlledEntry<T>(
                control, (ConfigurationManagerAttributes)description.Tags[0], settingName + " (set by server)", controlledDescription);
        }

        public void Update(bool controlled, T serverValue)
        {
            // Null for each attribute restores the entry's normal name, description and
            // editability. The display is switched before the value changes.
            _attributes.ReadOnly = controlled ? true : null;
            _attributes.DispName = controlled ? _controlledName : null;
            _attributes.Description = controlled ? _controlledDescription : null;
            _setting.Update(controlled, serverValue);
        }

        public void Release()
        {
            _setting.Release();
        }
    }
}
