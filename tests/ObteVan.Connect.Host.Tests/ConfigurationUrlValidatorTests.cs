/*
 * Checks the configuration URL validator against accepted and refused URLs: it must accept HTTPS
 * URLs on the domain and any of its subdomains, in any letter case, and refuse each other URL with
 * an ApplicationException whose message names the reason.
 */
using System;
using ObteVan.Connect.Host.Shared;
using Xunit;

namespace ObteVan.Connect.Host.Tests
{
    public class ConfigurationUrlValidatorTests
    {
        [Theory]
        [InlineData("https://obtevanonline.example/api")]
        [InlineData("https://Connect.ObteVanOnline.example/api/autoupdate")]
        public void AcceptsHttpsOnTheDomainAndItsSubdomains(string url)
        {
            ConfigurationUrlValidator.ValidateConfigurationUrl(url, "Endpoint");
        }

        [Theory]
        [InlineData(" ", "is not set or is empty")]
        [InlineData("connect.obtevanonline.example/api", "invalid URL")]
        [InlineData("http://connect.obtevanonline.example/api", "must use HTTPS")]
        [InlineData("https://connect.example.com/api", "invalid domain")]
        [InlineData("https://evilobtevanonline.example/api", "invalid domain")]
        public void RefusesOtherUrls(string url, string reason)
        {
            // Only the reason is matched, as a part of the message, so the rest of the message
            // text may change without breaking this test.
            var ex = Assert.Throws<ApplicationException>(() => ConfigurationUrlValidator.ValidateConfigurationUrl(url, "Endpoint"));
            Assert.Contains(reason, ex.Message);
        }
    }
}
