namespace Cyneno.SideloaderMint.Addons.Data.Model;

/// <summary>
/// The older loader's manifest format. Properties it has beyond these are ignored.
/// </summary>
internal class AddonManifestRevision1Dto
{
    public string ManifestRevision { get; set; }

    public AssetMappingDto[] AssetMappings { get; set; }

    public class AssetMappingDto
    {
        public AssetTypeDto? Type { get; set; }

        public string Path { get; set; }

        public string Target { get; set; }
    }

    public enum AssetTypeDto
    {
        Texture,
        Prefab,
        Mesh,
        Material,
        AudioClip
    }
}
