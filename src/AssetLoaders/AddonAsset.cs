/*
 * Pairs one asset mapping from an addon manifest with the addon it came from, so a tree lookup can
 * load the mapped resource from its own source.
 */
using Cyneno.SideloaderMint.Addons;
using static Cyneno.SideloaderMint.Addons.AddonManifest;

namespace Cyneno.SideloaderMint.AssetLoaders
{
    internal class AddonAsset
    {
        public AddonAsset(AssetMapping assetMapping, Addon addon)
        {
            AssetMapping = assetMapping;
            SourceAddon = addon;
        }

        public AssetMapping AssetMapping { get; }
        public Addon SourceAddon { get; }
    }
}
