/*
 * Starts coroutines on a single hidden host created on first use and kept across scene loads;
 * Unity's object check recreates the host if it was destroyed.
 */
using System.Collections;
using UnityEngine;

namespace Cyneno.SideloaderMint.Common.Coroutines
{
    internal class CoroutineRunner : MonoBehaviour
    {
        private static CoroutineRunner _instance;

        public static void Run(IEnumerator coroutine)
        {
            if (!_instance)
            {
                GameObject gameObject = new GameObject("CoroutineRunner");
                gameObject.hideFlags = HideFlags.HideAndDontSave;
                DontDestroyOnLoad(gameObject);
                _instance = gameObject.AddComponent<CoroutineRunner>();
            }

            _instance.StartCoroutine(coroutine);
        }
    }
}
