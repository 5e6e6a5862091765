/*
 * Fetches HTTP resources with plain GET requests, either streaming the body into a file or
 * returning it as text. Both paths build the request through CreateHttpRequest and dispose the
 * response and stream on every exit.
 */
using System;
using System.Net;
using System.IO;

namespace ObteVan.Connect.Host.Http
{
    public class HttpDownloader : IHttpDownloader
    {
        private const string NullSourceStreamMessage = "Source stream could not be accessed.";

        public void DownloadFile(Uri uri, string targetFile)
        {
            // GetResponse throws a WebException for a non-success status, so in that case the
            // target file is neither created nor truncated.
            using (var response = CreateHttpRequest(uri, "*/*").GetResponse())
            {
                using (var httpResponseStream = response.GetResponseStream())
                {
                    if (httpResponseStream == null) throw new Exception(NullSourceStreamMessage);
                    // FileMode.Create truncates an existing file, and FileShare.None keeps other
                    // readers out until the copy completes.
                    using (var fileStream = new FileStream(targetFile, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                        httpResponseStream.CopyTo(fileStream);
                }
            }
        }

        public string DownloadXmlText(Uri uri)
        {
            using (var response = CreateHttpRequest(uri, "application/xml").GetResponse())
            {
                using (var httpResponseStream = response.GetResponseStream())
                {
                    if (httpResponseStream == null) throw new Exception(NullSourceStreamMessage);
                    using (var reader = new StreamReader(httpResponseStream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }

        private static HttpWebRequest CreateHttpRequest(Uri sourceUri, string accept)
        {
            var request = (HttpWebRequest)WebRequest.Create(sourceUri);
            // The response is decompressed transparently, and turning KeepAlive off closes the
            // connection after each request.
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            request.Accept = accept;
            request.Headers.Add(HttpRequestHeader.AcceptEncoding, "gzip, deflate");
            request.Method = "GET";
            request.KeepAlive = false;

            return request;
        }
    }
}
