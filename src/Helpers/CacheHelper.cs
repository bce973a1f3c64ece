/*
 * Wraps one shared CacheService behind static methods. Initialize creates that service, and
 * GetValue, TryGetValue and PutValue pass their calls to it. Each of these three first checks the
 * initialized flag and throws a plain Exception if Initialize has not run, so Initialize must come
 * before any other call. The class is marked obsolete.
 */
using LanriNia.Services;

namespace LanriNia.Helpers
{    
    [Obsolete]
    public static class CacheHelper
    {
        /// <summary>
        /// Shared by every caller. Calling Initialize again replaces it with a new CacheService
        /// instance.
        /// </summary>
        private static CacheService CacheService { get; set; }
        private static bool IsInitialized { get; set; }

        public static void Initialize()
        {
            CacheService = new CacheService();
            IsInitialized = true;
        }

        /// <summary>
        /// Returns the cached value, or null on a miss.
        /// </summary>
        public static object GetValue(string key)
        {
            if (!IsInitialized)
            {
                throw new Exception("Cache Service not initialized, please initialize before usage.");
            }
            else
            {
                return CacheService.GetValue(key);
            }

        }

        /// <summary>
        /// value is null whenever this returns false; on a hit it carries the object found under
        /// key.
        /// </summary>
        public static bool TryGetValue(string key, out object value)
        {
            if (!IsInitialized)
            {
                throw new Exception("Cache Service not initialized, please initialize before usage.");
            }
            else
            {
                value = null;
                if(CacheService.TryGetValue(key, out object o))
                {
                    value = o;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// ttl is in seconds and defaults to 300, five minutes.
        /// </summary>
        public static bool PutValue(string cacheKey, object data, int ttl = 300)
        {
            if (!IsInitialized)
            {
                throw new Exception("Cache Service not initialized, please initialize before using.");
            }
            else
            {
                // ttl is passed through unchanged, and the return value is whatever InsertValue
                // reports.
                if (CacheService.InsertValue(cacheKey, data, ttl))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
