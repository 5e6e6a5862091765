/*
 * Checks a configured endpoint URL and throws ApplicationException, naming the parameter, if the
 * URL fails. The checks run in order: not blank, an absolute URI, the HTTPS scheme, then a host on
 * the allowed domain or one of its subdomains. The first check that fails sets the message.
 */
using System;

namespace ObteVan.Connect.Host.Shared
{
    public static class ConfigurationUrlValidator
    {
        private const string AllowedDomain = "obtevanonline.example";

        public static void ValidateConfigurationUrl(string url, string parameterName)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                throw new ApplicationException($"Configuration parameter '{parameterName}' is not set or is empty.");
            }

            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                throw new ApplicationException($"Configuration parameter '{parameterName}' contains an invalid URL: '{url}'.");
            }

            if (!uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
            {
                throw new ApplicationException($"Configuration parameter '{parameterName}' must use HTTPS protocol. Invalid URL: '{url}'.");
            }

            if (!IsAllowedDomain(uri.Host))
            {
                throw new ApplicationException($"Configuration parameter '{parameterName}' contains an invalid domain. Only '{AllowedDomain}' and its subdomains are allowed. Invalid URL: '{url}'.");
            }
        }

        /// <summary>
        /// For example, "api.obtevanonline.example" passes the dot-suffix check, while
        /// "xobtevanonline.example" fails because the suffix must begin with a dot.
        /// </summary>
        private static bool IsAllowedDomain(string host)
        {
            // A blank host returns false, so it fails with the domain message.
            if (string.IsNullOrWhiteSpace(host))
            {
                return false;
            }

            // Normalize host to lowercase for case-insensitive comparison
            var normalizedHost = host.ToLowerInvariant();

            // Check if host is exactly the allowed domain
            if (normalizedHost == AllowedDomain)
            {
                return true;
            }

            // Check if host is a subdomain of the allowed domain
            if (normalizedHost.EndsWith("." + AllowedDomain, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }
    }
}
