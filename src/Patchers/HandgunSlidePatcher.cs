/*
 * When a hand ends its interaction with a handgun slide, records a manual charge on the handgun's
 * FirearmTag unless the slide is being held open. Only EndInteraction is patched, so the charge is
 * reported once per release and not on every update while the slide moves.
 */
using FistVR;
using Cyneno.SideloaderMint.Patchers.Extensions;
using Cyneno.SideloaderMint.Patchers.Tags;
using UnityEngine;

namespace Cyneno.SideloaderMint.Patchers
{
    [HarmonyLib.HarmonyWrapSafe, HarmonyLib.HarmonyPriority(HarmonyLib.Priority.LowerThanNormal),
     HarmonyLib.HarmonyPatch(typeof(HandgunSlide))]
    internal static class HandgunSlidePatcher
    {
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(nameof(HandgunSlide.EndInteraction))]
        private static void EndInteractionPostfix(HandgunSlide __instance)
        {
            var tag = __instance.Handgun.gameObject.GetComponent<FirearmTag>();
            // Handguns without a FirearmTag convert to false here and are skipped.
            if (!tag) return;

            var weaponName = __instance.Handgun.ObjectWrapper.ItemID;

            Plugin.LogVerbose($"[{nameof(EndInteractionPostfix)}] Updating tag for handgun '{weaponName}' ({tag})");

            // A slide locked back is not a completed charge, so the tag is left unchanged.
            if (__instance.Handgun.IsSlideHeldOpen())
            {
                Plugin.LogVerbose($"[{nameof(EndInteractionPostfix)}] Slide of handgun '{weaponName}' is being " +
                                  $"held open");

                return;
            }

            tag.OnManualCharge();

            Plugin.LogVerbose($"[{nameof(EndInteractionPostfix)}] Successfully updated tag for handgun " +
                              $"'{weaponName}' ({tag})");
        }
    }
}
