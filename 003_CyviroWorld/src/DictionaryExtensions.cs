using System;
using System.Collections.Generic;

namespace Cyviro.World;

internal static class DictionaryExtensions
{
    /// <summary>The value under a key, made and stored first when the key is new.</summary>
    public static TValue GetOrAdd<TKey, TValue>(this Dictionary<TKey, TValue> map, TKey key, Func<TKey, TValue> make)
    {
        if (!map.TryGetValue(key, out var value))
        {
            map[key] = value = make(key);
        }
        return value;
    }
}
