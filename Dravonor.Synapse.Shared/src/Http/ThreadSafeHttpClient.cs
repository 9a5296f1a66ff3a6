using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Dravonor.Synapse.Shared.Http
{
    /// <summary>
    /// One HttpClient shared by every thread of the agent. Requests go out only as whole
    /// <see cref="HttpRequestMessage"/>s, so no caller changes state that another sees.
    /// </summary>
    public class ThreadSafeHttpClient : IDisposable
    {
        private readonly HttpClient _client;

        public ThreadSafeHttpClient()
        {
            _client = new HttpClient();
        }

        public ThreadSafeHttpClient(HttpMessageHandler handler)
        {
            _client = new HttpClient(handler);
        }

        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request)
        {
            return _client.SendAsync(request);
        }

        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return _client.SendAsync(request, cancellationToken);
        }

        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completionOption)
        {
            return _client.SendAsync(request, completionOption);
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
