/*
 * Lets each asset loader take the addons to load and later drop them.
 */
using System.Collections.Generic;
using Cyneno.SideloaderMint.Addons;

namespace Cyneno.SideloaderMint.AssetLoaders;

internal interface IAssetLoader
{
    void Initialize(IEnumerable<Addon> addons);

    void Clear();
}
