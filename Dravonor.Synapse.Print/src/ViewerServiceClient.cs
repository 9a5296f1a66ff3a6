/*
 * Fetches the print archive over HTTP in two steps: a GET to the authorization URL whose whole
 * response body becomes a bearer token, then a GET to the print URL that carries it. Either step
 * throws WebException with the status and URI when the status is not 200 OK.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Dravonor.Synapse.Print.Interfaces;
using Dravonor.Synapse.Print.Models;

namespace Dravonor.Synapse.Print
{
    class ViewerServiceClient: IPrintDataLoader
    {
        private readonly IHttpClientHandler _httpClientHandler;

        public ViewerServiceClient(IHttpClientHandler httpClientHandler)
        {
            _httpClientHandler = httpClientHandler;
        }

        public async Task<Stream> GetPrintDataAsync(PrintDataRequest printDataRequest)
        {
            // Blocks until the token request completes, before the print request is built.
            var ssoToken = GetSsoToken(printDataRequest);
            using (var client = _httpClientHandler.GetClient())
            using (var javaRequest = new HttpRequestMessage())
            {
                javaRequest.Method = HttpMethod.Get;
                javaRequest.RequestUri = new System.Uri(printDataRequest.PrintUrl);

                // An empty token body sends the request without an Authorization header.
                if (!string.IsNullOrEmpty(ssoToken))
                {
                    javaRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ssoToken);
                }
                var result = await client.SendAsync(javaRequest);

                if (result?.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    throw new System.Net.WebException(result?.StatusCode +": "+ javaRequest.RequestUri);
                }

                var content = result.Content;
                // SendAsync's default completion option buffers the full body before returning, so
                // this stream reads from memory after client and request are disposed.
                return  await content.ReadAsStreamAsync();
            }
        }
        /// <summary>
        /// Uses its own client and returns the whole response body as the token, e.g. a body abc
        /// gives the header Bearer abc.
        /// </summary>
        private string GetSsoToken(PrintDataRequest printDataRequest)
        {
            using (var client = _httpClientHandler.GetClient())
            using (var request = new HttpRequestMessage())
            {
                request.Method = HttpMethod.Get;
                request.RequestUri = new System.Uri(printDataRequest.AuthorizationUrl);
                var response = client.SendAsync(request).Result;

                
                // Any status other than 200, including other 2xx codes, throws.
                if (response?.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    throw new System.Net.WebException(response?.StatusCode + ": " + request.RequestUri);
                }

                return response.Content.ReadAsStringAsync().Result;
            }
        }
    }
}
