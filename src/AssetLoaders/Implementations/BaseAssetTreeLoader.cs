/*
 * Shared base for loaders that file addon assets into an AssetTree keyed by target paths, with
 * each subclass picking the asset type to collect and the segment count handed to the tree.
 * Initialize replaces the tree, then for each addon validates every mapping of that type and adds
 * it under all its targets. A mapping that fails validation is logged and left out, while the rest
 * of that addon still loads. Clear drops the tree, leaving lookups without one until Initialize
 * runs again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cyneno.SideloaderMint.Addons;
using static Cyneno.SideloaderMint.Addons.AddonManifest;
using Cyneno.SideloaderMint.Common.Structures;

namespace Cyneno.SideloaderMint.AssetLoaders.Implementations
{
    internal abstract class BaseAssetTreeLoader : IAssetLoader
    {
        protected abstract AssetType SupportedAssetType { get; }
        protected abstract int TargetSegmentsCount { get; }

        internal AssetTree<AddonAsset> AssetTree { get; private set; }

        public virtual void Initialize(IEnumerable<Addon> addons)
        {
            // A fresh tree is built on each call, so assets from a previous set of addons never
            // linger; the callback counts and logs each conflict the tree reports.
            AssetTree = new AssetTree<AddonAsset>(TargetSegmentsCount, target =>
            {
                MainLoader.TargetConflictsDuringLoadCount++;
                Plugin.Log.LogInfo($"Conflict: {SupportedAssetType} '{target}' is already replaced by an addon.");
            });

            foreach (Addon addon in addons)
            {
                AddAssetsFromAddon(addon);
            }

            if (Plugin.PluginConfig.VerboseDebugLogsEnabled.Value)
            {
                Plugin.Log.LogInfo(AssetTree);
            }
        }

        public virtual void Clear()
        {
            AssetTree = null;
        }

        private void AddAssetsFromAddon(Addon addon)
        {
            foreach (AssetMapping assetMapping in addon.Manifest.AssetMappings
                         .Where(mapping => mapping.AssetType == SupportedAssetType))
            {
                try
                {
                    // The throw is caught just below, so an empty mapping is only logged and
                    // skipped.
                    if (assetMapping.ResourceReferences.Length == 0)
                    {
                        throw new ArgumentException(
                            $"Asset mapping in '{addon.GUID}' for target '{Common.StringUtils.JoinValues(assetMapping.Targets)}' has no asset paths.");
                    }

                    // Only file references are checked for existence; the first missing one throws
                    // and the whole mapping is skipped.
                    foreach (AssetReference assetMappingResourceReference in assetMapping.ResourceReferences
                                 .Where(resourceReference => resourceReference is AssetReference.File)
                                 .Where(reference => !addon.FileExists(addon.GetAssetPath(reference))))
                    {
                        throw new FileNotFoundException($"[{addon.GUID}] Asset '{assetMappingResourceReference}' of type '{SupportedAssetType}' could " +
                                                        "not be resolved.");
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError($"Failed to add assets from addon: {addon.GUID}\n- Cause: {ex.GetType()}\n- Message: {ex.Message}");
                    continue;
                }

                var asset = new AddonAsset(assetMapping, addon);

                foreach (string target in assetMapping.Targets)
                {
                    // Wildcard handling follows the owning addon's manifest, so asterisks in
                    // targets are read per addon.
                    AssetTree?.AddAssetToTree(target, asset, addon.Manifest.UsesAsterisksAsWildcardsInTargetField());
                }
            }
        }
    }
}
