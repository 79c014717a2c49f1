/*
 * After each ClosedBolt interaction update on a weapon that has a FirearmTag, records a manual
 * charge on the tag unless the bolt is held open, and logs each step through the verbose logger.
 * Weapons without the tag are left alone.
 */
using FistVR;
using Cyneno.SideloaderMint.Patchers.Extensions;
using Cyneno.SideloaderMint.Patchers.Tags;
using UnityEngine;

namespace Cyneno.SideloaderMint.Patchers
{
    [HarmonyLib.HarmonyWrapSafe, HarmonyLib.HarmonyPriority(HarmonyLib.Priority.LowerThanNormal), HarmonyLib.HarmonyPatch(typeof(ClosedBolt))]
    internal static class ClosedBoltPatcher
    {
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(nameof(ClosedBolt.UpdateInteraction))]
        private static void UpdateInteractionPostfix(ClosedBolt __instance)
        {
            var tag = __instance.Weapon.gameObject.GetComponent<FirearmTag>();
            // A missing or destroyed tag converts to false, so untagged weapons exit before any
            // logging.
            if (!tag) return;

            var weaponName = __instance.Weapon.ObjectWrapper.ItemID;

            Plugin.LogVerbose($"[{nameof(UpdateInteractionPostfix)}] Updating tag for firearm '{weaponName}' " +
                              $"({tag})");

            // A bolt locked back is not a completed charge, so the tag is not updated.
            if (__instance.Weapon.IsBoltHeldOpen())
            {
                Plugin.LogVerbose($"[{nameof(UpdateInteractionPostfix)}] Bolt of firearm '{weaponName}' is held open");
                return;
            }

            tag.OnManualCharge();

            Plugin.LogVerbose($"[{nameof(UpdateInteractionPostfix)}] Successfully updated tag for firearm " +
                              $"'{weaponName}' ({tag})");
        }
    }
}
