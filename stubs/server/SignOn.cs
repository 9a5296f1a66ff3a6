// Stand-in for the Synapse Sign On service (an OpenID Connect provider; a sign-in service is not rebuilt): discovery,
// the JWKS of an RSA key made at start, an authorize endpoint that signs in the one configured test user
// (data/sso/user.json) without a login page and redirects with a code, a token endpoint for the authorization-code
// (with PKCE) and refresh-token grants issuing RS256 JWTs, userinfo and end-session. Clients: data/sso/clients.json.
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Server
{
    public static class SignOn
    {
        private const string Path = "/SynapseSignOn/sts";
        private const string KeyId = "k1";
        private const int AccessTokenLifetime = 3600;

        private static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false };
        private static readonly ConcurrentDictionary<string, Grant> Codes = new ConcurrentDictionary<string, Grant>();
        private static readonly ConcurrentDictionary<string, Grant> RefreshTokens = new ConcurrentDictionary<string, Grant>();

        private sealed class Grant
        {
            public string ClientId, RedirectUri, Scope, Nonce, CodeChallenge, CodeChallengeMethod;
            public JObject User;
            public DateTime Expires;
        }

        private static string Issuer(HttpListenerContext context) => HttpServer.BaseUrl(context) + Path;

        // GET /SynapseSignOn/sts/.well-known/openid-configuration
        public static void Configuration(HttpListenerContext context, string rest)
        {
            var issuer = Issuer(context);
            HttpServer.SendJson(context, 200, new JObject
            {
                ["issuer"] = issuer,
                ["jwks_uri"] = issuer + "/.well-known/jwks",
                ["authorization_endpoint"] = issuer + "/connect/authorize",
                ["token_endpoint"] = issuer + "/connect/token",
                ["userinfo_endpoint"] = issuer + "/connect/userinfo",
                ["end_session_endpoint"] = issuer + "/connect/endsession",
                ["response_types_supported"] = new JArray("code"),
                ["grant_types_supported"] = new JArray("authorization_code", "refresh_token"),
                ["code_challenge_methods_supported"] = new JArray("plain", "S256"),
                ["subject_types_supported"] = new JArray("public"),
                ["id_token_signing_alg_values_supported"] = new JArray("RS256"),
                ["token_endpoint_auth_methods_supported"] = new JArray("client_secret_post", "client_secret_basic"),
            });
        }

        // GET /SynapseSignOn/sts/.well-known/jwks
        public static void Jwks(HttpListenerContext context, string rest)
        {
            var parameters = Key.ExportParameters(false);
            HttpServer.SendJson(context, 200, new JObject
            {
                ["keys"] = new JArray(new JObject
                {
                    ["kty"] = "RSA", ["use"] = "sig", ["kid"] = KeyId, ["alg"] = "RS256",
                    ["e"] = Base64Url(parameters.Exponent), ["n"] = Base64Url(parameters.Modulus),
                }),
            });
        }

        // GET /SynapseSignOn/sts/connect/authorize?client_id&redirect_uri&response_type=code&scope&state&nonce
        // &code_challenge&code_challenge_method[&login_hint]: signs in the test user (or refuses the user named
        // by login_hint if that is another one) and redirects back with a code.
        public static void Authorize(HttpListenerContext context, string rest)
        {
            var query = context.Request.QueryString;
            var client = FindClient(query["client_id"]);
            var redirectUri = query["redirect_uri"];
            if (client == null || !client["RedirectUris"].Values<string>().Contains(redirectUri))
            {
                HttpServer.Send(context, 400, "Unknown client or redirect_uri");
                return;
            }

            var user = TestUser();
            string parameters;
            if (query["response_type"] != "code")
                parameters = "error=unsupported_response_type";
            else if (!string.IsNullOrEmpty(query["login_hint"]) && query["login_hint"] != (string)user["sub"])
                parameters = "error=access_denied";
            else
            {
                var code = NewHandle();
                Codes[code] = new Grant
                {
                    ClientId = query["client_id"], RedirectUri = redirectUri, Scope = query["scope"] ?? "", Nonce = query["nonce"],
                    CodeChallenge = query["code_challenge"], CodeChallengeMethod = query["code_challenge_method"] ?? "plain",
                    User = user, Expires = DateTime.UtcNow.AddMinutes(5),
                };
                parameters = "code=" + code + "&scope=" + Uri.EscapeDataString(query["scope"] ?? "");
            }
            if (query["state"] != null)
                parameters += "&state=" + Uri.EscapeDataString(query["state"]);
            Redirect(context, redirectUri + (redirectUri.Contains("?") ? "&" : "?") + parameters);
        }

        // The fields of a form body. Not HttpUtility.ParseQueryString: under Mono, in an AppDomain other than the first (as
        // a test runner makes), it puts a web.config reader in place of the domain's .config, whose settings (e.g. WCF
        // client endpoints) are then lost to the tests that run the stand-in in-process.
        internal static NameValueCollection Form(string body)
        {
            var form = new NameValueCollection();
            foreach (var field in body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var pair = field.Split(new[] { '=' }, 2);
                form.Add(Uri.UnescapeDataString(pair[0].Replace('+', ' ')), pair.Length > 1 ? Uri.UnescapeDataString(pair[1].Replace('+', ' ')) : "");
            }
            return form;
        }

        // POST /SynapseSignOn/sts/connect/token (form): grant_type=authorization_code (code, redirect_uri,
        // code_verifier) or refresh_token (refresh_token); the client by client_id/client_secret or Basic auth.
        public static void Token(HttpListenerContext context, string rest)
        {
            var form = Form(HttpServer.Body(context));
            string clientId = form["client_id"], secret = form["client_secret"];
            var basic = context.Request.Headers["Authorization"];
            if (basic != null && basic.StartsWith("Basic "))
            {
                var pair = Encoding.UTF8.GetString(Convert.FromBase64String(basic.Substring(6))).Split(new[] { ':' }, 2);
                clientId = Uri.UnescapeDataString(pair[0]);
                secret = Uri.UnescapeDataString(pair[1]);
            }
            var client = FindClient(clientId);
            if (client == null || !string.IsNullOrEmpty((string)client["ClientSecret"]) && (string)client["ClientSecret"] != secret)
            {
                // Every token error in this stub is status 400 with only an "error" field. An
                // OAuth 2.0 server answers invalid_client with 401 and a WWW-Authenticate header
                // when the client authenticated through the Authorization header.
                TokenError(context, "invalid_client");
                return;
            }

            Grant grant;
            switch (form["grant_type"])
            {
                case "authorization_code":
                    if (!Codes.TryRemove(form["code"] ?? "", out grant) || grant.ClientId != clientId || grant.Expires < DateTime.UtcNow
                        || grant.RedirectUri != form["redirect_uri"] || !VerifierMatches(grant, form["code_verifier"]))
                    {
                        TokenError(context, "invalid_grant");
                        return;
                    }
                    break;
                case "refresh_token":
                    if (!RefreshTokens.TryRemove(form["refresh_token"] ?? "", out grant) || grant.ClientId != clientId)
                    {
                        TokenError(context, "invalid_grant");
                        return;
                    }
                    break;
                default:
                    TokenError(context, "unsupported_grant_type");
                    return;
            }

            var issuer = Issuer(context);
            // The access token is issued in the name of the sign-on service (.../SynapseSignOn, audience .../resources), as
            // the agent's own hub checks it (003 AuthorizeAuthBearerAttribute); the identity token by the STS.
            var service = issuer.Substring(0, issuer.Length - "/sts".Length);
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var accessToken = Jwt(new JObject
            {
                ["iss"] = service, ["aud"] = service + "/resources", ["client_id"] = clientId, ["sub"] = grant.User["sub"],
                ["name"] = grant.User["name"], ["scope"] = grant.Scope, ["iat"] = now, ["nbf"] = now, ["exp"] = now + AccessTokenLifetime,
                ["jti"] = NewHandle(),
            });
            var response = new JObject
            {
                ["access_token"] = accessToken, ["token_type"] = "Bearer", ["expires_in"] = AccessTokenLifetime, ["scope"] = grant.Scope,
            };
            if (grant.Scope.Split(' ').Contains("offline_access"))
            {
                var refreshToken = NewHandle();
                RefreshTokens[refreshToken] = grant;
                response["refresh_token"] = refreshToken;
            }
            // The identity token comes with the code grant only (a refresh answers none).
            if (form["grant_type"] == "authorization_code" && grant.Scope.Split(' ').Contains("openid"))
            {
                var idToken = new JObject
                {
                    ["iss"] = issuer, ["aud"] = clientId, ["iat"] = now, ["nbf"] = now, ["exp"] = now + AccessTokenLifetime, ["auth_time"] = now,
                    ["at_hash"] = Base64Url(SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes(accessToken)).Take(16).ToArray()),
                };
                if (grant.Nonce != null)
                    idToken["nonce"] = grant.Nonce;
                idToken.Merge(grant.User);
                response["id_token"] = Jwt(idToken);
            }
            context.Response.Headers["Cache-Control"] = "no-store";
            HttpServer.SendJson(context, 200, response);
        }

        // GET /SynapseSignOn/sts/connect/userinfo with a bearer access token: the user's claims.
        public static void UserInfo(HttpListenerContext context, string rest)
        {
            var token = ValidAccessToken(context);
            if (token == null)
            {
                HttpServer.Send(context, 401, "Bearer token missing or not valid");
                return;
            }
            var user = TestUser();
            HttpServer.SendJson(context, 200, (string)user["sub"] == (string)token["sub"] ? user : new JObject { ["sub"] = token["sub"] });
        }

        // GET /SynapseSignOn/sts/connect/endsession?id_token_hint&post_logout_redirect_uri&state: signs out (drops the
        // user's refresh tokens for that client) and redirects back.
        public static void EndSession(HttpListenerContext context, string rest)
        {
            var query = context.Request.QueryString;
            var idToken = Validate(query["id_token_hint"]);
            if (idToken != null)
            {
                foreach (var entry in RefreshTokens.Where(e => e.Value.ClientId == (string)idToken["aud"] && (string)e.Value.User["sub"] == (string)idToken["sub"]).ToList())
                    RefreshTokens.TryRemove(entry.Key, out _);
            }
            var client = idToken == null ? null : FindClient((string)idToken["aud"]);
            var redirectUri = query["post_logout_redirect_uri"];
            if (client != null && redirectUri != null && client["RedirectUris"].Values<string>().Contains(redirectUri))
                Redirect(context, redirectUri + (query["state"] == null ? "" : "?state=" + Uri.EscapeDataString(query["state"])));
            else
                HttpServer.Send(context, 200, "Signed out");
        }

        /// <summary>The claims of the request's access token (Authorization: Bearer, or the auth-bearer query value),
        /// if this server signed it and it has not expired; otherwise null.</summary>
        public static JObject ValidAccessToken(HttpListenerContext context)
        {
            var authorization = context.Request.Headers["Authorization"] ?? "";
            var token = authorization.StartsWith("Bearer ") ? authorization.Substring(7).Trim() : context.Request.QueryString["auth-bearer"];
            var claims = Validate(token);
            return claims != null && claims["client_id"] != null ? claims : null;
        }

        private static JObject Validate(string jwt)
        {
            var parts = (jwt ?? "").Split('.');
            if (parts.Length != 3)
                return null;
            try
            {
                if (!Key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), "SHA256", FromBase64Url(parts[2])))
                    return null;
                var claims = JObject.Parse(Encoding.UTF8.GetString(FromBase64Url(parts[1])));
                return (long)claims["exp"] > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? claims : null;
            }
            catch (Exception e) when (e is FormatException || e is JsonException || e is CryptographicException)
            {
                return null;
            }
        }

        private static bool VerifierMatches(Grant grant, string verifier)
        {
            if (string.IsNullOrEmpty(grant.CodeChallenge))
                return true;
            if (string.IsNullOrEmpty(verifier))
                return false;
            var computed = grant.CodeChallengeMethod == "S256" ? Base64Url(SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes(verifier))) : verifier;
            return computed == grant.CodeChallenge;
        }

        private static string Jwt(JObject payload)
        {
            var header = new JObject { ["alg"] = "RS256", ["typ"] = "JWT", ["kid"] = KeyId };
            var signed = Base64Url(Encoding.UTF8.GetBytes(header.ToString(Formatting.None))) + "." + Base64Url(Encoding.UTF8.GetBytes(payload.ToString(Formatting.None)));
            return signed + "." + Base64Url(Key.SignData(Encoding.ASCII.GetBytes(signed), "SHA256"));
        }

        private static JObject FindClient(string clientId)
        {
            var clients = JArray.Parse(File.ReadAllText(HttpServer.DataPath("sso", "clients.json")));
            return clients.OfType<JObject>().FirstOrDefault(c => (string)c["ClientId"] == clientId);
        }

        private static JObject TestUser() => JObject.Parse(File.ReadAllText(HttpServer.DataPath("sso", "user.json")));

        private static void TokenError(HttpListenerContext context, string error) => HttpServer.SendJson(context, 400, new JObject { ["error"] = error });

        private static void Redirect(HttpListenerContext context, string location)
        {
            context.Response.Headers["Location"] = location;
            HttpServer.Send(context, 302, "");
        }

        private static string NewHandle() => Base64Url(Guid.NewGuid().ToByteArray()) + Base64Url(Guid.NewGuid().ToByteArray());

        private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        private static byte[] FromBase64Url(string text)
        {
            var s = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
        }
    }
}
