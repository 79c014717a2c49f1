/*
 * Re-runs the audio set replacement for the owning firearm after a modular barrel extension part
 * is enabled or disabled. The firearm is read from a private field of the extension.
 */
using FistVR;
using HarmonyLib;
using ModularWorkshop;
using Cyneno.SideloaderMint.Common;
using System.Reflection;

namespace Cyneno.SideloaderMint.Patchers
{
	[HarmonyPatch(typeof(ModularBarrelExtension))]
	internal static class ModularBarrelExtensionPatcher
	{
		/// <summary>
		/// The field is reflected once and reused by both postfixes, and its name must match the
		/// private member in ModularBarrelExtension.
		/// </summary>
		private static readonly FieldInfo _firearm = AccessTools.Field(typeof(ModularBarrelExtension), "_firearm");

		[HarmonyPostfix]
		[HarmonyPatch(nameof(ModularBarrelExtension.DisablePart))]
		private static void DisablePart_Postfix(ModularBarrelExtension __instance)
		{
			Plugin.ExceptionCatcher.Run(() =>
			{
				Plugin.Log.LogDebug("ModularBarrel DisablePart patcher");

				var firearm = __instance.Access<FVRFireArm>(_firearm);
				// A null firearm skips the replacement.
				if (firearm != null)
				{
					FVRFireArmPatcher.ReplaceFirearmAudioSet(firearm, true);
				}
			});
		}

		[HarmonyPostfix]
		[HarmonyPatch(nameof(ModularBarrelExtension.EnablePart))]
		private static void EnablePart_Postfix(ModularBarrelExtension __instance)
		{
			Plugin.ExceptionCatcher.Run(() =>
			{
				Plugin.Log.LogDebug("ModularBarrel EnablePart patcher");

				var firearm = __instance.Access<FVRFireArm>(_firearm);
				if (firearm != null)
				{
					FVRFireArmPatcher.ReplaceFirearmAudioSet(firearm, true);
				}
			});
		}
	}
}
