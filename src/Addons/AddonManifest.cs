/*
 * Immutable domain form of a parsed manifest: its revision, its asset mappings, a disabled flag
 * and an optional priority. Each AssetMapping ties an asset type and target names to resource
 * references, and the Audio subclass adds volume and pitch ranges. A resource reference is either
 * a File with a normalized absolute path or a path-less Silence.
 */
namespace Cyneno.SideloaderMint.Addons;

internal class AddonManifest
{
    public AddonManifest(string manifestRevision, AssetMapping[] assetMappings, bool disabled, int? priority)
    {
        ManifestRevision = manifestRevision;
        AssetMappings = assetMappings;
        Disabled = disabled;
        Priority = priority;
    }

    public string ManifestRevision { get; }

    public AssetMapping[] AssetMappings { get; }

    public bool Disabled { get; }

    public int? Priority { get; }

    /// <summary>
    /// In manifest revision 2, the asset names support wildcards through the asterisk symbol (*).
    /// </summary>
    /// <returns>Whether this manifest version uses asterisk syllables in the asset name.</returns>
    public bool UsesAsterisksAsWildcardsInTargetField() => ManifestRevision != "1";

    /// <summary>
    /// Targets and ResourceReferences can be empty arrays when the manifest gives neither singular
    /// nor plural entries.
    /// </summary>
    public class AssetMapping
    {
        public AssetMapping(AssetType assetType, string[] targets, AssetReference[] resourceReferences)
        {
            AssetType = assetType;
            Targets = targets;
            ResourceReferences = resourceReferences;
        }

        public AssetType AssetType { get; }

        public string[] Targets { get; }

        public AssetReference[] ResourceReferences { get; }

        public sealed class Audio : AssetMapping
        {
            public Audio(
                AssetType assetType,
                string[] targets,
                AssetReference[] resourceReferences,
                float[] volumeRange,
                float[] volumeMultiplierRange,
                float[] pitchRange,
                float[] pitchMultiplierRange
            ) : base(assetType, targets, resourceReferences)
            {
                VolumeRange = volumeRange;
                VolumeMultiplierRange = volumeMultiplierRange;
                PitchRange = pitchRange;
                PitchMultiplierRange = pitchMultiplierRange;
            }

            /// <summary>
            /// The range arrays are stored exactly as the mapper supplies them. Their lengths and
            /// ordering are not checked here.
            /// </summary>
            public float[] VolumeRange { get; }
            public float[] VolumeMultiplierRange { get; }
            public float[] PitchRange { get; }
            public float[] PitchMultiplierRange { get; }
        }
    }

    public abstract class AssetReference
    {
        public sealed class File : AssetReference
        {
            public File(string fullPath)
            {
                // GetFullPath resolves ".." segments before the Addon boundary check compares
                // paths. For example, C:\G\BepInEx\plugins\P\..\..\x.png becomes
                // C:\G\BepInEx\x.png.
                FullPath = System.IO.Path.GetFullPath(fullPath);
            }

            public string FullPath { get; }

            public override string ToString() => FullPath;
        }

        /// <summary>
        /// A Silence reference carries no path. Addon.LoadAudioClip maps it to the shared silence
        /// file, and the other Addon loaders reject it.
        /// </summary>
        public sealed class Silence : AssetReference;
    }

    public enum AssetType
    {
        Texture,
        Prefab,
        Mesh,
        Material,
        AudioClip,
        /// <summary>
        /// Only the revision 2 mapper produces GunSound and GunAudioSet.
        /// </summary>
        GunSound,
        GunAudioSet
    }
}
