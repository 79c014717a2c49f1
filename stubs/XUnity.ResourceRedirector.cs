// Stand-in for the XUnity.ResourceRedirector mod: its hook registry, the contexts its hooks receive and,
// for the host, the interception it performs around a game's asset bundle load. Plain own code, written
// from the plugin's hooks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace XUnity.ResourceRedirector
{
    public enum HookBehaviour
    {
        OneCallbackPerLoadedAsset,
        OneCallbackPerResourceLoaded
    }

    public class AssetLoadingParameters
    {
        internal AssetLoadingParameters(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public interface IAssetLoadingContext
    {
        AssetLoadingParameters Parameters { get; }

        Object Asset { get; set; }

        string GetNormalizedAssetBundlePath();

        void Complete(bool skipRemainingPrefixes, bool skipOriginalCall, bool skipAllPostfixes);
    }

    public class AssetLoadedContext
    {
        private readonly string _uniqueAssetPath;

        internal AssetLoadedContext(string uniqueAssetPath, Object[] assets)
        {
            _uniqueAssetPath = uniqueAssetPath;
            Assets = assets;
        }

        public Object[] Assets { get; }

        public string GetUniqueFileSystemAssetPath(Object asset) => _uniqueAssetPath;
    }

    public static class ResourceRedirection
    {
        private static readonly List<(int Priority, Action<IAssetLoadingContext> Hook)> LoadingHooks = new();
        private static readonly List<(int Priority, Action<AssetLoadedContext> Hook)> LoadedHooks = new();

        public static void RegisterAsyncAndSyncAssetLoadingHook(int priority, Action<IAssetLoadingContext> action) =>
            LoadingHooks.Add((priority, action));

        public static void RegisterAssetLoadedHook(HookBehaviour behaviour, Action<AssetLoadedContext> action) =>
            RegisterAssetLoadedHook(behaviour, 0, action);

        /// <summary>
        /// The behaviour argument is ignored here, and each loaded hook is called once per load
        /// with a context holding the single loaded asset; the library uses the behaviour to choose
        /// between one call per asset and one per load.
        /// </summary>
        public static void RegisterAssetLoadedHook(HookBehaviour behaviour, int priority, Action<AssetLoadedContext> action) =>
            LoadedHooks.Add((priority, action));

        /// <summary>
        /// For the host: a game's load of an asset from a bundle under the game folder. The loading hooks
        /// run highest priority first until one completes with skipRemainingPrefixes; the bundle's own
        /// asset loads unless skipOriginalCall; the loaded hooks run on the result unless skipAllPostfixes.
        /// </summary>
        public static T LoadAsset<T>(AssetBundle bundle, string assetName) where T : Object
        {
            var gameFolder = Path.GetDirectoryName(Path.GetFullPath(Paths.BepInExRootPath));
            var context = new LoadingContext(
                Path.GetRelativePath(gameFolder!, bundle.FilePath).Replace('/', '\\').ToLowerInvariant(), assetName);

            foreach (var (_, hook) in LoadingHooks.OrderByDescending(hook => hook.Priority))
            {
                hook(context);
                if (context.SkipRemainingPrefixes) break;
            }

            if (!context.SkipOriginalCall) context.Asset = bundle.LoadAsset<T>(assetName);

            if (!context.SkipAllPostfixes && context.Asset != null)
            {
                var loaded = new AssetLoadedContext($"{context.GetNormalizedAssetBundlePath()}\\{assetName}".ToLowerInvariant(), [context.Asset]);
                foreach (var (_, hook) in LoadedHooks.OrderByDescending(hook => hook.Priority))
                    hook(loaded);
            }

            return context.Asset as T;
        }

        private sealed class LoadingContext : IAssetLoadingContext
        {
            private readonly string _normalizedBundlePath;

            public LoadingContext(string normalizedBundlePath, string assetName)
            {
                _normalizedBundlePath = normalizedBundlePath;
                Parameters = new AssetLoadingParameters(assetName);
            }

            public bool SkipRemainingPrefixes { get; private set; }

            public bool SkipOriginalCall { get; private set; }

            public bool SkipAllPostfixes { get; private set; }

            public AssetLoadingParameters Parameters { get; }

            public Object Asset { get; set; }

            public string GetNormalizedAssetBundlePath() => _normalizedBundlePath;

            public void Complete(bool skipRemainingPrefixes, bool skipOriginalCall, bool skipAllPostfixes)
            {
                SkipRemainingPrefixes = skipRemainingPrefixes;
                SkipOriginalCall = skipOriginalCall;
                SkipAllPostfixes = skipAllPostfixes;
            }
        }
    }
}
