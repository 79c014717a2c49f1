/*
 * Looks up a reference-type value, returning null rather than throwing when the key is missing.
 */
using System.Collections.Generic;

namespace Cyneno.SideloaderMint.Common;

internal static class DictionaryExtensions
{
    public static TValue? GetValueOrNull<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key) where  TValue : class
    {
        return dictionary.TryGetValue(key, out var value) ? value : null;
    }
}
