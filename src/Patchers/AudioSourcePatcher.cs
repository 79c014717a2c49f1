/*
 * Before every AudioSource.Play(ulong) call, replaces the source's clip with one of the
 * replacement clips that the audio clip loader registered under the original clip's name. It can
 * then also randomize volume and pitch from ranges stored on that entry. Initialize must receive
 * the loader first; until then each play of a named clip only logs an error. The new clip keeps
 * the original name, so later plays of the same source find the same entry and pick again. An
 * exception while loading or applying is logged, and the play goes on with whatever clip the
 * source holds at that point.
 */
using System;
using Cyneno.SideloaderMint.AssetLoaders.Implementations;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace Cyneno.SideloaderMint.Patchers
{
    [HarmonyLib.HarmonyWrapSafe, HarmonyLib.HarmonyPatch(typeof(AudioSource))]
    internal static class AudioSourcePatcher
    {
        /// <summary>
        /// Null until Initialize runs, and checked on every prefix call.
        /// </summary>
        private static AudioClipLoader _audioClipLoader;

        // One generator for all plays; generators made within the same clock tick pick alike.
        private static readonly Random _random = new();

        internal static void Initialize(AudioClipLoader audioClipLoader)
        {
            _audioClipLoader = audioClipLoader;
        }

        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(nameof(AudioSource.Play), typeof(ulong))]
        // ReSharper disable once UnusedMember.Local
        private static void PlayPrefix(AudioSource __instance)
        {
            // A source without a clip yields null here and is left untouched.
            var clipName = __instance.clip?.name;

            if (clipName == null)
                return;

            Plugin.Log.LogDebug($"Attempting to replace AudioClip '{__instance.clip}'");

            if (_audioClipLoader == null)
            {
                Plugin.Log.LogError($"Did not replace AudioClip '{__instance.clip}' because " +
                                    $"'{nameof(AudioSourcePatcher)}' has not been initialized yet.");

                return;
            }

            // The key is the clip's name, so any clip whose name matches a registered target is
            // replaced.
            if (!_audioClipLoader.AddonEntriesByTarget.TryGetValue(clipName, out var addonEntry))
            {
                Plugin.LogVerbose($"Did not replace AudioClip '{__instance.clip}' because it has no " +
                                  "replacement sounds.");

                return;
            }

            try
            {
                // Next(n) returns 0 to n-1, so each reference is equally likely; with 3 references
                // the index is 0, 1 or 2. An empty array gives index 0, and the indexing then
                // throws into the catch below.
                var resourceIndex = _random.Next(addonEntry.ResourceReferences.Length);
                var resource = addonEntry.ResourceReferences[resourceIndex];

                var clip = addonEntry.Addon.LoadAudioClip(resource, false);
                // Copying the original name keeps the lookup key stable, since the next prefix on
                // this source reads __instance.clip.name again.
                clip.name = __instance.clip.name;
                __instance.clip = clip;

                // These are null if they weren't defined in the Mod Manifest.
                var volumeRange = addonEntry.VolumeRange;
                var volumeMultiplierRange = addonEntry.VolumeMultiplierRange;
                var pitchRange = addonEntry.PitchRange;
                var pitchMultiplierRange = addonEntry.PitchMultiplierRange;

                // Each range is read as [0] to [1]. Volume is set first and the multiplier applied
                // after, so volume 0.8 with multiplier 0.5 gives 0.4. A multiplier alone scales
                // the source's existing volume.
                if (volumeRange != null)
                {
                    var volume = UnityEngine.Random.Range(volumeRange[0], volumeRange[1]);
                    __instance.volume = volume;
                }

                if (volumeMultiplierRange != null)
                {
                    var multiplier = UnityEngine.Random.Range(volumeMultiplierRange[0], volumeMultiplierRange[1]);
                    __instance.volume *= multiplier;
                }

                // Pitch uses the same set-then-multiply order as volume.
                if (pitchRange != null)
                {
                    var pitch = UnityEngine.Random.Range(pitchRange[0], pitchRange[1]);
                    __instance.pitch = pitch;
                }

                if (pitchMultiplierRange != null)
                {
                    var multiplier = UnityEngine.Random.Range(pitchMultiplierRange[0], pitchMultiplierRange[1]);
                    __instance.pitch *= multiplier;
                }

                Plugin.Log.LogDebug($"Successfully replaced AudioClip '{__instance.clip}'");
            }
            catch (Exception exception)
            {
                // addonEntry is always set here, because the try block runs only after the lookup
                // succeeded.
                Plugin.Log.LogError($"Failed to load AudioClip '{__instance.clip}' from mod " +
                                    $"'{addonEntry.Addon.GUID}'" +
                                    $"\n- Cause: {exception.GetType()}" +
                                    $"\n- Message: {exception.Message}");
            }
        }
    }
}
