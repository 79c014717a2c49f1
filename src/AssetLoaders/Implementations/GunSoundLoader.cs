/*
 * Collects gun-sound mappings into an asset tree whose targets have four segments.
 */
using static Cyneno.SideloaderMint.Addons.AddonManifest;

namespace Cyneno.SideloaderMint.AssetLoaders.Implementations
{
    internal class GunSoundLoader : BaseAssetTreeLoader
    {
        protected override AssetType SupportedAssetType => AssetType.GunSound;
        protected override int TargetSegmentsCount => 4;
    }
}
