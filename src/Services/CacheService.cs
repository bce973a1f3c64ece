/*
 * Wraps a private in-process MemoryCache behind ICacheService and raises OnChanged with the
 * affected key after each successful insert and each removal. Subscribers learn which key changed
 * and can read the cache again themselves.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Caching.Distributed;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace LanriNia.Services
{
    public sealed class CacheService : ICacheService
    {
        private MemoryCache MemoryCache { get; set; }

        public CacheService()
        {
            MemoryCache = new MemoryCache(new MemoryCacheOptions());
        }

        public object GetValue(string key)
        {
            if (MemoryCache.TryGetValue(key, out object value))
            {
                return value;
            }
            return null;
        }

        public bool TryGetValue(string key, out object cachedObject)
        {
            cachedObject = null;
            if (MemoryCache.TryGetValue(key, out object value))
            {
                cachedObject = value;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Set replaces any entry already under the key. The expiry is absolute, so ttl 300 ends
        /// the entry 300 seconds after this call, however often it is read. An exception thrown by
        /// an OnChanged handler is also caught here, so false can come back after the value was
        /// stored.
        /// </summary>
        public bool InsertValue(string key, object data, int ttl = 300)
        {
            try
            {
                MemoryCache.Set(key, data, new DateTimeOffset(DateTime.Now.AddSeconds(ttl)));
                PushNotification(key);
                return true;
            }
            catch(Exception ex)
            {
                return false;
            }
        }

        public event Action<string>? OnChanged;

        private void PushNotification(string key)
        {
            OnChanged?.Invoke(key);
        }
        /// <summary>
        /// This notifies and returns true even when no entry existed for the key.
        /// </summary>
        public bool RemoveValue(string key)
        {
            MemoryCache.Remove(key);
            PushNotification(key);
            return true;
        }
    }
}
