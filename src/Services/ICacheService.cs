using System;
using Microsoft.Extensions.Caching.Memory;

namespace LanriNia.Services;

/// <summary>
/// Object cache keyed by string; OnChanged receives the key that was affected.
/// </summary>
public interface ICacheService
{
    event Action<string> OnChanged;

    object GetValue(string key);
    bool TryGetValue(string key, out object cachedValue);
    /// <summary>
    /// ttl is in seconds, defaulting to 300, which is five minutes.
    /// </summary>
    bool InsertValue(string key, object data, int ttl = 300);
    bool RemoveValue(string key);
}
