/*
 * Makes an independent AudioEvent copy with its own clip list, and a null input gives null.
 */
using FistVR;
using System.Linq;
using System.Runtime.Serialization;

namespace Cyneno.SideloaderMint.Patchers.Extensions
{
	internal static class AudioEventExtensions
	{
		public static AudioEvent DeepCopy(this AudioEvent original)
		{
			if (original == null)
			{
				return null;
			}

			// GetUninitializedObject skips constructors and field initializers, so any field not
			// set below keeps its default value.
			var copy = (AudioEvent)FormatterServices.GetUninitializedObject(typeof(AudioEvent));

			// ToList gives the copy a new list, but the AudioClip objects inside it are shared
			// with the original.
			copy.Clips = original.Clips != null ? original.Clips.ToList() : null;
			copy.VolumeRange = original.VolumeRange;
			copy.PitchRange = original.PitchRange;
			copy.ClipLengthRange = original.ClipLengthRange;

			return copy;
		}
	}
}
