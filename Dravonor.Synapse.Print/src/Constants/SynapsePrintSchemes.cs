/*
 * Holds URI scheme names as a secured and non-secured pair of custom schemes, plus the standard
 * https and http.
 */
namespace Dravonor.Synapse.Print.Constants
{
    internal static class SynapsePrintSchemes
    {
        public const string SecuredCustomScheme = "ff-syn-printrenders";
        public const string NonSecuredCustomScheme = "ff-syn-printrender";
        public const string Https = "https";
        public const string Http = "http";
    }
}
