/*
 * Swaps textures on the materials of game objects the game loads. Initialize registers a
 * ResourceRedirector hook once, and that hook queues each loaded GameObject with its asset path.
 * TryReplaceQueuedTextures later drains the queue through ReplaceTextures. ReplaceTextures looks
 * up path, material name and texture name in the asset tree and applies the matching addon
 * textures, either as the main texture or under a shader property. Loaded textures are cached by
 * their full key, and Clear keeps only the entries whose keys start with "SharedAssets".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyneno.SideloaderMint.Addons;
using static Cyneno.SideloaderMint.Common.StringUtils;
using Cyneno.SideloaderMint.Common;
using Cyneno.SideloaderMint.Common.Structures;
using UnityEngine;
using XUnity.ResourceRedirector;
using AssetType = Cyneno.SideloaderMint.Addons.AddonManifest.AssetType;

namespace Cyneno.SideloaderMint.AssetLoaders.Implementations;

internal class TextureLoader : BaseAssetTreeLoader
{
    private readonly Queue<KeyValuePair<GameObject, string>> _pending = [];
    private readonly Dictionary<string, Texture> _cachedTexturesByKey = [];
    /// <summary>
    /// The hook outlives re-initialization. Registering it a second time would queue every loaded
    /// object twice.
    /// </summary>
    private bool _hookRegistered;

    protected override AssetType SupportedAssetType => AssetType.Texture;
    protected override int TargetSegmentsCount => 4;

    public override void Initialize(IEnumerable<Addon> addons)
    {
        base.Initialize(addons);

        if (!_hookRegistered)
        {
            ResourceRedirection.RegisterAssetLoadedHook(HookBehaviour.OneCallbackPerResourceLoaded, OnAssetLoaded);
            _hookRegistered = true;
        }
    }

    public override void Clear()
    {
        base.Clear();

        _pending.Clear();

        // The shared entries are materialized with ToList before the dictionary is emptied, then
        // added back. For example, a key such as "SharedAssets/x:Mat:Tex:DEFAULT" survives, while
        // other keys are dropped.
        var sharedAssets = _cachedTexturesByKey.Where(asset => asset.Key.StartsWith("SharedAssets")).ToList();
        _cachedTexturesByKey.Clear();
        foreach (var asset in sharedAssets)
            _cachedTexturesByKey.Add(asset.Key, asset.Value);
    }

    public void TryReplaceQueuedTextures()
    {
        // Entries go through the default NotShared mode, so any queued path starting with
        // "SharedAssets" is skipped by ReplaceTextures.
        while (_pending.Count > 0)
        {
            var item = _pending.Dequeue();
            ReplaceTextures(item.Key, item.Value);
        }
    }

    private void OnAssetLoaded(AssetLoadedContext context)
    {
        foreach (var obj in context.Assets)
        {
            Plugin.ExceptionCatcher.Run(() =>
            {
                // Non-GameObject assets are ignored, because only GameObjects are queued.
                var gameO = obj as GameObject;
                if (gameO == null) return;
                var path = context.GetUniqueFileSystemAssetPath(obj);
                _pending.Enqueue(new KeyValuePair<GameObject, string>(gameO, path));
            });
        }
    }

    public void ReplaceTextures(GameObject gameO, string path, SharedAssetInfo sharedAssetInfo = SharedAssetInfo.NotShared)
    {
        // "SharedAssets" paths are handled only when the caller passes a shared mode explicitly.
        if (path.StartsWith("SharedAssets") && sharedAssetInfo == SharedAssetInfo.NotShared)
            return;

        var renderers = gameO.GetComponentsInChildren<MeshRenderer>();

        if (renderers.Length == 0) return;

        Plugin.LogVerbose(
            $"Attempting to replace textures in {renderers.Length} MeshRenderers in game object '{gameO.name}'");

        foreach (var mr in renderers)
        {
            if (mr == null) continue;

            var materials = mr.sharedMaterials;
            if (materials == null || materials.Length == 0) continue;

            foreach (var mat in materials)
            {
                if (mat == null) continue;

                // Removing the instance suffix lets runtime copies match manifest names; for
                // example, "Body (Instance)" becomes "Body".
                var materialName = mat.name.Replace(" (Instance)", "");

                var mainTexture = mat.mainTexture;
                if (mainTexture == null) continue;

                var textureName = mainTexture.name;

                var fullName = $"{path}:{materialName}:{textureName}";

                // Several nodes can come back, one per shader-property target, so each is applied
                // in turn.
                var nodes = AssetTree.Find(
                    new AssetTree<AddonAsset>.FindBehaviour.GetMostSpecificThatMatchesQueryOrCollectAllWhenReachedLastQuerySegment(),
                    path, materialName, textureName);

                if (nodes.Length == 0)
                {
                    Plugin.LogVerbose($"[Texture] {fullName}");
                    continue;
                }

                foreach (var node in nodes)
                {
                    // Example key: "props/box:Wood:wood_d:_BumpMap", or ending in ":DEFAULT" when
                    // the node has no final segment. This way the main texture and each property
                    // are cached separately.
                    var nodeFullName = $"{fullName}:{node.FinalTargetSegment ?? "DEFAULT"}";
                    var newTexture = _cachedTexturesByKey.GetValueOrNull(nodeFullName);

                    if (newTexture == null)
                    {
                        // A cache miss skips only this target when new loads are not allowed.
                        if (sharedAssetInfo == SharedAssetInfo.SharedDoNotAllowNew) continue;

                        Plugin.LogVerbose($"[Texture] {fullName}");

                        // Only the first resource reference is used. LoadTexture throws for a
                        // non-File reference or a missing file.
                        newTexture = node.Asset.SourceAddon.LoadTexture(
                            node.Asset.AssetMapping.ResourceReferences.First());

                        if (newTexture == null) continue;

                        Plugin.Log.LogDebug($"Cached texture for: {nodeFullName}");
                        _cachedTexturesByKey[nodeFullName] = newTexture;
                    }

                    // The shader property name
                    if (node.FinalTargetSegment == null) mat.mainTexture = newTexture;
                    else mat.SetTexture(node.FinalTargetSegment, newTexture);
                }
            }

            mr.sharedMaterials = materials;
        }
    }
}
