/*
 * Declares how callers get an HttpClient, optionally built over a supplied message handler.
 */
using System.Net.Http;

namespace Dravonor.Synapse.Print.Interfaces
{
    interface IHttpClientHandler
    {
        HttpClient GetClient(HttpMessageHandler httpMessageHandler = null);
    }
}
