/*
 * Wraps a bearer value as an IQueryString whose name is always auth-bearer, so it can be rendered
 * as a query-string pair.
 */
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using IdentityModel.OidcClient;

namespace Dravonor.Synapse.Agent.Helper
{
    internal class AuthorizationQueryString : IQueryString
    {
        #region constructor
        public AuthorizationQueryString(string value)
        {
            Name = "auth-bearer";
            Value = value;
        }
        #endregion

        #region IQueryString Members
        public string Name { get; private set; }

        public string Value { get; private set; }
        #endregion

        #region ToString
        public override string ToString()
        {
            // A value of abc yields auth-bearer=abc; the value is written as given, without
            // encoding.
            return string.Format("{0}={1}", Name, Value);
        }
        #endregion
    }
}
