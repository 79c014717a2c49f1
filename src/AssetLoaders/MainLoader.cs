using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Cyneno.SideloaderMint.Addons;
using Cyneno.SideloaderMint.AssetLoaders.Implementations;
using Cyneno.SideloaderMint.Patchers;

namespace Cyneno.SideloaderMint.AssetLoaders;

/// <summary>
/// Finds the addons, binds their settings and hands the ones that take part to every loader.
/// </summary>
internal class MainLoader
{
    private const string AddonsFolderName = "SideloaderMint";

    public static int TargetConflictsDuringLoadCount;

    private readonly IAssetLoader[] _loaders;

    public MainLoader()
    {
        _loaders = [TextureLoader, MaterialLoader, MeshLoader, PrefabLoader, AudioClipLoader, GunSoundLoader, GunAudioSetLoader];

        AudioSourcePatcher.Initialize(AudioClipLoader);
        FVRFireArmPatcher.Initialize(GunSoundLoader, GunAudioSetLoader);
    }

    public TextureLoader TextureLoader { get; } = new();
    public MaterialLoader MaterialLoader { get; } = new();
    public MeshLoader MeshLoader { get; } = new();
    public PrefabLoader PrefabLoader { get; } = new();
    public AudioClipLoader AudioClipLoader { get; } = new();
    public GunSoundLoader GunSoundLoader { get; } = new();
    public GunAudioSetLoader GunAudioSetLoader { get; } = new();

    public void LoadAddons()
    {
        TargetConflictsDuringLoadCount = 0;

        // Each direct subfolder of a SideloaderMint folder is one addon. The package folder above
        // the SideloaderMint folder bounds the addon's file access.
        var addons = new List<Addon>();
        foreach (var addonsFolder in Directory.GetDirectories(Paths.PluginPath, AddonsFolderName, SearchOption.AllDirectories)
                     .OrderBy(folder => folder, StringComparer.Ordinal))
        foreach (var addonFolder in Directory.GetDirectories(addonsFolder).OrderBy(folder => folder, StringComparer.Ordinal))
        {
            try
            {
                addons.Add(new Addon(addonFolder, Path.GetDirectoryName(addonsFolder)));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Failed to load addon '{addonFolder}'\n- Cause: {ex.GetType()}\n- Message: {ex.Message}");
            }
        }

        foreach (var addon in addons)
            Plugin.PluginConfig.BindConfigForAddon(addon);

        if (Plugin.PluginConfig.ClearUninstalledAddons.Value)
            Plugin.PluginConfig.ClearUntrackedEntries();

        Plugin.PluginConfig.UpdateConfigReferences();

        // The first claim on a target wins, so the highest priority goes first. OrderByDescending is
        // stable, which keeps folder order on equal priority.
        var loadedAddons = Plugin.PluginConfig.DisableAllAddons.Value
            ? []
            : addons.Where(addon => addon.Enabled).OrderByDescending(addon => addon.Priority).ToList();

        foreach (var loader in _loaders)
            loader.Initialize(loadedAddons);

        Plugin.Log.LogInfo($"Found {addons.Count} addons, loaded {loadedAddons.Count}, " +
                           $"with {TargetConflictsDuringLoadCount} target conflicts.");
    }

    public void ReloadAddons()
    {
        foreach (var loader in _loaders)
            loader.Clear();

        LoadAddons();
    }
}
