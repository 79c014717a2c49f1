/*
 * After each interaction update on a tube-fed shotgun's handle, records a manual charge on the
 * shotgun's FirearmTag, except while the shotgun is in automatic mode. Shotguns without the tag
 * are skipped, and each step goes through the verbose logger.
 */
using FistVR;
using Cyneno.SideloaderMint.Patchers.Extensions;
using Cyneno.SideloaderMint.Patchers.Tags;
using UnityEngine;

namespace Cyneno.SideloaderMint.Patchers
{
    [HarmonyLib.HarmonyWrapSafe, HarmonyLib.HarmonyPriority(HarmonyLib.Priority.LowerThanNormal),
     HarmonyLib.HarmonyPatch(typeof(TubeFedShotgunHandle))]
    internal static class TubeFedShotgunHandlePatcher
    {
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(nameof(TubeFedShotgunHandle.UpdateInteraction))]
        private static void UpdateInteractionPostfix(TubeFedShotgunHandle __instance)
        {
            var tag = __instance.Shotgun.gameObject.GetComponent<FirearmTag>();
            // A missing or destroyed tag converts to false, so untagged shotguns exit here.
            if (!tag) return;

            var weaponName = __instance.Shotgun.ObjectWrapper.ItemID;

            Plugin.LogVerbose($"[{nameof(UpdateInteractionPostfix)}] Updating tag for shotgun '{weaponName}' " +
                              $"({tag})");

            // In automatic mode the handle update does not count as a charge; every other mode
            // goes on to the tag.
            if (__instance.Shotgun.Mode == TubeFedShotgun.ShotgunMode.Automatic)
            {
                Plugin.LogVerbose($"[{nameof(UpdateInteractionPostfix)}] Shotgun '{weaponName}' is in automatic " +
                                  $"mode");

                return;
            }

            tag.OnManualCharge();

            Plugin.LogVerbose($"[{nameof(UpdateInteractionPostfix)}] Successfully updated tag for " +
                              $"shotgun '{weaponName}' ({tag})");
        }
    }
}
