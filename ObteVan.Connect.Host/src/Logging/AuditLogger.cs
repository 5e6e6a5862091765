/*
 * Reports error messages to a central audit API by building an AuditEvent, serializing it as XML
 * with DataContractSerializer and posting it over HTTP. The endpoint is read from configuration on
 * each call, so a changed endpoint applies to the next message. Any failure is swallowed.
 */
using ObteVan.Connect.Host.Shared;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace ObteVan.Connect.Host.Logging
{
    public sealed class AuditLogger : ICentralizedLogger
    {
        private readonly IConfiguration _configuration;
        /// <summary>
        /// The HttpClient is supplied by the caller and is not disposed here.
        /// </summary>
        private readonly HttpClient _httpClient;

        public AuditLogger(IConfiguration configuration, HttpClient httpClient)
        {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        }

        public void LogError(string message)
        {
            try
            {
                var endpoint = _configuration.GetAuditApiEndpoint();
                // A blank or relative endpoint turns the call into a silent no-op.
                if (!string.IsNullOrWhiteSpace(endpoint) &&
                    Uri.TryCreate(endpoint, UriKind.Absolute, out Uri auditEndpoint))
                {
                    var auditEvent = CreateEvent(message);
                    var xmlPayload = SerializeEvent(auditEvent);
                    using (var content = new StringContent(xmlPayload, Encoding.UTF8, "application/xml"))
                    using (var response = _httpClient.PostAsync(auditEndpoint, content).ConfigureAwait(continueOnCapturedContext: false).GetAwaiter().GetResult())
                    {
                    }
                }
            }
            catch
            {
                // Logging failures should never impact host execution flow.
            }
        }

        private static AuditEvent CreateEvent(string message)
        {
            // EventId is a new GUID in the 32-hex-digit form without hyphens.
            return new AuditEvent
            {
                EventId = Guid.NewGuid().ToString("N"),
                Message = message,
                EventTimeUtc = DateTime.UtcNow,
                EventCode = AuditScope.OnlineConnect,
                EventDetailCode = AuditScopeDetail.Error
            };
        }

        private static string SerializeEvent(AuditEvent auditEvent)
        {
            var settings = new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
                OmitXmlDeclaration = true
            };

            using (var stringWriter = new StringWriter())
            {
                // The inner using disposes the XmlWriter, which flushes it; reading the
                // StringWriter before that could return truncated XML.
                using (var xmlWriter = XmlWriter.Create(stringWriter, settings))
                {
                    var serializer = new DataContractSerializer(typeof(AuditEvent));
                    serializer.WriteObject(xmlWriter, auditEvent);
                }

                return stringWriter.ToString();
            }
        }

        private static class AuditScope
        {
            public const int OnlineConnect = 200002;
        }

        private static class AuditScopeDetail
        {
            public const int Error = 50302;
        }

        private static class EventCodes
        {
            public const int None = 100001;
        }

        private static class EventDetailCodes
        {
            public const int None = 50301;
        }
    }
}
