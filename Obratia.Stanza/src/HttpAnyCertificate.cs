/*
 * Holds one static HttpClient, built on a plain HttpClientHandler, for callers to share.
 */
using System.Net.Http;

namespace Obratia.Stanza
{
    public class HttpAnyCertificate
    {
        public static HttpClient Client = new HttpClient(new HttpClientHandler());
    }
}
