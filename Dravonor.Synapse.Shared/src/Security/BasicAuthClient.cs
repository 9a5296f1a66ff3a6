using Dravonor.Synapse.Shared.Constants;
using Dravonor.Synapse.Shared.Exceptions;
using Dravonor.Synapse.Shared.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Dravonor.Synapse.Shared.Security
{
    /// <summary>
    /// Client for OpenID connect actions
    /// </summary>
    public class BasicAuthClient
    {
        /// <summary>
        /// Gets the response phrase
        /// </summary>
        public string ResponsePhrase { get; private set; }

        /// <summary>
        /// Gets the result of the service call
        /// </summary>
        public bool IsSuccessful { get; private set; }

        /// <summary>
        /// Gets the exception of the service call if any
        /// </summary>
        public Exception Exception { get; private set; }

        /// <summary>
        /// Gets the status code
        /// </summary>
        public HttpStatusCode StatusCode { get; private set; } = HttpStatusCode.OK;  // applied on default when caching is used

        /// <summary>
        /// _credentials stays null when the two-argument constructor is used; RequestTokenAsync
        /// then encodes an empty string, so that constructor only suits GetWinAuthTokenAsync.
        /// </summary>
        private Uri _address;
        private string _credentials;
        private ThreadSafeHttpClient _httpClient;

        /// <summary>
        /// Creates an instance for the <see cref="BasicAuthClient"/> for client requests
        /// </summary>
        /// <param name="address"></param>
        /// <param name="httpClient"></param>
        /// <param name="clientId"></param>
        /// <param name="clientSecret"></param>
        public BasicAuthClient(Uri address, ThreadSafeHttpClient httpClient, string clientId, string clientSecret)
        {
            _address = address;
            _httpClient = httpClient;
            // A colon inside clientId would blur the id and secret boundary in the Basic header.
            _credentials = $"{clientId}:{clientSecret}";
        }

        /// <summary>
        /// Creates an instance for the <see cref="BasicAuthClient"/> for resource user requests
        /// </summary>
        /// <param name="address"></param>
        /// <param name="httpClient"></param>
        public BasicAuthClient(Uri address, ThreadSafeHttpClient httpClient)
        {
            _address = address;
            _httpClient = httpClient;
        }

        /// <summary>
        /// Retrieve Synapse authentication token from STS using Basic Authentication and
        /// Windows Authentication
        /// </summary>
        /// <returns>Authentication token</returns>
        public async Task<string> GetWinAuthTokenAsync(CancellationToken? cancellationToken)
        {
            try
            {
                HttpResponseMessage response = null;
                try
                {
                    // This request carries no Authorization header, so authentication here relies
                    // on the handler inside ThreadSafeHttpClient.
                    var msg = new HttpRequestMessage(HttpMethod.Post, _address);

                    if (cancellationToken != null)
                    {
                        response = await _httpClient.SendAsync(msg, (CancellationToken)cancellationToken);
                    }
                    else
                    {
                        response = await _httpClient.SendAsync(msg);
                    }
                }
                catch( Exception msgException)
                {
                    // Transport failures, including cancellation, are reported as
                    // ServerErrorException, and only the message survives.
                    throw new ServerErrorException(msgException.Message);
                }

                using (response)
                {
                    // The status properties are set before any throw, so callers can inspect them
                    // after a failure.
                    StatusCode = response.StatusCode;
                    ResponsePhrase = response.ReasonPhrase;
                    IsSuccessful = response.IsSuccessStatusCode;
                    // Only 200 counts as success here; other 2xx codes fall through to
                    // ServerErrorException even though IsSuccessful is true.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        try
                        {
                            return await response.Content.ReadAsStringAsync();
                        }
                        catch (Exception claimsException)
                        {
                            throw new ServerErrorException(claimsException.Message);
                        }
                    }
                    else
                    {
                        // 401 and 403 are told apart from other failures so callers can handle bad
                        // credentials separately from server trouble.
                        if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                        {
                            throw new RejectedConnectionException(ResponsePhrase);
                        }
                        else
                        {
                            throw new ServerErrorException(ResponsePhrase);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Exception = e;
                // "throw e" resets the stack trace to this line; Exception keeps the same object
                // for later inspection.
                throw e;
            }
        }

        /// <summary>
        /// Retrieve Synapse access token from STS using client credentials grant
        /// OAuth 2.0 flow only.
        /// </summary>
        /// <param name="scope"></param>
        /// <param name="additionalValues"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>Access token</returns>
        public async Task<JObject> GetClientCredentialsAccessTokenAsync(string scope, Dictionary<string, string> additionalValues, CancellationToken? cancellationToken)
        {
            // Scope is required here, so the blank-scope check below never skips the scope field.
            ValidateParams(new string[] { scope });

            var fields = new Dictionary<string, string>
                    {
                        { "grant_type", "client_credentials" }
                    };

            if (!string.IsNullOrWhiteSpace(scope))
            {
                fields.Add("scope", scope);
            }

            if (cancellationToken != null)
            {
                return await RequestTokenAsync(fields, additionalValues, (CancellationToken)cancellationToken);
            }

            return await RequestTokenAsync(fields, additionalValues, null);
        }

        /// <summary>
        /// Retrieve Synapse access token from STS using resource owner grant
        /// OAuth 2.0 flow. Authentication is done by username and password only.
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="passsword"></param>
        /// <param name="scope"></param>
        /// <param name="additionalValues"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>Access token</returns>
        public async Task<JObject> GetResourceOwnerAccessTokenAsync(string userName, string passsword, string scope, Dictionary<string, string> additionalValues, CancellationToken? cancellationToken)
        {
            // All three values must be non-blank, otherwise a NullReferenceException is thrown
            // before any request is made.
            ValidateParams(new string[] { userName, passsword, scope });

            var fields = new Dictionary<string, string>
                    {
                        { "grant_type", "password" },
                        { "username", userName },
                        { "password", passsword }
                    };
            if (!string.IsNullOrWhiteSpace(scope))
            {
                fields.Add("scope", scope);
            }

            if (cancellationToken != null)
            {
                return await RequestTokenAsync(fields, additionalValues, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                return await RequestTokenAsync(fields, additionalValues, null).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Request an access token from the token endpoint using OAuth 2.0
        /// </summary>
        /// <param name="fields"></param>
        /// <param name="additionalValues"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        private async Task<JObject> RequestTokenAsync(Dictionary<string, string> fields, Dictionary<string, string>additionalValues, CancellationToken? cancellationToken)
        {
            try
            {
                Dictionary<string, string> fieldLump;
                if (additionalValues != null)
                {
                    // On a duplicate key the built-in grant fields win; for example an extra
                    // "grant_type" in additionalValues is dropped.
                    fieldLump = fields.Concat(additionalValues.Where(add => !fields.ContainsKey(add.Key))).ToDictionary(final=>final.Key, final=>final.Value);
                }
                else
                {
                    fieldLump = fields;
                }

                var msg = new HttpRequestMessage()
                {
                    Method = HttpMethod.Post,
                    RequestUri = _address,
                    Content = new FormUrlEncodedContent(fieldLump)
                };
                // This replaces the content type set by FormUrlEncodedContent so that the charset
                // is stated explicitly.
                msg.Content.Headers.ContentType = new MediaTypeWithQualityHeaderValue("application/x-www-form-urlencoded") { CharSet = "UTF-8" };
                msg.Headers.TryAddWithoutValidation("Synapse", "true");
                // Basic credentials are the UTF-8 bytes of "id:secret" in standard Base64, not the
                // URL-safe form.
                msg.Headers.TryAddWithoutValidation("Authorization", $"Basic {Convert.ToBase64String(Encoding.UTF8.GetBytes(_credentials ?? string.Empty))}");
                HttpResponseMessage response;

                if (cancellationToken != null)
                {
                    response = await _httpClient.SendAsync(msg, (CancellationToken)cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    response = await _httpClient.SendAsync(msg).ConfigureAwait(false);
                }

                // The response is not disposed here; its status is copied first so it stays
                // readable after the exceptions below.
                StatusCode = response.StatusCode;
                ResponsePhrase = response.ReasonPhrase;
                IsSuccessful = response.IsSuccessStatusCode;
                // Any 2xx status is parsed as a JSON object, and a body that is not a JSON object
                // makes JObject.Parse throw.
                if (response.IsSuccessStatusCode)
                {
                    var result = JObject.Parse(await response.Content.ReadAsStringAsync());
                    if (result != null)
                    {
                        return result;
                    }
                }
                else
                {
                    // Status codes 445 and 446 are treated like 401 and 403 and raise
                    // RejectedConnectionException.
                    if (response.StatusCode == HttpStatusCode.Unauthorized || 
                        response.StatusCode == HttpStatusCode.Forbidden ||
                        response.StatusCode == (HttpStatusCode)Sso.StatusCode.InvalidCredentials ||
                        response.StatusCode == (HttpStatusCode)Sso.StatusCode.ValidationError)
                    {
                        throw new RejectedConnectionException(ResponsePhrase);
                    }
                    else
                    {
                        throw new ServerErrorException(ResponsePhrase);
                    }
                }
                // Reached only when parsing produced null, so callers must handle a null result.
                return null;
            }
            catch(Exception e)
            {
                Exception = e;
                throw e;
            }
        }

        /// <summary>
        /// Validate the parameters for the current scope.
        /// </summary>
        /// <param name="parameters">List of string values to be checked</param>
        private void ValidateParams(string[] parameters)
        {
            // Validate that none of the parameters are null or empty
            for(int i = 0; i < parameters.Length; i++)
            {
                // The message interpolates the blank value itself, so it never names the offending
                // parameter.
                if (string.IsNullOrWhiteSpace(parameters[i]))
                {
                    throw new NullReferenceException($"{parameters[i]} must be not be null");
                }
            }
        }
    }
}
