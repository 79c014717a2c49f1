/*
 * After each bolt update on a tube-fed shotgun, records a manual charge on its FirearmTag only
 * while a hand holds the bolt and the bolt is not held open.
 */
using FistVR;
using Cyneno.SideloaderMint.Patchers.Extensions;
using Cyneno.SideloaderMint.Patchers.Tags;
using UnityEngine;

namespace Cyneno.SideloaderMint.Patchers
{
    [HarmonyLib.HarmonyWrapSafe, HarmonyLib.HarmonyPriority(HarmonyLib.Priority.LowerThanNormal),
     HarmonyLib.HarmonyPatch(typeof(TubeFedShotgunBolt))]
    internal static class TubeFedShotgunBoltPatcher
    {
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(nameof(TubeFedShotgunBolt.UpdateBolt))]
        private static void UpdateBoltPostfix(TubeFedShotgunBolt __instance)
        {
            var tag = __instance.Shotgun.gameObject.GetComponent<FirearmTag>();
            if (!tag) return;
            // Bolt updates while no hand holds the bolt are ignored, so only hand-driven cycling
            // counts.
            if (!__instance.IsHeld) return;
            // A bolt held open is not a completed charge.
            if (__instance.Shotgun.IsTubeFedShotgunBoltHeldOpen()) return;

            tag.OnManualCharge();
        }
    }
}
