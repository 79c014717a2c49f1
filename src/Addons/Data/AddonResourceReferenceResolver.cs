using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Cyneno.SideloaderMint.Addons.Data;

internal static class AddonResourceReferenceResolver
{
    private const string MutePath = "_mute";

    /// <summary>
    /// Each path becomes a file in the addon's folder, in order. For the audio types, "_mute" becomes
    /// silence.
    /// </summary>
    public static AddonManifest.AssetReference[] ResolveFromPaths(IEnumerable<string> paths, string addonFullPath, bool isAudioType) =>
        paths.Select(path => isAudioType && path == MutePath
                ? new AddonManifest.AssetReference.Silence()
                : (AddonManifest.AssetReference)new AddonManifest.AssetReference.File(Path.Combine(addonFullPath, path)))
            .ToArray();
}
