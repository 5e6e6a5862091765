/*
 * Wraps another update-configuration provider and keeps its result in the shared cache for five
 * minutes. Repeated Provide calls within that window reuse one fetch.
 */
using ObteVan.Connect.Host.Caching;
using System;

namespace ObteVan.Connect.Host.AutoUpdate
{
    internal class UpdateConfigurationProviderCachingDecorator : IUpdateConfigurationProvider
    {
        private readonly IUpdateConfigurationProvider _configurationProvider;
        private readonly ICache _cache;
        /// <summary>
        /// The key lives in MemoryCache.Default, so every instance in the app domain shares one
        /// cached entry.
        /// </summary>
        private readonly string _configurationCacheKeyName = "AutoUpdateConfiguration";
        private readonly TimeSpan _configurationCacheTtl = TimeSpan.FromMinutes(5);

        public UpdateConfigurationProviderCachingDecorator(ICache cache, IUpdateConfigurationProvider configurationProvider)
        {
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            _configurationProvider = configurationProvider ?? throw new ArgumentNullException(nameof(configurationProvider));
        }

        public UpdateConfiguration Provide()
        {
            var updateConfiguration = _cache.GetValue<UpdateConfiguration>(_configurationCacheKeyName);

            if (updateConfiguration != null)
                return updateConfiguration;
            
            // There is no locking, so callers that miss at the same time each call the wrapped
            // provider, and the last write wins.
            updateConfiguration = _configurationProvider.Provide();

            _cache.SetValue<UpdateConfiguration>(_configurationCacheKeyName, updateConfiguration,
                _configurationCacheTtl);

            return updateConfiguration;
        }
    }
}
