/*
 * Gives the shape of a revision 2 addon manifest: an optional disabled flag and priority, and a
 * list of mappings. Each mapping names one or more targets and one or more source paths of one
 * asset type, with optional sound volume and pitch values or multipliers.
 */
namespace Cyneno.SideloaderMint.Addons.Data.Model;

internal class AddonManifestRevision2Dto
{
    public string ManifestRevision { get; set; }

    public bool? Disabled { get; set; }

    public int? Priority { get; set; }

    public AssetMappingDto[] AssetMappings { get; set; }

    public class AssetMappingDto
    {
        public bool? Disabled { get; set; }

        public AssetTypeDto? Type { get; set; }

        public string Target { get; set; }

        public string[] Targets { get; set; }

        public string Path { get; set; }

        public string[] Paths { get; set; }

        public float[] SoundVolume { get; set; }

        public float[] SoundVolumeMultiplier { get; set; }

        public float[] SoundPitch { get; set; }

        public float[] SoundPitchMultiplier { get; set; }
    }

    public enum AssetTypeDto
    {
        Texture,
        Prefab,
        Mesh,
        Material,
        AudioClip,
        GunSound,
        GunAudioSet
    }
}
