/*
 * Holds a JSON Web Key Set: an array of keys, each with key type, use, ID, thumbprint, base64url
 * exponent and modulus, and certificate chain.
 */
namespace Dravonor.Synapse.Shared.Models
{
    public class JwksKey
    {
        public string kty { get; set; }
        public string use { get; set; }
        public string kid { get; set; }
        public string x5t { get; set; }
        public string e { get; set; }
        public string n { get; set; }
        public string[] x5c { get; set; }
    }
    public class Jwks
    {
        public JwksKey[] keys { get; set; }
    }
}
