/*
 * Replaces whole prefabs as they are requested: Initialize maps each prefab target to the addon
 * and file path holding its replacement, and a loading hook checks every request against that map
 * and, on a match, supplies the addon prefab in place of the requested asset. The first addon to
 * claim a target keeps it. Clear empties the map while the hook stays registered, so requests then
 * pass through untouched until Initialize fills it again.
 */
using System.Collections.Generic;
using System.Linq;
using Cyneno.SideloaderMint.Addons;
using static Cyneno.SideloaderMint.Addons.AddonManifest;
using XUnity.ResourceRedirector;

namespace Cyneno.SideloaderMint.AssetLoaders.Implementations
{
    internal class PrefabLoader : IAssetLoader
    {
        /// <summary>
        /// Keys use the default case-sensitive comparer and must equal the bundle path, a backslash
        /// and the asset name, as built in OnAssetLoading.
        /// </summary>
        private readonly Dictionary<string, Replacement> _replacementByTarget = new Dictionary<string, Replacement>();

        private bool _hookRegistered;

        public void Initialize(IEnumerable<Addon> addons)
        {
            foreach (Addon addon in addons)
            {
                RegisterPrefabReplacements(addon);
            }

            // For now: only ever hook once, because otherwise would need to keep track of states:
            //  - Already hooked for previous set of addons
            //  - Hooked for current set of addons, and thus no need to hook again for this Initialize call
            if (!_hookRegistered)
            {
                ResourceRedirection.RegisterAsyncAndSyncAssetLoadingHook(500, OnAssetLoading);
                _hookRegistered = true;
            }
        }

        public void Clear()
        {
            _replacementByTarget.Clear();
        }

        private void RegisterPrefabReplacements(Addon addon)
        {
            foreach (AssetMapping assetMapping in addon.Manifest.AssetMappings
                         .Where(assetMapping => assetMapping.AssetType == AssetType.Prefab))
            {
                // Only the first resource reference of a prefab mapping is used; a missing file
                // skips the whole mapping with a warning.
                AssetReference resourceReference = assetMapping.ResourceReferences.First();

                if (!addon.FileExists(addon.GetAssetPath(resourceReference)))
                {
                    Plugin.Log.LogWarning($"[{addon.GUID}] Prefab '{assetMapping.ResourceReferences.First()}' " +
                                          $"does not exist in the addon, skipping.");
                    continue;
                }

                var fullPath = (resourceReference as AssetReference.File).FullPath;

                foreach (string target in assetMapping.Targets)
                {
                    // Check whether some other addon already replaced this prefab.
                    if (_replacementByTarget.TryGetValue(target, out Replacement existingReplacement))
                    {
                        MainLoader.TargetConflictsDuringLoadCount++;
                        Plugin.Log.LogInfo($"Conflict: [{addon.GUID}] Prefab '{target}' is already replaced by addon: {existingReplacement.Addon.GUID}");
                        continue;
                    }
                    _replacementByTarget[target] = new Replacement(addon, fullPath);
                }
            }
        }

        private void OnAssetLoading(IAssetLoadingContext context)
        {
            // Example: bundle path abdata\props and asset name "Crate" give the key
            // abdata\props\Crate, which must equal a manifest target exactly.
            string key = context.GetNormalizedAssetBundlePath() + "\\" + context.Parameters.Name;
            
            Plugin.LogVerbose($"[Prefab] {key}");
            
            if (!_replacementByTarget.TryGetValue(key, out Replacement replacement))
            {
                return;
            }

            // The prefab is loaded from the matching addon at request time and handed back through
            // the context in place of the original asset.
            context.Asset = replacement.Addon.LoadPrefab(replacement.FullPath);
            context.Complete(true, true, false);
            
        }

        private class Replacement
        {
            public Replacement(Addon addon, string fullPath)
            {
                Addon = addon;
                FullPath = fullPath;
            }

            public Addon Addon { get; }
            public string FullPath { get; }
        }
    }
}
