// Stand-in for the older loader's audio clip loader, which OldSideloaderPatcher finds by its full type
// name: OnAudioSourcePlay hands the AudioSource a clip of its own through the clip setter.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace H3VR.Sideloader.AssetLoaders
{
    public static class AudioClipLoader
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnAudioSourcePlay(AudioSource source)
        {
            source.clip = AudioClip.Create("OldLoaderClip", 11025, 1, 11025, false);
        }
    }
}
