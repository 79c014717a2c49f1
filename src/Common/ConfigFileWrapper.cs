/*
 * Keeps a BepInEx config file in step with the entries the plugin binds, and can rebuild it so
 * only those keys remain. BindBool and BindInt bind an entry, record its current value in the
 * entry's SavedConfigValue and add it to a tracked list. ClearUntrackedEntries reads each tracked
 * key's live value, deletes the file, creates a new ConfigFile at the same path and rebinds the
 * tracked entries with those values, so keys that were never bound are gone. Binding needs the
 * file-name constructor, since only that constructor sets the path and ConfigFile.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;

namespace Cyneno.SideloaderMint.Common;

internal class ConfigFileWrapper
{
    private readonly string _configFilePath;
    private readonly List<SimpleConfigEntry<bool>> _trackedBoolEntries = new();

    /// <summary>
    /// ClearUntrackedEntries replaces this, so ConfigEntry objects returned before a rebuild belong
    /// to the previous ConfigFile instance.
    /// </summary>
    internal ConfigFile ConfigFile;
    private readonly List<SimpleConfigEntry<int>> _trackedIntEntries = new();

    public ConfigFileWrapper()
    {
    }

    public ConfigFileWrapper(string configFileName)
        : this()
    {
        _configFilePath = Path.Combine(Paths.ConfigPath, configFileName);
        // The true argument is BepInEx's saveOnInit flag, so the file is written as soon as the
        // ConfigFile is created.
        ConfigFile = new ConfigFile(_configFilePath, true);
    }

    public ConfigEntry<bool> BindBool(SimpleConfigEntry<bool> simpleConfigEntry)
    {
        var configEntry = BindFromSimpleConfigEntry(simpleConfigEntry);

        // Recording the bound value lets a later rebind through BindFromSimpleConfigEntry write it
        // back instead of falling back to the default.
        simpleConfigEntry.SavedConfigValue = configEntry.Value;
        _trackedBoolEntries.Add(simpleConfigEntry);

        return configEntry;
    }

    public ConfigEntry<int> BindInt(SimpleConfigEntry<int> simpleConfigEntry)
    {
        var configEntry = BindFromSimpleConfigEntry(simpleConfigEntry);

        simpleConfigEntry.SavedConfigValue = configEntry.Value;
        _trackedIntEntries.Add(simpleConfigEntry);

        return configEntry;
    }

    public void ClearUntrackedEntries()
    {
        Plugin.Log.LogDebug("Recreating config file...");

        // A value changed since its entry was bound, in the mod panel say, is the one restored.
        foreach (var trackedBoolEntry in _trackedBoolEntries)
            trackedBoolEntry.SavedConfigValue = ConfigFile.Bind(trackedBoolEntry.Section, trackedBoolEntry.Key, trackedBoolEntry.DefaultValue, (ConfigDescription)null).Value;

        foreach (var trackedIntEntry in _trackedIntEntries)
            trackedIntEntry.SavedConfigValue = ConfigFile.Bind(trackedIntEntry.Section, trackedIntEntry.Key, trackedIntEntry.DefaultValue, (ConfigDescription)null).Value;

        // Deleting first drops every key in the file, including those of entries never bound
        // through this wrapper.
        File.Delete(_configFilePath);

        ConfigFile = new ConfigFile(_configFilePath, true);

        foreach (var trackedBoolEntry in _trackedBoolEntries)
        {
            Plugin.Log.LogDebug($"Recreating {trackedBoolEntry}...");

            BindFromSimpleConfigEntry(trackedBoolEntry);
        }

        foreach (var trackedIntEntry in _trackedIntEntries)
        {
            Plugin.Log.LogDebug($"Recreating {trackedIntEntry}...");

            BindFromSimpleConfigEntry(trackedIntEntry);
        }

        // Entries are tracked again as they are bound for the next load, so the next rebuild drops
        // an addon removed since.
        _trackedBoolEntries.Clear();
        _trackedIntEntries.Clear();

        Plugin.Log.LogInfo("Finished removing untracked config keys!");
    }

    private ConfigEntry<T> BindFromSimpleConfigEntry<T>(SimpleConfigEntry<T> simpleConfigEntry)
    {
        // A null description goes through the ConfigDescription overload with null; otherwise the
        // string is passed as the description.
        var configEntry = simpleConfigEntry.Description == null
            ? ConfigFile.Bind(simpleConfigEntry.Section, simpleConfigEntry.Key, simpleConfigEntry.DefaultValue, (ConfigDescription)null)
            : ConfigFile.Bind(simpleConfigEntry.Section, simpleConfigEntry.Key, simpleConfigEntry.DefaultValue,
                simpleConfigEntry.Description);

        if (configEntry == null)
        {
            throw new System.NullReferenceException("configEntry is null, this shouldn't happen");
        }

        // Set by BindBool, BindInt and ClearUntrackedEntries, so a first bind keeps the file's value
        // and a rebind restores it. Each write is saved immediately.
        if (simpleConfigEntry.SavedConfigValue.HasValue)
        {
            configEntry.Value = simpleConfigEntry.SavedConfigValue.Value;
            ConfigFile.Save();
        }

        return configEntry;
    }

    /// <summary>
    /// Describes one config key. Section, key, default and optional description are fixed at
    /// construction, while SavedConfigValue holds the value to restore on the next bind and starts
    /// empty.
    /// </summary>
    public class SimpleConfigEntry<T>
    {
        public SimpleConfigEntry(string category, string key, T defaultValue, string description)
        {
            Section = category;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string? Section { get; }

        public string Key { get; }

        public T DefaultValue { get; }

        public string Description { get; }

        public NullableGeneric<T> SavedConfigValue { get; set; }

        /// <summary>
        /// Example output: SimpleConfigEntry(Section: General, Key: Enabled, DefaultValue: True,
        /// Description: ..., SavedConfigValue: null) while no value is saved.
        /// </summary>
        public override string ToString()
        {
            return StringUtils.FormatTypeProperties(nameof(SimpleConfigEntry<T>),
                $"Section: {Section}",
                $"Key: {Key}",
                $"{nameof(DefaultValue)}: {DefaultValue}",
                $"Description: {Description}",
                $"{nameof(SavedConfigValue)}: {SavedConfigValue}"
            );
        }
    }
}
