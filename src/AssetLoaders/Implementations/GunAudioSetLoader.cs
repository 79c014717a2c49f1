/*
 * Collects gun-audio-set mappings into an asset tree whose targets have four segments.
 */
using static Cyneno.SideloaderMint.Addons.AddonManifest;

namespace Cyneno.SideloaderMint.AssetLoaders.Implementations
{
    internal class GunAudioSetLoader : BaseAssetTreeLoader
    {
        protected override AssetType SupportedAssetType => AssetType.GunAudioSet;
        protected override int TargetSegmentsCount => 4;
    }
}
