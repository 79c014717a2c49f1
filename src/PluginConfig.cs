/*
 * Holds the plugin's settings in one config file: four general options, a reload trigger, and an
 * enabled flag and a priority for each addon. ReloadAddons works as a one-shot button. It is
 * forced to false on construction, and when a change sets it to true the handler resets it and
 * asks the plugin to reload addons. BindConfigForAddon copies stored values onto an addon, with
 * the addon's current values as defaults. ClearUntrackedEntries has the wrapper clear entries,
 * then rebinds the base options. UpdateConfigReferences hands the file to the mod panel.
 */
using System;
using BepInEx.Configuration;
using Cyneno.SideloaderMint.Addons;
using Cyneno.SideloaderMint.Common;
using Sodalite.ModPanel;

namespace Cyneno.SideloaderMint
{
    internal class PluginConfig
    {
        /// <summary>
        /// Every entry bound through this class goes into this one file.
        /// </summary>
        private const string ConfigFileName = "Cyneno.SideloaderMint.cfg";
        private readonly ConfigFileWrapper _configFileWrapper;

        public ConfigEntry<bool> EnableKeybindAddonReloading;

        public ConfigEntry<bool> ClearUninstalledAddons;
        public ConfigEntry<bool> VerboseDebugLogsEnabled;
        public ConfigEntry<bool> ReloadAddons;
        public ConfigEntry<bool> DisableAllAddons;

        public PluginConfig()
        {
            _configFileWrapper = new ConfigFileWrapper(ConfigFileName);
            BindBaseConfigOptions();

            // A true left from a previous session is reset before the handler is attached, so
            // building the config never starts a reload.
            ReloadAddons.Value = false;
            ReloadAddons.SettingChanged += ReloadAddonsSettingChanged;
        }

        private void ReloadAddonsSettingChanged(object sender, EventArgs eventArgs)
        {
            // Resetting the value below raises this handler again, and this check ends that nested
            // call.
            if (!ReloadAddons.Value) return;

            // The reset comes before the reload, so the entry acts like a button and each toggle
            // to true triggers one reload.
            ReloadAddons.Value = false;
            Plugin.TryReloadAddons();
        }

        /// <summary>
        /// Called from the constructor and again after clearing, so each call replaces the five
        /// public entry fields with freshly bound entries.
        /// </summary>
        private void BindBaseConfigOptions()
        {
            EnableKeybindAddonReloading = _configFileWrapper.BindBool(new ConfigFileWrapper.SimpleConfigEntry<bool>(
                category:         "__General Settings",
                key:              "Enable keybind for addon reloading",
                defaultValue:     true,
                description: "Allows you to reload your addons by pressing Ctrl + R. New assets might not load in " +
                                 "until the scene is also reloaded."));

            ClearUninstalledAddons =
                _configFileWrapper.BindBool(new ConfigFileWrapper.SimpleConfigEntry<bool>(
                    category:         "__General Settings",
                    key:              "Clear uninstalled addons",
                    defaultValue:     true,
                    description: "If set to true, uninstalled addons will be removed from the config file upon launching " +
                                 "the game or reloading addons."));

            VerboseDebugLogsEnabled =
                _configFileWrapper.BindBool(new ConfigFileWrapper.SimpleConfigEntry<bool>(
                    category:         "_Developer Settings",
                    key:              "Verbose debug logs",
                    defaultValue:     false,
                    description: "Enables verbose debug logs. These will noticeably spam the console."));

            ReloadAddons =
                _configFileWrapper.BindBool(new ConfigFileWrapper.SimpleConfigEntry<bool>(
                    category:         "Addons - All",
                    key:              "Reload addons",
                    defaultValue:     false,
                    description: "Enabling this setting while in-game will cause your addons to be reloaded. Use " +
                                 "this to apply addon changes made through the in-game mod panel. New assets might " +
                                 "not load in until the scene is also reloaded. This setting will be automatically " +
                                 "reset back to 'false' after use."));

            DisableAllAddons =
                _configFileWrapper.BindBool(new ConfigFileWrapper.SimpleConfigEntry<bool>(
                    category:         "Addons - All",
                    key:              "Disable all addons",
                    defaultValue:     false,
                    description: "Disables all addons. Addon reload is required to apply this setting."));
        }

        /// <summary>
        /// Binds two entries keyed by the addon's GUID and writes each bound value back onto the
        /// addon, with the addon's current Enabled and Priority passed as defaults. Only the value
        /// at bind time is copied, so a later change to an entry reaches the addon only when this
        /// method runs again.
        /// </summary>
        public void BindConfigForAddon(Addon addon)
        {
            addon.Enabled =
                _configFileWrapper.BindBool(new ConfigFileWrapper.SimpleConfigEntry<bool>(
                    category:         "Addons - Enabled addons",
                    key:              $"Addon Enabled: {addon.GUID}",
                    defaultValue:     addon.Enabled,
                    description:      addon.GUID)).Value;

            addon.Priority =
                _configFileWrapper.BindInt(new ConfigFileWrapper.SimpleConfigEntry<int>(
                    category:         $"Addons - Priorities of addons",
                    key:              $"Addon Priority: {addon.GUID}",
                    defaultValue:     addon.Priority,
                    description:      addon.GUID)).Value;
        }

        public void ClearUntrackedEntries()
        {
            // The handler is detached first and reattached to the entry that BindBaseConfigOptions
            // returns. This leaves exactly one subscription, and the reset to false runs while no
            // handler is attached, so it cannot start a reload.
            ReloadAddons.SettingChanged -= ReloadAddonsSettingChanged;
            _configFileWrapper.ClearUntrackedEntries();
            BindBaseConfigOptions();
            ReloadAddons.Value = false;
            ReloadAddons.SettingChanged += ReloadAddonsSettingChanged;
        }

        public void UpdateConfigReferences()
        {
            // Registers the config file with the mod panel under this plugin's info.
            UniversalModPanel.RegisterPluginSettings(Plugin.PluginInfo, _configFileWrapper.ConfigFile);
        }
    }
}
