/*
 * Converts revision 1 and revision 2 manifest DTOs into AddonManifest objects, with paths resolved
 * against the addon directory. A revision 1 mapping always has one target and one file, is never
 * disabled and has no priority. Revision 2 merges the singular and plural fields, drops mappings
 * marked disabled, and builds Audio mappings for the three audio types. A missing required field
 * throws NullReferenceException, and an unmapped or null type throws Exception.
 */
using System.IO;
using System.Linq;
using Cyneno.SideloaderMint.Addons.Data.Model;

namespace Cyneno.SideloaderMint.Addons.Data;

internal static class AddonManifestMapper
{
    public static AddonManifest ToDomain(this AddonManifestRevision1Dto dto, string addonFullPath)
    {
        var manifestRevision = dto.ManifestRevision ?? throw new System.NullReferenceException("Manifest revision is null");

        return new AddonManifest(
            manifestRevision: manifestRevision,
            assetMappings: dto.AssetMappings?.Select(assetMappingDto => assetMappingDto.ToDomain(addonFullPath)).ToArray() ?? [],
            disabled: false,
            priority: null);
    }

    public static AddonManifest.AssetMapping ToDomain(this AddonManifestRevision1Dto.AssetMappingDto dto, string addonFullPath)
    {
        var path = dto.Path ?? throw new System.NullReferenceException("Path is null");

        // If the manifest path is rooted, Path.Combine returns it unchanged. The boundary check in
        // the Addon constructor is what confines it.
        var absolutePath = Path.Combine(addonFullPath, path);

        return new AddonManifest.AssetMapping(
            assetType: dto.Type.ToDomain(),
            targets: [dto.Target ?? throw new System.NullReferenceException("Target is null")],
            resourceReferences: new[] { new AddonManifest.AssetReference.File(absolutePath) });
    }

    /// <summary>
    /// Only five types exist in revision 1, so GunSound and GunAudioSet cannot come from a revision
    /// 1 manifest. A null type reaches the default arm and throws.
    /// </summary>
    public static AddonManifest.AssetType ToDomain(this AddonManifestRevision1Dto.AssetTypeDto? dto) => dto switch
    {
        AddonManifestRevision1Dto.AssetTypeDto.Texture => AddonManifest.AssetType.Texture,
        AddonManifestRevision1Dto.AssetTypeDto.Prefab => AddonManifest.AssetType.Prefab,
        AddonManifestRevision1Dto.AssetTypeDto.Mesh => AddonManifest.AssetType.Mesh,
        AddonManifestRevision1Dto.AssetTypeDto.Material => AddonManifest.AssetType.Material,
        AddonManifestRevision1Dto.AssetTypeDto.AudioClip => AddonManifest.AssetType.AudioClip,

        _ => throw new System.Exception("Unknown asset type")
    };

    public static AddonManifest ToDomain(this AddonManifestRevision2Dto dto, string addonFullPath)
    {
        var manifestRevision = dto.ManifestRevision ?? throw new System.NullReferenceException("Manifest revision is null");
        var disabled = dto.Disabled ?? false;

        return new AddonManifest(
            manifestRevision: manifestRevision,
            assetMappings: dto.AssetMappings?.Where(assetMappingDto => assetMappingDto.Disabled != true)
                .Select(assetMappingDto => assetMappingDto.ToDomain(addonFullPath)).ToArray() ?? [],
            disabled: disabled,
            priority: dto.Priority);
    }

    public static AddonManifest.AssetMapping ToDomain(this AddonManifestRevision2Dto.AssetMappingDto dto, string addonFullPath)
    {
        // Plural entries come first and the singular entry is appended. For example, Targets
        // ["a","b"] with Target "c" gives ["a","b","c"], and both absent gives an empty list.
        var targets = dto.Targets?.ToList() ?? [];
        if (dto.Target != null) targets.Add(dto.Target);

        var paths = dto.Paths?.ToList() ?? [];
        if (dto.Path != null) paths.Add(dto.Path);

        var isAudioType = dto.Type is AddonManifestRevision2Dto.AssetTypeDto.AudioClip or AddonManifestRevision2Dto.AssetTypeDto.GunAudioSet
            or AddonManifestRevision2Dto.AssetTypeDto.GunSound;

        var resourceReferences = AddonResourceReferenceResolver.ResolveFromPaths(paths, addonFullPath, isAudioType);

        // Audio mappings carry the DTO's volume and pitch ranges unchanged, including when they
        // are absent.
        return isAudioType ? new AddonManifest.AssetMapping.Audio(
            assetType: dto.Type.ToDomain(),
            targets: targets.ToArray(),
            resourceReferences: resourceReferences.ToArray(),
            volumeRange: dto.SoundVolume,
            volumeMultiplierRange: dto.SoundVolumeMultiplier,
            pitchRange: dto.SoundPitch,
            pitchMultiplierRange: dto.SoundPitchMultiplier
        ) : new AddonManifest.AssetMapping(
            assetType: dto.Type.ToDomain(),
            targets: targets.ToArray(),
            resourceReferences: resourceReferences.ToArray()
        );
    }

    /// <summary>
    /// A null type reaches the default arm and throws.
    /// </summary>
    public static AddonManifest.AssetType ToDomain(this AddonManifestRevision2Dto.AssetTypeDto? dto) => dto switch
    {
        AddonManifestRevision2Dto.AssetTypeDto.Texture => AddonManifest.AssetType.Texture,
        AddonManifestRevision2Dto.AssetTypeDto.Prefab => AddonManifest.AssetType.Prefab,
        AddonManifestRevision2Dto.AssetTypeDto.Mesh => AddonManifest.AssetType.Mesh,
        AddonManifestRevision2Dto.AssetTypeDto.Material => AddonManifest.AssetType.Material,
        AddonManifestRevision2Dto.AssetTypeDto.AudioClip => AddonManifest.AssetType.AudioClip,
        AddonManifestRevision2Dto.AssetTypeDto.GunSound => AddonManifest.AssetType.GunSound,
        AddonManifestRevision2Dto.AssetTypeDto.GunAudioSet => AddonManifest.AssetType.GunAudioSet,

        _ => throw new System.Exception("Unknown asset type")
    };
}
