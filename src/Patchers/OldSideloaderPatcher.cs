/*
 * Patches a method of the older Sideloader, found by name at run time, so that when it swaps an
 * AudioSource clip, the new clip takes over the old clip's name. If the type or method is absent,
 * ApplyPatch logs an error and patches nothing.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;
using static System.Reflection.Emit.OpCodes;

namespace Cyneno.SideloaderMint.Patchers
{
	// Old Sideloader modifies clip name in OnAudioSourcePlay
	internal static class OldSideloaderPatcher
	{
		public static void ApplyPatch()
		{
			var oldSideloaderType = AccessTools.TypeByName("H3VR.Sideloader.AssetLoaders.AudioClipLoader");

			if (oldSideloaderType == null)
			{
				Plugin.Log.LogError("Old Sideloader type is null.");

				return;
			}

			var oldSideloaderMethod = AccessTools.Method(oldSideloaderType, "OnAudioSourcePlay");
			if (oldSideloaderMethod == null)
			{
				Plugin.Log.LogError("Old Sideloader method is null.");

				return;
			}

			new Harmony($"Cyneno.SideloaderMint/{nameof(OldSideloaderPatcher)}")
				.Patch(oldSideloaderMethod, transpiler: new HarmonyMethod(typeof(OldSideloaderPatcher), nameof(Transpiler)));
		}

		private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
		{
			var codes = instructions.ToList();

			try
			{
				for (int i = 0; i < codes.Count; i++)
				{
					// Only the first call to the AudioSource.clip setter is replaced. The static
					// replacement takes the same instance and value arguments off the stack, so
					// the IL stays balanced.
					if (codes[i].Calls(AccessTools.PropertySetter(typeof(AudioSource), nameof(AudioSource.clip))))
					{
						codes[i] = new CodeInstruction(Call, AccessTools.Method(typeof(OldSideloaderPatcher), nameof(SetClipWithPreservedName)));

						break;
					}
				}

				// With no match, the instructions come back unchanged.
				return codes;
			}
			catch (Exception ex)
			{
				Plugin.Log.LogError($"Exception in transpiler: {ex}");

				return codes;
			}
		}

		private static void SetClipWithPreservedName(AudioSource instance, AudioClip newClip)
		{
			var newClipName = newClip.name;
			var currentClipName = instance.clip?.name;

			instance.clip = newClip;

			if (currentClipName != null)
			{
				// This renames the clip object itself, so the name is seen everywhere that clip is
				// used. With no previous clip, the new clip keeps its own name.
				instance.clip.name = currentClipName;

				Plugin.LogVerbose("Patched old Sideloader method, restoring clip name: " + newClipName + " => " + currentClipName);
			}
		}
	}
}
