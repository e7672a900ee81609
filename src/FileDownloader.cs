/*
 * Holds one method, DownloadFile, whose body only builds a WebClient.
 */
using System.Net;

namespace SELLERO
{
    class FileDownloader
    {
        public void DownloadFile(string _url)
        {
            WebClient wc = new WebClient();
        }
    }
}
