/*
 * Each call returns a new HttpClient for the caller to dispose, built on the given message handler
 * when one is passed.
 */
using System.Net.Http;
using Dravonor.Synapse.Print.Interfaces;

namespace Dravonor.Synapse.Print
{
    class HttpClientHandler: IHttpClientHandler
    {
        public HttpClient GetClient(HttpMessageHandler httpMessageHandler = null)
        {
            if (httpMessageHandler != null) 
                return new HttpClient(httpMessageHandler);

            return  new HttpClient();
        }
    }
}
