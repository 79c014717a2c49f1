/*
 * Swaps a firearm's sounds for add-on sounds through Harmony patches on FVRFireArm.
 * ReplaceFirearmAudioSet gives one firearm its own deep copy of its audio set. A coroutine then
 * fills that copy event by event from two asset trees: one keyed by the firearm's item ID and one
 * keyed by the audio set's name. It also stores per-circumstance slide and handle events in a
 * hidden FirearmTag component. Around PlayAudioEvent, LoadMag and EjectMag, each prefix stores a
 * copy of the events it changes in Harmony's __state, swaps in the add-on events, and the matching
 * postfix puts the stored copy back. Initialize must hand over both loaders first.
 */
using System;
using System.Collections;
using System.Linq;
using FistVR;
using HarmonyLib;
using Cyneno.SideloaderMint.AssetLoaders;
using Cyneno.SideloaderMint.AssetLoaders.Implementations;
using Cyneno.SideloaderMint.Common;
using Cyneno.SideloaderMint.Common.Coroutines;
using Cyneno.SideloaderMint.Common.Structures;
using Cyneno.SideloaderMint.Model;
using Cyneno.SideloaderMint.Patchers.Extensions;
using Cyneno.SideloaderMint.Patchers.Tags;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Cyneno.SideloaderMint.Patchers
{
    /// <summary>
    /// Low priority makes Harmony order these patches after higher-priority patches on the same
    /// methods.
    /// </summary>
    [HarmonyPriority(Priority.Low)]
    [HarmonyPatch(typeof(FVRFireArm))]
    internal static class FVRFireArmPatcher
    {
        /// <summary>
        /// Set only by Initialize. The tree of this loader is searched with the firearm's item ID
        /// as the first key, and a match there takes precedence over one from the audio-set loader.
        /// </summary>
        private static GunSoundLoader _gunSoundLoader;
        /// <summary>
        /// Its tree is searched with the audio set's name as the first key. It is used only when
        /// the item-ID tree has no sounds for the same event.
        /// </summary>
        private static GunAudioSetLoader _gunAudioSetLoader;

        /// <summary>
        /// Must run before any firearm is processed. Until it does, the mag and audio-event
        /// prefixes and ReplaceFirearmAudioSet log an error and change nothing.
        /// </summary>
        internal static void Initialize(GunSoundLoader gunSoundLoader, GunAudioSetLoader gunAudioSetLoader)
        {
            _gunSoundLoader = gunSoundLoader;
            _gunAudioSetLoader = gunAudioSetLoader;
        }

        /// <summary>
        /// HarmonyWrapSafe makes Harmony catch exceptions from the patch so the game's method still
        /// runs. The __state object filled here is handed by Harmony to the postfix of the same
        /// call.
        /// </summary>
        [HarmonyWrapSafe]
        [HarmonyPrefix]
        [HarmonyPatch(nameof(FVRFireArm.PlayAudioEvent))]
        private static void PlayAudioEvent_Prefix(FVRFireArm __instance, FirearmAudioEventType eType, ref PlayAudioEventSharedState __state) 
            => SharedAudioEventPrefix(__instance, eType, ref __state);

        /// <summary>
        /// Puts back the event the prefix swapped out, so the replacement lasts for this one
        /// PlayAudioEvent call only.
        /// </summary>
        [HarmonyWrapSafe]
        [HarmonyPostfix]
        [HarmonyPatch(nameof(FVRFireArm.PlayAudioEvent))]
        private static void PlayAudioEvent_Postfix(FVRFireArm __instance, ref PlayAudioEventSharedState __state) 
            => PlayAudioEventSharedPostfix(__instance, ref __state);

        /// <summary>
        /// The magazine being inserted is the method's own argument, and the event touched is
        /// MagazineIn.
        /// </summary>
        [HarmonyWrapSafe]
        [HarmonyPrefix]
        [HarmonyPatch("LoadMag")]
        private static void LoadMag_Prefix(FVRFireArmMagazine mag, FVRFireArm __instance, ref HandleMagOverrideSharedState __state)
            => SharedMagPrefix(mag, __instance, ref __state, GunEvent.Value.MagazineIn);

        /// <summary>
        /// The state is taken by value here because the postfix only reads it.
        /// </summary>
        [HarmonyWrapSafe]
        [HarmonyPostfix]
        [HarmonyPatch("LoadMag")]
        private static void LoadMag_Postfix(FVRFireArmMagazine mag, FVRFireArm __instance, HandleMagOverrideSharedState __state)
            => SharedMagPostfix(__instance, __state);

        /// <summary>
        /// EjectMag has no magazine parameter, so the firearm's current Magazine is read in the
        /// prefix, before the original method runs.
        /// </summary>
        [HarmonyWrapSafe]
        [HarmonyPrefix]
        [HarmonyPatch("EjectMag")]
        private static void EjectMag_Prefix(FVRFireArm __instance, ref HandleMagOverrideSharedState __state)
            => SharedMagPrefix(__instance.Magazine, __instance, ref __state, GunEvent.Value.MagazineOut);

        [HarmonyWrapSafe]
        [HarmonyPostfix]
        [HarmonyPatch("EjectMag")]
        private static void EjectMag_Postfix(FVRFireArm __instance, HandleMagOverrideSharedState __state)
            => SharedMagPostfix(__instance, __state);

        /// <summary>
        /// On every early return, state stays unset, so SharedMagPostfix returns without doing
        /// anything. Once the checks pass, state is filled before any lookup. As a result, the
        /// postfix restores the flag and both clips even when no sound was found or the replacement
        /// threw.
        /// </summary>
        private static void SharedMagPrefix(FVRFireArmMagazine magazine, FVRFireArm firearm, ref HandleMagOverrideSharedState state, GunEvent.Value gunEvent)
        {
            // The null-conditional chain yields null for a missing magazine, wrapper or ID, so one
            // test covers all three.
            var magazineItemId = magazine?.ObjectWrapper?.ItemID;

            if (magazineItemId == null || magazine == null)
            {
                Plugin.Log.LogWarning($"[HandleMagOverrideSharedPrefix] Did not replace audio for magazine because" +
                                            " its itemID is null.");

                return;
            }

            var firearmItemId = firearm?.ObjectWrapper?.ItemID;

            if (firearmItemId == null || firearm == null)
            {
                Plugin.Log.LogWarning($"[HandleMagOverrideSharedPrefix] Did not replace audio for magazine with" +
                                            $" ItemID '{magazineItemId}' because its parent firearm has a null" +
                                            $" ItemID.");

                return;
            }

            if (_gunSoundLoader == null || _gunAudioSetLoader == null)
            {
                Plugin.Log.LogError($"[HandleMagOverrideSharedPrefix] Failed to replace audio for magazine because" +
                                          $" 'FVRFireArmPatcher' has not been initialized yet.");

                return;
            }

            if (firearm?.AudioClipSet == null)
            {
                Plugin.Log.LogWarning($"[HandleMagOverrideSharedPrefix] Did not replace audio for magazine with" +
                                            $" ItemID '{magazineItemId}' because the AudioClipSet of the parent" +
                                            $" '{firearmItemId}' is null.");

                return;
            }

            // The set name is the first key for the audio-set tree, while the firearm ID is the
            // first key for the sound tree.
            var gunAudioSetName = firearm.AudioClipSet.name;

            // Both magazine events are deep-copied even though only one is replaced. This lets the
            // postfix assign the two fields back without tracking which one changed.
            state = new HandleMagOverrideSharedState(
                magazine,
                magazine.UsesOverrideInOut,
                firearm.AudioClipSet.MagazineIn.DeepCopy(),
                firearm.AudioClipSet.MagazineOut.DeepCopy()
            );

            // These joined strings appear only in log messages. The searches below pass their keys
            // separately.
            var replacementKeysString = string.Join(
                ":", 
                new [] { firearmItemId, gunEvent.ToString(), magazineItemId }
            );

            var fallbackKeysString = string.Join(
                ":", 
                new [] { gunAudioSetName, gunEvent.ToString(), magazineItemId }
            );

            Plugin.LogVerbose($"[HandleMagOverrideSharedPrefix] Attempting to replace firearm magazine audio" +
                                    $" for '{replacementKeysString}' and '{fallbackKeysString}'");

            // The key path is audio set, event, then magazine ID. For a set named setA inserting
            // magazine magB, the query is setA, MagazineIn, magB, and the first match is taken.
            var replacement = _gunAudioSetLoader.AssetTree?.Find(
                new AssetTree<AddonAsset>.FindBehaviour
                    .GetMostSpecificThatMatchesQueryAndIsAtLeastTheSameLevel(),
                gunAudioSetName,
                gunEvent.ToString(),
                magazineItemId
            ).FirstOrDefault();

            // The same three-level query, with the firearm's item ID in place of the set name.
            var fallback = _gunSoundLoader.AssetTree?.Find(
                new AssetTree<AddonAsset>.FindBehaviour
                    .GetMostSpecificThatMatchesQueryAndIsAtLeastTheSameLevel(),
                firearmItemId,
                gunEvent.ToString(),
                magazineItemId
            ).FirstOrDefault();

            try
            {
                // Comparing a null Length with 0 gives false, so a missing match, asset, mapping
                // or reference array all count as no sounds.
                var hasReplacementSounds = replacement?.Asset?.AssetMapping?.ResourceReferences?.Length > 0;
                var hasFallbackSounds = fallback?.Asset?.AssetMapping?.ResourceReferences?.Length > 0;

                if (hasReplacementSounds == false && hasFallbackSounds == false)
                {
                    Plugin.LogVerbose($"[HandleMagOverrideSharedPrefix] Did not replace audio for" +
                                            $" '{replacementKeysString}' and '{fallbackKeysString}' because" +
                                            $" they have no replacement sounds.");

                    return;
                }

                Plugin.LogVerbose($"[HandleMagOverrideSharedPrefix] Replacing audio for" +
                                        $" '{replacementKeysString}' and '{fallbackKeysString}'");

                // The flag is cleared only when a sound will be applied. SharedMagPostfix writes
                // back the value saved in state.
                magazine.UsesOverrideInOut = false;

                // When both trees match, the item-ID match is applied and the set-name match is
                // ignored.
                if (hasFallbackSounds)
                {
                    var addonAsset = fallback.Asset;
                    // The extension changes the event returned by GetAudioEventBy on the firearm's
                    // AudioClipSet. That set is the per-firearm copy if ReplaceFirearmAudioSet has
                    // run.
                    firearm.AudioClipSet.ReplaceAudioEventByGunEventFromAddonAsset(addonAsset, gunEvent);
                }
                else
                {
                    var addonAsset = replacement.Asset;
                    firearm.AudioClipSet.ReplaceAudioEventByGunEventFromAddonAsset(addonAsset, gunEvent);
                }
            }
            catch (Exception e)
            {
                // Errors are logged rather than rethrown. State was already set, so the postfix
                // still undoes any partial change.
                Plugin.Log.LogError(
                    $"[HandleMagOverrideSharedPrefix] Failed to replace audio for '{replacementKeysString}'" +
                        $" and '{fallbackKeysString}" +
                        $"\n- Cause: {e.GetType()}" +
                        $"\n- Message: {e.Message}");
            }
        }

        /// <summary>
        /// A null state, or a state without a magazine, means the prefix left early and nothing was
        /// changed.
        /// </summary>
        private static void SharedMagPostfix(FVRFireArm firearm, HandleMagOverrideSharedState state)
        {
            if (state == null)
            {
                return;
            }

            if (state.FirearmMagReference == null)
            {
                return;
            }

            Plugin.LogVerbose("[HandleMagOverrideSharedPostfix] Setting UsesOverrideInOut back " +
                                    $"to: {state.MagUsesOverride}");

            state.FirearmMagReference.UsesOverrideInOut = state.MagUsesOverride;

            // The clip fields are overwritten with the deep copies taken in the prefix. This
            // discards the replacement clips and the volume and pitch ranges applied for this
            // call.
            firearm.AudioClipSet.MagazineIn = state.FirearmMagInClip;
            firearm.AudioClipSet.MagazineOut = state.FirearmMagOutClip;
        }

        /// <summary>
        /// Applies only to bolt-slide-forward and handle-forward. It takes the audio event the
        /// FirearmTag last chose for the current circumstance and swaps it in for this single play.
        /// </summary>
        private static void SharedAudioEventPrefix(FVRFireArm firearm, FirearmAudioEventType fvrAudioEventType, ref PlayAudioEventSharedState state)
        {
            // Every other event type maps to null and returns at once, so ordinary sounds pass
            // through untouched.
            var gunEvent = fvrAudioEventType switch
            {
                FirearmAudioEventType.BoltSlideForward => GunEvent.Value.BoltSlideForward,
                FirearmAudioEventType.HandleForward => GunEvent.Value.HandleForward,
                _ => (GunEvent.Value?) null
            };

            if (gunEvent == null)
            {
                return;
            }

            // Unity's bool conversion treats a destroyed object the same as null.
            if (!firearm.ObjectWrapper)
            {
                return;
            }
            
            var itemID = firearm.ObjectWrapper.ItemID;

            if (itemID == null)
            {
                Plugin.Log.LogWarning($"[PlayAudioEventSharedPrefix] Did not replace audio for" +
                                            $" firearm because its ItemID is null.");

                return;
            }

            if (_gunSoundLoader == null || _gunAudioSetLoader == null)
            {
                Plugin.Log.LogError($"[PlayAudioEventSharedPrefix] Failed to replace audio for magazine" +
                                          $" because 'FVRFireArmPatcher' has not been initialized yet.");

                return;
            }

            if (!firearm.AudioClipSet)
            {
                Plugin.Log.LogWarning($"[PlayAudioEventSharedPrefix] Did not replace slide audio for" +
                                            $" firearm with ItemID '{itemID}' because the AudioClipSet" +
                                            $" of the instance is null.");

                return;
            }

            // The tag is added by ReplaceFirearmAudioSet. A firearm that never went through that
            // method has no tag, so this path logs an error.
            var firearmTag = firearm.GetComponent<FirearmTag>();

            if (!firearmTag)
            {
                Plugin.Log.LogError($"[PlayAudioEventSharedPrefix] Did not replace slide audio" +
                                          $" for firearm with ItemID '{itemID}' because FirearmTag" +
                                          $" is null.");

                return;
            }

            // Each call asks the tag for its latest circumstance event. What counts as latest is
            // decided inside FirearmTag.
            var replacement = fvrAudioEventType switch
            {
                FirearmAudioEventType.BoltSlideForward => firearmTag
                    .GetLatestSlideForwardCircumstanceAudioEvent(),
                
                FirearmAudioEventType.HandleForward => firearmTag
                    .GetLatestHandleForwardCircumstanceAudioEvent(),

                _ => null
            };

            // No saved circumstance event means the firearm plays its normal event, and state
            // stays null so the postfix skips it.
            if (replacement == null)
            {
                Plugin.LogVerbose($"[PlayAudioEventSharedPrefix] Did not replace audio for firearm with" +
                                        $" ItemID '{itemID}' because there is no available" +
                                        $" circumstance override.");

                return;
            }

            // The current event is deep-copied before it is replaced. The postfix can then restore
            // it after the replacement takes its place.
            var original = firearm.AudioClipSet.GetAudioEventBy(gunEvent.Value);

            state = new PlayAudioEventSharedState(gunEvent.Value, original.DeepCopy());
            firearm.AudioClipSet.ReplaceAudioEventBy(gunEvent.Value, replacement);
        }

        /// <summary>
        /// Returns early when the prefix did not replace anything. Otherwise it writes the saved
        /// copy back under the same event type.
        /// </summary>
        private static void PlayAudioEventSharedPostfix(FVRFireArm firearm, ref PlayAudioEventSharedState state)
        {
            if (state?.OriginalAudioEvent == null)
            {
                return;
            }

            Plugin.LogVerbose($"[PlayAudioEventSharedPostfix] Setting {state.Type} back to default clip.");

            firearm.AudioClipSet.ReplaceAudioEventBy(state.Type, state.OriginalAudioEvent);
        }

        /// <summary>
        /// Entry point that prepares a firearm for replacement audio. isModular changes only the
        /// log message. Calling it again copies the current, possibly already replaced, set and
        /// reuses the existing tag.
        /// </summary>
        public static void ReplaceFirearmAudioSet(FVRFireArm fvrFirearm, bool isModular)
        {
            // Without an object wrapper there is no item ID to search with, so the method returns
            // quietly.
            if (fvrFirearm.ObjectWrapper == null)
            {
                return;
            }

            var itemId = fvrFirearm.ObjectWrapper.ItemID;
            if (itemId == null)
            {
                Plugin.Log.LogWarning($"Did not replace audio for firearm because its ItemID is null.");

                return;
            }

            if (_gunSoundLoader == null || _gunAudioSetLoader == null)
            {
                Plugin.Log.LogError($"Failed to replace audio for firearm with ItemID '{itemId}' because" +
                                          $" 'FVRFireArmPatcher' has not been initialized yet.");

                return;
            }

            if (fvrFirearm.AudioClipSet == null)
            {
                Plugin.Log.LogWarning($"Did not replace audio for firearm with ItemID '{itemId}' because" +
                                            $" the AudioClipSet of the instance is null.");

                return;
            }

            // The name is read from the set in use before it is swapped for the copy, because the
            // audio-set tree is searched by it.
            var gunAudioSetName = fvrFirearm.AudioClipSet.name;

            if (isModular)
            {
                Plugin.Log.LogMessage($"Replacing/updating audio for modular firearm with ItemID" +
                                            $" '{itemId}' and audio set '{gunAudioSetName}'");
            }
            else
            {
                Plugin.Log.LogMessage($"Attempting to replace audio for firearm with ItemID" +
                                            $" '{itemId}' and audio set '{gunAudioSetName}'");
            }

            // All later edits go into this copy, which the firearm now owns, instead of the set
            // object it was referencing, which other firearms may also reference.
            var fvrFirearmAudioSet = fvrFirearm.AudioClipSet.DeepCopy();

            fvrFirearm.AudioClipSet = fvrFirearmAudioSet;

            var firearmTag = fvrFirearm.GetComponent<FirearmTag>();

            // The tag is added only once. HideAndDontSave keeps it out of the hierarchy view and
            // out of saved scenes.
            if (!firearmTag)
            {
                firearmTag = fvrFirearm.gameObject.AddComponent<FirearmTag>();
                firearmTag.hideFlags = HideFlags.HideAndDontSave;
            }

            // The coroutine spreads the per-event loading over several frames instead of doing it
            // all in this call.
            CoroutineRunner.Run(
                ReplaceFirearmAudioSetRoutine(fvrFirearmAudioSet, itemId, gunAudioSetName, firearmTag));
        }

        /// <summary>
        /// A fresh random GUID per run names every clip loaded from an add-on, so the clips share
        /// one recognisable name.
        /// </summary>
        private static readonly string ReplacementAudioClipName = Guid.NewGuid().ToString();

        /// <summary>
        /// Runs in three stages. MagazineIn comes first, then every other event, each followed by a
        /// one-frame wait. The circumstance events come last. Because they deep-copy the base
        /// BoltSlideForward and HandleForward events, they start from any add-on replacement
        /// already applied to those events.
        /// </summary>
        private static IEnumerator ReplaceFirearmAudioSetRoutine(
            FVRFirearmAudioSet firearmClipSetCopied,
            string itemID,
            string gunAudioSetName,
            FirearmTag firearmTag)
        {
            // Process mag audio first
            {
                ProcessGunEvent(firearmClipSetCopied, itemID, gunAudioSetName, GunEvent.Value.MagazineIn);
                // Yields one frame after the magazine event, as after every later event.
                yield return null;
            }

            foreach (var gunEvent in GunEvent.All)
            {
                // MagazineIn was handled above, so it is skipped here to avoid loading it twice.
                if (gunEvent == GunEvent.Value.MagazineIn)
                {
                    continue;
                }

                ProcessGunEvent(firearmClipSetCopied, itemID, gunAudioSetName, gunEvent);
                yield return null;
            }

            // This step has to come after the loop, or the saved circumstance events would copy
            // the unreplaced base events.
            SaveSlideForwardOverrideAudioEventsInFirearmTag(
                itemID, 
                gunAudioSetName, 
                firearmTag, 
                firearmClipSetCopied);

            SaveHandleForwardOverrideAudioEventsInFirearmTag(
                itemID,
                gunAudioSetName,
                firearmTag,
                firearmClipSetCopied);

            Plugin.LogVerbose($"FirearmTag initialization finished ({firearmTag})");
        }

        /// <summary>
        /// Replaces a single base event in the copied set. A match in the item-ID tree wins over
        /// one from the set-name tree, and the chosen asset's clips and ranges are written into the
        /// event in place.
        /// </summary>
        private static void ProcessGunEvent(FVRFirearmAudioSet firearmClipSetCopied, string itemID, string gunAudioSetName, GunEvent.Value gunEvent)
        {
            // Used only for log text. The searches pass itemID or the set name, plus the event, as
            // separate keys.
            var replacementKeysString = $"{itemID}:{gunEvent}";
            var fallbackKeysString = $"{gunAudioSetName}:{gunEvent}";

            Plugin.LogVerbose($"Attempting to replace firearm audio for '{replacementKeysString}'" +
                                    $" and '{fallbackKeysString}'");

            // The two-key query is set name then event, for example setA, BoltSlideForward. A null
            // loader or tree leaves replacement null.
            var replacement = _gunAudioSetLoader
                ?.AssetTree
                ?.Find(
                    new AssetTree<AddonAsset>.FindBehaviour.GetMostSpecificThatMatchesQuery(),
                    gunAudioSetName,
                    gunEvent.ToString()
                ).FirstOrDefault();

            var fallback = _gunSoundLoader
                ?.AssetTree
                ?.Find(
                    new AssetTree<AddonAsset>.FindBehaviour.GetMostSpecificThatMatchesQuery(),
                    itemID,
                    gunEvent.ToString()
                ).FirstOrDefault();

            try
            {
                var hasReplacementSounds = replacement?.Asset?.AssetMapping?.ResourceReferences?.Length > 0;
                var hasFallbackSounds = fallback?.Asset?.AssetMapping?.ResourceReferences?.Length > 0;

                // With no sounds from either tree, the event keeps whatever clips the copied set
                // already held.
                if (hasReplacementSounds == false && hasFallbackSounds == false)
                {
                    Plugin.LogVerbose($"Did not replace audio for '{replacementKeysString}' and" +
                                            $" '{fallbackKeysString}' because they have no replacement" +
                                            $" sounds.");

                    return;
                }

                if (hasFallbackSounds)
                {
                    var addonAsset = fallback.Asset;
                    firearmClipSetCopied.ReplaceAudioEventByGunEventFromAddonAsset(addonAsset, gunEvent);
                }
                else
                {
                    var addonAsset = replacement.Asset;
                    firearmClipSetCopied.ReplaceAudioEventByGunEventFromAddonAsset(addonAsset, gunEvent);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Failed to replace audio for '{replacementKeysString}'" +
                                          $" and '{fallbackKeysString}'" +
                                          $"\n- Cause: {e.GetType()}" +
                                          $"\n- Message: {e.Message}");
            }
        }

        /// <summary>
        /// For each bolt-slide-forward circumstance, builds an event from the base event and the
        /// best add-on match, and stores it in the tag under that circumstance code. Circumstances
        /// without sounds store nothing.
        /// </summary>
        private static void SaveSlideForwardOverrideAudioEventsInFirearmTag(
            string itemID,
            string gunAudioSetName,
            FirearmTag firearmTag,
            FVRFirearmAudioSet firearmAudioSet)
        {
            if (_gunAudioSetLoader == null || _gunSoundLoader == null)
            {
                return;
            }

            {
                foreach (var circumstanceCode in BoltSlideForwardCircumstance.All)
                {
                    Plugin.LogVerbose($"[SaveSlideForwardOverrideAudioEventsInFirearmTag] " +
                                            $"Attempting to find sound replacements for '{circumstanceCode}' for " +
                                            $"'{itemID}' and '{gunAudioSetName}'");

                    // The circumstance path adds keys below the event key, so each circumstance
                    // has its own branch in both trees.
                    var circumstanceTargetPath = BoltSlideForwardCircumstance.GetTargetPath(circumstanceCode);

                    // If the target path were a, b, the keys become setName, BoltSlideForward, a,
                    // b, logged as setName:BoltSlideForward:a:b.
                    var replacementKeys = new [] { gunAudioSetName, "BoltSlideForward" }
                        .ToList();
                    
                    var fallbackKeys = new [] { itemID, "BoltSlideForward" }
                        .ToList();

                    replacementKeys.AddRange(circumstanceTargetPath);
                    fallbackKeys.AddRange(circumstanceTargetPath);

                    var replacementKeysString = StringUtils.JoinValues(replacementKeys, ":");
                    var fallbackKeysString = StringUtils.JoinValues(fallbackKeys, ":");

                    Plugin.LogVerbose($"[SaveSlideForwardOverrideAudioEventsInFirearmTag] " +
                                            $"Attempting to load '{replacementKeysString}' and '{fallbackKeysString}'");

                    // Unlike the ?. used in ProcessGunEvent, the loaders are dereferenced directly
                    // here, which the null check at the top of the method makes possible.
                    var replacement = _gunAudioSetLoader
                        .AssetTree
                        ?.Find(
                            new AssetTree<AddonAsset>.FindBehaviour.GetMostSpecificThatMatchesQueryAndSpecifications(3, 4),
                            replacementKeys.ToArray()
                        ).FirstOrDefault();

                    var fallback = _gunSoundLoader
                        .AssetTree
                        ?.Find(
                            new AssetTree<AddonAsset>.FindBehaviour.GetMostSpecificThatMatchesQueryAndSpecifications(3, 4),
                            fallbackKeys.ToArray()
                        ).FirstOrDefault();

                    try
                    {
                        var hasReplacementSounds = replacement?.Asset?.AssetMapping?.ResourceReferences?.Length > 0;
                        var hasFallbackSounds = fallback?.Asset?.AssetMapping?.ResourceReferences?.Length > 0;

                        if (hasReplacementSounds == false && hasFallbackSounds == false)
                        {
                            Plugin.LogVerbose($"[SaveSlideForwardOverrideAudioEventsInFirearmTag]" +
                                                    $" Could not find '{replacementKeysString}' and '{fallbackKeysString}'");

                            // A missing match skips only this circumstance. The loop goes on with
                            // the next code.
                            continue;
                        }

                        Plugin.LogVerbose($"[SaveSlideForwardOverrideAudioEventsInFirearmTag]" +
                                                $" Saving '{replacementKeysString}' and '{fallbackKeysString}'" +
                                                $" in firearm tag");

                        // Each circumstance gets its own deep copy, so saving one never changes
                        // the base event or another circumstance's event.
                        var bsfAudioEvent = firearmAudioSet.BoltSlideForward.DeepCopy();

                        if (bsfAudioEvent == null)
                        {
                            continue;
                        }
                    
                        // Same precedence as the base events: the item-ID match is used when it
                        // has sounds.
                        var addonAsset = hasFallbackSounds ? fallback.Asset : replacement.Asset;

                        bsfAudioEvent.ReplaceClipsInAudioEvent(addonAsset);
                        // The copy now holds the add-on clips and ranges. SharedAudioEventPrefix
                        // later fetches it through GetLatestSlideForwardCircumstanceAudioEvent.
                        firearmTag.SaveBoltSlideForwardCircumstanceAudioEvent(bsfAudioEvent, circumstanceCode);
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogError(
                            $"[SaveSlideForwardOverrideAudioEventsInFirearmTag] Failed to replace audio for" +
                                $" '{replacementKeysString}' and '{fallbackKeysString}" +
                                $"\n- Cause: {e.GetType()}" +
                                $"\n- Message: {e.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors the slide-forward method for HandleForward. It walks the handle circumstances,
        /// builds keys under HandleForward, and saves results with
        /// SaveHandleForwardCircumstanceAudioEvent.
        /// </summary>
        private static void SaveHandleForwardOverrideAudioEventsInFirearmTag(
            string itemID,
            string gunAudioSetName,
            FirearmTag firearmTag,
            FVRFirearmAudioSet firearmAudioSet)
        {
            if (_gunAudioSetLoader == null || _gunSoundLoader == null)
            {
                return;
            }

            {
                foreach (var circumstanceCode in HandleForwardCircumstance.All)
                {
                    Plugin.LogVerbose($"[SaveHandleForwardOverrideAudioEventsInFirearmTag] " +
                                            $"Attempting to find sound replacements for '{circumstanceCode}' for " +
                                            $"'{itemID}' and '{gunAudioSetName}'");

                    var circumstanceTargetPath = HandleForwardCircumstance.GetTargetPath(circumstanceCode);

                    var replacementKeys = new [] { gunAudioSetName, "HandleForward" }
                        .ToList();
                    
                    var fallbackKeys = new [] { itemID, "HandleForward" }
                        .ToList();

                    replacementKeys.AddRange(circumstanceTargetPath);
                    fallbackKeys.AddRange(circumstanceTargetPath);

                    var replacementKeysString = StringUtils.JoinValues(replacementKeys, ":");
                    var fallbackKeysString = StringUtils.JoinValues(fallbackKeys, ":");

                    Plugin.LogVerbose($"[SaveHandleForwardOverrideAudioEventsInFirearmTag] " +
                                            $"Attempting to load '{replacementKeysString}' and '{fallbackKeysString}'");

                    var replacement = _gunAudioSetLoader
                        .AssetTree
                        ?.Find(
                            new AssetTree<AddonAsset>.FindBehaviour.GetMostSpecificThatMatchesQueryAndSpecifications(3, 4),
                            replacementKeys.ToArray()
                        ).FirstOrDefault();

                    var fallback = _gunSoundLoader
                        .AssetTree
                        ?.Find(
                            new AssetTree<AddonAsset>.FindBehaviour.GetMostSpecificThatMatchesQueryAndSpecifications(3, 4),
                            fallbackKeys.ToArray()
                        ).FirstOrDefault();

                    try
                    {
                        var hasReplacementSounds = replacement?.Asset?.AssetMapping?.ResourceReferences?.Length > 0;
                        var hasFallbackSounds = fallback?.Asset?.AssetMapping?.ResourceReferences?.Length > 0;

                        if (hasReplacementSounds == false && hasFallbackSounds == false)
                        {
                            Plugin.LogVerbose($"[SaveHandleForwardOverrideAudioEventsInFirearmTag]" +
                                                    $" Could not find '{replacementKeysString}' and '{fallbackKeysString}'");

                            continue;
                        }

                        Plugin.LogVerbose($"[SaveHandleForwardOverrideAudioEventsInFirearmTag]" +
                                                $" Saving '{replacementKeysString}' and '{fallbackKeysString}'" +
                                                $" in firearm tag");

                        // Copied from the HandleForward event in the per-firearm set, which
                        // ProcessGunEvent may already have replaced.
                        var handleForwardCircumstanceAudioEvent = firearmAudioSet.HandleForward.DeepCopy();

                        if (handleForwardCircumstanceAudioEvent == null)
                        {
                            continue;
                        }
                    
                        var addonAsset = hasFallbackSounds ? fallback.Asset : replacement.Asset;

                        handleForwardCircumstanceAudioEvent.ReplaceClipsInAudioEvent(addonAsset);
                        firearmTag.SaveHandleForwardCircumstanceAudioEvent(
                            handleForwardCircumstanceAudioEvent, circumstanceCode);
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogError(
                            $"[SaveHandleForwardOverrideAudioEventsInFirearmTag] Failed to replace audio for" +
                                $" '{replacementKeysString}' and '{fallbackKeysString}" +
                                $"\n- Cause: {e.GetType()}" +
                                $"\n- Message: {e.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Looks up the event for gunEvent in the set and changes that event in place, instead of
        /// assigning a new one.
        /// </summary>
        private static void ReplaceAudioEventByGunEventFromAddonAsset(this FVRFirearmAudioSet fvrFirearmAudioSet, AddonAsset addonAsset, GunEvent.Value gunEvent)
        {
            var fvrAudioEvent = fvrFirearmAudioSet.GetAudioEventBy(gunEvent);
            fvrAudioEvent.ReplaceClipsInAudioEvent(addonAsset);
        }

        /// <summary>
        /// Replaces the event's clip list with every clip the asset references, then applies any
        /// volume and pitch settings. The multipliers are drawn here, once per load, not on each
        /// play.
        /// </summary>
        private static void ReplaceClipsInAudioEvent(this AudioEvent audioEvent, AddonAsset addonAsset)
        {
            var newClips = new System.Collections.Generic.List<AudioClip>();

            // Every caller first checks that the reference array is non-empty, which the
            // null-forgiving operator relies on.
            foreach (var audioClipReference in addonAsset.AssetMapping!.ResourceReferences)
            {
                var audioClip = 
                    addonAsset.SourceAddon.LoadAudioClip(audioClipReference, gunSound: true);

                // Every loaded clip takes the shared GUID name.
                audioClip.name = ReplacementAudioClipName;
                newClips.Add(audioClip);
            }

            // The old clips are dropped entirely, not merged with the new ones.
            audioEvent.Clips = newClips;
            
            // A mapping of another kind makes all four ranges null, so only the clips change.
            var audioMapping = addonAsset.AssetMapping as Addons.AddonManifest.AssetMapping.Audio;
            var volumeRange = audioMapping?.VolumeRange;
            var volumeMultiplierRange = audioMapping?.VolumeMultiplierRange;
            var pitchRange = audioMapping?.PitchRange;
            var pitchMultiplierRange = audioMapping?.PitchMultiplierRange;

            // A fixed range replaces the event's range. Index 0 becomes the low end and index 1
            // the high end.
            if (volumeRange != null)
            {
                audioEvent.VolumeRange = new Vector2(volumeRange[0], volumeRange[1]);
            }

            // Each end is scaled by its own draw. With a range of 0.8 to 1.0, a multiplier range
            // of 0.5 to 1.5, and draws of 0.6 and 1.2, the result is 0.48 to 1.2.
            if (volumeMultiplierRange != null)
            {
                // This runs after the fixed range is set, so when both are given the multiplier
                // scales the add-on's range rather than the original one.
                var nextRangeX = Random.Range(volumeMultiplierRange[0], volumeMultiplierRange[1]);
                var nextRangeY = Random.Range(volumeMultiplierRange[0], volumeMultiplierRange[1]);

                audioEvent.VolumeRange = new Vector2(
                    audioEvent.VolumeRange.x * nextRangeX, audioEvent.VolumeRange.y * nextRangeY);
            }

            if (pitchRange != null)
            {
                audioEvent.PitchRange = new Vector2(pitchRange[0], pitchRange[1]);
            }

            // Pitch follows the same rule as volume: a fixed range first, then independent random
            // scaling of the low and high ends.
            if (pitchMultiplierRange != null)
            {
                var nextRangeX = Random.Range(pitchMultiplierRange[0], pitchMultiplierRange[1]);
                var nextRangeY = Random.Range(pitchMultiplierRange[0], pitchMultiplierRange[1]);

                audioEvent.PitchRange = new Vector2(
                    audioEvent.PitchRange.x * nextRangeX, audioEvent.PitchRange.y * nextRangeY);
            }
        }
    
        /// <summary>
        /// Holds what SharedMagPrefix changed: the magazine, its original override flag, and deep
        /// copies of both magazine events, for SharedMagPostfix to put back.
        /// </summary>
        private class HandleMagOverrideSharedState
        {
            public HandleMagOverrideSharedState(FVRFireArmMagazine firearmMagReference, bool magUsesOverride, AudioEvent firearmMagInClip, AudioEvent firearmMagOutClip)
            {
                FirearmMagReference = firearmMagReference;
                MagUsesOverride = magUsesOverride;
                FirearmMagInClip = firearmMagInClip;
                FirearmMagOutClip = firearmMagOutClip;
            }

            public FVRFireArmMagazine FirearmMagReference { get; }
            public bool MagUsesOverride { get; }
            public AudioEvent FirearmMagInClip { get; }
            public AudioEvent FirearmMagOutClip { get; }
        }

        /// <summary>
        /// Holds which of the two slide events was replaced and a deep copy of what it held before,
        /// for PlayAudioEventSharedPostfix.
        /// </summary>
        private class PlayAudioEventSharedState
        {
            public PlayAudioEventSharedState(GunEvent.Value type, AudioEvent originalAudioEvent)
            {
                OriginalAudioEvent = originalAudioEvent;
                Type = type;
            }

            public AudioEvent OriginalAudioEvent { get; }
            public GunEvent.Value Type { get; }
        }
    }
}
