/*
 * Builds a case-insensitive table from audio-clip target names to the addon entry that replaces
 * them, taking each mapping's resource references and its optional volume and pitch ranges.
 * Initialize walks the addons in the order given, and the first addon to claim a target keeps it.
 * Entries persist across Initialize calls until Clear empties the table.
 */
using System.Collections.Generic;
using System.Linq;
using Cyneno.SideloaderMint.Addons;
using static Cyneno.SideloaderMint.Addons.AddonManifest;
using UnityEngine;

namespace Cyneno.SideloaderMint.AssetLoaders.Implementations
{
    internal class AudioClipLoader : IAssetLoader
    {
        /// <summary>
        /// Keys compare ordinal and case-insensitive, so targets 'Sfx/Shot' and 'sfx/shot' land on
        /// the same entry and the second one counts as a conflict.
        /// </summary>
        internal readonly Dictionary<string, AddonEntry> 
            AddonEntriesByTarget = new Dictionary<string, AddonEntry>(System.StringComparer.OrdinalIgnoreCase);

        public void Initialize(IEnumerable<Addon> addons)
        {
            foreach (Addon addon in addons)
            {
                foreach (AssetMapping assetMapping in addon.Manifest.AssetMappings
                             .Where(assetMapping => assetMapping.AssetType == AssetType.AudioClip))
                {
                    // A mapping whose type is AudioClip but which is not an Audio mapping yields
                    // null for all four ranges, through the null-conditional reads below.
                    AssetMapping.Audio audioMapping = assetMapping as AssetMapping.Audio;
                    float[] volumeRange = audioMapping?.VolumeRange;
                    float[] volumeMultiplierRange = audioMapping?.VolumeMultiplierRange;
                    float[] pitchRange = audioMapping?.PitchRange;
                    float[] pitchMultiplierRange = audioMapping?.PitchMultiplierRange;
                    
                    // One entry is shared by every target of this mapping.
                    AddonEntry addonEntry = new AddonEntry(addon, assetMapping.ResourceReferences, volumeRange, volumeMultiplierRange, pitchRange, pitchMultiplierRange);
                    
                    foreach (string target in assetMapping.Targets)
                    {
                        // An earlier addon, or an earlier mapping of the same addon, already holds
                        // the target, so the conflict is counted and logged and the existing entry
                        // is kept.
                        if (AddonEntriesByTarget.TryGetValue(target, out var existingValue))
                        {
                            MainLoader.TargetConflictsDuringLoadCount++;
                            Plugin.Log.LogInfo($"Conflict: [{addon.GUID}] AudioClip '{target}' is already replaced by addon: {existingValue.Addon.GUID}");
                            continue;
                        }

                        AddonEntriesByTarget[target] = addonEntry;
                    }
                }
            }
        }

        public void Clear()
        {
            AddonEntriesByTarget.Clear();
        }

        internal class AddonEntry
        {
            public AddonEntry(Addon addon, AssetReference[] resourceReferences, float[] volumeRange, float[] volumeMultiplierRange, float[] pitchRange, float[] pitchMultiplierRange)
            {
                Addon = addon;
                ResourceReferences = resourceReferences;
                VolumeRange = volumeRange;
                VolumeMultiplierRange = volumeMultiplierRange;
                PitchRange = pitchRange;
                PitchMultiplierRange = pitchMultiplierRange;
            }

            public Addon Addon { get; }
            public AssetReference[] ResourceReferences { get; }
            public float[] VolumeRange { get; }
            public float[] VolumeMultiplierRange { get; }
            public float[] PitchRange { get; }
            public float[] PitchMultiplierRange { get; }
        }
    }
}
