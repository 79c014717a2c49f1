/*
 * Represents one addon directory. The constructor reads and parses manifest.json, rejects an
 * invalid manifest or any file reference outside the boundary directory, and sets the enabled
 * state and priority. The Load methods turn manifest asset references into Unity objects, and each
 * kind of object has its own per-instance cache keyed by full path, so repeated requests return
 * the same object. Asset bundle loads go through GetAssetPath, which splits a
 * "bundlefile:assetname" path into the bundle file and the asset name inside it. Bundles are
 * cached separately from the assets taken from them. Textures and bundles are read fully into a
 * byte array, while audio is copied into a MemoryStream and converted with ToAudioClip.
 */
using System;
using BepInEx;
using Newtonsoft.Json;
using Cyneno.SideloaderMint.Addons.Data;
using Cyneno.SideloaderMint.Common;
using Cyneno.SideloaderMint.Common.Validation;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using static Cyneno.SideloaderMint.Addons.AddonManifest;
using static Cyneno.SideloaderMint.Common.StringUtils;

namespace Cyneno.SideloaderMint.Addons;

internal class Addon
{
    /// <summary>
    /// This path is combined with the plugin directory rather than the addon directory, so every
    /// addon's Silence reference points at the same file.
    /// </summary>
    private const string SilenceSoundFileRelativePath = "assets/silence.wav";
    private const int DefaultAddonPriority = 0;

    private readonly Dictionary<string, AssetBundle> _assetBundles = [];
    private readonly Dictionary<string, AudioClip> _audioClips = [];
    /// <summary>
    /// Gun sounds use a separate cache from ordinary clips, so the same path requested with and
    /// without gunSound produces two distinct AudioClip objects.
    /// </summary>
    private readonly Dictionary<string, AudioClip> _audioClipsGuns = [];
    private readonly Dictionary<string, Material> _materials = [];
    private readonly Dictionary<string, Mesh> _meshes = [];
    private readonly Dictionary<string, Texture2D> _textures = [];

    /// <summary>
    /// Every file reference in the manifest must resolve inside fileAccessBoundaryPath. The
    /// constructor throws on a missing directory, a missing manifest, a parse failure or an
    /// out-of-bounds path, so no partly built Addon is returned.
    /// </summary>
    public Addon(string addonFullPath, string fileAccessBoundaryPath)
    {
        if (!Directory.Exists(addonFullPath))
            throw new DirectoryNotFoundException("Could not resolve directory.");

        var manifestPath = Path.Combine(addonFullPath, "manifest.json");

        if (!File.Exists(manifestPath))
            throw new FileNotFoundException("The manifest file is missing. The full file name should be 'manifest.json'.");

        // The addon directory is passed so the parser can resolve relative manifest paths against
        // it.
        var result = AddonManifestParser.ParseJson(File.ReadAllText(manifestPath), addonFullPath);

        // Any parsing result other than the two known cases means an unhandled result type, so it
        // throws rather than continuing with no manifest.
        var manifest = result switch
        {
            AddonManifestParser.ParsingResult.InvalidManifest invalid
                => throw new Exception("The manifest is not valid. Errors:\n" +
                                     JoinValues(invalid.ValidationErrors, "\n")),
            AddonManifestParser.ParsingResult.Success success
                => success.Manifest,
            _ => throw new NotSupportedException("Unknown validation result")
        };

        // validate the final paths are within the file access boundary path
        foreach (var assetMapping in manifest.AssetMappings)
        foreach (var resourceReference in assetMapping.ResourceReferences)
            if (resourceReference is AssetReference.File file)
                PathValidator.ValidatePathIsPartOfBasePath(fileAccessBoundaryPath, file.FullPath);

        AddonFullPath = addonFullPath;
        Manifest = manifest;
        // A manifest marked disabled still loads fully. It only starts with Enabled false, which
        // callers can change through the setter.
        Enabled = !manifest.Disabled;
        // Without a manifest priority, the initializer's default of 0 stays in place.
        if (manifest.Priority != null) Priority = manifest.Priority.Value;
    }

    public string AddonFullPath { get; }

    public AddonManifest Manifest { get; }

    public bool Enabled { get; set; }
    public int Priority { get; set; } = DefaultAddonPriority;

    /// <summary>
    /// The GUID is the addon path relative to the BepInEx root. For example, with root
    /// C:\G\BepInEx, the addon path C:\G\BepInEx\plugins\SideloaderMint\Pack becomes
    /// "/plugins/SideloaderMint/Pack". The "/plugins" and "/SideloaderMint" segments then go
    /// through RemoveFirstOccurenceOf, and Substring(1) drops the leading slash.
    /// </summary>
    public string GUID =>
        RemoveFirstOccurenceOf(
            RemoveFirstOccurenceOf(
                AddonFullPath.Replace(Paths.BepInExRootPath, "").Replace("\\", "/"),
                "/plugins"),
            "/SideloaderMint").Substring(1);

    /// <summary>
    /// Only the bundle file part of the path is checked for existence. A missing file logs a
    /// warning and returns null instead of throwing. No cache is passed, so the asset is loaded
    /// from the cached bundle again on every call.
    /// </summary>
    public GameObject LoadPrefab(string path)
    {
        if (FileExists(GetAssetPath(path, out _)))
            return this.LoadAssetBundleAsset<GameObject>(path);

        Plugin.Log.LogWarning($"[{GUID}] no prefab defined at '{path}'");
        return null;
    }

    public Texture2D LoadTexture(AssetReference replacement)
    {
        if (replacement is not AssetReference.File file)
            throw new NotSupportedException("Only ReplacementAsset.LoadFromAddon is supported.");

        var path = file.FullPath;
        if (!FileExists(path))
            throw new FileNotFoundException($"Tried to load non-existent texture '{path}' from mod {GUID}");

        // The cache lookup comes after the existence check, so a cached texture whose file has
        // since disappeared still throws.
        if (_textures.TryGetValue(path, out var cachedTexture))
            return cachedTexture;

        // The 1x1 placeholder is stored in the cache before LoadImage runs. LoadImage then resizes
        // it and fills it with the decoded image.
        var texture = _textures[path] = new Texture2D(1, 1, TextureFormat.ARGB32, mipChain: false);
        texture.LoadImage(LoadBytes(path));
        return texture;
    }

    public Material LoadMaterial(AssetReference replacement) =>
        this.LoadAssetBundleAsset(replacement, _materials);

    public Mesh LoadMesh(AssetReference replacement) =>
        this.LoadAssetBundleAsset(replacement, _meshes);

    public AudioClip LoadAudioClip(AssetReference replacement, bool gunSound = false)
    {
        // A Silence reference maps to the shared silence file. Any other reference type throws.
        var path = replacement switch
        {
            AssetReference.File fileReference => fileReference.FullPath,
            AssetReference.Silence => Path.Combine(Constants.PluginDirectory, SilenceSoundFileRelativePath),
            _ => throw new NotSupportedException("Unknown AddonManifest.ResourceReference")
        };

        // This uses File.Exists directly rather than FileExists, so the "_mute" name is not
        // accepted here.
        if (!File.Exists(path))
            throw new FileNotFoundException($"Tried to load non-existent audio clip '{path}' from mod '{GUID}'");


        if (gunSound && _audioClipsGuns.TryGetValue(path, out var cachedAudioClip))
            return cachedAudioClip;

        if (!gunSound && _audioClips.TryGetValue(path, out var cachedAudioClipGun))
            return cachedAudioClipGun;

        // The file is copied into memory first so the BinaryReader reads from a MemoryStream.
        using var data = GetInputStream(path, out _);
        using var audioStream = new MemoryStream();
        data.CopyTo(audioStream);
        using var audioReader = new BinaryReader(audioStream);

        // Every clip receives the same name, regardless of its source file.
        var audioClip = audioReader.ToAudioClip("SLMAudioClip");

        if (gunSound)
            _audioClipsGuns[path] = audioClip;
        else _audioClips[path] = audioClip;

        return audioClip;
    }

    /// <summary>
    /// assetPath receives the text after the last colon, or null when there is none. The bundle
    /// cache is keyed by the bundle file path, so several assets from one bundle share a single
    /// loaded AssetBundle.
    /// </summary>
    public AssetBundle LoadAssetBundle(string path, out string assetPath)
    {
        var assetBundlePath = GetAssetPath(path, out assetPath);

        if (!_assetBundles.TryGetValue(assetBundlePath, out var cachedBundle))
            cachedBundle = _assetBundles[assetBundlePath] = AssetBundle.LoadFromMemory(LoadBytes(assetBundlePath));

        return cachedBundle;
    }

    /// <summary>
    /// This overload accepts only File references from the manifest and delegates using their
    /// normalized full path.
    /// </summary>
    public T LoadAssetBundleAsset<T>(AssetReference replacement, IDictionary<string, T> assetCache = null)
        where T : UnityEngine.Object
    {
        if (replacement is not AssetReference.File file)
            throw new NotSupportedException("Only ReplacementAsset.LoadFromAddon is supported.");

        var path = file.FullPath;

        return LoadAssetBundleAsset(path, assetCache);
    }

    /// <summary>
    /// The optional cache is keyed by the whole "bundle:asset" path, unlike the bundle cache, which
    /// uses only the file part.
    /// </summary>
    public T LoadAssetBundleAsset<T>(string path, IDictionary<string, T> assetCache = null)
        where T : UnityEngine.Object
    {
        Plugin.LogVerbose($"Loading asset from {path}");
        // The comparison with true is needed because the ?. operator yields a nullable bool. A
        // null cache skips the lookup entirely.
        if (assetCache?.TryGetValue(path, out var cachedAsset) == true) return cachedAsset;

        var bundle = LoadAssetBundle(path, out var assetPath);
        if (bundle == null)
        {
            Plugin.LogVerbose("Asset bundle is null, returning.");
            return null;
        }

        if (Plugin.PluginConfig.VerboseDebugLogsEnabled.Value)
        {
            Plugin.LogVerbose("Bundle found! Printing names of assets in bundle...");
            foreach (var assetName in bundle.GetAllAssetNames())
            {
                Plugin.LogVerbose(assetName);
            }
        }

        var asset = bundle.LoadAsset<T>(assetPath);

        // Whatever LoadAsset returns is cached, including null.
        if (assetCache != null) assetCache[path] = asset;
        return asset;
    }

    /// <inheritdoc cref="GetAssetPath(string, out string)" />
    public string GetAssetPath(AssetReference replacement)
    {
        if (replacement is not AssetReference.File file)
            throw new NotSupportedException("Only ReplacementAsset.LoadFromAddon is supported.");

        var path = file.FullPath;

        return GetAssetPath(path, out _);
    }

    /// <summary>
    ///     Transform an absolute path in the local filesystem into an absolute path to the bundle and the name of the asset.
    ///     '&lt;something&gt;.assets' will become 'BepInEx\&lt;path_to_that_file&gt;\&lt;something&gt;.assets',
    ///     then returned path/assetPath values
    /// </summary>
    public string GetAssetPath(string path, out string assetPath)
    {
        // The path must start with the BepInEx root, or Substring misplaces or throws. Example:
        // root C:\G\BepInEx and path C:\G\BepInEx\p\b.assets:Cube.prefab give
        // "p\b.assets:Cube.prefab" after Substring and TrimStart, then Split gives ["p\b.assets",
        // "Cube.prefab"]. Removing the root first also keeps the drive-letter colon out of the
        // split.
        var split = path
            .Substring(Paths.BepInExRootPath.Length)
            .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .Split(new[] { ':' }, System.StringSplitOptions.RemoveEmptyEntries);

        // When there are more than two parts, the middle ones are discarded and only the last
        // becomes the asset name.
        assetPath = split.Length > 1 ? split[split.Length - 1] : null;

        return Path.Combine(Paths.BepInExRootPath, split[0]);
    }

    private Stream GetInputStream(string fullPath, out long size)
    {
        if (!File.Exists(fullPath)) throw new FileNotFoundException($"'{fullPath}' does not exist in {GUID}");

        var fileStream = File.OpenRead(fullPath);
        size = fileStream.Length;
        return fileStream;
    }

    private byte[] LoadBytes(string fullPath)
    {
        using var stream = GetInputStream(fullPath, out var size);
        // The buffer is sized from the file length measured when the stream was opened.
        var content = new byte[size];
        stream.Read(content, 0, content.Length);
        return content;
    }

    public bool FileExists(string fullPath)
    {
        // "_mute" counts as existing even though no file has that name.
        return File.Exists(fullPath) || fullPath == "_mute";
    }
}
