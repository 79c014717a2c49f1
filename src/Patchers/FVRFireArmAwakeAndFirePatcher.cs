/*
 * Hooks FVRFireArm so that tagged firearms record shots in their FirearmTag and have their audio
 * set replaced once Awake has run. A shot is recorded only when the bolt or slide will come
 * forward afterwards, so a later slide-forward sound can be matched to that shot.
 */
using FistVR;
using HarmonyLib;
using Cyneno.SideloaderMint.Common;
using Cyneno.SideloaderMint.Patchers.Extensions;

namespace Cyneno.SideloaderMint.Patchers
{
	[HarmonyPriority(Priority.LowerThanNormal)]
	[HarmonyPatch(typeof(FVRFireArm))]
	internal static class FVRFireArmAwakeAndFirePatcher
	{
		/// <summary>
		/// HarmonyWrapSafe makes Harmony catch and log exceptions from this prefix instead of
		/// letting them escape into Fire.
		/// </summary>
		[HarmonyWrapSafe]
		[HarmonyPrefix]
		[HarmonyPatch(nameof(FVRFireArm.Fire))]
		private static void Fire_Prefix(FVRFireArm __instance)
		{
			var firearmTag = __instance.gameObject.GetComponent<Tags.FirearmTag>();

			if (firearmTag == null)
			{
				return;
			}

			var firearmId = __instance.ObjectWrapper.ItemID;

			Plugin.LogVerbose($"[{nameof(Fire_Prefix)}] Updating tag for firearm '{firearmId}' ({firearmTag})");

			if (__instance is ClosedBoltWeapon closedBoltWeapon)
			{
				var willBoltBeHeldOpen = closedBoltWeapon.WillBoltBeHeldOpenAfterNextShot();

				// For example, last-round hold-open with an attached, empty magazine returns here.
				// No shot time is then set, so a later bolt-forward is not treated as following
				// this shot.
				if (willBoltBeHeldOpen)
				{
					Plugin.LogVerbose($"[{nameof(Fire_Prefix)}] Bolt of firearm '{firearmId}' will be held open");
					return;
				}
			}
			else if (__instance is Handgun handgun)
			{
				var willSlideBeHeldOpen = handgun.WillSlideBeHeldOpenAfterNextShot();

				if (willSlideBeHeldOpen)
				{
					Plugin.LogVerbose($"[{nameof(Fire_Prefix)}] Slide of handgun '{firearmId}' will be held open");
					return;
				}
			}
			else if (__instance is TubeFedShotgun tubeFedShotgun)
			{
				var willBoltBeHeldOpen = tubeFedShotgun.WillTubeFedShotgunBoltBeHeldOpenAfterNextShot();

				if (willBoltBeHeldOpen)
				{
					Plugin.LogVerbose($"[{nameof(Fire_Prefix)}] Bolt of shotgun '{firearmId}' will be held open, or shotgunis in pump mode");
					return;
				}
			}

			firearmTag.OnShot();

			Plugin.LogVerbose($"[{nameof(Fire_Prefix)}] Successfully updated tag for firearm '{firearmId}' ({firearmTag})");
		}

		[HarmonyWrapSafe]
		[HarmonyPostfix]
		[HarmonyPatch(nameof(FVRFireArm.Awake))]
		private static void Awake_Postfix(FVRFireArm __instance)
		{
			FVRFireArmPatcher.ReplaceFirearmAudioSet(__instance, false);
		}
	}
}
