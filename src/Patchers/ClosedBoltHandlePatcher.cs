/*
 * Reports bolt-handle actions on closed-bolt firearms to the weapon's FirearmTag component, if it
 * has one. After each interaction update, the tag records a manual charge unless the bolt is held
 * open. Around UpdateHandle, the prefix notes whether the handle sat at its lock angle on a
 * slappable rotating catch. The postfix reports a handle slap only if the handle has since left
 * that angle. Harmony passes the same __state from prefix to postfix within one call.
 */
using FistVR;
using Cyneno.SideloaderMint.Patchers.Extensions;
using Cyneno.SideloaderMint.Patchers.Tags;
using UnityEngine;

namespace Cyneno.SideloaderMint.Patchers
{
    [HarmonyLib.HarmonyWrapSafe, HarmonyLib.HarmonyPriority(HarmonyLib.Priority.LowerThanNormal),
     HarmonyLib.HarmonyPatch(typeof(ClosedBoltHandle))]
    internal static class ClosedBoltHandlePatcher
    {
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(nameof(ClosedBoltHandle.UpdateInteraction))]
        private static void UpdateInteractionPostfix(ClosedBoltHandle __instance)
        {
            var tag = __instance.Weapon.gameObject.GetComponent<FirearmTag>();
            // Unity's bool conversion treats a missing or destroyed component as false, so weapons
            // without the tag are skipped.
            if (!tag) return;

            var weaponName = __instance.Weapon.ObjectWrapper.ItemID;

            Plugin.LogVerbose($"[{nameof(UpdateInteractionPostfix)}] Updating tag for firearm '{weaponName}' " +
                              $"({tag})");

            // A held-open bolt does not count as a charge; the charge is recorded only once the
            // bolt is free.
            if (__instance.Weapon.IsBoltHeldOpen())
            {
                Plugin.LogVerbose($"[{nameof(UpdateInteractionPostfix)}] Bolt of firearm '{weaponName}' is held open");
                return;
            }

            tag.OnManualCharge();

            Plugin.LogVerbose($"[{nameof(UpdateInteractionPostfix)}] Successfully updated tag for firearm " +
                              $"'{weaponName}' ({tag})");
        }

        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(nameof(ClosedBoltHandle.UpdateHandle))]
        private static void UpdateHandlePrefix(ClosedBoltHandle __instance,
                                               ref UpdateHandleSharedState __state)
        {
            /* We need to save these states here, because the underlying method will assume the bolt to have been
             * slapped into lock position. That will cause some conditions in the following method to be skipped. */

            if (__instance is not { m_hasRotCatch: true, IsSlappable: true, m_isAtLockAngle: true }) return;

            // __state stays null when these conditions fail, and the postfix reads that as no slap
            // being possible.
            __state = new(boltCanBeSlappedInPrefix: true);
        }

        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(nameof(ClosedBoltHandle.UpdateHandle))]
        private static void UpdateHandlePostfix(ClosedBoltHandle __instance,
                                                ref UpdateHandleSharedState __state)
        {
            if (__state == null) return;

            var tag = __instance.Weapon.gameObject.GetComponent<FirearmTag>();
            if (!tag) return;

            // The slap is inferred from the change: at lock angle before UpdateHandle, away from
            // it after.
            if (__state.BoltCanBeSlappedInPrefix && !__instance.m_isAtLockAngle) tag.OnHandleSlap();
        }

        /// <summary>
        /// Carries the single prefix flag to the postfix; as a class, a null reference means the
        /// prefix set nothing.
        /// </summary>
        private class UpdateHandleSharedState
        {
            public readonly bool BoltCanBeSlappedInPrefix;

            public UpdateHandleSharedState(bool boltCanBeSlappedInPrefix)
            {
                BoltCanBeSlappedInPrefix = boltCanBeSlappedInPrefix;
            }
        }
    }
}
