/*
 * Checks rules of the update pipeline one at a time: the provider's refusal of incomplete or
 * unparseable update configurations, the caching decorator's single request, and the verifier's
 * comparison of a deployment folder's file count with its manifest. Each test gets a fresh
 * UpdateServerFolder and TestConfiguration.
 */
using System;
using System.IO;
using System.Runtime.Caching;
using ObteVan.Connect.Host.AutoUpdate;
using ObteVan.Connect.Host.Caching;
using Xunit;

namespace ObteVan.Connect.Host.Tests
{
    public class UpdateRulesTests
    {
        private readonly UpdateServerFolder _server = new UpdateServerFolder();
        private readonly TestConfiguration _configuration = new TestConfiguration();

        /// <summary>
        /// One case for each missing part (location, checking mode, public keys), an unknown mode
        /// and XML that does not parse, each with the part of the message it must yield.
        /// </summary>
        [Theory]
        [InlineData("<UpdateConfiguration><SignatureCheckingMode>Blocking</SignatureCheckingMode></UpdateConfiguration>", "containing update location must be present")]
        [InlineData("<UpdateConfiguration><Location>https://a.obtevanonline.example/</Location><PublicKeyBase64EncodedPrimary>AA==</PublicKeyBase64EncodedPrimary></UpdateConfiguration>", "Unable to locate node (SignatureCheckingMode)")]
        [InlineData("<UpdateConfiguration><Location>https://a.obtevanonline.example/</Location><SignatureCheckingMode>Strict</SignatureCheckingMode></UpdateConfiguration>", "Invalid signature checking mode: Strict.")]
        [InlineData("<UpdateConfiguration><Location>https://a.obtevanonline.example/</Location><SignatureCheckingMode>Warning</SignatureCheckingMode></UpdateConfiguration>", "containing public keys must be present")]
        [InlineData("<UpdateConfiguration><Location>", "An error occurred when trying to parse the auto-update information XML")]
        public void TheProviderRefusesAnIncompleteUpdateConfiguration(string xml, string reason)
        {
            _server.WriteUpdateConfigurationXml(xml);
            var ex = Assert.Throws<ApplicationException>(() => new UpdateConfigurationProvider(_server, _configuration).Provide());
            // Every failure is wrapped in one message that starts the same way, with the specific
            // reason inside it.
            Assert.StartsWith("An error occurred when trying to retrieve auto-update information from the endpoint", ex.Message);
            Assert.Contains(reason, ex.Message);
        }

        [Fact]
        public void TheCachingDecoratorAsksItsProviderOnceWithinItsTimeToLive()
        {
            // The decorator stores its value in the process-wide cache under this key, so a value
            // left by an earlier test would hide this test's server.
            MemoryCache.Default.Remove("AutoUpdateConfiguration");
            _server.WriteUpdateConfiguration("Warning");
            var decorator = new UpdateConfigurationProviderCachingDecorator(new Cache(), new UpdateConfigurationProvider(_server, _configuration));

            var first = decorator.Provide();
            // The second call returns the same instance, not just an equal one, and the request
            // count below stays at 1.
            Assert.Same(first, decorator.Provide());
            Assert.Equal(SignatureCheckingMode.Warning, first.SignatureCheckingMode);
            Assert.Equal(1, _server.Requests["/api/autoupdate"]);
        }

        [Fact]
        public void VerifyModulesRefusesAFileCountThatDiffersFromTheManifest()
        {
            _server.Publish("1.0.0.0", "version one");
            var deployment = Path.Combine(_server.Root, "deployment");
            var manifest = new AutoUpdate.DeploymentManifest();
            manifest.Load(Path.Combine(deployment, "Deployment.manifest"));

            // The folder holds the manifest beside the one module it lists.
            var ex = Assert.Throws<ApplicationException>(() => new UpdateVerifier().VerifyModules(deployment, manifest));
            // The deployment folder holds module.dll and Deployment.manifest, 2 files, while the
            // manifest lists only module.dll.
            Assert.Contains("- 2 that does not match the number of files in the deployment manifest - 1", ex.Message);
        }
    }
}
