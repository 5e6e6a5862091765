/*
 * A thin generic wrapper over the process-wide default MemoryCache. Entries expire at an absolute
 * time computed as now plus the given TTL.
 */
using System;
using System.Runtime.Caching;

namespace ObteVan.Connect.Host.Caching
{
    public class Cache : ICache
    {
        private readonly MemoryCache _memoryCache = MemoryCache.Default;

        public T GetValue<T>(string key)
        {
            return (T)_memoryCache.Get(key);
        }

        public void SetValue<T>(string key, T value, TimeSpan ttl)
        {
            var expirationDate = DateTimeOffset.Now + ttl;
            _memoryCache.Set(key, value, expirationDate);
        }
    }
}
