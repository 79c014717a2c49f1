/*
 * Swaps the meshes on the mesh filters of loaded game objects for addon meshes. The asset-loaded
 * hook only queues each loaded GameObject with its unique path; TryReplaceQueuedMeshes later
 * drains the queue into ReplaceMeshes, which looks each mesh up by path, object name and mesh name
 * in the inherited asset tree, loads the addon mesh on first use and caches it. Clear resets the
 * tree and queue but keeps cached meshes whose key starts with "SharedAssets", which ReplaceMeshes
 * handles only when called with a SharedAssetInfo.
 */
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
    internal class MeshLoader : BaseAssetTreeLoader
    {
        protected override AssetType SupportedAssetType => AssetType.Mesh;
        /// <summary>
        /// Three segments, matching the path, object name and mesh name passed to Find.
        /// </summary>
        protected override int TargetSegmentsCount => 3;

        private readonly Queue<KeyValuePair<GameObject, string>> _pending = new Queue<KeyValuePair<GameObject, string>>();
        
        /// <summary>
        /// Keys have the form path:objectName:meshName.
        /// </summary>
        private readonly Dictionary<string, Mesh> _cachedMeshesByTarget = new Dictionary<string, Mesh>();
        
        /// <summary>
        /// The hook stays registered across Clear, so this flag stops later Initialize calls from
        /// adding it again.
        /// </summary>
        private bool _hookRegistered;
        
        public override void Initialize(IEnumerable<Addon> addons)
        {
            base.Initialize(addons);

            if (!_hookRegistered)
            {
                ResourceRedirection.RegisterAssetLoadedHook(HookBehaviour.OneCallbackPerLoadedAsset, OnAssetLoaded);
                _hookRegistered = true;
            }
        }

        public override void Clear()
        {
            base.Clear();
            _pending.Clear();

            // Preserve entries from shared asset bundles
            List<KeyValuePair<string, Mesh>> sharedAssetMeshes = _cachedMeshesByTarget
                .Where(asset => asset.Key.StartsWith("SharedAssets"))
                .ToList();
            _cachedMeshesByTarget.Clear();
            foreach (var mesh in sharedAssetMeshes)
            {
                _cachedMeshesByTarget.Add(mesh.Key, mesh.Value);
            }
        }
        
        public void TryReplaceQueuedMeshes()
        {
            while (_pending.Count > 0)
            {
                var item = _pending.Dequeue();
                ReplaceMeshes(item.Key, item.Value);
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

                    // Nothing is replaced here; TryReplaceQueuedMeshes handles the queued object
                    // later.
                    string path = context.GetUniqueFileSystemAssetPath(loadedAsset);
                    _pending.Enqueue(new KeyValuePair<GameObject, string>(gameObject, path));
                });
            }
        }

        public void ReplaceMeshes(GameObject gameO, string path, SharedAssetInfo sharedAssetInfo = SharedAssetInfo.NotShared)
        {
            // Paths in shared bundles are skipped unless the caller passes a SharedAssetInfo.
            if (path.StartsWith("SharedAssets") && sharedAssetInfo == SharedAssetInfo.NotShared)
            {
                return;
            }

            MeshFilter[] filters = gameO.GetComponentsInChildren<MeshFilter>();

            if (filters.Length == 0)
            {
                return;
            }

            Plugin.LogVerbose($"Attempting to replaces meshes in {filters.Length} MeshFilters " +
                              $"in game object '{gameO.name}'");

            foreach (MeshFilter filter in filters)
            {
                if (filter == null)
                {
                    continue;
                }

                var filterMesh = filter.sharedMesh;
                if (filterMesh == null)
                {
                    continue;
                }
                // The filter's own game object name is part of the key, so one mesh used on
                // differently named objects can get different replacements.
                var gameObjectName = filter.name;
                var meshName = filterMesh.name.Replace(" (Instance)", "");
                // Example: path "props/barrel", object "Barrel" and mesh "BarrelMesh (Instance)"
                // give the key "props/barrel:Barrel:BarrelMesh".
                string key = path + ":" + gameObjectName + ":" + meshName;

                Mesh newMesh = _cachedMeshesByTarget.GetValueOrNull(key);
                if (newMesh == null)
                {
                    // A cache miss skips only this filter when new loads are not allowed.
                    if (sharedAssetInfo == SharedAssetInfo.SharedDoNotAllowNew)
                    {
                        continue;
                    }

                    Plugin.LogVerbose($"[Mesh] {key}");

                    AssetTree<AddonAsset>.AssetNode treeNode = AssetTree
                        .Find(new AssetTree<AddonAsset>.FindBehaviour.GetMostSpecificThatMatchesQueryOrCollectAllWhenReachedLastQuerySegment(), path, gameObjectName, meshName)
                        .FirstOrDefault();

                    if (treeNode == null)
                    {
                        continue;
                    }

                    // Only the first resource reference is loaded, and only successful loads are
                    // cached, so a missing node or a failed load is retried for the next object
                    // with that key.
                    newMesh = treeNode.Asset.SourceAddon.LoadMesh(
                        treeNode.Asset.AssetMapping.ResourceReferences.First());

                    if (newMesh == null)
                    {
                        continue;
                    }

                    Plugin.Log.LogDebug($"Cached mesh for: {key}");
                    _cachedMeshesByTarget[key] = newMesh;
                }

                // Each filter is assigned on its own, since a filter holds a single mesh rather
                // than an array.
                filter.sharedMesh = newMesh;
            }
        }
    }
}
