/*
 * Logs the ItemID of each firearm magazine once its Awake has run, and skips magazines whose
 * wrapper or ItemID is missing.
 */
using FistVR;

namespace Cyneno.SideloaderMint.Patchers
{
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.LowerThanNormal), HarmonyLib.HarmonyPatch(typeof(FVRFireArmMagazine))]
    internal static class FVRFireArmMagazinePatcher
    {
        [HarmonyLib.HarmonyWrapSafe]
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(nameof(FVRFireArmMagazine.Awake))]
        private static void Awake_Postfix(FVRFireArmMagazine __instance)
        {
            // With the null-conditional chain, a missing wrapper gives null here instead of
            // throwing.
            var magazineName = __instance?.ObjectWrapper?.ItemID;
            if (magazineName == null) return;

            Plugin.Log.LogMessage($"A firearm magazine with ItemID '{magazineName}' has spawned.");
        }
    }
}
