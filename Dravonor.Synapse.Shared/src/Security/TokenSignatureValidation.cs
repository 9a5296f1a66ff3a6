using Dravonor.Synapse.Shared.Models;
using Dravonor.Synapse.Shared.Static;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Caching;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Dravonor.Synapse.Shared.Security
{
    /// <summary>
    /// Validates JWTs locally against RSA keys fetched from the STS jwks endpoint, and reference
    /// tokens by posting them to the STS with the result cached for five minutes.
    /// </summary>
    public class TokenSignatureValidation
    {
        private HttpClient _httpClient;
        private JwtSecurityTokenHandler _tokenHandler;
        private TokenValidationParameters _tokenValidationParams;
        private TokenValidationParameters _tokenValidationParams2;
        private string _issuerUriHttp, _issuerUriHttps;
        private string _stsPath;
        private string _jwksEndpoint;
        private bool _httpsOnly;
        private bool _validateAudience;
        /// <summary>
        /// Static, so the cache is shared by every instance; entries are keyed by issuer as well
        /// as by token.
        /// </summary>
        private static MemoryCache _refTokenCache = new MemoryCache("refTokenCache");
        private static readonly int ExpireAfter = 5; // can be adjusted as needed

        /// <summary>
        /// Create instance of this class
        /// </summary>
        /// <param name="httpClient">HTTP client to use for connecting to STS</param>
        /// <param name="issuerUriHttp">STS HTTP issuer URI</param>
        /// <param name="issuerUriHttps">STS HTTPS issuer URI</param>
        /// <param name="httpsOnly">Use HTTPS or HTTP for connection to STS</param>
        /// <param name="stsPath">Optional STS path to use (the 'sts' is not considered part of the path</param>
        /// <param name="jwksEndpoint">Optional jwks endpoint to use</param>
        /// <param name="validateAudience">Using audience validation or not</param>
        public TokenSignatureValidation(HttpClient httpClient, string issuerUriHttp, string issuerUriHttps, bool httpsOnly = false, string stsPath = "", string jwksEndpoint = "", bool validateAudience = true)
        {
            _httpClient = httpClient;
            _httpsOnly = httpsOnly;
            _issuerUriHttp = issuerUriHttp;
            _issuerUriHttps = issuerUriHttps;
            _stsPath = stsPath;
            _jwksEndpoint = jwksEndpoint;
            _validateAudience = validateAudience;
            _tokenHandler = new JwtSecurityTokenHandler();

            // Initialize validation
            Initialization = InitAsync();
        }

        /// <summary>
        /// Retrieve results of the initialization process
        /// </summary>
        public bool InitializedSuccessfully { get; private set; }

        /// <summary>
        /// Perform the object initialization steps
        /// </summary>
        /// <returns></returns>
        public async Task InitializeAsync()
        {
            // wait until initialization is done before validating
            await Initialization;
        }
        
        /// <summary>
        /// Initialization function
        /// </summary>
        /// <returns></returns>
        private async Task InitAsync()
        {
            try
            {
                // create the validation paramters we need to validate tokens from the STS
                _tokenValidationParams = new TokenValidationParameters();
                // The second parameter set shares issuer and audience rules but is given the
                // second jwks key, so a token signed with either key can pass.
                _tokenValidationParams2 = new TokenValidationParameters();

                // Set the issuers we trust
                string _issuerUriHttp_resources = _issuerUriHttp + "/resources";
                string _issuerUriHttps_resources = _issuerUriHttps + "/resources";
                // With stsPath set, the audiences also include a variant with the path inserted
                // before "/resources"; without it, two entries just repeat.
                string _issuerEndpoint_resources = String.IsNullOrEmpty(_stsPath) ? _issuerUriHttp_resources : (_issuerUriHttp + _stsPath + "/resources");
                string _issuerUriHttps_epoint_resources = String.IsNullOrEmpty(_stsPath) ? _issuerUriHttps_resources : (_issuerUriHttps + _stsPath + "/resources");
                _tokenValidationParams.ValidateIssuer = true;
                _tokenValidationParams.ValidIssuers =
                    new string[]
                    {
                        _issuerUriHttp,
                        _issuerUriHttps
                    };
                _tokenValidationParams.IssuerValidator = (issuer, token, p) => IssuerValidator.Validate(issuer, token, p);

                // Set the audience we trust
                _tokenValidationParams.ValidateAudience = _validateAudience;
                _tokenValidationParams.ValidAudiences = new string[]
                    {
                        _issuerUriHttp_resources,
                        _issuerUriHttps_resources,
                        _issuerEndpoint_resources,
                        _issuerUriHttps_epoint_resources
                    };
                _tokenValidationParams.AudienceValidator = (audience, token, p) => AudienceValidator.Validate(audience, token, p);

                // Since we use jwt token whe type 'int', make sure we check the lifetime
                _tokenValidationParams.ValidateLifetime = true;

                // Set the reference token validation params copying from the jwt validation
                _tokenValidationParams2.ValidateIssuer = _tokenValidationParams.ValidateIssuer;
                _tokenValidationParams2.ValidIssuers = _tokenValidationParams.ValidIssuers;
                _tokenValidationParams2.IssuerValidator = _tokenValidationParams.IssuerValidator;

                // Set the audience we trust
                _tokenValidationParams2.ValidateAudience = _tokenValidationParams.ValidateAudience;
                _tokenValidationParams2.ValidAudiences = _tokenValidationParams.ValidAudiences;
                _tokenValidationParams2.AudienceValidator = _tokenValidationParams.AudienceValidator;

                // Since we use jwt token whe type 'int', make sure we check the lifetime
                _tokenValidationParams2.ValidateLifetime = true;

                // Retrieve the signing keys
                InitializedSuccessfully = await PrepareSignatureValidation();
            }
            catch(Exception oops)
            {
                Trace.TraceError(oops.Message);
                // The exception is rethrown into the Initialization task, so it surfaces when that
                // task is awaited.
                throw;  // rethrow since we're in the constructor
            }
        }

        /// <summary>
        /// Synchronous wrapper for initialization step
        /// </summary>
        public void InitializeSynchronously()
        {
            // This blocks on the async init; on a thread with a synchronization context this can
            // deadlock because the await in InitAsync does not use ConfigureAwait(false).
            InitializeAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Validate the supplied jwt based on token validation parameters
        /// </summary>
        /// <param name="jwt"></param>
        /// <returns></returns>
        public bool ValidateJwt(string jwt)
        {
            // Split the jwt by its segments to determine if its a
            // signed jwt or a reference token
            var segments = jwt.IndexOf(".");

            // This is a reference token we need to send back to the server.
            // The jwt is base64 encoded, so if we have an array with 0 elements
            // we know we have a reference token
            if (segments == -1)
            {
                // Process as a reference token
                return ValidateReferenceToken(jwt);
            }

            // Validate the jwt locally
            try
            {
                // Init failure is rethrown here and caught below, which routes to secondary
                // validation. A completed initialization that did not succeed is started again
                // so the fetch is retried.
                if(InitializedSuccessfully == false)
                {
                    if (Initialization.IsCompleted)
                    {
                        Initialization = InitAsync();
                    }
                    InitializeSynchronously();
                }
                // throws if invalid
                _tokenHandler.ValidateToken(jwt, _tokenValidationParams, out SecurityToken temp);
                return true;
            }
            catch (ArgumentNullException npOops)
            {
                Trace.TraceError(npOops.Message);
                return false;
            }
            catch (SecurityTokenException securityTokenException)
            {
                // the first time this fails because the stored certs are for the old
                // STS instance we're connecting to (the other node in the environment).
                // Instead, fall back to a secondary validation in this case
                // and then use the new cert returned from that call instead if successful
                Trace.TraceError(securityTokenException.Message);
                // Tokens signed with the second jwks key fail the first parameter set, so any
                // security failure gets a second try with the other key.
                return ValidateJwtSecondary(jwt);
            }
            catch
            {
                // during the initial call the first certificate validation will fail
                return ValidateJwtSecondary(jwt);
            }
        }

        /// <summary>
        /// Handle task initialization
        /// </summary>
        private Task Initialization { get; set; }

        /// <summary>
        /// Attempt to validate jwt with second parameter set in case the first has been set on us with too many requests
        /// </summary>
        /// <param name="jwt"></param>
        /// <returns></returns>
        private bool ValidateJwtSecondary(string jwt)
        {
            try
            {
                // throws if invalid
                _tokenHandler.ValidateToken(jwt, _tokenValidationParams2, out SecurityToken temp);
                return true;
            }
            catch (ArgumentNullException npOops)
            {
                Trace.TraceError(npOops.Message);
                return false;
            }
            catch (SecurityTokenException securityTokenException)
            {
                Trace.TraceError(securityTokenException.Message);
                return false;
            }
            catch(Exception error)
            {
                Trace.TraceError(error.Message);
                return false;
            }
        }

        /// <summary>
        /// Retrieve signing keys and setup for signature validation
        /// </summary>
        /// <returns></returns>
        private async Task<bool> PrepareSignatureValidation()
        {
            var tcs = new TaskCompletionSource<bool>();

            HttpResponseMessage response;
            HttpRequestMessage msg;

            if (!string.IsNullOrWhiteSpace(_jwksEndpoint))
            {
                // Go to the full synapse IdP
                msg = new HttpRequestMessage(HttpMethod.Get, _jwksEndpoint);
                // This branch blocks synchronously while the other branch awaits; the result is
                // the same, but it holds the thread.
                response = _httpClient.SendAsync(msg).GetAwaiter().GetResult();
            }
            else
            {
                // Connect using correct protocol (https or http)
                var issuerUri = _httpsOnly ? _issuerUriHttps : _issuerUriHttp;

                // Try discovery endpoint to retrieve signing keys
                var issuerPath = "/sts/.well-known/jwks";
                var fullUri = issuerUri + issuerPath;
                msg = new HttpRequestMessage(HttpMethod.Get, fullUri);
                response = await _httpClient.SendAsync(msg);

                // On failure, the other scheme's issuer URI is tried once before giving up.
                if (!response.IsSuccessStatusCode)
                {
                    msg?.Dispose();

                    // try an alternative if available
                    issuerUri = issuerUri == _issuerUriHttp ? _issuerUriHttps : _issuerUriHttp;
                    fullUri = issuerUri + issuerPath;
                    msg = new HttpRequestMessage(HttpMethod.Get, fullUri);
                    response = await _httpClient.SendAsync(msg);
                }
            }

            // Only the first two keys are used, each only when its kty is RSA; key 0 goes to the
            // primary set and key 1 to the secondary.
            if (response.IsSuccessStatusCode)
            {
                Jwks jwks = await response.Content.ReadAsAsync<Jwks>();

                bool success = false;
                // Temp always check the first cert
                if(jwks.keys.Length > 0 && jwks.keys[0].kty == "RSA")
                {   
                    if(SetValidationParams(ref _tokenValidationParams, jwks.keys[0]))
                    {
                        success = true;
                    }
                }
                if (jwks.keys.Length > 1 && jwks.keys[1].kty == "RSA")
                {
                    if (SetValidationParams(ref _tokenValidationParams2, jwks.keys[1]))
                    {
                        success = true;
                    }
                }
                // One usable key is enough to report success, so the secondary set can stay
                // without a key.
                if (success)
                {
                    tcs.TrySetResult(true);
                    return true;
                }
                else 
                {
                    Exception e = new Exception($"[PrepareSignatureValidation] ERROR unable to set validation params");
                    tcs.TrySetException(e);
                }
            }
            else
            {
                Exception e = new Exception($"[PrepareSignatureValidation] ERROR retriving jwks from discovery endpoint.");
                tcs.TrySetException(e);
            }
            return false;
        }
        
        /// <summary>
        /// Configure the signing key as needed
        /// </summary>
        /// <param name="tvp"></param>
        /// <param name="jwk"></param>
        /// <returns></returns>
        private bool SetValidationParams(ref TokenValidationParameters tvp, JwksKey jwk)
        {
            try
            {
                // Only the modulus and exponent are imported; x5c and kid are ignored, so the
                // resolver returns this key whatever kid the token names.
                // RSA.Create(): an RSACryptoServiceProvider on Windows; under Mono the agent's MonoRsa (009
                // SSO/Client/MonoRsa.cs), as Microsoft.IdentityModel cannot verify with Mono's provider.
                RSA crypto_provider = RSA.Create();

                // Set the store public key information
                crypto_provider.ImportParameters(
                  new RSAParameters()
                  {
                      Exponent = Base64Url.Decode(jwk.e),
                      Modulus = Base64Url.Decode(jwk.n)
                  });

                tvp.IssuerSigningKey = new RsaSecurityKey(crypto_provider);

                tvp.IssuerSigningKeyResolver = (tokenString, token, skiKey, p) =>
                {
                    var key = new RsaSecurityKey(crypto_provider);
                    return new[] { key };
                };

                return true;
            }
            catch(Exception e)
            {
                Trace.TraceError(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Handle validation of reference tokens
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        private bool ValidateReferenceToken(string token)
        {
            // We'll check to see if we've stored this
            // validated token in the cache recently.
            // This way we don't have to let our client run amok
            // or the token denial of service attacks begin.
            var cacheKey = _issuerUriHttp + "|" + _issuerUriHttps + "|" + token;
            if (_refTokenCache.Contains(cacheKey))
            {
                // Failures are cached too, so a token rejected while the STS is unreachable stays
                // rejected until the entry expires.
                return (_refTokenCache.Get(cacheKey) as bool?) ?? false;
            }

            var issuerUri = _httpsOnly ? _issuerUriHttps : _issuerUriHttp;
            // Builds "<issuer>/sts/connect/accesstokenvalidation"; stsPath is not applied to this
            // endpoint.
            string uri = $"{issuerUri}{"/sts"}/{"connect/accesstokenvalidation"}";

            var content = new FormUrlEncodedContent(new Dictionary<string, string>() {
                { "token", token }
            });

            HttpResponseMessage response;
            bool success = false;

            try
            {
                response = _httpClient.PostAsync(uri, content).GetAwaiter().GetResult();
                success = response.IsSuccessStatusCode;
            }
            catch (Exception x)
            {
                Trace.TraceError(x.Message);
            }

            // A failure on the first issuer, whether a rejection or a transport error, is retried
            // once on the other scheme.
            if (!success)
            {
                // retry with the other token issuer
                issuerUri = issuerUri == _issuerUriHttp ? _issuerUriHttps : _issuerUriHttp;
                uri = $"{issuerUri}{"/sts"}/{"connect/accesstokenvalidation"}";
                content = new FormUrlEncodedContent(new Dictionary<string, string>()
                {
                    { "token", token }
                });
                try
                {
                    response = _httpClient.PostAsync(uri, content).GetAwaiter().GetResult();
                    success = response.IsSuccessStatusCode;
                }
                catch (Exception x)
                {
                    Trace.TraceError(x.Message);
                }
            }

            if (!success)
            {
                Trace.TraceError("Failed to contact token validation endpoint.");
            }
            // Add does nothing if the key already exists, so a concurrent first check for the same
            // token keeps whichever result was stored first.
            _refTokenCache.Add(cacheKey, success, DateTime.Now.AddMinutes(ExpireAfter));

            return success;
        }
    }
}
