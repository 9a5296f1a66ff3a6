/*
 * Builds the value for an HTTP Authorization header from an OAuth token, falling back to the
 * Bearer scheme when no token type is given.
 */
using IdentityModel.Client;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;

namespace Dravonor.Synapse.Agent.Helper
{
    internal class AuthorizationHeader : IHttpHeader
    {
        public AuthorizationHeader(TokenResponse token)
        {
            this.Name = "Authorization";
            // A null TokenType becomes "Bearer", so the value is, for example, "Bearer abc123"; an
            // empty string is kept as it is.
            this.Value = $"{token.TokenType ?? "Bearer"} {token.AccessToken}";
        }

        public AuthorizationHeader(string tokenType, string accessToken)
        {
            this.Name = "Authorization";
            // Unlike the TokenResponse overload, this one also treats an empty token type as
            // missing and uses "Bearer".
            this.Value = $"{(string.IsNullOrEmpty(tokenType) ? "Bearer" : tokenType)} {accessToken}";
        }

        public string Name { get; private set; }
        public string Value { get; private set; }

        public override string ToString()
        {
            return $"{this.Name}: {this.Value}";
        }
    }
}
