/*
 * Swaps materials on the mesh renderers of loaded game objects for addon materials. An
 * asset-loaded hook only queues each loaded GameObject with its unique path;
 * TryReplaceQueuedMaterials later drains the queue into ReplaceMaterials, which looks each
 * material up by path and name in the inherited asset tree, loads the addon material on first use
 * and caches it by key. Clear resets the tree and queue and keeps only cached materials whose key
 * starts with "SharedAssets", and ReplaceMaterials handles those shared paths only when called
 * with a SharedAssetInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyneno.SideloaderMint.Addons;
using static Cyneno.SideloaderMint.Addons.AddonManifest;
using Cyneno.SideloaderMint.Common;
using Cyneno.SideloaderMint.Common.Structures;
using UnityEngine;
using XUnity.ResourceRedirector;

namespace Cyneno.SideloaderMint.AssetLoaders.Implementations
{
    internal class MaterialLoader : BaseAssetTreeLoader
    {
        protected override AssetType SupportedAssetType => AssetType.Material;
        /// <summary>
        /// Two segments, matching the path and material name passed to Find.
        /// </summary>
        protected override int TargetSegmentsCount => 2;

        private readonly Queue<KeyValuePair<GameObject, string>> _pending = new Queue<KeyValuePair<GameObject, string>>();

        /// <summary>
        /// Keys have the form path + ":" + material name; a cached material is reused for every
        /// renderer that hits the same key.
        /// </summary>
        private readonly Dictionary<string, Material> _cachedMaterialsByTarget = new Dictionary<string, Material>();

        /// <summary>
        /// The hook outlives Clear, so this flag keeps later Initialize calls from registering it
        /// again.
        /// </summary>
        private bool _hookRegistered;

        public override void Initialize(IEnumerable<Addon> addons)
        {
            base.Initialize(addons);

            if (!_hookRegistered)
            {
                ResourceRedirection.RegisterAssetLoadedHook(
                    HookBehaviour.OneCallbackPerLoadedAsset,
                    100,
                    OnAssetLoaded);
                _hookRegistered = true;
            }
        }

        public override void Clear()
        {
            base.Clear();
            _pending.Clear();

            // Preserve entries from shared asset bundles
            List<KeyValuePair<string, Material>> sharedAssetMaterials = _cachedMaterialsByTarget
                .Where(asset => asset.Key.StartsWith("SharedAssets"))
                .ToList();
            _cachedMaterialsByTarget.Clear();
            foreach (var material in sharedAssetMaterials)
            {
                _cachedMaterialsByTarget.Add(material.Key, material.Value);
            }
        }

        public void TryReplaceQueuedMaterials()
        {
            while (_pending.Count > 0)
            {
                var item = _pending.Dequeue();
                ReplaceMaterials(item.Key, item.Value);
            }
        }

        private void OnAssetLoaded(AssetLoadedContext context)
        {
            foreach (var loadedAsset in context.Assets)
            {
                Plugin.ExceptionCatcher.Run(() =>
                {
                    GameObject gameObject = loadedAsset as GameObject;
                    if (gameObject == null)
                    {
                        return;
                    }

                    // Nothing is replaced inside the hook; TryReplaceQueuedMaterials handles the
                    // queued object later.
                    string path = context.GetUniqueFileSystemAssetPath(loadedAsset);
                    _pending.Enqueue(new KeyValuePair<GameObject, string>(gameObject, path));
                });
            }
        }

        public void ReplaceMaterials(GameObject gameO, string path, SharedAssetInfo sharedAssetInfo = SharedAssetInfo.NotShared)
        {
            // Shared-bundle paths are handled only when the caller passes a SharedAssetInfo; the
            // default call from the queue skips them.
            if (path.StartsWith("SharedAssets") && sharedAssetInfo == SharedAssetInfo.NotShared)
            {
                return;
            }

            MeshRenderer[] renderers = gameO.GetComponentsInChildren<MeshRenderer>();

            if (renderers.Length == 0)
            {
                return;
            }

            Plugin.LogVerbose($"Attempting to replace materials in {renderers.Length} MeshRenderers " +
                              $"in game object '{gameO.name}'");

            foreach (MeshRenderer meshRenderer in renderers)
            {
                if (meshRenderer == null)
                {
                    continue;
                }

                Material[] materials = meshRenderer.sharedMaterials;
                if (materials == null || materials.Length == 0)
                {
                    continue;
                }

                for (int i = 0; i < materials.Length; i++)
                {
                    Material material = materials[i];
                    if (material == null)
                    {
                        continue;
                    }

                    // Stripping " (Instance)" lets an instanced copy match its source: with path
                    // "props/crate" and material "Wood (Instance)", the key becomes
                    // "props/crate:Wood".
                    string materialName = material.name.Replace(" (Instance)", "");
                    string key = path + ":" + materialName;
                    Material newMaterial = _cachedMaterialsByTarget.GetValueOrNull(key);

                    if (newMaterial == null)
                    {
                        // A cache miss skips only this material when new loads are not allowed.
                        if (sharedAssetInfo == SharedAssetInfo.SharedDoNotAllowNew)
                        {
                            continue;
                        }

                        Plugin.LogVerbose($"[Material] {key}");

                        // On a miss the tree is queried with the path and material name, and only
                        // the first node returned is used.
                        AssetTree<AddonAsset>.AssetNode treeNode = AssetTree
                            .Find(new AssetTree<AddonAsset>.FindBehaviour.GetMostSpecificThatMatchesQueryOrCollectAllWhenReachedLastQuerySegment(), path, materialName)
                            .FirstOrDefault();

                        if (treeNode == null)
                        {
                            continue;
                        }

                        // Only the first resource reference of the mapping is loaded; failed
                        // lookups or loads are not cached, so they are tried again on the next
                        // object with that key.
                        newMaterial = treeNode.Asset.SourceAddon.LoadMaterial(
                            treeNode.Asset.AssetMapping.ResourceReferences.First());

                        if (newMaterial == null)
                        {
                            continue;
                        }

                        Plugin.Log.LogDebug($"Cached material for: {key}");
                        _cachedMaterialsByTarget[key] = newMaterial;
                    }

                    materials[i] = newMaterial;
                }

                // Writing the array back is what applies the swaps to the renderer; editing its
                // elements alone does not.
                meshRenderer.sharedMaterials = materials;
            }
        }
    }
}
