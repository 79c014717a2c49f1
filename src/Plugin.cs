/*
 * Starts the plugin under BepInEx. Awake fills the static log, info, config and exception catcher,
 * loads the addons, then applies this assembly's Harmony patches and OldSideloaderPatcher. Every
 * frame, Update reloads the addons when either Ctrl key is held and R is pressed, if
 * EnableKeybindAddonReloading is on, and then lets the material, texture and mesh loaders apply
 * what the load hooks queued.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using Cyneno.SideloaderMint.AssetLoaders;
using Cyneno.SideloaderMint.Common;
using Cyneno.SideloaderMint.Patchers;
using HarmonyLib;
using UnityEngine;

namespace Cyneno.SideloaderMint;

[BepInPlugin("Cyneno.SideloaderMint", "SideloaderMint", "1.0.0")]
public class Plugin : BaseUnityPlugin
{
    internal static ManualLogSource Log;
    internal static PluginInfo PluginInfo;
    internal static PluginConfig PluginConfig;
    internal static ExceptionCatcher ExceptionCatcher;

    private static MainLoader _mainLoader;

    private void Awake()
    {
        // ExceptionCatcher is built from Log, so Log is set first.
        Log = Logger;
        PluginInfo = Info;
        ExceptionCatcher = new ExceptionCatcher(Log);
        PluginConfig = new PluginConfig();

        _mainLoader = new MainLoader();
        _mainLoader.LoadAddons();

        new Harmony(Info.Metadata.GUID).PatchAll(Assembly.GetExecutingAssembly());
        OldSideloaderPatcher.ApplyPatch();
    }

    private void Update()
    {
        if (PluginConfig.EnableKeybindAddonReloading.Value &&
            (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) &&
            Input.GetKeyDown(KeyCode.R))
        {
            TryReloadAddons();
        }

        // The load hooks only queue the loaded objects; their replacements happen here, a frame later.
        _mainLoader.MaterialLoader.TryReplaceQueuedMaterials();
        _mainLoader.TextureLoader.TryReplaceQueuedTextures();
        _mainLoader.MeshLoader.TryReplaceQueuedMeshes();
    }

    internal static void LogVerbose(string message)
    {
        // Verbose lines are dropped unless the setting is on; PluginConfig must already exist, so
        // this works only once Awake has run.
        if (PluginConfig.VerboseDebugLogsEnabled.Value)
            Log.LogInfo(message);
    }

    /// <summary>
    /// A failed reload is logged, not thrown.
    /// </summary>
    internal static void TryReloadAddons() => ExceptionCatcher.Run(() => _mainLoader.ReloadAddons());
}
