/*
 * Fetches the auto-update settings as XML from the endpoint named in local configuration and turns
 * them into an UpdateConfiguration. Provide checks that the endpoint is present and is an absolute
 * URI, downloads the text and parses it, and every failure surfaces as an ApplicationException
 * that names the endpoint. Two formats are accepted. The current one has Location,
 * SignatureCheckingMode and public key elements. The older one has only a Value element, and it
 * yields signature checking disabled. The returned location always ends with a slash.
 */
namespace ObteVan.Connect.Host.AutoUpdate
{
    using System;
    using System.IO;
    using System.Xml;
    using System.Xml.Linq;
    using Http;
    using IConfiguration = Shared.IConfiguration;

    internal sealed class UpdateConfigurationProvider : IUpdateConfigurationProvider
    {
        private const string LocationElementName = "Location";
        /// <summary>
        /// Element name used by the older XML format, which carries only the update location.
        /// </summary>
        private const string OldLocationElementName = "Value";
        private const string SignatureCheckingModeElementName = "SignatureCheckingMode";
        private const string PublicKeyBase64EncodedPrimaryElementName = "PublicKeyBase64EncodedPrimary";
        private const string PublicKeyBase64EncodedSecondaryElementName = "PublicKeyBase64EncodedSecondary";

        private readonly IHttpDownloader _httpDownloader;
        private readonly IConfiguration _configuration;

        public UpdateConfigurationProvider(IHttpDownloader httpDownloader, IConfiguration configuration)
        {
            // Null dependencies fail here at construction rather than on the first Provide call.
            _httpDownloader = httpDownloader ?? throw new ArgumentNullException(nameof(httpDownloader));
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        }

        public UpdateConfiguration Provide()
        {
            string endpoint = _configuration.GetAutoUpdateApiEndpoint();
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                throw new ApplicationException("Auto-updates are enabled, but no endpoint has been specified in " +
                                               _configuration.ConfigFileName + ".");
            }

            if (!Uri.TryCreate(endpoint, UriKind.Absolute, out Uri endpointUri))
            {
                throw new ApplicationException("The endpoint, \"" + endpoint + "\", specified in " + 
                                               _configuration.ConfigFileName + " is not a valid URI.");
            }

            try
            {
                string updateConfigurationXml = _httpDownloader.DownloadXmlText(endpointUri);
                return ParseUpdateConfiguration(updateConfigurationXml);
            }
            catch (Exception e)
            {
                // Download errors and parse errors are wrapped the same way, so a parse failure
                // arrives nested inside this exception with the endpoint added.
                throw new ApplicationException(
                    "An error occurred when trying to retrieve auto-update information from the endpoint \"" + endpoint
                    + "\". Message: " + e.Message, e);
            }
        }

        private UpdateConfiguration ParseUpdateConfiguration(string updateConfigurationXml)
        {
            XElement updateConfigurationElement = ParseXml(updateConfigurationXml);
            // isOldXmlFormat comes back true only when Location is missing or blank and Value
            // supplies the location instead.
            string location = GetLocation(updateConfigurationElement, out bool isOldXmlFormat);

            if (isOldXmlFormat)
            {
                // The older format has no signature settings, so checking is turned off and no
                // keys are passed.
                return new UpdateConfiguration(location, SignatureCheckingMode.Disabled, null, null);
            }

            // A missing element throws here; an empty element gets past this point and fails in
            // TryParse below.
            string signatureCheckingModeValue 
                = updateConfigurationElement.Element(SignatureCheckingModeElementName)?.Value
                ?? throw new ApplicationException("Unable to locate node (" + SignatureCheckingModeElementName + ") " + 
                    "containing signature checking mode.");
            // The match ignores case, so "warning" and "WARNING" both map to Warning.
            if (!Enum.TryParse(signatureCheckingModeValue, true, out SignatureCheckingMode signatureCheckingMode))
            {
                throw new ApplicationException("Invalid signature checking mode: " + signatureCheckingModeValue + ".");
            }

            string publicKeyBase64EncodedPrimary
                = updateConfigurationElement.Element(PublicKeyBase64EncodedPrimaryElementName)?.Value;

            string publicKeyBase64EncodedSecondary
                = updateConfigurationElement.Element(PublicKeyBase64EncodedSecondaryElementName)?.Value;

            // A key is required even when the mode is Disabled; one non-blank key is enough, and a
            // blank one is passed on as it is.
            if (string.IsNullOrWhiteSpace(publicKeyBase64EncodedPrimary) &&
                string.IsNullOrWhiteSpace(publicKeyBase64EncodedSecondary))
            {
                throw new ApplicationException("At least one of the nodes (" + 
                                               PublicKeyBase64EncodedPrimaryElementName + ", " +
                                               PublicKeyBase64EncodedSecondaryElementName + ") " +
                                               "containing public keys must be present.");
            }

            return new UpdateConfiguration(location, signatureCheckingMode, publicKeyBase64EncodedPrimary, 
                publicKeyBase64EncodedSecondary);
        }

        /// <summary>
        /// Uses the default XmlReader settings; a load error is rethrown with the raw XML text
        /// included in the message.
        /// </summary>
        private static XElement ParseXml(string updateConfigurationXml)
        {
            try
            {
                using (var stringReader = new StringReader(updateConfigurationXml))
                using (var reader = XmlReader.Create(stringReader))
                {
                    return XElement.Load(reader);
                }
            }
            catch (Exception e)
            {
                throw new ApplicationException(
                    "An error occurred when trying to parse the auto-update information XML. Message: " + e.Message +
                    ", Xml: " + updateConfigurationXml, e);
            }
        }

        private static string GetLocation(XElement updateConfigurationElement, out bool isOldXmlFormat)
        {
            isOldXmlFormat = false;
            string location = updateConfigurationElement.Element(LocationElementName)?.Value;

            if (string.IsNullOrWhiteSpace(location))
            {
                // If the location is not set, try looking for the old XML format.
                //
                isOldXmlFormat = true;
                location = updateConfigurationElement.Element(OldLocationElementName)?.Value;
                if (string.IsNullOrWhiteSpace(location))
                {
                    throw new ApplicationException("At least one of the nodes (" + LocationElementName + ", " +
                                                   OldLocationElementName + ") containing update location must " +
                                                   "be present.");
                }
            }

            // For example, a location ending in "updates" becomes "updates/", so DeploymentUpdater
            // can append file names directly.
            return !location.EndsWith("/") ? (location + "/") : location;
        }
    }
}
