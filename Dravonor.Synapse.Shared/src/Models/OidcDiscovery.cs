/*
 * Holds an issuer string and the introspection, authorize, token and JWKS endpoint addresses, each
 * as a plain string.
 */
namespace Dravonor.Synapse.Shared.Models
{
    public class OidcDiscovery
    {
        public string EndPoint_Introspection { get; set; }
        public string EndPoint_Authorize { get; set; }
        public string EndPoint_Token { get; set; }
        public string EndPoint_Jwks { get; set; }
        public string Issuer { get; set; }
    }
}
