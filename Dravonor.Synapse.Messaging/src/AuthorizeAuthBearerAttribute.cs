/*
 * Authorizes SignalR hub connections and hub method calls by checking a bearer JWT. The token is
 * taken from the Authorization header, or failing that from the "auth-bearer" query string value.
 * One HttpClient is created per attribute instance and handed to the token validator, together
 * with the SSO URLs and PreferHttps as they stand at construction. Connection and per-method
 * authorization share the same check. Dispose releases the HttpClient.
 */
using Dravonor.Synapse.Shared.Models;
using Dravonor.Synapse.Shared.Security;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using System;
using System.Net.Http;

namespace Dravonor.Synapse.Messaging
{
    // custom authorize attribute validating bearer tokens
    public class AuthorizeAuthBearerAttribute : AuthorizeAttribute, IDisposable
    {
        /// <summary>
        /// Shares _httpClient, so the validator can make HTTP calls only until Dispose clears that
        /// client.
        /// </summary>
        private TokenSignatureValidation _tokenValidator;
        private HttpClient _httpClient;

        public AuthorizeAuthBearerAttribute()
        {
            _httpClient = new HttpClient();
            // SsoUrls and PreferHttps are read here, so they must be set before the attribute is
            // instantiated; later changes do not reach an existing instance.
            _tokenValidator = new TokenSignatureValidation(_httpClient, SsoUrls.Http, SsoUrls.Https, PreferHttps, "", "", true);
        }
        public static bool PreferHttps { get; set; }

        public override bool AuthorizeHubConnection(HubDescriptor hubDescriptor, IRequest request)
        {
            return AuthBearerIsValid(request);
        }

        public override bool AuthorizeHubMethodInvocation(IHubIncomingInvokerContext hubIncomingInvokerContext, bool appliesToMethod)
        {
            return AuthBearerIsValid(hubIncomingInvokerContext.Hub.Context.Request);
        }

        private bool AuthBearerIsValid(IRequest request)
        {

            // The header is tried first. The query string is consulted whenever the header check
            // returns false, including when a header token is present but fails validation.
            return AuthBearerHeaderIsValid(request) || AuthBearerQsIsValid(request);
        }

        private bool AuthBearerHeaderIsValid(IRequest request)
        {
            //using token from the Authorization Header
            if (!String.IsNullOrEmpty(request.Headers["Authorization"]) && request.Headers["Authorization"].StartsWith("Bearer "))
            {
                // Removing the six letters of "Bearer" and trimming drops the following space, so
                // "Bearer abc.def" yields "abc.def"; the prefix test above is case-sensitive, so
                // "bearer abc.def" falls through to the query string.
                string token = request.Headers["Authorization"].Remove(0, "Bearer".Length).Trim();
                if (_tokenValidator.ValidateJwt(token))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                //Authorization header wasn't present or wasn't valid, so try the qs next
                return false;
            }
        }

        private bool AuthBearerQsIsValid(IRequest request)
        {
            //using token from the query string
            if (!String.IsNullOrEmpty(request.QueryString["auth-bearer"]))
            {
                // The query value is validated as-is; unlike the header, it carries no "Bearer"
                // prefix.
                if (_tokenValidator.ValidateJwt(request.QueryString["auth-bearer"]))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                //query string is not present
                return false;
            }
        }
        #region IDisposable Support
        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Runs only on explicit Dispose; the finalizer path leaves the managed
                    // HttpClient alone.
                    _httpClient?.Dispose();
                    _httpClient = null;
                }
                disposedValue = true;
            }
        }
        ~AuthorizeAuthBearerAttribute()
        {
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
