/*
 * Creates a new magazine audio set ScriptableObject and fills its four magazine sounds from the
 * original, each through its own DeepCopy; every other field keeps the new instance's defaults.
 */
using FistVR;
using UnityEngine;

namespace Cyneno.SideloaderMint.Patchers.Extensions;

internal static class FVRFirearmMagazineAudioSetExtensions
{
    public static FVRFirearmMagazineAudioSet DeepCopy(this FVRFirearmMagazineAudioSet original)
    {
        var newAudioSet = ScriptableObject.CreateInstance<FVRFirearmMagazineAudioSet>();
        newAudioSet.MagazineIn = original.MagazineIn.DeepCopy();
        newAudioSet.MagazineOut = original.MagazineOut.DeepCopy();
        newAudioSet.MagazineInsertRound = original.MagazineInsertRound.DeepCopy();
        newAudioSet.MagazineEjectRound = original.MagazineEjectRound.DeepCopy();
        return newAudioSet;
    }
}
