namespace Cyneno.SideloaderMint.AssetLoaders;

/// <summary>
/// Whether an object comes from the game's shared assets, and if so, whether it may take replacements
/// that are not cached yet.
/// </summary>
internal enum SharedAssetInfo
{
    NotShared,
    SharedDoNotAllowNew
}
