/*
 * Generic key-value cache whose entries carry a time-to-live.
 */
using System;

namespace ObteVan.Connect.Host.Caching
{
    public interface ICache
    {
        T GetValue<T>(string key);
        void SetValue<T>(string key, T value, TimeSpan ttl);
    }
}
