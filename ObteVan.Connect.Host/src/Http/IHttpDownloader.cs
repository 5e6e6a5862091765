/*
 * Downloads HTTP content either to a file or as XML text.
 */
using System;

namespace ObteVan.Connect.Host.Http
{
    public interface IHttpDownloader
    {
        void DownloadFile(Uri uri, string targetFile);
        string DownloadXmlText(Uri uri);
    }
}
